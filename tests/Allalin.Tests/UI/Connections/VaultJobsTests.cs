/*
 * Drives the master-password jobs against the encrypted-file vault in the test's data folder. The
 * jobs are creating a password and showing its recovery key, verifying, changing with the recovery
 * key, rotating the key, removing the password, locking now, and keeping the idle-lock choice. A
 * start of the program is a fresh service provider built by Start, and Restart disposes the
 * current one before building the next, so whatever must survive has to be in the data folder.
 * AnsweringVaultPrompts is the one object kept across restarts; it answers the vault's prompts
 * through the dialogs' view models and records the recovery keys it was shown.
 */
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.Connections;

/// <summary>
/// The vault jobs of Settings › Security and the unlock at start, on the encrypted-file vault AppServices opens
/// (ALLALIN_CREDENTIAL_STORE=file, in the data folder), through MasterPasswordSettingsViewModel,
/// VaultUnlockAtStartup and VaultIdleLock as AppServices joins them; the person answers the vault's prompts.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class VaultJobsTests : IDisposable
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// One connection id for the class; each test stores its secret under it in its own data
    /// folder.
    /// </summary>
    private static readonly Guid Connection = Guid.NewGuid();

    private readonly DataFolder _data = new();
    /// <summary>
    /// The same prompts instance serves every start, so its count and last recovery key survive
    /// Restart.
    /// </summary>
    private readonly AnsweringVaultPrompts _prompts = new();
    private ServiceProvider _services;

    public VaultJobsTests()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _services = Start();
    }

    public void Dispose()
    {
        _services.Dispose();
        _data.Dispose();
    }

    /// <summary>One start of the program on the data folder.</summary>
    private ServiceProvider Start() => new ServiceCollection().AddAllalinServices()
        .AddSingleton<CredentialVaultPrompts>(_prompts)
        .BuildServiceProvider();

    /// <summary>
    /// Disposes the running services before the next start, so the new start works only from what
    /// was written to the data folder.
    /// </summary>
    private void Restart()
    {
        _services.Dispose();
        _services = Start();
    }

    private T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    private CredentialVault Vault => Service<CredentialVault>();

    /// <summary>The Security section as Settings builds it, on this test's interface thread.</summary>
    private MasterPasswordSettingsViewModel Settings() =>
        ActivatorUtilities.CreateInstance<MasterPasswordSettingsViewModel>(_services, new InlineDispatcher());

    private async Task<MasterPasswordSettingsViewModel> WithMasterPasswordAsync()
    {
        // A secret is saved before the master password exists, so tests can check it is still
        // readable after unlock or removal.
        await Vault.Store.SaveAsync(Connection, new Dictionary<string, string> { ["Password"] = "secret" });
        var settings = Settings();
        settings.NewPassword = Password;
        settings.ConfirmPassword = Password;
        await settings.CreateCommand.ExecuteAsync(null);
        Assert.Equal(MasterPasswordState.Set, settings.State);
        return settings;
    }

    [Fact]
    public async Task A_new_master_password_shows_its_recovery_key_once_and_is_asked_for_at_the_next_start()
    {
        await WithMasterPasswordAsync();
        // Creating the password showed exactly one recovery key.
        Assert.Equal(1, _prompts.RecoveryKeysShown);

        Restart();
        var atStart = Service<VaultUnlockAtStartup>();
        Assert.True(atStart.IsLocked);

        _prompts.UnlockWith = "wrong password";
        // The wrong password leaves the vault locked and PromptIfLockedAsync reports false; the
        // right one unlocks it and the earlier secret can be read.
        Assert.False(await atStart.PromptIfLockedAsync());
        _prompts.UnlockWith = Password;
        Assert.True(await atStart.PromptIfLockedAsync());
        Assert.Equal("secret", (await Vault.Store.GetAsync(Connection))!["Password"]);
    }

    [Fact]
    public async Task A_recovery_key_not_confirmed_leaves_the_vault_without_a_master_password()
    {
        // The person declines to confirm the recovery key, so creating the password does not go
        // through.
        _prompts.ConfirmsRecoveryKey = false;
        var settings = Settings();
        settings.NewPassword = Password;
        settings.ConfirmPassword = Password;

        await settings.CreateCommand.ExecuteAsync(null);

        Assert.Equal(MasterPasswordState.NotSet, settings.State);
        Assert.NotNull(settings.FailureMessage);
    }

    [Fact]
    public async Task The_master_password_is_verified_and_changed_with_the_recovery_key()
    {
        var settings = await WithMasterPasswordAsync();

        settings.VerifyPassword = "not it";
        await settings.VerifyCommand.ExecuteAsync(null);
        Assert.NotNull(settings.FailureMessage);
        settings.VerifyPassword = Password;
        await settings.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(MasterPasswordSettingsViewModel.VerifiedText, settings.StatusMessage);

        // The change is authorised with the recovery key recorded at creation instead of the old
        // password.
        settings.UseRecoveryKey = true;
        settings.RecoveryKeyText = _prompts.LastRecoveryKey!;
        settings.NewPassword = "a new long password";
        settings.ConfirmPassword = "a new long password";
        await settings.ChangeCommand.ExecuteAsync(null);
        Assert.Equal(MasterPasswordSettingsViewModel.ChangedText, settings.StatusMessage);
        Assert.True((await Vault.EncryptedFileStore!.VerifyMasterPasswordAsync("a new long password")).Succeeded);
    }

    [Fact]
    public async Task A_rotated_recovery_key_replaces_the_old_one()
    {
        var settings = await WithMasterPasswordAsync();
        var first = _prompts.LastRecoveryKey;

        settings.RotatePassword = Password;
        await settings.RotateRecoveryKeyCommand.ExecuteAsync(null);

        Assert.Equal(MasterPasswordSettingsViewModel.RotatedText, settings.StatusMessage);
        Assert.NotEqual(first, _prompts.LastRecoveryKey);
        // Locks again so both unlock attempts below start from a locked store: the old key must
        // fail and the new one must work.
        Assert.True(await Vault.EncryptedFileStore!.LockAsync());
        Assert.False((await Vault.EncryptedFileStore.UnlockWithRecoveryKeyAsync(first!)).IsUnlocked);
        Assert.True((await Vault.EncryptedFileStore.UnlockWithRecoveryKeyAsync(_prompts.LastRecoveryKey!)).IsUnlocked);
    }

    [Fact]
    public async Task Removing_the_master_password_opens_the_vault_without_one()
    {
        var settings = await WithMasterPasswordAsync();

        settings.RemovePassword = Password;
        await settings.RemoveMasterPasswordCommand.ExecuteAsync(null);

        Assert.Equal(MasterPasswordState.NotSet, settings.State);
        Restart();
        // After a restart the store is open with no prompt, and the secret is still readable.
        Assert.False(Vault.EncryptedFileStore!.IsLocked);
        Assert.Equal("secret", (await Vault.Store.GetAsync(Connection))!["Password"]);
    }

    [Fact]
    public async Task Lock_now_locks_the_vault_and_the_lock_after_choice_is_kept_for_the_next_start()
    {
        await WithMasterPasswordAsync();
        var settings = Settings();

        settings.SelectedLockAfter = settings.LockAfterChoices.First(choice => choice.LockAfter == TimeSpan.FromMinutes(5));
        // Waits for the lock-after choice to be written before locking and restarting, so the next
        // start reads five minutes.
        await settings.LockAfterWritesInFlight;
        await settings.LockNowCommand.ExecuteAsync(null);

        Assert.Equal(MasterPasswordState.Locked, settings.State);
        Assert.True(Vault.EncryptedFileStore!.IsLocked);
        Restart();
        var nextStart = Service<VaultIdleLock>();
        await nextStart.LoadAsync();
        Assert.Equal(TimeSpan.FromMinutes(5), nextStart.LockAfter);
    }
}

