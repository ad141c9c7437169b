/*
 * Registers the desktop app's services in a Microsoft.Extensions.DependencyInjection collection
 * and builds a provider from it. Most registrations are singletons created by factory lambdas. The
 * container runs these only on first resolution, so a factory may ask for a service registered
 * further down: ActivityRecorder, for example, needs TransferQueueController, which comes much
 * later. Several services share one instance behind more than one type, such as the credential
 * vault's store or the outermost connection provider factory. Some singletons are tied together at
 * construction through events, callbacks or deferred delegates instead of direct references. The
 * static helpers at the end turn ConnectionRepository into delegate readers for the logs and
 * prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Resilience;
using Allalin.Security;
using Allalin.UI.ViewModels;
using Allalin.UI.Localization;
using Allalin.UI.Terminal;
using Allalin.UI.Drives;

namespace Allalin.UI;

/// <summary>
/// Holds no state of its own beyond the cached version, so building two providers gives two
/// separate sets of singletons that share nothing.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Initialized once, when the type is first touched, from the assembly's metadata. It may be
    /// null, and that null reaches HttpUpdateCheck and DialogSettingsPrompts unchanged.
    /// ThisBuildsVersion reads the same assembly through a different path and is used only for
    /// telemetry.
    /// </summary>
    internal static AppVersion? CurrentVersion { get; } = AppVersion.OfAssembly(typeof(AppServices).Assembly);

    /// <summary>
    /// The caller owns the returned provider. Disposing it disposes the IDisposable singletons the
    /// provider created through type or factory registrations, but not the ready-made instances
    /// passed in directly.
    /// </summary>
    public static ServiceProvider Build(Serilog.ILogger? logger = null)
        => AddAllalinServices(new ServiceCollection(), logger).BuildServiceProvider();

    /// <summary>
    /// Returns the same collection so calls can be chained. Calling it twice adds every
    /// registration again; for each service type, GetRequiredService then returns the last
    /// registration.
    /// </summary>
    public static IServiceCollection AddAllalinServices(this IServiceCollection services, Serilog.ILogger? logger = null)
    {
        // Trace is the floor here so filtering is left to the Serilog logger. dispose: false keeps
        // that logger owned by the caller, so disposing the provider does not flush or close it.
        // With a null logger, Serilog's provider falls back to its static logger.
        services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace).AddSerilog(logger, dispose: false));
        // A singleton factory rather than a scoped context, so singleton services can depend on it
        // and create a short-lived AppDbContext for each operation.
        services.AddDbContextFactory<AppDbContext>(
            options => options.UseAllalinSqlite(),
            ServiceLifetime.Singleton);

        // Registered as an existing instance, so the container hands out that object and never
        // disposes it.
        services.AddSingleton<IUiDispatcher>(AvaloniaUiDispatcher.Instance);
        services.AddSingleton<IConnectivityProbe>(NetworkInterfaceConnectivityProbe.Instance);
        // The probe, assessor, retry policy and gate form a chain of singletons, and each is built
        // from the one before. ProviderConnectionTest also takes this same assessor.
        services.AddSingleton(provider => new ReachabilityAssessor(provider.GetRequiredService<IConnectivityProbe>()));
        services.AddSingleton(provider => new RetryPolicy(provider.GetRequiredService<ReachabilityAssessor>()));
        // The gate's offline polling interval comes from the retry policy's options. Changing
        // OfflineRecheckInterval there changes how often the gate rechecks connectivity.
        services.AddSingleton(provider => new ConnectivityGate(
            provider.GetRequiredService<IConnectivityProbe>(),
            checkInterval: provider.GetRequiredService<RetryPolicy>().Options.OfflineRecheckInterval));
        // The retry runner combines the shared RetryPolicy with the gate. TransferEngine receives
        // both this runner and the same policy instance.
        services.AddSingleton<ITransferRetryRunner>(provider => new PollyTransferRetryRunner(
            provider.GetRequiredService<RetryPolicy>(),
            provider.GetRequiredService<ConnectivityGate>()));

        // The vault is opened lazily, from the two AppDataPaths locations, the first time any
        // dependent is resolved. If opening throws, the exception surfaces at that first
        // resolution.
        services.AddSingleton(_ => CredentialVault.Open(AppDataPaths.GetCredentialVaultPath(), AppDataPaths.GetCredentialVaultKeyPath()));
        // Everything that asks for ICredentialStore gets the Store of that single vault instance,
        // not a separate store.
        services.AddSingleton<ICredentialStore>(provider => provider.GetRequiredService<CredentialVault>().Store);
        // The license is a fixed instance, so the feature gate and PlanLimitEnforcer always see
        // the same plan for the life of the provider.
        services.AddSingleton<ILicenseProvider>(FixedLicense.Free);
        services.AddSingleton<IFeatureGate>(provider => new LicensedFeatureGate(provider.GetRequiredService<ILicenseProvider>()));
        // Type-only registrations like this are built by the container, which picks a constructor
        // and fills its parameters from registrations elsewhere in this method.
        services.AddSingleton<PlanLimitEnforcer>();
        services.AddSingleton<UiStateStore>();
        services.AddSingleton<ActivityLogStore>();
        // The label reader is built here from the already resolved ConnectionRepository, so
        // resolving ActivityLog also constructs the repository.
        services.AddSingleton(provider => new ActivityLog(
            provider.GetRequiredService<ActivityLogStore>(),
            provider.GetRequiredService<ILogger<ActivityLog>>(),
            provider.GetRequiredService<UiStateStore>(),
            ConnectionLabelReader(provider.GetRequiredService<ConnectionRepository>())));
        // TransferQueueController, SyncSession and ConflictResolutions are registered below. This
        // works only because the lambda runs at resolution time, not at registration.
        services.AddSingleton(provider => new ActivityRecorder(
            provider.GetRequiredService<ActivityLog>(),
            provider.GetRequiredService<TransferQueueController>(),
            provider.GetRequiredService<SyncSession>(),
            provider.GetRequiredService<ConflictResolutions>()));
        // The prompts receive a reader that maps each connection id to its protocol, built by
        // ConnectionProviderReader over the same repository.
        services.AddSingleton<ActivityPrompts>(provider => new DialogActivityPrompts(
            provider.GetRequiredService<ActivityLog>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<ILogger<Allalin.UI.ViewModels.ActivityViewModel>>(),
            provider.GetRequiredService<ILogger<DialogActivityPrompts>>(),
            ConnectionProviderReader(provider.GetRequiredService<ConnectionRepository>())));
        services.AddSingleton<ApplicationLogStore>();
        // ApplicationLog has the same shape as ActivityLog, with its own store and logger. It gets
        // a separate label-reader delegate that queries the same repository.
        services.AddSingleton(provider => new ApplicationLog(
            provider.GetRequiredService<ApplicationLogStore>(),
            provider.GetRequiredService<ILogger<ApplicationLog>>(),
            provider.GetRequiredService<UiStateStore>(),
            ConnectionLabelReader(provider.GetRequiredService<ConnectionRepository>())));
        services.AddSingleton<ApplicationServiceHealth>();
        // Every feed is fetched with GetService, so a type missing from the collection becomes
        // null instead of throwing. Every type listed here is registered in this method. Resolving
        // the recorder therefore constructs all of these singletons at once, including the
        // vault-backed, sharing and drive services they depend on.
        services.AddSingleton(provider => new ApplicationLogRecorder(
            provider.GetRequiredService<ApplicationLog>(),
            new ApplicationLogFeeds
            {
                Transfers = provider.GetService<TransferEngine>(),
                Sync = provider.GetService<SyncSession>(),
                ActiveContext = provider.GetService<ActiveContext>(),
                Ssh = provider.GetService<SshConnectionService>(),
                Tunnels = provider.GetService<SshTunnelManager>(),
                Activity = provider.GetService<ActivityLog>(),
                Health = provider.GetService<ApplicationServiceHealth>(),
                Style = provider.GetService<StylePreference>(),
                Appearance = provider.GetService<AppearancePreference>(),
                Language = provider.GetService<LanguagePreference>(),
                Terminal = provider.GetService<TerminalPreferences>(),
                Telemetry = provider.GetService<TelemetryPreference>(),
                Bandwidth = provider.GetService<TransferBandwidth>(),
                SyncSchedule = provider.GetService<SyncSchedule>(),
                VaultIdleLock = provider.GetService<VaultIdleLock>(),
                Credentials = provider.GetService<CredentialReadiness>(),
                KnownHosts = provider.GetService<KnownHostsFile>(),
                TrustedDevices = provider.GetService<TrustedDeviceStore>(),
                Updates = provider.GetService<UpdateAvailability>(),
                Drives = provider.GetService<DriveMounts>(),
                Lan = provider.GetService<LanDiscovery>()
            }));
        services.AddSingleton<ApplicationLogPrompts, DialogApplicationLogPrompts>();
        // Transient, so each resolution produces a new view model over the shared ApplicationLog.
        services.AddTransient<ApplicationLogsViewModel>();

        // TelemetryPreference and StoredTelemetryPreference are separate singletons.
        // TelemetryService reads the plain one, while TelemetryOutbox and the settings prompts
        // take the stored one.
        services.AddSingleton<TelemetryPreference>();
        services.AddSingleton<StoredTelemetryPreference>();
        // The session context is created once per provider and shared by every consumer, including
        // the outbox.
        services.AddSingleton<TelemetrySessionContext>(_ => TelemetrySession.ForThisApp());
        services.AddSingleton<ITelemetrySink>(NullTelemetrySink.Instance);
        // The session version comes from ThisBuildsVersion, which can be null when the assembly
        // has no version. That null is passed straight to TryStartSession.
        services.AddSingleton(provider => new TelemetryService(
            provider.GetRequiredService<TelemetryPreference>(),
            provider.GetRequiredService<ITelemetrySink>(),
            session: TelemetryEnvironment.TryStartSession(ThisBuildsVersion())));
        // The crash handler wraps the same TelemetryService singleton the rest of the app uses.
        services.AddSingleton(provider => new TelemetryCrashHandler(provider.GetRequiredService<TelemetryService>()));
        services.AddSingleton<ITelemetryTransport>(NullTelemetryTransport.Instance);
        // The outbox is built from the stored preference, the shared transport and the session
        // context, not from TelemetryService.
        services.AddSingleton(provider => new TelemetryOutbox(
            provider.GetRequiredService<StoredTelemetryPreference>(),
            provider.GetRequiredService<ITelemetryTransport>(),
            provider.GetRequiredService<TelemetrySessionContext>()));
        services.AddSingleton(_ => UpdateCheckOptions.Default);
        services.AddSingleton<DownloadPageLauncher, PlatformDownloadPageLauncher>();
        services.AddSingleton<StoredUpdateDismissal>();
        // Registered under the abstract UpdateCheck type. CurrentVersion, which may be null, is
        // passed as the running version.
        services.AddSingleton<UpdateCheck>(provider => new HttpUpdateCheck(
            CurrentVersion,
            provider.GetRequiredService<UpdateCheckOptions>(),
            provider.GetRequiredService<ILogger<HttpUpdateCheck>>()));
        // UpdateAvailability is built by the container. The settings prompts and the log
        // recorder's Updates feed share this one instance.
        services.AddSingleton<UpdateAvailability>();

        services.AddSingleton<StyleWatcher>(_ => AvaloniaStyleWatcher.Instance);
        services.AddSingleton<StylePreference>();
        services.AddSingleton<StoredStylePreference>();
        services.AddSingleton<AppearancePreference>();
        services.AddSingleton<StoredAppearancePreference>();
        services.AddSingleton<LanguagePreference>();
        services.AddSingleton<StoredLanguagePreference>();
        // Arguments are positional and must match DialogSettingsPrompts' constructor order
        // exactly. Resolving these prompts constructs every listed service, among them the vault,
        // device pairing, LAN discovery and the sharing repositories.
        services.AddSingleton<SettingsPrompts>(provider => new DialogSettingsPrompts(
            provider.GetRequiredService<StoredTelemetryPreference>(),
            provider.GetRequiredService<ILogger<TelemetrySettingsViewModel>>(),
            provider.GetRequiredService<ILogger<DialogSettingsPrompts>>(),
            CurrentVersion,
            provider.GetRequiredService<UpdateAvailability>(),
            provider.GetRequiredService<DownloadPageLauncher>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<ILogger<AboutViewModel>>(),
            provider.GetRequiredService<StyleWatcher>(),
            provider.GetRequiredService<StoredStylePreference>(),
            provider.GetRequiredService<ILogger<AppearanceSettingsViewModel>>(),
            provider.GetRequiredService<StoredLanguagePreference>(),
            provider.GetRequiredService<ILogger<LanguageSettingsViewModel>>(),
            provider.GetRequiredService<StoredSyncSchedule>(),
            provider.GetRequiredService<ILogger<SyncSettingsViewModel>>(),
            provider.GetRequiredService<StoredAppearancePreference>(),
            provider.GetRequiredService<CredentialVault>(),
            provider.GetRequiredService<CredentialVaultPrompts>(),
            provider.GetRequiredService<ILogger<MasterPasswordSettingsViewModel>>(),
            provider.GetRequiredService<ConnectionExporter>(),
            provider.GetRequiredService<ConnectionExportPrompts>(),
            provider.GetRequiredService<ILogger<ConnectionExportSettingsViewModel>>(),
            provider.GetRequiredService<KnownHostsFile>(),
            provider.GetRequiredService<ILogger<TrustedHostsSettingsViewModel>>(),
            provider.GetRequiredService<ConnectionImporter>(),
            provider.GetRequiredService<ConnectionImportPrompts>(),
            provider.GetRequiredService<ILogger<ConnectionImportSettingsViewModel>>(),
            provider.GetRequiredService<VaultIdleLock>(),
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ILogger<SyncFilterSettingsViewModel>>(),
            provider.GetRequiredService<StoredTerminalPreferences>(),
            provider.GetRequiredService<ILogger<TerminalSettingsViewModel>>(),
            provider.GetRequiredService<StoredTransferBandwidth>(),
            provider.GetRequiredService<ILogger<TransferSpeedSettingsViewModel>>(),
            provider.GetRequiredService<TrustedDeviceStore>(),
            provider.GetRequiredService<DevicePairing>(),
            provider.GetRequiredService<LanDiscovery>(),
            provider.GetRequiredService<ILogger<DevicesSettingsViewModel>>(),
            provider.GetRequiredService<SharingGrantRepository>(),
            provider.GetRequiredService<SharingInvitationPrompts>()));

        // The exporter reads connections from the repository and credentials from the vault's
        // shared store.
        services.AddSingleton(provider => new ConnectionExporter(
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ICredentialStore>()));
        services.AddSingleton<ConnectionExportPrompts, DialogConnectionExportPrompts>();
        services.AddSingleton<ConnectionImporter>();
        services.AddSingleton<ConnectionImportPrompts, DialogConnectionImportPrompts>();
        // This single cached item store is shared by CachedListingService (through the container),
        // SyncSession and SyncBaselineRecorder.
        services.AddSingleton<CachedStorageItemStore>();
        services.AddSingleton<CachedListingService>();
        services.AddSingleton<ActiveContext>();
        // The known-hosts path is read once when this singleton is first resolved. DriveMounts
        // receives the same path separately as a plain string.
        services.AddSingleton(_ => new KnownHostsFile(AppDataPaths.GetKnownHostsPath()));
        // Forwards to the KnownHostsFile singleton, so host-key verification and the trusted-hosts
        // settings work on one object.
        services.AddSingleton<ISshHostKeyVerifier>(provider => provider.GetRequiredService<KnownHostsFile>());
        services.AddSingleton<HostKeyPrompts, DialogHostKeyPrompts>();
        // SshHostKeyTrust is shared by the vault provider factory, SshConnectionService and
        // ProviderConnectionTest.
        services.AddSingleton<SshHostKeyTrust>();
        // The factories wrap each other from the outside in: shared, then shared with me, then
        // local, then vault. The vault factory sits innermost and is the only one that reaches
        // credentials and host-key trust; a Connection another device shares with this one is
        // opened through that device instead.
        services.AddSingleton(provider => new SharedConnectionProviderFactory(
            new SharedWithMeProviderFactory(
                new LocalConnectionProviderFactory(new VaultConnectionProviderFactory(
                    provider.GetRequiredService<ICredentialStore>(),
                    provider.GetRequiredService<ILogger<VaultConnectionProviderFactory>>(),
                    provider.GetRequiredService<SshHostKeyTrust>(),
                    provider.GetRequiredService<ActivityLog>()),
                    provider.GetRequiredService<ConnectionRepository>(),
                    provider.GetRequiredService<ILogger<LocalConnectionProviderFactory>>()),
                provider.GetRequiredService<SharedConnectionReferenceRepository>(),
                provider.GetRequiredService<PairedDeviceLocator>()),
            credentials: provider.GetRequiredService<CredentialReadiness>()));
        // Consumers asking for the abstract ConnectionProviderFactory get the outermost shared
        // wrapper, so their calls pass through every layer of the chain.
        services.AddSingleton<ConnectionProviderFactory>(provider => provider.GetRequiredService<SharedConnectionProviderFactory>());
        services.AddSingleton<LocalBrowsing>();
        services.AddSingleton<FileActionPrompts, DialogFileActionPrompts>();
        // Chosen for the running platform when first resolved, then fixed for the life of the
        // provider.
        services.AddSingleton(_ => FileShortcuts.ForThisPlatform());
        services.AddSingleton<StorageClipboard>();
        services.AddSingleton<SystemClipboard, AvaloniaSystemClipboard>();
        services.AddSingleton<ShareLinks>();
        services.AddSingleton<VersionHistory>();
        services.AddSingleton<CredentialVaultPrompts, DialogCredentialVaultPrompts>();
        services.AddSingleton<VaultUnlockAtStartup>();
        // The idle lock keeps state in UiStateStore and locks the same vault that
        // CredentialReadiness watches.
        services.AddSingleton(provider => new VaultIdleLock(
            provider.GetRequiredService<CredentialVault>(),
            provider.GetRequiredService<UiStateStore>(),
            provider.GetRequiredService<ILogger<VaultIdleLock>>()));
        services.AddSingleton<ConnectionRepository>();
        // hostKeyTrust is passed by name, so this service checks host keys through the same trust
        // object as the provider factories.
        services.AddSingleton(provider => new SshConnectionService(
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ICredentialStore>(),
            provider.GetRequiredService<ILoggerFactory>(),
            hostKeyTrust: provider.GetRequiredService<SshHostKeyTrust>()));
        services.AddSingleton<SshTerminalSessions>();
        services.AddSingleton<SshTunnelRepository>();
        services.AddSingleton<SshTunnelManager>();
        services.AddSingleton<TunnelPrompts, DialogTunnelPrompts>();
        services.AddTransient<PortForwardingViewModel>();
        // BundledRclone is resolved once. DriveMounts then takes its LocatePath and
        // WhyNoneCanBeUsed methods as delegates, so the mounter asks it each time it needs them.
        services.AddSingleton(provider => BundledRclone.ForThisInstall(
            provider.GetRequiredService<ILogger<BundledRclone>>()));
        // Mount records are kept under a drives folder inside the application data directory.
        // Positional arguments must follow DriveMounts' constructor order.
        services.AddSingleton(provider => new DriveMounts(
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ICredentialStore>(),
            provider.GetRequiredService<ConnectionProviderFactory>(),
            new RcloneDriveMounter(DrivePlatforms.Current, SystemProcessLauncher.Instance, AppDataPaths.GetLogsDirectory(), findRclone: provider.GetRequiredService<BundledRclone>().LocatePath, whyNoRclone: provider.GetRequiredService<BundledRclone>().WhyNoneCanBeUsed),
            new DriveMountRecords(Path.Combine(AppDataPaths.GetApplicationDataDirectory(), "drives")),
            DriveMounts.DefaultMountRoot,
            provider.GetRequiredService<ILogger<DriveMounts>>(),
            DriveAutostart.ForThisPlatform(),
            MountDrivesCommand.ForThisProcess(),
            provider.GetRequiredService<SystemNotifications>(),
            null,
            DriveShortcuts.ForThisPlatform(),
            AppDataPaths.GetKnownHostsPath()));
        services.AddSingleton<IConnectionCreation, StoredConnectionCreation>();
        // The test uses the shared reachability assessor and host-key trust, so its results follow
        // the same rules as real connections.
        services.AddSingleton<ConnectionTest>(provider => ProviderConnectionTest.WithConnectivityCheck(
            provider.GetRequiredService<ILogger<ProviderConnectionTest>>(),
            provider.GetRequiredService<ReachabilityAssessor>(),
            provider.GetRequiredService<SshHostKeyTrust>()));
        services.AddSingleton<LocalFilePicker, DialogLocalFilePicker>();
        // The OAuth client set is built once from this build and shared with the browser sign-in.
        services.AddSingleton(_ => BuiltInOAuthClients.FromThisBuild());
        services.AddSingleton<ConnectionSignIn>(provider => new BrowserConnectionSignIn(
            provider.GetRequiredService<ILogger<BrowserConnectionSignIn>>(),
            provider.GetRequiredService<BuiltInOAuthClients>()));
        services.AddSingleton<AddConnectionPrompts, DialogAddConnectionPrompts>();
        services.AddSingleton<IWorkspaceManagement, StoredWorkspaceManagement>();
        services.AddSingleton<WorkspacePrompts, DialogWorkspacePrompts>();
        services.AddSingleton<OnboardingPrompts, DialogOnboardingPrompts>();
        services.AddSingleton<FirstRunOnboarding>();
        services.AddSingleton<IConnectionEditing, StoredConnectionEditing>();
        services.AddSingleton<SshCredentialManager>();
        services.AddSingleton<ConnectionCredentialManager>();
        services.AddSingleton<ConnectionEditPrompts, DialogConnectionEditPrompts>();
        services.AddSingleton<PendingConflicts>();
        services.AddSingleton<ConflictPreviewSource>(_ => new LocalFileConflictPreviewSource());
        services.AddSingleton<ConflictResolutionPrompts, DialogConflictResolutionPrompts>();
        services.AddSingleton<ConflictResolutionActions, ProviderConflictResolutionActions>();
        services.AddSingleton<ConflictResolutions>();
        services.AddSingleton<TransferQueueRepository>();
        // Transfer state is persisted through the queue state store. TransferEngine receives it as
        // its stateStore.
        services.AddSingleton<ITransferStateStore, TransferQueueStateStore>();
        services.AddSingleton<ITransferFileStore>(_ => new LocalTransferFileStore());
        // CredentialReadiness wraps the single vault. Its BecameLocked event is what the device
        // stores below subscribe to.
        services.AddSingleton(provider => new CredentialReadiness(provider.GetRequiredService<CredentialVault>()));
        // The device identity and the trusted-device roster both forget what they hold once the vault locks.
        services.AddSingleton(provider =>
        {
            var identities = new DeviceIdentityStore(provider.GetRequiredService<ICredentialStore>());
            // The handler starts ForgetAsync and discards the task, so raising BecameLocked
            // doesn't wait for forgetting to finish. It subscribes only once this singleton is
            // first resolved, and only once per provider.
            provider.GetRequiredService<CredentialReadiness>().BecameLocked += (_, _) => _ = identities.ForgetAsync();
            return identities;
        });
        services.AddSingleton(provider =>
        {
            var trusted = new TrustedDeviceStore(provider.GetRequiredService<ICredentialStore>());
            provider.GetRequiredService<CredentialReadiness>().BecameLocked += (_, _) => _ = trusted.ForgetAsync();
            return trusted;
        });
        services.AddSingleton<DevicePairingPrompts, DialogDevicePairingPrompts>();
        // The port 47827 here is also the fallback advertised by LanDiscovery, so the two literals
        // must change together. Incoming pairing connections are filtered by LanAddressPolicy
        // before the approver prompts run.
        services.AddSingleton(provider => new DevicePairing(
            provider.GetRequiredService<DeviceIdentityStore>(),
            provider.GetRequiredService<TrustedDeviceStore>(),
            new DevicePairingOptions
            {
                DeviceName = Environment.MachineName,
                AcceptConnectionsFrom = address => LanAddressPolicy.IsAllowed(address),
                Port = 47827
            },
            approver: provider.GetRequiredService<DevicePairingPrompts>()));
        services.AddSingleton<SharingGrantRepository>();
        services.AddSingleton<SnippetRepository>();
        services.AddSingleton<SnippetLibrary>();
        services.AddSingleton<SnippetPrompts, DialogSnippetPrompts>();
        // One runner serves the snippets page and the terminal's snippets panel.
        services.AddSingleton(provider => new SnippetRunner(
            provider.GetRequiredService<SnippetLibrary>(),
            provider.GetRequiredService<SnippetPrompts>(),
            provider.GetRequiredService<SystemClipboard>(),
            provider.GetRequiredService<ILogger<SnippetRunner>>()));
        // Forwards to the SharingGrantRepository singleton, so grant checks and the settings page
        // read the same store.
        services.AddSingleton<ISharingGrantStore>(provider => provider.GetRequiredService<SharingGrantRepository>());
        services.AddSingleton<SharingAuthorizer>();
        services.AddSingleton<SharingRequestAuthorizer>();
        services.AddSingleton<SharingInvitationRepository>();
        services.AddSingleton<SharedConnectionReferenceRepository>();
        services.AddSingleton<SharedConnectionAccessRepository>();
        // The locator takes delegates instead of instances. DeviceSharingService and LanDiscovery
        // are then built the first time the locator needs them, not when the provider factory
        // chain or the inbox builds the locator.
        services.AddSingleton(provider => new PairedDeviceLocator(
            () => provider.GetRequiredService<DeviceSharingService>(),
            () => provider.GetRequiredService<LanDiscovery>()));
        // Invitation transport is the same locator instance, not a separate object.
        services.AddSingleton<ISharingInvitationTransport>(provider => provider.GetRequiredService<PairedDeviceLocator>());
        services.AddSingleton<ConnectionSharingService>();
        services.AddSingleton<WorkspaceSharingService>();
        // New-connection sharing resolves to the WorkspaceSharingService singleton.
        services.AddSingleton<INewConnectionSharing>(provider => provider.GetRequiredService<WorkspaceSharingService>());
        services.AddSingleton(provider =>
        {
            // Resolved once when the inbox is built and captured by the notice callback below.
            var notifications = provider.GetRequiredService<SystemNotifications>();
            return new SharedConnectionInbox(
                provider.GetRequiredService<SharedConnectionReferenceRepository>(),
                provider.GetRequiredService<ILogger<SharedConnectionInbox>>(),
                notice =>
                {
                    // Each notice becomes an information notification. A notice that offers review
                    // also gets a review action and stays until the user dismisses it.
                    var request = NotificationRequest.Information(notice.Title, notice.Message);
                    if (notice.OffersReview)
                    {
                        // The prompts are resolved inside the callback on purpose.
                        // DialogSharingInvitationPrompts takes SharedConnectionInbox in its
                        // constructor, so resolving them while the inbox is being built would
                        // recurse.
                        var prompts = provider.GetRequiredService<SharingInvitationPrompts>();
                        request = request
                            .WithAction(SharingText.ReviewText, () => _ = prompts.ShowInvitationsAsync())
                            .UntilDismissed();
                    }
                    notifications.Show(request);
                },
                provider.GetRequiredService<PairedDeviceLocator>());
        });
        services.AddSingleton<SharingInvitationPrompts>(provider => new DialogSharingInvitationPrompts(
            provider.GetRequiredService<SharedConnectionInbox>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<ILogger<DialogSharingInvitationPrompts>>()));
        services.AddSingleton(provider => new DeviceSharingService(
            provider.GetRequiredService<DevicePairing>(),
            provider.GetRequiredService<DeviceIdentityStore>(),
            provider.GetRequiredService<TrustedDeviceStore>(),
            requestAuthorizer: provider.GetRequiredService<SharingRequestAuthorizer>()));
        // The broker authorizes requests and reaches connections through the shared provider
        // factory, gated on credential readiness. Its catalog lists what the repository holds.
        services.AddSingleton(provider => new ConnectionBroker(
            provider.GetRequiredService<SharingAuthorizer>(),
            new BrokeredConnectionProviderSource(
                provider.GetRequiredService<ConnectionRepository>(),
                provider.GetRequiredService<SharedConnectionProviderFactory>(),
                provider.GetRequiredService<CredentialReadiness>()),
            new RepositoryBrokeredConnectionCatalog(provider.GetRequiredService<ConnectionRepository>())));
        // The broker service checks trusted devices and sharing grants, and records access in
        // SharedConnectionAccessRepository.
        services.AddSingleton(provider => new ConnectionBrokerService(
            provider.GetRequiredService<ConnectionBroker>(),
            provider.GetRequiredService<TrustedDeviceStore>(),
            provider.GetRequiredService<ILogger<ConnectionBrokerService>>(),
            provider.GetRequiredService<CredentialReadiness>(),
            provider.GetRequiredService<SharingGrantRepository>(),
            provider.GetRequiredService<SharedConnectionAccessRepository>()));
        // Resolving discovery first resolves DevicePairing. ListeningPort is read only here, when
        // discovery is constructed.
        services.AddSingleton(provider => new LanDiscovery(new LanDiscoveryOptions
        {
            DeviceName = Environment.MachineName,
            // The advertisement names the port the pairing host listens on, or the fixed one when it has none.
            Port = provider.GetRequiredService<DevicePairing>().ListeningPort ?? 47827
        }));

        // Transfers open providers through the factory's ForTransfers path. sharedWithMe lets the
        // source resolve connections that another device shares with this one.
        services.AddSingleton(provider => new ConnectionTransferProviderSource(
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<SharedConnectionProviderFactory>().ForTransfers,
            credentialReadiness: provider.GetRequiredService<CredentialReadiness>(),
            sharedWithMe: provider.GetRequiredService<SharedConnectionReferenceRepository>()));
        services.AddSingleton<ITransferProviderSource>(provider => provider.GetRequiredService<ConnectionTransferProviderSource>());
        // Consumers of IConnectionProviderCache reach both the transfer source and the shared
        // factory through one object built from this two-element collection.
        services.AddSingleton<IConnectionProviderCache>(provider => new ConnectionProviderCaches(
        [
            provider.GetRequiredService<ConnectionTransferProviderSource>(),
            provider.GetRequiredService<SharedConnectionProviderFactory>()
        ]));
        services.AddSingleton<UploadSessionRepository>();
        // The protector works on the vault's shared credential store. Both the protected store and
        // the janitor below take this same protector with the same repository.
        services.AddSingleton(provider => new UploadSessionProtector(provider.GetRequiredService<ICredentialStore>()));
        services.AddSingleton<IUploadSessionStore>(provider => new ProtectedUploadSessionStore(
            provider.GetRequiredService<UploadSessionRepository>(),
            provider.GetRequiredService<UploadSessionProtector>()));
        services.AddSingleton(provider => new UploadSessionJanitor(
            provider.GetRequiredService<UploadSessionRepository>(),
            provider.GetRequiredService<UploadSessionProtector>(),
            provider.GetRequiredService<ITransferProviderSource>(),
            provider.GetRequiredService<ILogger<UploadSessionJanitor>>(),
            provider.GetRequiredService<CredentialReadiness>()));
        // One bandwidth object is shared by TransferEngine, StoredTransferBandwidth and the log
        // recorder's Bandwidth feed.
        services.AddSingleton<TransferBandwidth>(_ => new TransferBandwidth());
        services.AddSingleton<StoredTransferBandwidth>();
        // The engine receives the shared retry policy and the runner built on it, so retry
        // decisions and connectivity waits share one configuration.
        services.AddSingleton(provider => new TransferEngine(
            provider.GetRequiredService<ITransferProviderSource>(),
            provider.GetRequiredService<ITransferFileStore>(),
            stateStore: provider.GetRequiredService<ITransferStateStore>(),
            retryPolicy: provider.GetRequiredService<RetryPolicy>(),
            retryRunner: provider.GetRequiredService<ITransferRetryRunner>(),
            uploadSessions: provider.GetRequiredService<IUploadSessionStore>(),
            bandwidth: provider.GetRequiredService<TransferBandwidth>()));
        // The queue controller wraps the engine singleton. Activity, sync, notifications and
        // cross-connection transfers all use this one controller.
        services.AddSingleton<TransferQueueController>(provider =>
            new TransferEngineQueueController(provider.GetRequiredService<TransferEngine>(), queueRepository: provider.GetRequiredService<TransferQueueRepository>()));
        // tunnels is passed by name, so cleanup after a connection is removed can reach the SSH
        // tunnel manager as well as the transfer queue.
        services.AddSingleton(provider => new RemovedConnectionTransfers(
            provider.GetRequiredService<TransferQueueController>(),
            provider.GetRequiredService<TransferQueueRepository>(),
            provider.GetRequiredService<ILogger<RemovedConnectionTransfers>>(),
            provider.GetRequiredService<CrossConnectionTransfers>(),
            tunnels: provider.GetRequiredService<SshTunnelManager>()));
        // Recovery reads the persisted queue and resubmits through the same engine. It consults
        // credential readiness and the shared file store.
        services.AddSingleton(provider => new TransferRecovery(
            provider.GetRequiredService<TransferQueueRepository>(),
            provider.GetRequiredService<TransferEngine>(),
            provider.GetRequiredService<ILogger<TransferRecovery>>(),
            credentialReadiness: provider.GetRequiredService<CredentialReadiness>(),
            crossConnection: provider.GetRequiredService<CrossConnectionTransfers>(),
            files: provider.GetRequiredService<ITransferFileStore>()));
        services.AddSingleton<InterruptedTransferPrompts, DialogInterruptedTransferPrompts>();
        // At startup, recovery, the prompts, the upload-session janitor and system notifications
        // all run through the same instances as the rest of the app.
        services.AddSingleton(provider => new InterruptedTransfersAtStartup(
            provider.GetRequiredService<TransferRecovery>(),
            provider.GetRequiredService<InterruptedTransferPrompts>(),
            provider.GetRequiredService<ILogger<InterruptedTransfersAtStartup>>(),
            provider.GetRequiredService<CredentialReadiness>(),
            provider.GetRequiredService<UploadSessionJanitor>(),
            provider.GetRequiredService<SystemNotifications>()));
        // The scheduler drives retries through the same recovery and engine singletons.
        services.AddSingleton(provider => new TransferRetryScheduler(
            provider.GetRequiredService<TransferRecovery>(),
            provider.GetRequiredService<TransferEngine>(),
            provider.GetRequiredService<ILogger<TransferRetryScheduler>>()));
        services.AddSingleton(_ => SyncSessionOptions.Default);
        // The sync session checks connectivity with the probe directly, not through the gate, and
        // works over the shared cached item store.
        services.AddSingleton(provider => new SyncSession(
            provider.GetRequiredService<CachedStorageItemStore>(),
            provider.GetRequiredService<IConnectivityProbe>(),
            provider.GetRequiredService<SyncSessionOptions>()));
        // Sync runs need the baseline recorder, which in turn needs CrossConnectionTransfers. All
        // of these resolve lazily, so their registration order doesn't matter.
        services.AddSingleton(provider => new SyncRuns(
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ConnectionProviderFactory>(),
            provider.GetRequiredService<SyncSession>(),
            provider.GetRequiredService<TransferQueueController>(),
            provider.GetRequiredService<ConflictResolutions>(),
            provider.GetRequiredService<PendingConflicts>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<ILogger<SyncRuns>>(),
            features: provider.GetRequiredService<IFeatureGate>(),
            transferRepository: provider.GetRequiredService<TransferQueueRepository>(),
            baselineRecorder: provider.GetRequiredService<SyncBaselineRecorder>()));
        // Staged files for transfers between two connections go under the transfer staging
        // directory in app data.
        services.AddSingleton(provider => new CrossConnectionTransfers(
            provider.GetRequiredService<TransferQueueController>(),
            AppDataPaths.GetTransferStagingDirectory(),
            provider.GetRequiredService<ILogger<CrossConnectionTransfers>>(),
            provider.GetRequiredService<CachedListingService>(),
            provider.GetRequiredService<TransferQueueRepository>()));
        // IsStagedLeg is passed as a method group from the CrossConnectionTransfers singleton, so
        // the baseline recorder can tell staging legs apart from ordinary transfers.
        services.AddSingleton(provider => new SyncBaselineRecorder(
            provider.GetRequiredService<TransferQueueController>(),
            provider.GetRequiredService<CachedStorageItemStore>(),
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ILogger<SyncBaselineRecorder>>(),
            isStagedLeg: provider.GetRequiredService<CrossConnectionTransfers>().IsStagedLeg));
        services.AddSingleton<SyncPrompts, DialogSyncPrompts>();
        services.AddSingleton<SyncGestures>();
        services.AddSingleton(_ => SyncScheduleOptions.Default);
        // The schedule is built from default options. StoredSyncSchedule and SyncScheduler share
        // this one instance.
        services.AddSingleton(provider => new SyncSchedule(provider.GetRequiredService<SyncScheduleOptions>()));
        services.AddSingleton<StoredSyncSchedule>();
        services.AddSingleton(provider => new SyncScheduler(
            provider.GetRequiredService<SyncRuns>(),
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<ILogger<SyncScheduler>>(),
            provider.GetRequiredService<SyncSchedule>(),
            credentialReadiness: provider.GetRequiredService<CredentialReadiness>()));
        services.AddSingleton(_ => NotificationOptions.Default);
        services.AddSingleton<InstanceActivation>();
        // A platform-specific notifier, created once with the app's logger factory.
        services.AddSingleton(provider => SystemNotifier.ForThisPlatform(provider.GetRequiredService<ILoggerFactory>()));
        // This single notifications object is shared by the sharing inbox, DriveMounts,
        // interrupted-transfer startup, operation notifications and the notification center.
        services.AddSingleton(provider => new SystemNotifications(
            provider.GetRequiredService<SystemNotifier>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<NotificationOptions>(),
            logger: provider.GetRequiredService<ILogger<SystemNotifications>>()));
        // Given the same IsStagedLeg check as the baseline recorder, so both classify staged legs
        // the same way.
        services.AddSingleton(provider => new OperationNotifications(
            provider.GetRequiredService<SystemNotifications>(),
            provider.GetRequiredService<TransferQueueController>(),
            provider.GetRequiredService<ILogger<OperationNotifications>>(),
            provider.GetRequiredService<SyncScheduler>(),
            provider.GetRequiredService<SyncGestures>(),
            provider.GetRequiredService<ConflictResolutions>(),
            isStagedLeg: provider.GetRequiredService<CrossConnectionTransfers>().IsStagedLeg));
        // Unlike the transient view models around it, the notification center is a singleton, so
        // every resolution returns the same instance.
        services.AddSingleton(provider => new NotificationCenterViewModel(
            provider.GetRequiredService<SystemNotifications>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<SystemClipboard>(),
            logger: provider.GetRequiredService<ILogger<NotificationCenterViewModel>>()));
        services.AddTransient<CredentialVaultStatusViewModel>();
        services.AddTransient<SyncStatusViewModel>();
        // The OpenSessions delegate resolves the broker service on each call and reads its current
        // sessions, rather than capturing them when the reader is built.
        services.AddSingleton(provider => new SharedResourcesReader(
            provider.GetRequiredService<SharedConnectionReferenceRepository>(),
            provider.GetRequiredService<SharingGrantRepository>(),
            provider.GetRequiredService<SharingInvitationRepository>(),
            provider.GetRequiredService<ConnectionRepository>(),
            provider.GetRequiredService<TrustedDeviceStore>(),
            provider.GetRequiredService<ILogger<SharedResourcesReader>>(),
            provider.GetRequiredService<SharedConnectionAccessRepository>(),
            provider.GetRequiredService<PairedDeviceLocator>(),
            () => provider.GetRequiredService<ConnectionBrokerService>().OpenSessions,
            provider.GetRequiredService<ConnectionSharingService>(),
            provider.GetRequiredService<SharedConnectionInbox>()));
        // Transient, so each page gets a new view model over the shared reader and invitation
        // prompts.
        services.AddTransient(provider => new SharedResourcesViewModel(
            provider.GetRequiredService<SharedResourcesReader>(),
            provider.GetRequiredService<IUiDispatcher>(),
            provider.GetRequiredService<ILogger<SharedResourcesViewModel>>(),
            provider.GetRequiredService<SharingInvitationPrompts>()));
        services.AddTransient<SidebarViewModel>();
        services.AddTransient<FileListViewModel>();
        services.AddTransient<ContentViewModel>();
        // Each call of the factory builds a new FileListViewModel and hands it to
        // ContentViewModel. ActivatorUtilities fills the matching constructor parameter with it
        // and resolves the rest from the provider captured here.
        services.AddSingleton<Func<ContentViewModel>>(provider => () => ActivatorUtilities.CreateInstance<ContentViewModel>(
            provider, ActivatorUtilities.CreateInstance<FileListViewModel>(provider)));
        services.AddTransient<TransferQueueViewModel>();
        services.AddTransient<UpdateBannerViewModel>();
        services.AddSingleton<TerminalPreferences>();
        services.AddSingleton<StoredTerminalPreferences>();
        services.AddSingleton<TerminalSessionStore>();
        services.AddSingleton<ShellSessionStore>();
        services.AddSingleton<StoredDashboardWidgets>();

        // PtyTerminalSessions isn't registered itself. It is built by ActivatorUtilities and
        // wrapped so terminal activity reaches ApplicationLog.
        services.AddSingleton<TerminalSessions>(provider => new LoggedTerminalSessions(
            ActivatorUtilities.CreateInstance<PtyTerminalSessions>(provider),
            provider.GetRequiredService<ApplicationLog>()));
        // Transient, so each resolution builds a new main view model and new instances of any
        // transient view models it asks for.
        services.AddTransient<MainViewModel>();
        return services;
    }

    /// <summary>
    /// Each call of the returned delegate queries the repository. An unknown id yields null; a
    /// found connection yields its label from ConnectionName.LabelFor.
    /// </summary>
    internal static Func<Guid, CancellationToken, Task<string?>> ConnectionLabelReader(ConnectionRepository connections)
        => async (connectionId, cancellationToken) =>
            await connections.FindConnectionAsync(connectionId, cancellationToken) is { } connection
                ? ConnectionName.LabelFor(connection) : null;

    /// <summary>The protocol behind each tracked connection.</summary>
    internal static Func<CancellationToken, Task<IReadOnlyDictionary<Guid, ProviderType>>> ConnectionProviderReader(
        ConnectionRepository connections)
        => async cancellationToken => (await connections.ListConnectionsAsync(cancellationToken))
            .ToDictionary(summary => summary.Id, summary => summary.ProviderType);

    private static string? ThisBuildsVersion()
        => typeof(AppServices).Assembly.GetName().Version?.ToString();
}
