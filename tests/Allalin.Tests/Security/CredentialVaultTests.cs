/*
 * Exercises the encrypted file vault through CredentialVault.Open, each test in its own temporary
 * directory that Dispose deletes. The constructor sets the store override variable, so every Open
 * in these tests picks the encrypted file store. CreateMasterPasswordAsync saves a secret, sets a
 * master password and returns the Recovery Key. The tests then reopen the file locked and unlock
 * it by password or Recovery Key, rotate that key, or open damaged files through VaultUnlock.
 * Membership in DataCollection keeps these tests from running in parallel with the others in that
 * collection.
 */
using Allalin.Security;
using Allalin.Tests.Data;
using Xunit;

namespace Allalin.Tests.Security;

/// <summary>
/// The encrypted-file vault as the program opens it (<c>CredentialVault.Open</c> with
/// <c>ALLALIN_CREDENTIAL_STORE=file</c>): created, protected by a master password, locked, unlocked
/// with the password or the Recovery Key, and given a new Recovery Key.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class CredentialVaultTests : IDisposable
{
    /// <summary>
    /// Static, so every test uses the same connection id; each test still has its own vault file.
    /// </summary>
    private static readonly Guid Connection = Guid.NewGuid();
    private static readonly Dictionary<string, string> Secret = new() { ["password"] = "hunter2" };

    /// <summary>
    /// A new directory per test, since xUnit creates a new instance for each test.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("allalin-vault-").FullName;

    public CredentialVaultTests()
    {
        // Set before any fact runs, so the first Open already sees it.
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
    }

    private string VaultPath => Path.Combine(_directory, "credentials.vault");

    private string KeyPath => Path.Combine(_directory, "credentials.vault.key");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task A_new_vault_is_created_in_the_file_and_keeps_what_is_saved()
    {
        using (var vault = CredentialVault.Open(VaultPath, KeyPath))
        {
            Assert.Equal(CredentialVaultKind.EncryptedFile, vault.Kind);
            // Kind and FallbackReason show that Open chose the file store because of the variable
            // set in the constructor.
            Assert.Equal(CredentialVaultProbe.FileStoreRequestedReason, vault.FallbackReason);
            await vault.Store.SaveAsync(Connection, Secret);
        }

        // Reopening from the same two paths reads back the saved secret. Without a master
        // password, the key file stays beside the vault.
        using var reopened = CredentialVault.Open(VaultPath, KeyPath);
        Assert.Equal(Secret, await reopened.Store.GetAsync(Connection));
        Assert.True(File.Exists(KeyPath));
    }

    [Fact]
    public async Task A_master_password_locks_the_vault_and_only_the_right_password_unlocks_it()
    {
        var recoveryKey = await CreateMasterPasswordAsync("correct horse");

        // At the next start the file is opened locked, as VaultUnlockAtStartup finds it.
        using var vault = CredentialVault.Open(VaultPath, KeyPath);
        var store = vault.EncryptedFileStore!;
        Assert.True(store.IsLocked);
        // Once a master password is set, the key file is gone, and reading while locked throws
        // instead of returning data.
        Assert.False(File.Exists(KeyPath));
        await Assert.ThrowsAsync<CredentialVaultUnavailableException>(() => store.GetAsync(Connection));

        var wrong = await store.UnlockWithMasterPasswordAsync("wrong horse");
        Assert.Equal(VaultUnlockFailure.WrongMasterPassword, wrong.Failure);
        // A wrong password may be retried and leaves the store locked.
        Assert.True(wrong.CanTryAgain);
        Assert.True(store.IsLocked);

        var unlocked = await store.UnlockWithMasterPasswordAsync("correct horse");
        Assert.True(unlocked.IsUnlocked);
        Assert.Equal(Secret, unlocked.Credentials![Connection]);
        Assert.Equal(Secret, await store.GetAsync(Connection));

        // LockAsync reports success and the store is locked again.
        Assert.True(await store.LockAsync());
        Assert.True(store.IsLocked);
        Assert.NotEmpty(recoveryKey);
    }

    [Fact]
    public async Task The_recovery_key_unlocks_a_vault_whose_password_is_lost()
    {
        var recoveryKey = await CreateMasterPasswordAsync("forgotten");
        using var vault = CredentialVault.Open(VaultPath, KeyPath);
        var store = vault.EncryptedFileStore!;

        // A valid key made for no vault of this test, disposed after use.
        using (var other = RecoveryKey.Create())
        {
            var wrong = await store.UnlockWithRecoveryKeyAsync(other.ToDisplayString());
            Assert.Equal(VaultUnlockFailure.WrongRecoveryKey, wrong.Failure);
        }

        // A well-formed but foreign key is WrongRecoveryKey, while "ABCD-EFGH" is expected as
        // MalformedRecoveryKey, so the two failures stay distinct.
        Assert.Equal(VaultUnlockFailure.MalformedRecoveryKey, (await store.UnlockWithRecoveryKeyAsync("ABCD-EFGH")).Failure);

        // Typed in lower case without the dashes, as someone copying it by hand might.
        var unlocked = await store.UnlockWithRecoveryKeyAsync(recoveryKey.Replace("-", "").ToLowerInvariant());
        Assert.True(unlocked.IsUnlocked);
        Assert.Equal(VaultUnlockMethod.RecoveryKey, store.UnlockedWith);

        // Saving while unlocked with the Recovery Key keeps the file openable by the password.
        await store.SaveAsync(Connection, new Dictionary<string, string> { ["password"] = "changed" });
        // VaultUnlock reads the file on its own, apart from the open store, so this shows the
        // change reached the file under the password.
        var byPassword = await VaultUnlock.FromFileWithMasterPasswordAsync(VaultPath, "forgotten");
        Assert.Equal("changed", byPassword.Credentials![Connection]["password"]);
    }

    [Fact]
    public async Task Rotating_the_recovery_key_retires_the_old_one()
    {
        var oldKey = await CreateMasterPasswordAsync("pw");
        using var vault = CredentialVault.Open(VaultPath, KeyPath);
        var store = vault.EncryptedFileStore!;
        await store.UnlockWithMasterPasswordAsync("pw");

        // Rotation asks for the master password again even while the store is unlocked; a wrong
        // one yields no pending rotation.
        var refused = await store.PrepareRecoveryKeyRotationAsync("not pw");
        Assert.Equal(MasterPasswordOutcome.WrongMasterPassword, refused.Outcome);
        Assert.Null(refused.Pending);

        var prepared = await store.PrepareRecoveryKeyRotationAsync("pw");
        string newKey;
        // The new key's display string is read before the pending rotation is committed and
        // disposed.
        using (var pending = prepared.Pending!)
        {
            newKey = pending.Vault.RecoveryKey.ToDisplayString();
            await store.CommitRecoveryKeyRotationAsync(pending);
        }

        // After the commit the old key no longer opens the file, the new key reads the same
        // secret, and the password still works.
        Assert.Equal(VaultUnlockFailure.WrongRecoveryKey, (await VaultUnlock.FromFileWithRecoveryKeyAsync(VaultPath, oldKey)).Failure);
        Assert.Equal(Secret, (await VaultUnlock.FromFileWithRecoveryKeyAsync(VaultPath, newKey)).Credentials![Connection]);
        Assert.True((await VaultUnlock.FromFileWithMasterPasswordAsync(VaultPath, "pw")).IsUnlocked);
    }

    [Theory]
    [InlineData("missing", VaultUnlockFailure.VaultFileMissing, false)]
    [InlineData("short", VaultUnlockFailure.DamagedVaultFile, false)]
    [InlineData("foreign", VaultUnlockFailure.NotAVaultFile, false)]
    [InlineData("folder", VaultUnlockFailure.VaultFileUnreadable, true)]
    public async Task A_vault_that_cannot_be_opened_says_why(string file, VaultUnlockFailure expected, bool canTryAgain)
    {
        // Each case builds a different bad input: 8 bytes (short), 400 zero bytes (foreign), a
        // directory at the vault path (folder), or a path with nothing at it (missing).
        if (file == "short") await File.WriteAllBytesAsync(VaultPath, "STORIXVF"u8.ToArray());
        if (file == "foreign") await File.WriteAllBytesAsync(VaultPath, new byte[400]);
        if (file == "folder") Directory.CreateDirectory(VaultPath);
        var path = file == "missing" ? Path.Combine(_directory, "nothing-here.vault") : VaultPath;

        var result = await VaultUnlock.FromFileWithMasterPasswordAsync(path, "pw");

        Assert.Equal(expected, result.Failure);
        // Only the directory case is expected to allow another try, and no case returns
        // credentials.
        Assert.Equal(canTryAgain, result.CanTryAgain);
        Assert.Null(result.Credentials);
    }

    /// <summary>Saves <see cref="Secret"/>, gives the vault a master password and returns the Recovery Key shown.</summary>
    private async Task<string> CreateMasterPasswordAsync(string password)
    {
        using var vault = CredentialVault.Open(VaultPath, KeyPath);
        var store = vault.EncryptedFileStore!;
        await store.SaveAsync(Connection, Secret);
        // The Recovery Key is read from the pending vault between prepare and commit, and the
        // pending object is disposed when the helper returns.
        using var pending = await store.PrepareMasterPasswordAsync(password);
        var recoveryKey = pending.Vault.RecoveryKey.ToDisplayString();
        await store.CommitMasterPasswordAsync(pending);
        // After the commit the store reports master password protection, which the callers rely on
        // when they reopen the file locked.
        Assert.True(store.IsProtectedByMasterPassword);
        return recoveryKey;
    }
}