/// <summary>
/// The vault prompts answered as a person would in their dialogs: through RecoveryKeyViewModel and
/// VaultUnlockViewModel, the view models those dialogs show.
/// </summary>
internal sealed class AnsweringVaultPrompts : CredentialVaultPrompts
{
    public bool ConfirmsRecoveryKey { get; set; } = true;

    public string UnlockWith { get; set; } = string.Empty;

    public string? LastRecoveryKey { get; private set; }

    public int RecoveryKeysShown { get; private set; }

    public override Task<bool> ShowRecoveryKeyOnceAsync(RecoveryKey recoveryKey, CancellationToken cancellationToken = default)
    {
        // The screen is disposed when the method returns.
        using var screen = new RecoveryKeyViewModel(recoveryKey);
        RecoveryKeysShown++;
        LastRecoveryKey = screen.DisplayText;
        // Whether the person ticks the saved box. Confirm runs only when its command allows it,
        // and IsConfirmed is what the vault gets back.
        screen.HasSavedIt = ConfirmsRecoveryKey;
        if (screen.ConfirmCommand.CanExecute(null))
        {
            screen.ConfirmCommand.Execute(null);
        }

        return Task.FromResult(screen.IsConfirmed);
    }

    public override async Task<VaultUnlockResult> UnlockVaultAsync(IVaultUnlockAttempts attempts, CancellationToken cancellationToken = default)
    {
        // Tries UnlockWith once. Both the credentials and the unlock method must be present for an
        // Unlocked result; otherwise no result is returned, which the first test sees as
        // PromptIfLockedAsync returning false.
        var screen = new VaultUnlockViewModel(attempts, NullLogger<VaultUnlockViewModel>.Instance) { MasterPassword = UnlockWith };
        await screen.UnlockCommand.ExecuteAsync(null);
        var credentials = screen.TakeUnlockedCredentials();
        return credentials is not null && screen.UnlockedWith is { } method
            ? VaultUnlockResult.Unlocked(method, credentials)
            : null!;
    }

    /// <summary>
    /// Removing the master password is always confirmed.
    /// </summary>
    public override Task<bool> ConfirmRemoveMasterPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
