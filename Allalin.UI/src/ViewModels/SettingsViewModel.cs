using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The Settings window: one view model per section, as <see cref="DialogSettingsPrompts"/> built them.
/// </summary>
/// <remarks>
/// Telemetry, About, Appearance, Language and Sync are always there; the other sections are present only
/// when every service they need was supplied, and their tabs or panels are hidden otherwise. Disposing
/// the window's view model disposes every section, which stops them following the language and the
/// services they listen to.
/// </remarks>
public sealed class SettingsViewModel : ViewModelBase, IDisposable
{
    private readonly FileShortcuts _shortcuts = FileShortcuts.ForThisPlatform();
    private bool _disposed;

    public SettingsViewModel(
        TelemetrySettingsViewModel telemetry,
        AboutViewModel about,
        AppearanceSettingsViewModel appearance,
        LanguageSettingsViewModel language,
        SyncSettingsViewModel sync,
        MasterPasswordSettingsViewModel? security,
        ConnectionExportSettingsViewModel? export,
        TrustedHostsSettingsViewModel? trustedHosts,
        ConnectionImportSettingsViewModel? import,
        TerminalSettingsViewModel? terminal,
        DevicesSettingsViewModel? devices)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(about);
        ArgumentNullException.ThrowIfNull(appearance);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(sync);
        Telemetry = telemetry;
        About = about;
        Appearance = appearance;
        Language = language;
        Sync = sync;
        Security = security;
        Export = export;
        TrustedHosts = trustedHosts;
        Import = import;
        Terminal = terminal;
        Devices = devices;
        RedrawWhenTheLanguageChanges();
    }

    public static string Title => Localized.Of("Settings");

    public TelemetrySettingsViewModel Telemetry { get; }
    public AboutViewModel About { get; }
    public AppearanceSettingsViewModel Appearance { get; }
    public LanguageSettingsViewModel Language { get; }
    public SyncSettingsViewModel Sync { get; }
    public MasterPasswordSettingsViewModel? Security { get; }
    public ConnectionExportSettingsViewModel? Export { get; }
    public TrustedHostsSettingsViewModel? TrustedHosts { get; }
    public ConnectionImportSettingsViewModel? Import { get; }
    public TerminalSettingsViewModel? Terminal { get; }
    public DevicesSettingsViewModel? Devices { get; }

    public bool HasSecurity => Security is not null;
    public bool HasExport => Export is not null;
    public bool HasTrustedHosts => TrustedHosts is not null;
    public bool HasImport => Import is not null;
    public bool HasTerminal => Terminal is not null;
    public bool HasDevices => Devices is not null;

    /// <summary>The Security tab holds the vault, the trusted hosts and the paired devices.</summary>
    public bool HasSecurityTab => HasSecurity || HasTrustedHosts || HasDevices;

    /// <summary>The Export tab holds exporting and importing connections.</summary>
    public bool HasExportTab => HasExport || HasImport;

    public string AppearanceTabText => Localized.Of("Appearance");
    public string SyncTabText => Localized.Of("Sync");
    public string TerminalTabText => Localized.Of("Terminal");
    public string SecurityTabText => Localized.Of("Security");
    public string ExportTabText => Localized.Of("Export");
    public string AboutTabText => Localized.Of("About");
    public string HelpTabText => Localized.Of("Help");
    public string ShortcutsHeadingText => Localized.Of("Keyboard shortcuts");

    /// <summary>Every keyboard shortcut of this platform, as the Help tab lists them.</summary>
    public IReadOnlyList<string> Shortcuts =>
        [.. Enum.GetValues<ShortcutCommand>()
            .Where(command => command != ShortcutCommand.Unknown && _shortcuts.Describe(command).Length > 0)
            .Select(command => $"{_shortcuts.Describe(command)}  {command}")];

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopRedrawingWhenTheLanguageChanges();
        IDisposable?[] sections = [About, Appearance, Language, Security, Export, TrustedHosts, Import, Terminal, Devices];
        foreach (var section in sections)
        {
            section?.Dispose();
        }
    }
}
