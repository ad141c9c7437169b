namespace Allalin.UI;

/// <summary>
///     The names Allalin records as the subsystem an event came from, in the Application Logs viewer, an exported log,
///     and the console alike. <see cref="System"/> is Allalin itself; the rest name the subsystem the same way the screen
///     does.
/// </summary>
public static class ApplicationLogSources
{
    /// <summary>The source Allalin names itself as, wherever it records something itself rather than on behalf of a subsystem.</summary>
    public const string System = "Allalin";

    /// <summary>The source of an entry about the log itself.</summary>
    public const string ApplicationLogs = "Application Logs";

    /// <summary>
    /// These strings are what the viewer, exports and console show, so renaming one changes how
    /// existing entries read next to new ones.
    /// </summary>
    public const string TransferEngine = "Transfer Engine";
    public const string SyncEngine = "Sync Engine";
    public const string SshClient = "SSH Client";
    public const string SshTerminal = "SSH Terminal";
    public const string LocalTerminal = "Local Terminal";
    public const string Snippets = "Snippets Runner";
    public const string PortForwarding = "Port Forwarding";
    public const string Connections = "Connections";
    public const string Workspaces = "Workspaces";
    public const string FileManager = "File Manager";
    public const string Settings = "Settings";
    public const string CredentialVault = "Credential Vault";
    public const string Authentication = "Authentication";
    public const string DevicePairing = "Device Pairing";
    public const string LanDiscovery = "LAN Discovery";
    public const string DriveMounts = "Drive Mounts";
    public const string UpdateCheck = "Update Check";
}
