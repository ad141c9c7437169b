/*
 * Shows the Settings window modally over the window the user is in, with a view model built from
 * the services given to the constructor. The constructor requires the telemetry, about,
 * appearance, language and sync services and their loggers, and takes every other section's
 * services as optional. CreateSettings builds each optional section only when all the members it
 * checks are non-null, and passes null for that section otherwise. ShowSettingsAsync finds the
 * owner window, builds a fresh view model, shows the window and disposes the view model once the
 * window closes. The removal confirmations look up the active window again at the moment they ask.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>The <see cref="SettingsPrompts"/> a desktop application asks with: the
/// Settings window over the window the user is in, holding every optional section
/// whose services were all supplied.</summary>
public sealed partial class DialogSettingsPrompts : SettingsPrompts
{
    private readonly StoredTelemetryPreference _telemetry;
    private readonly ILogger<TelemetrySettingsViewModel> _telemetryLogger;
    private readonly ILogger<DialogSettingsPrompts> _logger;
    /// <summary>
    /// May be null, since the constructor does not check it; it goes unchanged to the About
    /// section.
    /// </summary>
    private readonly AppVersion? _currentVersion;
    private readonly UpdateAvailability _updates;
    private readonly DownloadPageLauncher _downloadPage;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<AboutViewModel> _aboutLogger;
    private readonly StyleWatcher _style;
    private readonly StoredStylePreference _stylePreference;
    private readonly ILogger<AppearanceSettingsViewModel> _appearanceLogger;
    private readonly StoredLanguagePreference _language;
    private readonly ILogger<LanguageSettingsViewModel> _languageLogger;
    private readonly StoredSyncSchedule _sync;
    private readonly ILogger<SyncSettingsViewModel> _syncLogger;
    private readonly StoredTransferBandwidth _bandwidth;
    private readonly ILogger<TransferSpeedSettingsViewModel> _bandwidthLogger;
    /// <summary>
    /// Optional, but it is handed to the Appearance section even when null, so that section is
    /// always built.
    /// </summary>
    private readonly StoredAppearancePreference _appearance;
    private readonly CredentialVault _vault;
    private readonly CredentialVaultPrompts _vaultPrompts;
    private readonly ILogger<MasterPasswordSettingsViewModel> _securityLogger;
    private readonly ConnectionExporter _exporter;
    private readonly ConnectionExportPrompts _exportPrompts;
    private readonly ILogger<ConnectionExportSettingsViewModel> _exportLogger;
    private readonly KnownHostsFile _knownHosts;
    private readonly ILogger<TrustedHostsSettingsViewModel> _trustedHostsLogger;
    private readonly TrustedDeviceStore _trustedDevices;
    private readonly DevicePairing _pairing;
    /// <summary>
    /// Optional, and unlike pairing it is not checked before the Devices section is built; a null
    /// reaches that view model as it is.
    /// </summary>
    private readonly LanDiscovery _discovery;
    private readonly ILogger<DevicesSettingsViewModel> _devicesLogger;
    private readonly SharingGrantRepository _sharingGrants;
    private readonly SharingInvitationPrompts _invitationPrompts;
    private readonly ConnectionImporter _importer;
    private readonly ConnectionImportPrompts _importPrompts;
    private readonly ILogger<ConnectionImportSettingsViewModel> _importLogger;
    /// <summary>
    /// Optional extra for the master password section: that section is built without it when it is
    /// null.
    /// </summary>
    private readonly VaultIdleLock _idleLock;
    /// <summary>
    /// Shared by two consumers: the sync filter subsection and the device sharing permissions
    /// editor both need it.
    /// </summary>
    private readonly ConnectionRepository _connections;
    private readonly ILogger<SyncFilterSettingsViewModel> _filtersLogger;
    private readonly StoredTerminalPreferences _terminal;
    private readonly ILogger<TerminalSettingsViewModel> _terminalLogger;

    /// <summary>
    /// Parameters with a default of null are the optional sections' services; a section appears
    /// only when every service CreateSettings checks for it is supplied.
    /// </summary>
    public DialogSettingsPrompts(
        StoredTelemetryPreference telemetry,
        ILogger<TelemetrySettingsViewModel> telemetryLogger,
        ILogger<DialogSettingsPrompts> logger,
        AppVersion? currentVersion,
        UpdateAvailability updates,
        DownloadPageLauncher downloadPage,
        IUiDispatcher dispatcher,
        ILogger<AboutViewModel> aboutLogger,
        StyleWatcher style,
        StoredStylePreference stylePreference,
        ILogger<AppearanceSettingsViewModel> appearanceLogger,
        StoredLanguagePreference language,
        ILogger<LanguageSettingsViewModel> languageLogger,
        StoredSyncSchedule sync,
        ILogger<SyncSettingsViewModel> syncLogger,
        StoredAppearancePreference appearance = null,
        CredentialVault vault = null,
        CredentialVaultPrompts vaultPrompts = null,
        ILogger<MasterPasswordSettingsViewModel> securityLogger = null,
        ConnectionExporter exporter = null,
        ConnectionExportPrompts exportPrompts = null,
        ILogger<ConnectionExportSettingsViewModel> exportLogger = null,
        KnownHostsFile knownHosts = null,
        ILogger<TrustedHostsSettingsViewModel> trustedHostsLogger = null,
        ConnectionImporter importer = null,
        ConnectionImportPrompts importPrompts = null,
        ILogger<ConnectionImportSettingsViewModel> importLogger = null,
        VaultIdleLock idleLock = null,
        ConnectionRepository connections = null,
        ILogger<SyncFilterSettingsViewModel> filtersLogger = null,
        StoredTerminalPreferences terminal = null,
        ILogger<TerminalSettingsViewModel> terminalLogger = null,
        StoredTransferBandwidth bandwidth = null,
        ILogger<TransferSpeedSettingsViewModel> bandwidthLogger = null,
        TrustedDeviceStore trustedDevices = null,
        DevicePairing pairing = null,
        LanDiscovery discovery = null,
        ILogger<DevicesSettingsViewModel> devicesLogger = null,
        SharingGrantRepository sharingGrants = null,
        SharingInvitationPrompts invitationPrompts = null)
    {
        // Every required service and logger is checked except currentVersion, which is nullable
        // and stored as given.
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(telemetryLogger);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(downloadPage);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(aboutLogger);
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(stylePreference);
        ArgumentNullException.ThrowIfNull(appearanceLogger);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(languageLogger);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(syncLogger);
        _telemetry = telemetry;
        _telemetryLogger = telemetryLogger;
        _logger = logger;
        _currentVersion = currentVersion;
        _updates = updates;
        _downloadPage = downloadPage;
        _dispatcher = dispatcher;
        _aboutLogger = aboutLogger;
        _style = style;
        _stylePreference = stylePreference;
        _appearanceLogger = appearanceLogger;
        _language = language;
        _languageLogger = languageLogger;
        _sync = sync;
        _syncLogger = syncLogger;
        // Optional services are stored without checks; a null here only takes the matching section
        // out when the settings are built.
        _appearance = appearance;
        _vault = vault;
        _vaultPrompts = vaultPrompts;
        _securityLogger = securityLogger;
        _exporter = exporter;
        _exportPrompts = exportPrompts;
        _exportLogger = exportLogger;
        _knownHosts = knownHosts;
        _trustedHostsLogger = trustedHostsLogger;
        _importer = importer;
        _importPrompts = importPrompts;
        _importLogger = importLogger;
        _idleLock = idleLock;
        _connections = connections;
        _filtersLogger = filtersLogger;
        _terminal = terminal;
        _terminalLogger = terminalLogger;
        _bandwidth = bandwidth;
        _bandwidthLogger = bandwidthLogger;
        _trustedDevices = trustedDevices;
        _pairing = pairing;
        _discovery = discovery;
        _devicesLogger = devicesLogger;
        _sharingGrants = sharingGrants;
        _invitationPrompts = invitationPrompts;
    }

    /// <inheritdoc/>
    public override async Task ShowSettingsAsync(CancellationToken cancellationToken = default)
    {
        // The token is checked only here; once the window is open it is no longer observed.
        cancellationToken.ThrowIfCancellationRequested();

        // Null when there is no desktop lifetime, or when no window is active and there is no main
        // window.
        var owner = OwnerWindow();
        if (owner is null)
        {
            // A missing window is logged and the call returns normally rather than throwing.
            _logger.LogWarning("The Settings screen was not shown because there is no window to show it in");
            return;
        }

        // Disposed when the method leaves after the modal closes, so each call builds its sections
        // anew.
        using var viewModel = CreateSettings(owner);
        await DialogKeyboard.ShowModalAsync(SettingsWindow.For(viewModel), owner);
    }

    /// <summary>The Settings window's view model with every section whose services were supplied,
    /// confirmations asked over <paramref name="owner"/>.</summary>
    internal SettingsViewModel CreateSettings(Window owner)
    {
        // Telemetry, About, Appearance, Language and Sync are built on every call; only the later
        // sections can be null.
        var telemetry = new TelemetrySettingsViewModel(_telemetry, _telemetryLogger);
        var about = new AboutViewModel(_currentVersion, _updates, _downloadPage, _dispatcher, _aboutLogger, null);
        var appearance = new AppearanceSettingsViewModel(_stylePreference, _style, _dispatcher, _appearanceLogger, _appearance);
        var language = new LanguageSettingsViewModel(_language, _languageLogger);
        // Sync is always present, but its filter and transfer speed subsections each need their
        // own service and logger, else null goes in their place.
        var sync = new SyncSettingsViewModel(
            _sync,
            _syncLogger,
            _connections is not null && _filtersLogger is not null ? new SyncFilterSettingsViewModel(_connections, _filtersLogger) : null,
            _bandwidth is not null && _bandwidthLogger is not null ? new TransferSpeedSettingsViewModel(_bandwidth, _bandwidthLogger) : null);
        // Needs the vault, its prompts and the logger; the idle lock is passed even when null.
        var security = _vault is not null && _vaultPrompts is not null && _securityLogger is not null
            ? new MasterPasswordSettingsViewModel(_vault, _vaultPrompts, _dispatcher, _securityLogger, _idleLock)
            : null;
        var export = _exporter is not null && _exportPrompts is not null && _exportLogger is not null
            ? new ConnectionExportSettingsViewModel(_exporter, _exportPrompts, _exportLogger)
            : null;
        // The callback captures owner as a fallback only; the window it asks over is chosen when a
        // key is actually removed.
        var trustedHosts = _knownHosts is not null && _trustedHostsLogger is not null
            ? new TrustedHostsSettingsViewModel(_knownHosts, key => ConfirmTrustedHostKeyRemovalAsync(owner, key), _dispatcher, _trustedHostsLogger)
            : null;
        // NotifyConnectionsChanged is passed as a method group, so the import section can call
        // back into this object after an import.
        var import = _importer is not null && _importPrompts is not null && _importLogger is not null
            ? new ConnectionImportSettingsViewModel(_importer, _importPrompts, _importLogger, NotifyConnectionsChanged)
            : null;
        // The third argument to the terminal section is always null.
        var terminal = _terminal is not null && _terminalLogger is not null
            ? new TerminalSettingsViewModel(_terminal, _terminalLogger, null)
            : null;

        // Stays null unless trusted devices, pairing and the devices logger are all present;
        // discovery, the permissions editor and the invitations callback may each be null inside a
        // built section.
        DevicesSettingsViewModel devices = null;
        if (_trustedDevices is not null && _pairing is not null && _devicesLogger is not null)
        {
            // The invitations callback shows the invitations window with no cancellation token,
            // and its bool result is not passed on through the Func<Task>.
            var invitations = _invitationPrompts;
            devices = new DevicesSettingsViewModel(
                _trustedDevices,
                _pairing,
                _discovery,
                device => ConfirmTrustedDeviceRemovalAsync(owner, device),
                _dispatcher,
                _devicesLogger,
                DevicePermissionsEditor(),
                invitations is null ? null : new Func<Task>(() => invitations.ShowInvitationsAsync()));
        }


        // Arguments are positional, so their order must match the SettingsViewModel constructor.
        return new SettingsViewModel(telemetry, about, appearance, language, sync, security, export, trustedHosts, import, terminal, devices);
    }

    /// <summary>Asks whether a trusted host key goes, over the active window,
    /// else over the Settings window itself.</summary>
    private static Task<bool> ConfirmTrustedHostKeyRemovalAsync(Window owner, SshHostKey key)
    {
        // Settings is modal, so the active window is usually the Settings window itself; owner is
        // used when nothing is active or there is no desktop lifetime.
        var over = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? owner
            : owner;
        // The returned task carries the dialog's bool answer to the Trusted Hosts section.
        return DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForTrustedHostKeyRemoval(key), over);
    }

    /// <summary>The editor for a device's sharing permissions, or <c>null</c>
    /// when the grants, the connections or the logger it needs are missing.</summary>
    private Func<TrustedDevice, DeviceSharingPermissionsViewModel> DevicePermissionsEditor()
    {
        // Copying the fields to locals before checking means the returned lambda uses exactly the
        // instances that passed the null check.
        var grants = _sharingGrants;
        var connections = _connections;
        var logger = _devicesLogger;
        if (grants is null || connections is null || logger is null)
        {
            // A null editor reaches the Devices section, which then gets no way to edit sharing
            // permissions.
            return null;
        }

        // Each call makes a fresh permissions view model for the given device, sharing one grants
        // repository, connection repository and logger.
        return device => new DeviceSharingPermissionsViewModel(device, grants, connections, logger);
    }

    /// <summary>Asks whether a trusted device goes, over the active window,
    /// else over the Settings window itself.</summary>
    private static Task<bool> ConfirmTrustedDeviceRemovalAsync(Window owner, TrustedDevice device)
    {
        // Same owner choice as for host keys: the active window if there is one, else the window
        // captured when the settings were built.
        var over = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? owner
            : owner;
        return DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForTrustedDeviceRemoval(device), over);
    }

    /// <summary>The active window, else the main window, or <c>null</c> when
    /// there is no desktop lifetime.</summary>
    private static Window OwnerWindow()
    {
        // Null with no running application or with a lifetime that is not a classic desktop one.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return null;
        // For example, if the app is in the background and no window is active, this falls back to
        // MainWindow, which may itself be null.
        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
