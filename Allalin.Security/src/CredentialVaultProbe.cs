namespace Allalin.Security;

/// <summary>
/// Decides, before the credential vault is first opened, whether the Secret Service it depends on
/// can be reached at all.
/// </summary>
/// <remarks>
/// <para>
/// The encrypted file vault needs no operating-system facility of its own, but the trust list and the
/// device identity in it are only encrypted once the Secret Service has produced a key for them. With
/// no session bus there is nothing to ask and nothing to store into, and the error that comes out of
/// trying is the D-Bus client describing a missing unix-domain socket — which hands the user no reason
/// to act on and says nothing about what Allalin actually needs. Finding that out here, before the
/// vault is opened, lets the caller fail once, clearly, and name the session rather than the bus.
/// </para>
/// </remarks>
public static class CredentialVaultProbe
{
    /// <summary>The session-bus address, which points Secret Service tooling at the right bus.</summary>
    public const string SessionBusAddressVariable = "DBUS_SESSION_BUS_ADDRESS";

    /// <summary>The per-user runtime directory systemd-logind publishes and D-Bus uses as a fallback.</summary>
    public const string RuntimeDirectoryVariable = "XDG_RUNTIME_DIR";

    /// <summary>The socket the session bus listens on inside the runtime directory.</summary>
    public const string SessionBusSocketName = "bus";

    /// <summary>Why the Secret Service cannot be reached when there is no session bus.</summary>
    public const string NoSessionBusReason = SessionBusAddressVariable + " is unset and there is no " +
        "session bus socket to fall back on, so no Secret Service can be reached to keep credentials in.";

    /// <summary>
    /// The environment variable that overrides which credential store Allalin uses.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Setting it to <c>file</c> selects the encrypted vault file outright.
    /// </para>
    /// </remarks>
    public const string StoreOverrideVariable = "ALLALIN_CREDENTIAL_STORE";

    /// <summary>
    /// The setting value that selects the encrypted vault file.
    /// </summary>
    public const string EncryptedFileStoreValue = "file";

    /// <summary>Why the operating-system store is not used at all.</summary>
    public const string FileStoreRequestedReason = StoreOverrideVariable + " asks for the encrypted " +
        "file vault, so the OS-native credential store is not used.";

    /// <summary>
    /// Probes the machine Allalin is running on and reports whether the native store the platform
    /// supports can be used.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Windows and macOS keep credentials in their own credential store, which is asked directly
    /// whether it has a problem. On Linux the answer depends on whether the Secret Service client
    /// library is present and a session bus can be found.
    /// </para>
    /// <para>
    /// Nothing is cached: every call probes again, so a check that ran too early does not pin the
    /// application's credential storage to unavailable.
    /// </para>
    /// </remarks>
    public static CredentialVaultAvailability Probe()
    {
        // The escape hatch ranks above everything, including the operating-system store: a user or
        // administrator who sets ALLALIN_CREDENTIAL_STORE=file wants the vault file and nothing else,
        // and that intent must not be overruled just because this machine could serve them better.
        if (string.Equals(Environment.GetEnvironmentVariable(StoreOverrideVariable)?.Trim(),
            EncryptedFileStoreValue, StringComparison.OrdinalIgnoreCase))
        {
            // An override of "file" reports the native store as unavailable with its own reason,
            // so the caller falls back to the vault file even on a machine whose native store
            // works; the comparison ignores case and surrounding whitespace, so " FILE " counts
            // too.
            return CredentialVaultAvailability.Unavailable(FileStoreRequestedReason);
        }

        if (OperatingSystem.IsWindows())
        {
            return ProbeNative(WindowsCredentialManager.DescribeProblem);
        }

        if (OperatingSystem.IsMacOS())
        {
            return ProbeNative(MacKeychain.DescribeProblem);
        }

        // Anything that is neither Windows nor macOS takes the Secret Service path, with the real
        // environment, file system and library check plugged into the testable overload.
        return Probe(Environment.GetEnvironmentVariable, System.IO.File.Exists,
            DescribeMissingLibrary);
    }

