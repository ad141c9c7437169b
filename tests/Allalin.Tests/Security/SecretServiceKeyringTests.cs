/*
 * Uses a class fixture to start a private session D-Bus and an unlocked gnome-keyring once for the
 * test class, and points both .NET and the native environment at that bus. Each test opens the
 * vault twice. The first open is forced onto the encrypted file through the override variable and
 * stores a credential. The second open clears the override, so CredentialVault.Open chooses the
 * store itself and either moves the credential into the keyring or keeps the file. Tests change
 * process-wide environment variables, so each restores the override value it found and deletes its
 * temporary folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Allalin.Security;
using Xunit;

namespace Allalin.Tests.Security;

/// <summary>
/// The collection has parallelization disabled, so its tests do not run alongside other collections
/// while the process environment points at the test bus.
/// </summary>
[CollectionDefinition(nameof(SecretServiceKeyringTests), DisableParallelization = true)]
public sealed class SecretServiceCollection;

/// <summary>
/// The Linux keyring as the vault finds it: a Secret Service (gnome-keyring, unlocked) on a
/// session D-Bus of its own. Opening the vault there moves the encrypted file's credentials into
/// the keyring, unless a master password keeps them in the file.
/// </summary>
[Collection(nameof(SecretServiceKeyringTests))]
public sealed class SecretServiceKeyringTests : IClassFixture<SecretServiceKeyringTests.SecretServiceSession>, IDisposable
{
    private static readonly Dictionary<string, string> Secret = new() { ["user"] = "ada", ["password"] = "analytical" };

    private readonly string _directory = Directory.CreateTempSubdirectory("allalin-keyring-").FullName;
    /// <summary>
    /// The value is captured at construction, even when it is null, so Dispose can put back exactly
    /// what the process had.
    /// </summary>
    private readonly string? _override = Environment.GetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable);

    /// <summary>
    /// The fixture is only taken so that xUnit builds the bus and keyring before the first test; it
    /// is not used afterwards.
    /// </summary>
    public SecretServiceKeyringTests(SecretServiceSession session) => _ = session;

    private string VaultPath => Path.Combine(_directory, "credentials.vault");

    private string KeyPath => Path.Combine(_directory, "credentials.vault.key");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, _override);
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Opening_the_vault_moves_the_files_credentials_into_the_keyring()
    {
        var connection = Guid.NewGuid();
        // The using block ends the file-backed vault before the second Open, which moves its
        // contents and deletes the file.
        using (var file = OpenVault(forceFile: true))
        {
            await file.Store.SaveAsync(connection, Secret);
        }

        using var vault = OpenVault(forceFile: false);

        Assert.Equal(CredentialVaultKind.OsNative, vault.Kind);
        Assert.IsType<LinuxSecretServiceCredentialStore>(vault.Store);
        // One credential was saved, so one is moved, and both the vault file and its key file are
        // gone afterwards.
        Assert.Equal(CredentialMigrationOutcome.Moved, vault.Migration!.Outcome);
        Assert.Equal(1, vault.Migration.Moved);
        Assert.False(File.Exists(VaultPath));
        Assert.False(File.Exists(KeyPath));
        Assert.Equal(Secret, await vault.Store.GetAsync(connection));
        // The credential read back from the keyring equals the one saved to the file; DeleteAsync
        // then removes it, so GetAsync returns null.
        Assert.True(await vault.Store.DeleteAsync(connection));
        Assert.Null(await vault.Store.GetAsync(connection));
    }

    [Fact]
    public async Task A_master_password_keeps_the_credentials_in_the_file()
    {
        using (var file = OpenVault(forceFile: true))
        {
            await file.Store.SaveAsync(Guid.NewGuid(), Secret);
            // A master password is set in two steps, prepare and then commit; the pending object
            // is disposed when the block ends.
            using var pending = await file.EncryptedFileStore!.PrepareMasterPasswordAsync("pw");
            await file.EncryptedFileStore.CommitMasterPasswordAsync(pending);
        }

        using var vault = OpenVault(forceFile: false);

        Assert.Equal(CredentialVaultKind.EncryptedFile, vault.Kind);
        Assert.Equal(CredentialMigrationOutcome.KeptPasswordProtectedFile, vault.Migration!.Outcome);
        // The file is kept and opens locked, because its credentials are under the master
        // password.
        Assert.True(vault.EncryptedFileStore!.IsLocked);
        Assert.True(File.Exists(VaultPath));
    }

    private CredentialVault OpenVault(bool forceFile)
    {
        // Passing null removes the override entirely, so Open decides which store to use.
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable,
            forceFile ? CredentialVaultProbe.EncryptedFileStoreValue : null);
        return CredentialVault.Open(VaultPath, KeyPath);
    }

    /// <summary>
    /// A session D-Bus and an unlocked gnome-keyring for these tests alone, with this process
    /// pointed at that bus (libsecret reads the address from the process environment).
    /// </summary>
    public sealed class SecretServiceSession : IDisposable
    {
        private readonly string _home = Directory.CreateTempSubdirectory("allalin-keyring-home-").FullName;
        private readonly string? _previousAddress = Environment.GetEnvironmentVariable(CredentialVaultProbe.SessionBusAddressVariable);
        private readonly Process _bus;
        private readonly Process _keyring;

        public SecretServiceSession()
        {
            // --print-address=1 writes the bus address to standard output, read here as its first
            // line; --nofork keeps the daemon as this process's child so Dispose can kill it.
            _bus = Start("dbus-daemon", "--session --nofork --print-address=1");
            var address = _bus.StandardOutput.ReadLine()
                ?? throw new InvalidOperationException("dbus-daemon did not print its address.");

            // With --unlock the keyring daemon reads its unlock password from standard input, and
            // closing the stream ends that input.
            _keyring = Start("gnome-keyring-daemon", "--foreground --unlock --components=secrets", address);
            _keyring.StandardInput.Write("keyring-password");
            _keyring.StandardInput.Close();
            // The daemon registers on the bus asynchronously, so the fixture waits for the name
            // before any test runs.
            WaitForSecretService(address);

            // The process is pointed at the bus only once the Secret Service is ready.
            SetAddress(address);
        }

        public void Dispose()
        {
            // The old address is restored before the daemons are killed.
            SetAddress(_previousAddress);
            foreach (var process in new[] { _keyring, _bus })
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
                process.Dispose();
            }

            Directory.Delete(_home, recursive: true);
        }

        private Process Start(string program, string arguments, string? busAddress = null)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // HOME and the XDG folders point into the temporary home, so the keyring these daemons
            // create stays out of the user's own.
            start.Environment["HOME"] = _home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
            start.Environment["XDG_RUNTIME_DIR"] = _home;
            if (busAddress is not null) start.Environment[CredentialVaultProbe.SessionBusAddressVariable] = busAddress;
            return Process.Start(start) ?? throw new InvalidOperationException(program + " did not start.");
        }

        private void WaitForSecretService(string address)
        {
            // There are up to 100 polls with 100 ms pauses, about ten seconds plus the time
            // dbus-send takes, before the fixture gives up.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                using var ask = Start("dbus-send", "--session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus " +
                    "org.freedesktop.DBus.NameHasOwner string:org.freedesktop.secrets", address);
                var reply = ask.StandardOutput.ReadToEnd();
                ask.WaitForExit();
                // NameHasOwner replies "boolean true" once some process owns the Secret Service
                // name.
                if (reply.Contains("boolean true")) return;
                Thread.Sleep(100);
            }

            throw new InvalidOperationException("gnome-keyring did not offer the Secret Service on the test bus.");
        }

        /// <summary>Sets the bus address for .NET and for the native libraries, which read the C environment.</summary>
        private static void SetAddress(string? address)
        {
            Environment.SetEnvironmentVariable(CredentialVaultProbe.SessionBusAddressVariable, address);
            // setenv is called with overwrite 1, so any value already in the C environment is
            // replaced.
            if (address is null) unsetenv(CredentialVaultProbe.SessionBusAddressVariable);
            else setenv(CredentialVaultProbe.SessionBusAddressVariable, address, 1);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);
    }
}
