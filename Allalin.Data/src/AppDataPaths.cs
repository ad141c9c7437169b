namespace Allalin.Data;

/// <summary>
/// Provides the path to the folder and database file Allalin keeps local
/// data in.
/// </summary>
/// <remarks>
/// Everything Allalin writes to disk lives under one per-user folder.
/// </remarks>
public static class AppDataPaths
{
    /// <summary>The name of the folder Allalin keeps its local data in.</summary>
    public const string ApplicationFolderName = "Allalin";

    /// <summary>The name of the SQLite database file.</summary>
    public const string DatabaseFileName = "allalin.db";

    /// <summary>The name of the credential vault file inside <see cref="GetApplicationDataDirectory"/>.</summary>
    public const string CredentialVaultFileName = "credentials.vault";

    /// <summary>
    /// The name of the local key that decrypts <see cref="CredentialVaultFileName"/>.
    /// </summary>
    public const string CredentialVaultKeyFileName = "credentials.vault.key";

    /// <summary>The name of the OpenSSH known-hosts file Allalin consults and updates.</summary>
    public const string KnownHostsFileName = "known_hosts";

    /// <summary>The name of the folder the diagnostic log files are written to.</summary>
    public const string LogsFolderName = "logs";

    /// <summary>The name of the folder transfers are staged in.</summary>
    public const string TransferStagingFolderName = "staging";

    /// <summary>The rolling log file name template, resolved under <see cref="GetLogsDirectory"/>.</summary>
    public const string LogFileNameTemplate = "allalin-.log";

    /// <summary>The name of the lock file that marks a running instance.</summary>
    public const string InstanceLockFileName = "allalin.instance.lock";

    /// <summary>The name of the socket a running instance accepts activation on.</summary>
    public const string InstanceChannelFileName = "allalin.instance.sock";

    /// <summary>The name of the lock file that serialises drive remounts between instances.</summary>
    public const string DriveRemountLockFileName = "allalin.drives.lock";

    /// <summary>The name of the file the loopback OAuth client ids are kept in.</summary>
    public const string OAuthClientsFileName = "oauth-clients.json";

    /// <summary>
    /// The environment variable that, when set, pins the per-user folder Allalin keeps
    /// its local data in instead of using the conventional one.
    /// </summary>
    /// <remarks>
    /// Used by the functional tests so a run starts from an empty database and
    /// vault and never touches the real ones.
    /// </remarks>
    public const string ApplicationDataDirectoryVariable = "ALLALIN_APP_DATA_DIR";

    /// <summary>Gets the per-user folder Allalin keeps its local data in.</summary>
    /// <remarks>
    /// <see cref="ApplicationDataDirectoryVariable"/> wins when it holds an
    /// absolute path, so a relative one never lands anywhere surprising.
    /// </remarks>
    public static string GetApplicationDataDirectory()
    {
        var overridden = Environment.GetEnvironmentVariable(ApplicationDataDirectoryVariable);
        // A blank or whitespace-only value counts as unset and falls back to the conventional
        // folder.
        if (string.IsNullOrWhiteSpace(overridden) is false)
        {
            var candidate = overridden.Trim();
            // A relative value is ignored rather than resolved against the current directory,
            // which changes from process to process.
            if (Path.IsPathFullyQualified(candidate))
            {
                // GetFullPath normalises segments such as .. so every derived path shares one
                // spelling of the folder.
                return Path.GetFullPath(candidate);
            }
        }

        // DoNotVerify returns the path even when the folder does not exist yet; creating it is
        // left to EnsureApplicationDataDirectoryExists.
        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            ApplicationFolderName);
    }

    /// <summary>Gets the full path to the SQLite database file.</summary>
    public static string GetDatabasePath()
    {
        // Each getter re-reads the environment variable, so a change made at run time moves every
        // path from then on.
        return Path.Combine(GetApplicationDataDirectory(), DatabaseFileName);
    }

    /// <summary>Gets the SQLite connection string for the local database.</summary>
    public static string GetDatabaseConnectionString()
    {
        // The builder quotes the path, so a data directory containing spaces or semicolons still
        // yields a valid connection string.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = GetDatabasePath(),
        };

        return builder.ToString();
    }

    /// <summary>Gets the full path to the credential vault file.</summary>
    public static string GetCredentialVaultPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), CredentialVaultFileName);
    }

    /// <summary>Gets the full path to the credential-vault key file. A companion key is required to decrypt the vault.</summary>
    public static string GetCredentialVaultKeyPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), CredentialVaultKeyFileName);
    }

    /// <summary>Gets the full path to the OpenSSH known-hosts file.</summary>
    public static string GetKnownHostsPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), KnownHostsFileName);
    }

    /// <summary>Gets the full path to the file the loopback OAuth client ids are kept in.</summary>
    public static string GetOAuthClientsPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), OAuthClientsFileName);
    }

    /// <summary>Gets the folder the diagnostic log files are written to.</summary>
    public static string GetLogsDirectory()
    {
        return Path.Combine(GetApplicationDataDirectory(), LogsFolderName);
    }

    /// <summary>Gets the folder transfers are staged in.</summary>
    public static string GetTransferStagingDirectory()
    {
        return Path.Combine(GetApplicationDataDirectory(), TransferStagingFolderName);
    }

    /// <summary>Gets the full path of the lock file that marks a running instance.</summary>
    public static string GetInstanceLockPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), InstanceLockFileName);
    }

    /// <summary>Gets the full path of the socket a running instance accepts activation on.</summary>
    public static string GetInstanceChannelPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), InstanceChannelFileName);
    }

    /// <summary>Gets the full path of the lock file that serialises drive remounts between instances.</summary>
    public static string GetDriveRemountLockPath()
    {
        return Path.Combine(GetApplicationDataDirectory(), DriveRemountLockFileName);
    }

    /// <summary>Gets the rolling file name template the logger writes under <see cref="GetLogsDirectory"/>.</summary>
    public static string GetLogFilePathTemplate()
    {
        // The template goes to the rolling file logger as-is; the logger inserts its own suffix
        // into the name.
        return Path.Combine(GetLogsDirectory(), LogFileNameTemplate);
    }

    /// <summary>Creates the application data folder if it does not already exist.</summary>
    /// <returns>The full path of the application data folder.</returns>
    public static string EnsureApplicationDataDirectoryExists()
    {
        var directory = GetApplicationDataDirectory();
        // CreateDirectory does nothing when the folder exists and creates every missing parent
        // folder as well.
        Directory.CreateDirectory(directory);

        return directory;
    }

    /// <summary>Creates the log folder -- and, with it, the application data folder -- if either does not already exist.</summary>
    /// <returns>The full path of the log folder.</returns>
    /// <remarks>
    /// Creating the folder up front keeps a file log sink usable on a fresh installation where the first log event would otherwise be its first file activity.
    /// </remarks>
    public static string EnsureLogsDirectoryExists()
    {
        var directory = GetLogsDirectory();
        // Creating the logs folder also creates the application data folder above it, so no
        // separate call is needed.
        Directory.CreateDirectory(directory);

        return directory;
    }
}
