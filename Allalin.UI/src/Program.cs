using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Drives;
using Allalin.UI.Localization;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        StartupTimeline.Mark("main");
        LoggingConfiguration.Initialize();
        StartupTimeline.Mark("logging");

        try
        {
            Log.Information("Allalin starting");
            // The sign-in check is looked for anywhere in the arguments and runs before the
            // single-instance decision, so it can run while another copy of Allalin is open.
            if (Array.IndexOf(args, "--check-sign-in") >= 0)
            {
                // Checks the built-in OAuth clients' sign-in without opening a window, and exits with
                // the result.
                using var checkServices = AppServices.Build();
                // This blocks on the asynchronous check because Main is synchronous. The check
                // writes its result to standard output, not to a window.
                int exitCode = SignInSelfCheck.RunAsync(
                    Console.Out,
                    checkServices.GetRequiredService<BuiltInOAuthClients>(),
                    checkServices.GetRequiredService<ILogger<BrowserConnectionSignIn>>()).GetAwaiter().GetResult();
                // Setting the exit code instead of calling Environment.Exit lets the finally
                // blocks run, so the container is disposed and the log is flushed.
                Environment.ExitCode = exitCode;
                return;
            }

            // Only the instance that holds the lock runs the Transfer Queue, the sync sweeps and the
            // watchers, so two launches never run the queue twice. It runs before the service
            // container exists, so it uses the data folder paths straight.
            var instance = DecideInstance(mountDrivesOnly: Array.IndexOf(args, "--mount-drives") >= 0);
            try
            {
                // Only two kinds of launch go further: the owner, and a headless remount. Every
                // other role has handed over or could not be sure, and it exits without building
                // the main container.
                if (!instance.OwnsTransfersAndSync && instance.Role != InstanceRole.HeadlessRemount)
                {
                    ReportOtherInstance(instance.Role);
                    return;
                }

                StartupTimeline.Mark("instance");
                // The container is disposed at the end of this try block, before the finally block
                // releases the instance lock. So the services are gone before another launch can
                // take ownership.
                using var services = AppServices.Build();
                StartupTimeline.Mark("container");
                // Migration runs before anything that reads or writes the database, which is every
                // step below. If it throws, the launch ends through the outer catch.
                AppDatabase.Migrate(services);
                StartupTimeline.Mark("database");
                Log.Information("Local database ready at {DatabasePath}", AppDataPaths.GetDatabasePath());
                // Application Logs start before the vault report and every background service, so
                // their events can reach Application Logs and not only the log file.
                StartApplicationLogs(services);
                StartupTimeline.Mark("application logs");
                ReportCredentialVault(services);
                StartupTimeline.Mark("vault");

                // A headless remount returns before any instance commands, preferences, telemetry
                // or sync are set up.
                if (instance.Role == InstanceRole.HeadlessRemount)
                {
                    // Nothing is subscribed, nothing is synced, and no window ever opens.
                    RemountDrives(services);
                    Log.Information("Allalin drive remount finished");
                    RecordShuttingDown(services);
                    return;
                }

                // Other launches are answered only after the container and database are ready,
                // because a request from them may remount drives through these services.
                AnswerOtherLaunches(instance, services);
                StartTelemetryOutbox(services);
                StartupTimeline.Mark("telemetry outbox");
                // Telemetry, language, style and appearance are restored before the window is
                // built, so the first view model and the first frame already use the stored
                // choices.
                RestoreTelemetryPreference(services);
                RestoreLanguagePreference(services);
                RestoreStylePreference(services);
                RestoreAppearancePreference(services);
                RestoreTerminalPreferences(services);
                RestoreCredentialLockTimeout(services);
                StartupTimeline.Mark("preferences");
                // The recorder can be null when subscribing failed. Setting changes are then not
                // recorded, and startup carries on.
                var recorder = StartApplicationLogRecorder(services);
                StartActivityLog(services);
                StartupTimeline.Mark("activity log");
                // The bandwidth limits are loaded before interrupted Transfers are read and before
                // sync starts, so the first Transfer already uses them.
                RestoreTransferBandwidth(services);
                ResumeInterruptedTransfers(services);
                StartSync(services);
                StartDriveMounts(services);
                StartUpdateCheck(services);
                StartDeviceIdentity(services);
                StartDevicePairing(services);
                StartLanDiscovery(services);
                StartupTimeline.Mark("background work started");
                // Setting changes start being recorded only after every stored preference has been
                // restored above. The values restored at startup are therefore not recorded as
                // changes.
                recorder?.StartRecordingSettingChanges();
                RecordStarted(services);
                // Crash capture is installed last, just before the window opens. A failure earlier
                // in startup only reaches the outer Fatal log line.
                var crashCapture = StartCrashCapture(services);
                try
                {
                    // This call blocks until the desktop lifetime ends. Everything after it is the
                    // normal shutdown path.
                    BuildAvaloniaApp(services).StartWithClassicDesktopLifetime(args);
                }
                catch (Exception exception)
                {
                    // The crash is recorded before it is rethrown, so the crash report and this
                    // launch's "terminated unexpectedly" line both survive.
                    crashCapture.Capture(exception, isFatal: true);
                    throw;
                }

                // Shutdown is recorded in Application Logs before telemetry is flushed. Each of
                // these steps has its own time limit, so a slow one cannot keep the process open
                // for long.
                RecordShuttingDown(services);
                FlushTelemetry(services);
                Log.Information("Allalin exited normally");
            }
            finally
            {
                // The instance is disposed last on every path, including the early returns and
                // rethrows, so the single-instance lock is released only when this launch is done.
                instance?.Dispose();
            }
        }
        catch (Exception exception)
        {
            // The exception is logged as Fatal and then rethrown, so the process still ends with
            // an unhandled exception.
            Log.Fatal(exception, "Allalin terminated unexpectedly");
            throw;
        }
        finally
        {
            // This runs even after a rethrow, so buffered log events reach the file before the
            // process ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Decides whether this launch owns the Transfer Queue, and says in the log when the owner
    /// cannot be reached by other launches.
    /// </summary>
    private static InstanceLaunch DecideInstance(bool mountDrivesOnly)
    {
        // This blocks on the asynchronous decision because no service container or synchronization
        // context exists yet. The lock, channel and remount paths come straight from AppDataPaths.
        var instance = InstanceLaunch.DecideAsync(
            mountDrivesOnly,
            AppDataPaths.GetInstanceLockPath(),
            AppDataPaths.GetInstanceChannelPath(),
            AppDataPaths.GetDriveRemountLockPath(),
            SingleInstanceGuard.DefaultHandOffTimeout).GetAwaiter().GetResult();

        // The pattern matches only a non-null guard that is not listening. An owner without a
        // guard gets no warning.
        if (instance.Role == InstanceRole.Owner && instance.Guard is { IsListening: false })
        {
            Log.Warning("Single instance: this instance owns the Transfer Queue, but another launch cannot " +
                "reach it to bring it forward");
        }

        return instance;
    }

    /// <summary>
    /// Says in the log why this launch is going no further. A launch that handed over is only saying
    /// Allalin was already open; a launch that could not be sure about either side must also tell
    /// the person, so it does not read to them as Allalin having decided not to start.
    /// </summary>
    private static void ReportOtherInstance(InstanceRole role)
    {
        switch (role)
        {
            case InstanceRole.HandedOff:
                // A handed-over launch only logs, because the running instance brings its own
                // window forward.
                Log.Information("Single instance: Allalin is already running, so this launch handed over to it and exits");
                break;
            case InstanceRole.RemountAlreadyRunning:
                Log.Information("Single instance: another Allalin process is already putting the drives back, so this one exits");
                break;
            // Every other role lands here, including a role added to the enum later. Such a role
            // logs a warning and shows the already-open notification.
            default:
                Log.Warning("Single instance: Allalin is already running but did not answer, so this launch exits without starting a second Transfer Queue");
                TellThePersonAllalinIsAlreadyOpen();
                break;
        }
    }

    /// <summary>
    /// Opens no window, so it establishes its own language from the stored preference before it speaks,
    /// and waits for the notification to be delivered before the launch shuts down.
    /// </summary>
    private static void TellThePersonAllalinIsAlreadyOpen()
    {
        try
        {
            // This launch never built the main container, so it builds a short-lived one of its
            // own just to read the language and show the notification. The container is disposed
            // when the method returns.
            using var services = AppServices.Build();
            // The language is restored first so that the title and message below are produced in
            // the stored language.
            RestoreLanguagePreference(services);

            var notifications = services.GetRequiredService<SystemNotifications>();
            notifications.Show(NotificationRequest.Information(AlreadyOpenTitle, AlreadyOpenMessage));

            // The process exits as soon as this returns, and a notification still in flight is cancelled with it.
            notifications.DeliveriesInFlight.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Allalin could not tell the person it is already open");
        }
    }

    /// <summary>
    /// These are properties and not fields, so each read translates again with the language current
    /// at that moment.
    /// </summary>
    internal static string AlreadyOpenTitle => Localized.Of("Allalin is already open");

    internal static string AlreadyOpenMessage =>
        Localized.Of("Allalin is already running on this computer. Switch to its window instead of opening another one.");

    /// <summary>
    /// The single-instance lock is held for the whole process, so this is the only place other launches
    /// can reach it from. <see cref="InstanceActivation"/> folds every request into the one window.
    /// </summary>
    private static void AnswerOtherLaunches(InstanceLaunch launch, IServiceProvider services)
    {
        var guard = launch.Guard;
        // With no guard, nothing can reach this instance, and requests from other launches go
        // unanswered.
        if (guard is null)
        {
            return;
        }

        var activation = services.GetRequiredService<InstanceActivation>();
        // The handler is attached for the life of the process and is never removed.
        guard.CommandReceived += (_, request) =>
        {
            switch (request.Command)
            {
                case InstanceCommand.Activate:
                    Log.Information("Single instance: another launch asked this window to come forward");
                    activation.Request();
                    break;
                case InstanceCommand.MountDrives:
                    Log.Information("Single instance: a login item asked this instance to put the drives back");
                    // A null attempt count here, unlike the single attempt used at startup, leaves
                    // the number of attempts to DriveMounts. The remount lock still keeps this
                    // from overlapping another remount.
                    RemountDrivesUnderLock(services, attempts: null);
                    break;
            }
        };
    }

    private static void StartTelemetryOutbox(IServiceProvider services)
    {
        // Opening the outbox runs this machine's sealed deliveries and reports a crash a previous
        // run left behind, so it is started with the rest of the background work rather than lazily.
        services.GetRequiredService<TelemetryOutbox>();
    }

    /// <summary>
    /// Resolves the crash capture and puts it in front of the process's exit paths.
    /// </summary>
    private static TelemetryCrashHandler StartCrashCapture(IServiceProvider services)
    {
        var handler = services.GetRequiredService<TelemetryCrashHandler>();
        // The handler is returned as well, so the window's own failure can be captured with
        // isTerminating set before it is rethrown.
        handler.Install();
        return handler;
    }

    /// <summary>
    /// Gives the last batch of telemetry one bounded turn to leave this machine, so a slow or broken
    /// connection cannot hold the process open.
    /// </summary>
    private static void FlushTelemetry(IServiceProvider services)
    {
        var telemetry = services.GetRequiredService<TelemetryService>();
        // Nothing is flushed when collection is off, so a launch with telemetry turned off never
        // sends anything at shutdown.
        if (!telemetry.CanCollect)
        {
            return;
        }

        try
        {
            // The deadline comes from the telemetry options. When it expires, the flush is
            // cancelled, and the resulting exception is logged as a warning below.
            using var deadline = new CancellationTokenSource(telemetry.Options.ShutdownTimeout);
            telemetry.FlushAsync(deadline.Token).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The last batch of telemetry could not be sent before exit");
        }
    }

    /// <summary>
    /// Names what the last shutdown interrupted without starting anything. It runs in the background
    /// because reading every state file is per-Transfer work; a Transfer is never resumed on a
    /// person's behalf, and the choice stays theirs once they see the queue.
    /// </summary>
    private static void ResumeInterruptedTransfers(IServiceProvider services)
    {
        var recovery = services.GetRequiredService<TransferRecovery>();
        var resumption = services.GetRequiredService<InterruptedTransfersAtStartup>();
        // The engine is reported Running before the interrupted Transfers are read, because the
        // reading goes on in the background.
        ReportService(services, "Transfer engine", ApplicationServiceState.Running);
        // The continuation runs only when reading completed. If it faults or is cancelled, the
        // sweep, the History prune and automatic retries are all skipped for this launch.
        resumption.Start().ContinueWith(
            preparing =>
            {
                // Reading Result cannot block here, because the continuation runs only after the
                // task ran to completion.
                Log.Information("Transfer queue: {InterruptedCount} Transfers interrupted by the last shutdown wait for a choice to resume or cancel them",
                    preparing.Result.Count);
                SweepAbandonedUploadSessions(services);
                // What has been sitting in History past its retention is taken out once, as this
                // launch begins.
                recovery.PruneHistoryAsync();
                // Automatic retries are started only once the interrupted Transfers have been read.
                try
                {
                    // The retry scheduler gets its own try, so a failure here is logged as a
                    // warning and does not fault the continuation.
                    services.GetRequiredService<TransferRetryScheduler>().Start();
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Automatic transfer retry could not be started, so a failed Transfer waits to be retried by hand");
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
        Log.Information("Transfer queue: reading interrupted Transfers in the background");
    }

    /// <summary>
    /// Cancels upload sessions a previous launch left behind. Fire-and-forget, and after the
    /// interrupted Transfers are read.
    /// </summary>
    private static void SweepAbandonedUploadSessions(IServiceProvider services)
    {
        UploadSessionJanitor janitor;
        try
        {
            // Resolving the janitor is guarded separately, so a failure to build it is reported as
            // "could not be looked for" rather than as a failed sweep.
            janitor = services.GetRequiredService<UploadSessionJanitor>();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Abandoned upload sessions could not be looked for");
            return;
        }

        // The sweep is not awaited. Its exceptions are caught inside the task so they are never
        // unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                var cleared = await janitor.SweepAsync().ConfigureAwait(false);
                Log.Information("Upload sessions: {ClearedCount} abandoned sessions cancelled", cleared);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Abandoned upload sessions could not be cancelled, so they are tried again next launch");
            }
        });
    }

    /// <summary>
    /// Puts the drives set to be mounted back for a launch that opens no window, and waits for the
    /// notifications it raised before the process exits.
    /// </summary>
    private static void RemountDrives(IServiceProvider services)
    {
        try
        {
            // The headless remount blocks until every drive has been tried, since no window keeps
            // the process alive afterwards.
            var statuses = services.GetRequiredService<DriveMounts>().RemountAllAsync().GetAwaiter().GetResult();
            // For example, three drives with two mounted are logged as "2 of 3 mounted".
            Log.Information("Drives: {Mounted} of {Count} mounted",
                statuses.Count(status => status.IsMounted), statuses.Count);
            // A launch that mounted a drive waits for the banner to be delivered before exiting.
            services.GetRequiredService<SystemNotifications>().DeliveriesInFlight.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The drives set to be mounted could not be put back");
        }
    }

    /// <summary>
    /// Puts the drives set to be mounted back in the background, with one attempt, under the remount lock.
    /// </summary>
    private static void StartDriveMounts(IServiceProvider services) =>
        RemountDrivesUnderLock(services, attempts: 1);

    /// <summary>
    /// Mounts the set-to-mount drives, but only while this process holds the remount lock. A launch
    /// that cannot take the lock is told another process is already on the job.
    /// </summary>
    private static void RemountDrivesUnderLock(IServiceProvider services, int? attempts)
    {
        DriveMounts drives;
        ExclusiveFileLock? remount;
        try
        {
            // A null result means another process holds the lock. The lock is not waited for.
            remount = ExclusiveFileLock.TryAcquire(AppDataPaths.GetDriveRemountLockPath());
            if (remount is null)
            {
                Log.Information("Drives: another Allalin process is already putting the drives back");
                // When another process holds the lock, the state is still reported as Running,
                // because the drives are being put back, just not by this process.
                ReportService(services, "Drive mounts", ApplicationServiceState.Running);
                return;
            }

            drives = services.GetRequiredService<DriveMounts>();
            // The remount runs on the thread pool. The continuation below takes no continuation
            // options, so it runs whether the remount faulted, was cancelled or finished.
            _ = Task.Run(() => drives.RemountAllAsync(attempts: attempts))
                .ContinueWith(
                    task =>
                    {
                        // The lock is released on every path, including the one where the mount
                        // work itself faulted.
                        remount.Dispose();
                        // Only a fault is reported as Degraded. A cancelled remount releases the
                        // lock with nothing logged.
                        if (task.IsFaulted)
                        {
                            Log.Warning(task.Exception, "The drives set to be mounted could not be put back");
                            ReportService(services, "Drive mounts", ApplicationServiceState.Degraded,
                                "The drives set to be mounted could not be put back");
                        }
                    },
                    TaskScheduler.Default);
            // Running is reported as soon as the remount is queued, before any drive has mounted.
            // A later fault replaces it with Degraded.
            ReportService(services, "Drive mounts", ApplicationServiceState.Running);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Drive mounting could not be started, so no drive is put back this session");
            ReportService(services, "Drive mounts", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    /// <summary>
    /// The check reaches out to the release service and waits on a timer after that, so it is begun
    /// here rather than by a view - a check that only ran beneath the home screen would never run in
    /// a session that went first to Transfers or Syncs.
    /// </summary>
    private static void StartUpdateCheck(IServiceProvider services)
    {
        try
        {
            // Start only begins the check. Any failure after it returns happens inside
            // UpdateAvailability, not in this catch.
            services.GetRequiredService<UpdateAvailability>().Start();
            Log.Information("Update check: started in the background");
            ReportService(services, "Update check", ApplicationServiceState.Running);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The update check could not be started, so this launch will not know about newer versions");
            ReportService(services, "Update check", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    /// <summary>
    /// Loads this installation's device identity once, as it is needed for device pairing, and creates
    /// it if it does not exist yet. The work runs in the background because the first launch generates
    /// a key, which is no business of the startup path.
    /// </summary>
    private static void StartDeviceIdentity(IServiceProvider services)
    {
        var readiness = services.GetRequiredService<CredentialReadiness>();
        var identities = services.GetRequiredService<DeviceIdentityStore>();
        // The identity is reported as NotStarted until the background task finishes and reports
        // Running or Stopped.
        ReportService(services, "Device identity", ApplicationServiceState.NotStarted);
        _ = Task.Run(async () =>
        {
            try
            {
                // The identity is read only once the credential store is ready, because creating
                // or loading it needs the store.
                await readiness.WaitUntilReadyAsync().ConfigureAwait(false);
                // The returned identity is discarded; the call is made only so that the identity
                // is loaded or created now.
                await identities.GetPublicIdentityAsync().ConfigureAwait(false);
                Log.Information("Device identity: ready");
                ReportService(services, "Device identity", ApplicationServiceState.Running);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "This installation's device identity could not be loaded or created");
                ReportService(services, "Device identity", ApplicationServiceState.Stopped, exception.Message);
            }
        });
    }

    /// <summary>
    /// Starts listening for other Allalin devices' pairing requests, and starts sharing with the
    /// devices already paired. The listening port must be allowed by the user's own firewall.
    /// </summary>
    private static void StartDevicePairing(IServiceProvider services)
    {
        // A sharing permission kept beyond its device's removal from Trusted Devices would still apply
        // to it if that device were ever paired again under the same Device ID, so it is erased the
        // moment its pairing is broken.
        ForgetSharingGrantsOfRemovedDevices(services);

        try
        {
            var pairing = services.GetRequiredService<DevicePairing>();
            // Both link handlers are attached before StartListening, so the first incoming
            // connection is already reported.
            pairing.IncomingLinkFailed += (_, exception) =>
            {
                // A failed secure handshake is worth a warning; any other dropped connection is routine.
                var devicesFailedTrustedTransport = exception is AuthenticationException
                                                                  or PlatformNotSupportedException;
                if (devicesFailedTrustedTransport)
                {
                    Log.Warning(exception, "Device pairing: a nearby device could not set up a secure TLS 1.3 connection with this one");
                }
                else
                {
                    Log.Debug(exception, "Device pairing: an incoming connection was dropped");
                }
            };
            pairing.IncomingLinkRefused += (_, address) =>
                Log.Debug("Device pairing: refused a connection from {Address}, which is not on a private network", address.ToString());
            // The port comes back from StartListening, which is why the log line below can name
            // the port that is actually in use.
            var port = pairing.StartListening();
            Log.Information(
                "Device pairing: listening for other Allalin devices on TCP port {Port} on all interfaces; a firewall must allow it on private networks",
                port);
            var sharing = services.GetRequiredService<DeviceSharingService>();
            sharing.IncomingSessionFailed += (_, exception) =>
                Log.Debug(exception, "Device sharing: a session with a paired device failed");
            // The broker, inbox and connection sharing are attached before sharing starts, so none
            // of them misses the first session.
            services.GetRequiredService<ConnectionBrokerService>().Attach(sharing);
            services.GetRequiredService<SharedConnectionInbox>().Attach(sharing);
            services.GetRequiredService<ConnectionSharingService>().Attach(sharing);
            sharing.Start();
            ReportService(services, "Device pairing", ApplicationServiceState.Running);
        }
        catch (Exception exception)
        {
            // Pairing and listening both fail without losing everything else; the app still starts.
            Log.Warning(exception, "Device pairing could not start listening, so other devices cannot pair with or connect to this one this session");
            ReportService(services, "Device pairing", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    /// <summary>
    /// When a paired device is removed from Trusted Devices, every grant, invitation, shared
    /// connection and access record involving it is deleted there and then. A grant that outlived
    /// its pairing would silently apply the moment that Device ID was paired again.
    /// </summary>
    private static void ForgetSharingGrantsOfRemovedDevices(IServiceProvider services)
    {
        // The repositories are resolved once, here, so the Removed handler does not touch the
        // container each time a device is removed.
        var grants = services.GetRequiredService<SharingGrantRepository>();
        var invitations = services.GetRequiredService<SharingInvitationRepository>();
        var sharedWithThisDevice = services.GetRequiredService<SharedConnectionReferenceRepository>();
        var accessLog = services.GetRequiredService<SharedConnectionAccessRepository>();
        services.GetRequiredService<TrustedDeviceStore>().Removed += (_, deviceId) =>
            // The grants are removed on their own, so a failure with the rest never keeps them in place.
            _ = Task.Run(async () =>
            {
                try
                {
                    await grants.RemoveDeviceAsync(deviceId).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "The sharing permissions of a removed device could not be deleted; they no longer apply to it, even if it is paired again");
                }

                // The invitations, shared connections and access records share one try. If one of
                // them fails, the ones after it are skipped for this removal.
                try
                {
                    await invitations.RemoveDeviceAsync(deviceId).ConfigureAwait(false);
                    await sharedWithThisDevice.RemoveOwnerAsync(deviceId).ConfigureAwait(false);
                    await accessLog.RemoveDeviceAsync(deviceId).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "The sharing invitations to or from a removed device could not be deleted; they are never delivered or used under a new pairing");
                }
            });
    }

    /// <summary>
    /// Registers this device on the local network the way other Allalin desktops find each other, and
    /// starts browsing so that every other one on the same network appears on the Devices screen.
    /// </summary>
    private static void StartLanDiscovery(IServiceProvider services)
    {
        try
        {
            var discovery = services.GetRequiredService<LanDiscovery>();
            var connectionSharing = services.GetRequiredService<ConnectionSharingService>();
            // The DeviceChanged handler is attached before StartAsync, so a device found on the
            // first browse already triggers delivery.
            discovery.DeviceChanged += (_, change) =>
            {
                // A device leaving the network needs nothing more. One coming back may have been
                // unreachable while a request was waiting to be delivered, so the waiting
                // invitations are tried again rather than sitting until the next request.
                if (change.Kind == LanDeviceChangeKind.Lost)
                {
                    return;
                }

                // Each change starts its own delivery task, so several devices found at once can
                // run deliveries at the same time.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var delivered = await connectionSharing.DeliverPendingAsync().ConfigureAwait(false);
                        // A delivery that sends nothing is not logged, so routine discovery
                        // changes do not fill the log.
                        if (delivered > 0)
                        {
                            Log.Information("Delivered {Count} waiting sharing invitation(s) to paired devices", delivered);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Debug(exception, "Waiting sharing invitations could not be delivered; they are tried again when a device is next found");
                    }
                });
            };
            // Every state reported here replaces the NotStarted reported after StartAsync was
            // queued. Waiting for a private network still counts as Running.
            discovery.StateChanged += (_, change) =>
            {
                switch (change.State)
                {
                    case LanDiscoveryState.Running:
                        Log.Information("LAN discovery: advertising and browsing on private networks");
                        ReportService(services, "LAN discovery", ApplicationServiceState.Running);
                        break;
                    case LanDiscoveryState.NoPrivateNetwork:
                        Log.Information("LAN discovery: waiting for a private network");
                        ReportService(services, "LAN discovery", ApplicationServiceState.Running);
                        break;
                    case LanDiscoveryState.Unavailable:
                        Log.Warning(change.Error, "LAN discovery: mDNS is unavailable on this machine, retrying later");
                        ReportService(services, "LAN discovery", ApplicationServiceState.Degraded,
                            "mDNS is unavailable on this machine");
                        break;
                }
            };
            // Start is run on the thread pool and not awaited, so network setup does not hold up
            // the window.
            _ = Task.Run(async () =>
            {
                try
                {
                    await discovery.StartAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "LAN discovery could not be started, so other Allalin devices will not be found this session");
                    ReportService(services, "LAN discovery", ApplicationServiceState.Stopped, exception.Message);
                }
            });
            // NotStarted is reported after the start was queued. If the StateChanged handler has
            // already reported a state, this line can replace it.
            ReportService(services, "LAN discovery", ApplicationServiceState.NotStarted);
        }
        catch (Exception exception)
        {
            // The Devices screen still works from the paired list without discovery.
            Log.Warning(exception, "LAN discovery could not be started, so other Allalin devices will not be found this session");
            ReportService(services, "LAN discovery", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    private static void StartApplicationLogs(IServiceProvider services)
    {
        try
        {
            var log = services.GetRequiredService<ApplicationLog>();
            // Settings can lower the retention, so the stored choice is read before anything is pruned
            // by it.
            log.LoadSettingsAsync().GetAwaiter().GetResult();
            // The prune is not awaited, and any exception it throws is not observed.
            _ = Task.Run(() => log.PruneAsync());
            // Attached before any background service below starts, so an error while a service comes
            // up already reaches Application Logs rather than being missed.
            ApplicationLogSink.Shared.Attach(log);
            Log.Information("Application logs: on, keeping {Days} days", log.RetentionDays);
        }
        catch (Exception exception)
        {
            // Everything else still works; events only reach the log file this session.
            Log.Warning(exception, "Application logs could not be started, so application events are only written to the log file this session");
        }
    }

    /// <summary>
    /// Subscribes to the events other layers publish, once the services that publish them exist.
    /// A provider connection outlives the Settings screen, so it cannot be followed from there.
    /// </summary>
    private static ApplicationLogRecorder? StartApplicationLogRecorder(IServiceProvider services)
    {
        try
        {
            var recorder = services.GetRequiredService<ApplicationLogRecorder>();
            // Application logs are reported Running only once the recorder resolves. A failure
            // reports them as Degraded, not Stopped, because the sink is already attached.
            ReportService(services, "Application logs", ApplicationServiceState.Running);
            var credentialStore = services.GetRequiredService<CredentialVault>();
            ReportService(services, "Credential vault", ApplicationServiceState.Running);
            // The fallback is recorded in Application Logs here, in addition to the log file line
            // written by ReportCredentialVault.
            if (credentialStore.IsUsingFallback)
            {
                // Warning, not Error: this machine's own keyring is unavailable, which is not a
                // failure. The reason already names what it found.
                services.GetRequiredService<ApplicationLog>().Record(
                    ApplicationLogSeverity.Warning, ApplicationLogCategory.Security, "Credential Vault",
                    "vault.fallback",
                    "Credentials are kept in the encrypted vault file because this computer's own keyring is not available",
                    details: credentialStore.FallbackReason);
            }
            return recorder;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Application events could not be subscribed to, so only warnings and errors reach Application Logs this session");
            ReportService(services, "Application logs", ApplicationServiceState.Degraded, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Reports a background service's state where it is inspectable, swallowing a health registry
    /// that cannot be reached - the real work has already got as far as it could.
    /// </summary>
    private static void ReportService(IServiceProvider services, string name,
        ApplicationServiceState state, string? problem = null)
    {
        try
        {
            // GetService returns null when the health registry is not registered, and then nothing
            // is reported.
            services.GetService<ApplicationServiceHealth>()?.Report(name, state, problem);
        }
        catch (Exception exception)
        {
            // A failed report is kept at Debug level, so it never hides the service's own warning.
            Log.Debug(exception, "The health of {Service} could not be reported", name);
        }
    }

    /// <summary>
    /// One Information event a new install can be checked against: the launch is on the timeline,
    /// with what it runs on and how many background services reported.
    /// </summary>
    private static void RecordStarted(IServiceProvider services)
    {
        try
        {
            // The count covers only the services that have reported by now. Work still running in
            // the background may report later.
            var services2 = services.GetRequiredService<ApplicationServiceHealth>();
            var log = services.GetRequiredService<ApplicationLog>();
            log.Record(
                ApplicationLogSeverity.Information, ApplicationLogCategory.System, "Allalin",
                "app.started",
                $"Allalin {AppServices.CurrentVersion?.ToString() ?? "(unknown version)"} started",
                details:
                    $"Operating system: {RuntimeInformation.OSDescription}\n" +
                    $"Architecture: {RuntimeInformation.OSArchitecture}\n" +
                    $".NET: {Environment.Version}\n" +
                    $"Background services reported: {services2.Count}");
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "The start of Allalin could not be recorded in Application Logs");
        }
    }

    /// <summary>
    /// A machine that is shutting down says so before it stops.
    /// </summary>
    private static void RecordShuttingDown(IServiceProvider services)
    {
        try
        {
            var log = services.GetRequiredService<ApplicationLog>();
            // Shutting down is recorded as a Warning and not as Information.
            log.Record(
                ApplicationLogSeverity.Warning, ApplicationLogCategory.System, "Allalin",
                "app.stopping", "Allalin is shutting down");
            // What is queued is flushed before the sink lets go of the log, so anything logged
            // afterwards is only written to the file.
            log.FlushAsync().Wait(TimeSpan.FromSeconds(3));
            ApplicationLogSink.Shared.Detach(log);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "The shutdown of Allalin could not be recorded in Application Logs");
        }
    }

    private static void StartActivityLog(IServiceProvider services)
    {
        try
        {
            var activity = services.GetRequiredService<ActivityLog>();
            // The retention is loaded before the prune, which runs in the background and is not
            // awaited.
            activity.LoadRetentionAsync().GetAwaiter().GetResult();
            _ = Task.Run(() => activity.PruneAsync());
            // The recorder is resolved so that it exists and starts recording. The instance itself
            // is not needed here.
            _ = services.GetRequiredService<ActivityRecorder>();
            Log.Information("Activity log: on, keeping {Days} days", activity.RetentionDays);
            ReportService(services, "Activity log", ApplicationServiceState.Running);
        }
        catch (Exception exception)
        {
            // Everything else still works; actions are only lost to the log file this session.
            Log.Warning(exception, "The activity log could not be started, so nothing will be recorded this session");
            ReportService(services, "Activity log", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    private static void StartSync(IServiceProvider services)
    {
        try
        {
            // Subscribed before the scheduler starts, so a run that finishes on its first sweep is
            // never a run that was recorded by nothing.
            _ = services.GetRequiredService<SyncBaselineRecorder>();
            // The automatic sync choices are read before the scheduler's first tick, so a session that
            // starts with automatic sync switched off never syncs once before the setting is known.
            RestoreSyncSchedule(services);
            var scheduler = services.GetRequiredService<SyncScheduler>();
            scheduler.Start();
            // The schedule is logged after Start, so the line shows the choices the scheduler
            // actually used.
            Log.Information("Sync scheduler: {State}, sweeping every {Interval}",
                scheduler.Schedule.IsEnabled ? "on" : "off", scheduler.Schedule.Interval);
            ReportService(services, "Sync scheduler", ApplicationServiceState.Running);
        }
        catch (Exception exception)
        {
            // Everything else still works; sync is only lost for this session.
            Log.Warning(exception, "Sync could not be started, so nothing will be synced automatically this session");
            ReportService(services, "Sync scheduler", ApplicationServiceState.Stopped, exception.Message);
        }
    }

    private static void RestoreTerminalPreferences(IServiceProvider services)
    {
        // The preferences are resolved outside the try, so a failure to resolve them ends startup
        // instead of falling back to the usual choices.
        var preferences = services.GetRequiredService<StoredTerminalPreferences>();
        try
        {
            preferences.LoadAsync().GetAwaiter().GetResult();
            Log.Information("Terminal: {Shell}, text size {TextSize}, {Scrollback} lines of scrollback, sessions {Restore}",
                preferences.Current.ShellPath is null ? "this computer's own shell" : "a chosen shell",
                preferences.Current.TextSize?.ToString(CultureInfo.InvariantCulture) ?? "default",
                preferences.Current.Scrollback,
                preferences.Current.RestoresSessions ? "reopened" : "not reopened");
        }
        catch (Exception exception)
        {
            // The terminal still opens with its usual choices, which are safe enough.
            Log.Warning(exception, "The stored terminal choices could not be read, so this session uses the usual ones");
        }
    }

    private static void RestoreTransferBandwidth(IServiceProvider services)
    {
        // Resolution is outside the try here as well, so only a failed load falls back to full
        // speed.
        var bandwidth = services.GetRequiredService<StoredTransferBandwidth>();
        try
        {
            bandwidth.LoadAsync().GetAwaiter().GetResult();
            Log.Information("Transfer speed: {Bandwidth}", bandwidth.Bandwidth);
        }
        catch (Exception exception)
        {
            // A transfer still moves at full speed, which is the fallback anyhow.
            Log.Warning(exception, "The stored transfer speed limits could not be read, so this session transfers at full speed");
        }
    }

    private static void RestoreSyncSchedule(IServiceProvider services)
    {
        var schedule = services.GetRequiredService<StoredSyncSchedule>();
        try
        {
            schedule.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // The scheduler still runs with its usual choices.
            Log.Warning(exception, "The stored automatic sync choices could not be read, so this session uses the usual ones");
        }
    }

    /// <summary>
    /// The interface's own strings are written in English and translated where a phrasebook reaches,
    /// so the choice is read before a window opens - otherwise every screen would appear once in
    /// English and only then switch.
    /// </summary>
    private static void RestoreLanguagePreference(IServiceProvider services)
    {
        var preference = services.GetRequiredService<StoredLanguagePreference>();
        try
        {
            preference.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The stored language choice could not be read, so Allalin starts in English");
        }

        // The language is followed even when loading failed, so the session then runs on whatever
        // the preference holds without a stored choice.
        Localized.Follow(preference.Preference);
        Log.Information("Language: {Language}",
            preference.Selected is { } selected ? LanguageInfo.For(selected).EnglishName : "English, until one is chosen in Settings");
    }

    /// <summary>
    /// The style is read early so that the first frame is not the system one that only a moment
    /// later steps aside for the one that was chosen.
    /// </summary>
    private static void RestoreStylePreference(IServiceProvider services)
    {
        var style = services.GetRequiredService<StoredStylePreference>();
        try
        {
            style.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The stored style choice could not be read, so Allalin starts in this computer's own style");
        }

        Log.Information("Style: {Style}",
            style.Selected is { } selected ? selected.ToString() : "this computer's own, until one is chosen in Settings");
    }

    private static void RestoreAppearancePreference(IServiceProvider services)
    {
        var appearance = services.GetRequiredService<StoredAppearancePreference>();
        try
        {
            appearance.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The stored text size, font and accent choices could not be read, so Allalin starts with its defaults");
        }

        var customization = appearance.Current;
        Log.Information("Appearance: text size {TextSize}, font {Font}, accent {Accent}",
            customization.TextSize, customization.Font, customization.Accent);
    }

    /// <summary>
    /// Reads how long the credential vault stays unlocked without activity.
    /// </summary>
    private static void RestoreCredentialLockTimeout(IServiceProvider services)
    {
        var idleLock = services.GetRequiredService<VaultIdleLock>();
        try
        {
            // If loading fails, whatever VaultIdleLock holds without a stored value stays in
            // force.
            idleLock.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The credential lock timeout could not be read, so the default applies");
        }

        Log.Information("Credential lock after inactivity: {LockAfter}",
            idleLock.LockAfter is { } lockAfter ? $"{(long)lockAfter.TotalMinutes} minutes" : "never");
    }

    /// <summary>
    /// Reading the preference here settles whether telemetry is collected before the first view
    /// model starts.
    /// </summary>
    private static void RestoreTelemetryPreference(IServiceProvider services)
    {
        var telemetry = services.GetRequiredService<StoredTelemetryPreference>();
        try
        {
            telemetry.LoadAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // A value that cannot be read means do not collect.
            Log.Warning(exception, "The stored telemetry choice could not be read, so telemetry stays off");
        }

        Log.Information("Telemetry: {TelemetryState}",
            telemetry.IsEnabled ? "on, because it was turned on in Settings" : "off");
    }

    /// <summary>
    /// Records which store the vault actually opened, and what a migration into it did. It is
    /// information for diagnosing odd behavior, not a fault to report.
    /// </summary>
    private static void ReportCredentialVault(IServiceProvider services)
    {
        var store = services.GetRequiredService<CredentialVault>();
        var migration = store.Migration;
        // A migration that found everything already in the store is not logged, which keeps
        // routine launches quiet.
        if (migration is not null && migration.Outcome != CredentialMigrationOutcome.NothingToMove)
        {
            Log.Information("Credential vault migration: {MigrationOutcome}, {Moved} moved, {AlreadyThere} already there, {KeptInFile} kept in the file",
                migration.Outcome, migration.Moved, migration.AlreadyThere, migration.KeptInFile);
        }
        if (store.IsUsingFallback)
        {
            Log.Information("Credential vault: the encrypted file fallback, because {FallbackReason}", store.FallbackReason);
        }
        else
        {
            Log.Information("Credential vault: this computer's own keyring ({StoreName})",
                store.Store is NativeCredentialStore native ? native.StoreName : "Secret Service");
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(AppServices.Build());

    /// <summary>
    /// The App receives this container, so the window uses the same services that started the
    /// background work above.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp(IServiceProvider services) => AppBuilder.Configure(() => new App(services))
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