    /// <summary>
    /// Reports the native store as present unless the supplied check found it unfit and said why.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The check is supplied rather than reached for directly so a test can exercise the negative
    /// branch without damaging the real store on the machine running it, which it would otherwise have
    /// to do to make the store refuse to open.
    /// </para>
    /// </remarks>
    internal static CredentialVaultAvailability ProbeNative(Func<string?> describeProblem)
    {
        // A null check would otherwise surface as a NullReferenceException inside the try and be
        // reported as a probe failure rather than a caller error.
        ArgumentNullException.ThrowIfNull(describeProblem);

        string? problem;
        try
        {
            problem = describeProblem();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If the check throws, the honest answer is that the store could not be confirmed
            // usable. The exception type is named but its message is not carried along: a native
            // failure could put an account name in it.
            problem = "the OS-native credential store could not be probed (" + ex.GetType().Name + ").";
        }

        // Null from the check means no problem found; any string, even an empty one, is passed on
        // as the reason the store is unavailable.
        return problem is null
            ? CredentialVaultAvailability.Available()
            : CredentialVaultAvailability.Unavailable(problem);
    }

    /// <summary>
    /// Reports whether <see cref="CredentialVaultUnavailableException"/> would be thrown by the next
    /// attempt to open the vault, given exactly what the caller can observe.
    /// </summary>
    /// <param name="readEnvironmentVariable">
    /// How to read an environment variable. Normally <see cref="Environment.GetEnvironmentVariable(string)"/>.
    /// </param>
    /// <param name="pathExists">
    /// How to ask whether a path exists. Normally <see cref="System.IO.File.Exists"/>.
    /// </param>
    /// <param name="describeMissingLibrary">
    /// Reports why the Secret Service client library cannot be found, or <see langword="null"/> when
    /// it can be. Supplied rather than read from this process: the library either loads or it does
    /// not, and a test can answer that question either way without uninstalling libsecret.
    /// </param>
    internal static CredentialVaultAvailability Probe(
        Func<string, string?> readEnvironmentVariable,
        Func<string, bool> pathExists,
        Func<string?> describeMissingLibrary)
    {
        ArgumentNullException.ThrowIfNull(readEnvironmentVariable);
        ArgumentNullException.ThrowIfNull(pathExists);
        ArgumentNullException.ThrowIfNull(describeMissingLibrary);

        // The library is checked first: with it missing, a session bus would not help, and
        // reporting the bus instead would point the user at the wrong remedy.
        var missingLibrary = describeMissingLibrary();
        if (missingLibrary is not null)
        {
            return CredentialVaultAvailability.Unavailable(missingLibrary);
        }

        // Only presence is checked, not whether the address is reachable; any non-blank value is
        // taken as a usable session bus.
        if (!string.IsNullOrWhiteSpace(readEnvironmentVariable(SessionBusAddressVariable)))
        {
            return CredentialVaultAvailability.Available();
        }

        var runtimeDirectory = readEnvironmentVariable(RuntimeDirectoryVariable);
        // Trailing slashes are trimmed so "/run/user/1000/" and "/run/user/1000" both test
        // "/run/user/1000/bus" rather than a path with a doubled separator.
        if (!string.IsNullOrWhiteSpace(runtimeDirectory)
            && pathExists(runtimeDirectory.TrimEnd('/') + "/" + SessionBusSocketName))
        {
            return CredentialVaultAvailability.Available();
        }

        // Reached when the address variable is blank and either the runtime directory is blank or
        // holds no bus socket.
        return CredentialVaultAvailability.Unavailable(NoSessionBusReason);
    }

    private static string? DescribeMissingLibrary()
    {
        // The detail is only passed on when the library is reported unavailable; when it is
        // available, its value is ignored.
        return SecretServiceKeyring.IsAvailable(out var detail) ? null : detail;
    }
}
