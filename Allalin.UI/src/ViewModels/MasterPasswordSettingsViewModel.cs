/*
 * Backs the settings page for the encrypted credential file's master password, with its Recovery
 * Key, its removal and its idle lock. ReadState turns the vault and store into one
 * MasterPasswordState, and that state drives which sections show and which commands may run. Each
 * command copies its entries, then works inside RunAsync, which sets IsBusy, turns exceptions into
 * a FailureMessage and re-reads the state when done. Create and rotate go through prepare, show
 * the Recovery Key once, then commit, so the file only changes after the key is confirmed.
 * StateChanged events from the store are moved onto the UI thread to refresh, and Dispose
 * unsubscribes and clears every password entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

public sealed partial class MasterPasswordSettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Enforced by CheckNewPassword, while PolicyNotice and TooShortText spell out 8 in their own
    /// words, so changing this value means changing those texts too.
    /// </summary>
    public const int MinimumLength = 8;

    /// <summary>
    /// Each text is a property rather than a field, so Localized.Of runs again on every read and a
    /// redraw after a language change picks up the new wording.
    /// </summary>
    public static string TabName => Localized.Of("Security");

    public static string Heading =>
        Localized.Of("A master password protects the credentials Allalin keeps in its own encrypted file on this computer. Allalin never stores the password itself.");

    public static string KeyringNotice =>
        Localized.Of("Allalin keeps credentials in this computer's own keyring, which your sign-in already protects, so a master password is not used here.");

    public static string NotSetNotice =>
        Localized.Of("No master password is set. Your credentials are encrypted with a key Allalin keeps beside them on this computer, so anyone who can read your files can read them too.");

    public static string SetNotice =>
        Localized.Of("A master password protects your credentials. Allalin asks for it each time it starts.");

    public static string LockedNotice =>
        Localized.Of("Your credentials are locked. Unlock them to use your connections.");

    public static string CreateHeading => Localized.Of("Set a master password");

    public static string ChangeHeading => Localized.Of("Change the master password");

    public static string VerifyHeading => Localized.Of("Check your master password");

    public static string NewPasswordLabel => Localized.Of("New master password");

    public static string ConfirmPasswordLabel => Localized.Of("Type it again");

    public static string CurrentPasswordLabel => Localized.Of("Current master password");

    public static string RecoveryKeyLabel => Localized.Of("Recovery Key");

    public static string VerifyPasswordLabel => Localized.Of("Master password");

    public static string UseRecoveryKeyLabel =>
        Localized.Of("I have lost my master password, use my Recovery Key");

    public static string CreateLabel => Localized.Of("Set master password");

    public static string ChangeLabel => Localized.Of("Change master password");

    public static string VerifyLabel => Localized.Of("Check");

    public static string UnlockLabel => Localized.Of("Unlock");

    public static string PolicyNotice =>
        Localized.Of("Use at least 8 characters. Nobody can reset it for you: you will be shown a Recovery Key once, and it is the only other way in.");

    public static string WorkingNotice =>
        Localized.Of("Working on it. Deriving the key from a password takes a moment by design.");

    public static string TooShortText =>
        Localized.Of("A master password needs at least 8 characters.");

    public static string MismatchText =>
        Localized.Of("The two new passwords do not match.");

    public static string SameAsCurrentText =>
        Localized.Of("The new master password is the same as the current one.");

    public static string CreatedText =>
        Localized.Of("Your master password is set. Keep your Recovery Key somewhere safe.");

    public static string NotConfirmedText =>
        Localized.Of("The master password was not set, because the Recovery Key was not confirmed as saved. Nothing has changed.");

    public static string ChangedText =>
        Localized.Of("Your master password has been changed. Your Recovery Key still works.");

    public static string VerifiedText =>
        Localized.Of("That is your master password.");

    public static string WrongPasswordText =>
        Localized.Of("That is not your master password.");

    public static string UnlockedText =>
        Localized.Of("Your credentials are unlocked.");

    public static string CancelledText =>
        Localized.Of("Cancelled. Nothing has changed.");

    public static string FailureText =>
        Localized.Of("Allalin could not finish that. The details are in the log, and nothing has changed.");

    public static string RotateHeading => Localized.Of("Replace the Recovery Key");

    public static string RotateNotice =>
        Localized.Of("Makes a new Recovery Key and stops the old one working. Your master password stays the same, and the credentials are sealed again at today's strength.");

    public static string RotateLabel => Localized.Of("Make a new Recovery Key");

    public static string RotatedText =>
        Localized.Of("You have a new Recovery Key. The old one no longer opens your credentials.");

    public static string RotateNotConfirmedText =>
        Localized.Of("The Recovery Key was not replaced, because the new one was not confirmed as saved. The old one still works.");

    public static string WeakVaultNotice =>
        Localized.Of("These credentials were sealed at an older strength or without a Recovery Key. Make a new Recovery Key to bring them up to date.");

    public static string RemoveHeading => Localized.Of("Remove the master password");

    public static string RemoveNotice =>
        Localized.Of("Your credentials stay encrypted, with a key Allalin keeps beside them on this computer, so anyone who can read your files can read them too. Your Recovery Key stops working.");

    public static string RemoveKeyringNotice =>
        Localized.Of("This computer has its own keyring, so the next time Allalin starts it moves your credentials into it and stops using its own file.");

    public static string RemoveLabel => Localized.Of("Remove master password");

    public static string RemoveTitle => Localized.Of("Remove the master password?");

    public static string RemoveQuestion =>
        Localized.Of("Remove the master password from Allalin's credentials?");

    public static string RemoveDetail =>
        Localized.Of("Allalin will stop asking for it, and your Recovery Key will no longer work. Your credentials stay encrypted with a key kept on this computer.");

    public static string RemovedText =>
        Localized.Of("The master password has been removed. Allalin no longer asks for it.");

    public static string RemoveDeclinedText => Localized.Of("The master password was kept.");

    public static string LockHeading => Localized.Of("Lock after inactivity");

    public static string LockNotice =>
        Localized.Of("Locks your credentials again when Allalin has not been used for this long, and asks for the master password before they are used again. Transfers and sync wait until then.");

    public static string LockAfterLabel => Localized.Of("Lock after");

    public static string LockNowLabel => Localized.Of("Lock now");

    public static string LockedNowText => Localized.Of("Your credentials are locked.");

    public static string LockAfterNotKeptText =>
        Localized.Of("That choice applies now, but Allalin could not remember it for next time.");

    public static string NeverText => Localized.Of("Never");

    /// <summary>
    /// Two periods get their own wording and the rest are counted in minutes: 60 gives "1 hour",
    /// 240 gives "4 hours", and 15 or 120 give "15 minutes" or "120 minutes".
    /// </summary>
    public static string MinutesText(long minutes) => minutes switch
    {
        60 => Localized.Of("1 hour"),
        240 => Localized.Of("4 hours"),
        _ => Localized.Format("{0} minutes", minutes),
    };

    /// <summary>
    /// Lets a test wait for the remembering of a new lock-after period to have been written.
    /// </summary>
    internal Task LockAfterWritesInFlight { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Used for the kind, the fallback reason and the migration outcome; the file itself is reached
    /// through _store.
    /// </summary>
    private readonly CredentialVault _vault;
    private readonly CredentialVaultPrompts _prompts;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<MasterPasswordSettingsViewModel> _logger;
    /// <summary>
    /// Null when the vault has no encrypted file store, which ReadState reports as Unavailable
    /// unless the vault is OS native.
    /// </summary>
    private readonly EncryptedFileCredentialStore? _store;
    /// <summary>
    /// Optional: without it the lock settings stay hidden, LockNow locks the store directly, and
    /// lock-after choices are never written.
    /// </summary>
    private readonly VaultIdleLock? _idleLock;
    /// <summary>
    /// Set once by Dispose and checked again inside posted callbacks, because a refresh can be
    /// queued before Dispose and run after it.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// True only while SeedLockAfter runs, so the selection it makes is not written back as a user
    /// choice.
    /// </summary>
    private bool _seedingLockAfter;

    public MasterPasswordSettingsViewModel(
        CredentialVault vault,
        CredentialVaultPrompts prompts,
        IUiDispatcher dispatcher,
        ILogger<MasterPasswordSettingsViewModel> logger,
        VaultIdleLock? idleLock = null)
    {
        // The idle lock is the one optional dependency and is not checked.
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _vault = vault;
        _prompts = prompts;
        _dispatcher = dispatcher;
        _logger = logger;
        // Read once here; every command and every Shows property works against this cached store.
        _store = vault.EncryptedFileStore;
        _idleLock = idleLock;
        // SeedLockAfter falls back to the first entry, so VaultIdleLock.Choices must hold at least
        // one choice.
        LockAfterChoices = VaultIdleLock.Choices.Select(choice => new LockAfterChoice(choice)).ToList();

        RotatePassword = string.Empty;
        RemovePassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        CurrentPassword = string.Empty;
        RecoveryKeyText = string.Empty;
        VerifyPassword = string.Empty;
        // The state is read before subscribing to the store, and the lock-after selection is
        // seeded after it, with the seeding flag keeping that selection from being written.
        State = ReadState();
        SeedLockAfter();

        if (_store is not null)
        {
            // Unsubscribed in Dispose; without that the store would keep this view model alive and
            // keep refreshing it.
            _store.StateChanged += OnStoreStateChanged;
        }

        // Paired with StopRedrawingWhenTheLanguageChanges in Dispose.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// The one state everything else reads: each change raises the derived Shows properties and
    /// re-evaluates every command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ShowsCreate))]
    [NotifyPropertyChangedFor(nameof(ShowsChange))]
    [NotifyPropertyChangedFor(nameof(ShowsVerify))]
    [NotifyPropertyChangedFor(nameof(ShowsUnlock))]
    [NotifyPropertyChangedFor(nameof(ShowsRotate))]
    [NotifyPropertyChangedFor(nameof(ShowsRemove))]
    [NotifyPropertyChangedFor(nameof(ShowsLockSettings))]
    [NotifyPropertyChangedFor(nameof(ShowsWeakVaultNotice))]
    [NotifyPropertyChangedFor(nameof(ShowsRemoveKeyringNotice))]
    [NotifyPropertyChangedFor(nameof(IsManageable))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateRecoveryKeyCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveMasterPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(LockNowCommand))]
    public partial MasterPasswordState State { get; private set; }

    /// <summary>
    /// Entry fields are bound to the page, copied by the command that uses them and set back to
    /// empty by ClearEntries.
    /// </summary>
    [ObservableProperty] private string rotatePassword = string.Empty;

    [ObservableProperty] private string removePassword = string.Empty;

    [ObservableProperty] private LockAfterChoice? selectedLockAfter;

    public IReadOnlyList<LockAfterChoice> LockAfterChoices { get; }

    /// <summary>
    /// Runs on every selection change, but writes only a real choice: seeding, a null selection, a
    /// missing idle lock or a period equal to the current one all return early.
    /// </summary>
    partial void OnSelectedLockAfterChanged(LockAfterChoice? value)
    {
        if (_seedingLockAfter || value is null || _idleLock is null)
        {
            return;
        }

        if (value.LockAfter == _idleLock.LockAfter)
        {
            return;
        }

        // Not awaited here; the running write is kept in LockAfterWritesInFlight, and a refused
        // write shows LockAfterNotKeptText.
        _ = RememberLockAfterAsync(value.LockAfter);
    }

    [ObservableProperty] private string newPassword = string.Empty;

    [ObservableProperty] private string confirmPassword = string.Empty;

    [ObservableProperty] private string currentPassword = string.Empty;

    [ObservableProperty] private string recoveryKeyText = string.Empty;

    [ObservableProperty] private string verifyPassword = string.Empty;

    /// <summary>
    /// Chooses which proof ChangeAsync sends, RecoveryKeyText when true and CurrentPassword when
    /// false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesCurrentPassword))]
    private bool useRecoveryKey;

    public bool UsesCurrentPassword => !UseRecoveryKey;

    /// <summary>
    /// Set only by RunAsync; re-evaluating every command means none can start while another is
    /// running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    [NotifyCanExecuteChangedFor(nameof(RotateRecoveryKeyCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveMasterPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(LockNowCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsWorkingNotice))]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// Succeed and Fail clear each other, so at most one of StatusMessage and FailureMessage has
    /// text.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    public string TabHeading => Heading;

    /// <summary>
    /// For Unavailable the reason comes from the pending store's message, then the vault's fallback
    /// reason, then an empty string, so the sentence still shows when neither is known.
    /// </summary>
    public string StatusText => State switch
    {
        MasterPasswordState.NotApplicable => KeyringNotice,
        MasterPasswordState.Unavailable => Localized.Format(
            "Allalin's encrypted credential file is not available, so a master password cannot be set: {0}",
            (_vault.Store as PendingEncryptedFileCredentialStore)?.Message ?? _vault.FallbackReason ?? string.Empty),
        MasterPasswordState.NotSet => NotSetNotice,
        MasterPasswordState.Set => SetNotice,
        MasterPasswordState.Locked => LockedNotice,
        _ => string.Empty,
    };

    /// <summary>
    /// True for every state except NotApplicable and Unavailable.
    /// </summary>
    public bool IsManageable =>
        State is MasterPasswordState.NotSet or MasterPasswordState.Set or MasterPasswordState.Locked;

    public bool ShowsCreate => State == MasterPasswordState.NotSet;

    public bool ShowsChange =>
        State is MasterPasswordState.Set or MasterPasswordState.Locked;

    public bool ShowsVerify =>
        State is MasterPasswordState.Set or MasterPasswordState.Locked;

    public bool ShowsUnlock => State == MasterPasswordState.Locked;

    public bool ShowsRotate => State == MasterPasswordState.Set;

    /// <summary>
    /// Also depends on the store's own flag, which can change while State does not, so Refresh
    /// raises this property explicitly.
    /// </summary>
    public bool ShowsRemove => State == MasterPasswordState.Set && (_store?.CanRemoveMasterPassword ?? false);

    /// <summary>
    /// Reads as (State is Set or Locked) &amp;&amp; _idleLock is not null, since the pattern's "or"
    /// binds before "&amp;&amp;".
    /// </summary>
    public bool ShowsLockSettings =>
        State is MasterPasswordState.Set or MasterPasswordState.Locked && _idleLock is not null;

    public string LockHeadingText => LockHeading;

    public string LockNoticeText => LockNotice;

    public string LockAfterText => LockAfterLabel;

    public string LockNowText => LockNowLabel;

    public bool ShowsWorkingNotice => IsBusy;

    public string CreateHeadingText => CreateHeading;

    public string ChangeHeadingText => ChangeHeading;

    public string VerifyHeadingText => VerifyHeading;

    public string NewPasswordText => NewPasswordLabel;

    public string ConfirmPasswordText => ConfirmPasswordLabel;

    public string CurrentPasswordText => CurrentPasswordLabel;

    public string RecoveryKeyLabelText => RecoveryKeyLabel;

    public string VerifyPasswordText => VerifyPasswordLabel;

    public string UseRecoveryKeyText => UseRecoveryKeyLabel;

    public string CreateText => CreateLabel;

    public string ChangeText => ChangeLabel;

    public string VerifyText => VerifyLabel;

    public string UnlockText => UnlockLabel;

    public string PolicyText => PolicyNotice;

    public string WorkingText => WorkingNotice;

    public string RotateHeadingText => RotateHeading;

    public string RotateNoticeText => RotateNotice;

    public string RotateText => RotateLabel;

    public string WeakVaultText => WeakVaultNotice;

    public string RemoveHeadingText => RemoveHeading;

    public string RemoveNoticeText => RemoveNotice;

    public string RemoveKeyringText => RemoveKeyringNotice;

    public string RemoveText => RemoveLabel;

    /// <summary>
    /// Only when removal is offered and the vault's migration kept the password-protected file
    /// instead of moving to the keyring.
    /// </summary>
    public bool ShowsRemoveKeyringNotice =>
        ShowsRemove && _vault.Migration?.Outcome == CredentialMigrationOutcome.KeptPasswordProtectedFile;

    /// <summary>
    /// Reads the vault file again on every evaluation, and Refresh raises it after each operation.
    /// </summary>
    public bool ShowsWeakVaultNotice =>
        State == MasterPasswordState.Set && _store is not null && VaultNeedsUpgrade(_store);

    /// <summary>
    /// Each Can property is its Shows property plus not busy, so hidden sections can never run.
    /// </summary>
    private bool CanCreate => !IsBusy && ShowsCreate;

    private bool CanChange => !IsBusy && ShowsChange;

    private bool CanVerify => !IsBusy && ShowsVerify;

    private bool CanUnlock => !IsBusy && ShowsUnlock;

    private bool CanRotate => !IsBusy && ShowsRotate;

    private bool CanRemove => !IsBusy && ShowsRemove;

    /// <summary>
    /// Replaces the Recovery Key by sealing the credentials again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRotate))]
    private async Task RotateRecoveryKeyAsync(CancellationToken cancellationToken)
    {
        if (!CanRotate || _store is null)
        {
            return;
        }

        var password = RotatePassword;

        await RunAsync(async () =>
        {
            var result = await _store.PrepareRecoveryKeyRotationAsync(password, cancellationToken).ConfigureAwait(true);
            // Cleared as soon as the store answers, whether the password was right or not.
            RotatePassword = string.Empty;

            // A result without a pending rotation means nothing was prepared, so a wrong password
            // gets its own text and anything else the store's message.
            if (result.Pending is not { } pending)
            {
                Fail(result.Outcome == MasterPasswordOutcome.WrongMasterPassword
                    ? WrongPasswordText
                    : result.Message ?? FailureText);

                return;
            }

            // Disposes the pending rotation on every way out: after the commit, after a declined
            // key, or on an exception.
            using (pending)
            {
                // The new key is only committed once the prompt confirms it was saved; declining
                // leaves the old key working.
                if (!await _prompts.ShowRecoveryKeyOnceAsync(pending.Vault.RecoveryKey, cancellationToken).ConfigureAwait(true))
                {
                    Fail(RotateNotConfirmedText);
                    return;
                }

                await _store.CommitRecoveryKeyRotationAsync(pending, cancellationToken).ConfigureAwait(true);
            }

            Succeed(RotatedText);
            // ConfigureAwait(false) on RunAsync is harmless because nothing follows it in this
            // method.
            _logger.LogInformation("Credential vault: the Recovery Key was replaced and the vault resealed");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes away the master password, after asking again because doing so puts the vault back behind a
    /// key that is stored on this computer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveMasterPasswordAsync(CancellationToken cancellationToken)
    {
        // Runs no work unless removal is currently offered and the store exists.
        if (!CanRemove || _store is null)
        {
            return;
        }

        var password = RemovePassword;

        await RunAsync(async () =>
        {
            // An empty password is refused before the confirmation dialog opens, so the user isn't
            // asked to confirm a removal that cannot work.
            if (password.Length == 0)
            {
                Fail("Enter your current master password.");
                return;
            }

            // Saying no at the dialog is reported as a plain status, not a failure, and the
            // password entry is kept.
            if (!await _prompts.ConfirmRemoveMasterPasswordAsync(cancellationToken).ConfigureAwait(true))
            {
                Succeed(RemoveDeclinedText);
                return;
            }

            var result = await _store.RemoveMasterPasswordAsync(password, cancellationToken).ConfigureAwait(true);
            // Cleared after the store answers, whatever the result.
            RemovePassword = string.Empty;

            if (!result.Succeeded)
            {
                Fail(result.Outcome == MasterPasswordOutcome.WrongMasterPassword
                    ? WrongPasswordText
                    : result.Message ?? FailureText);

                return;
            }

            ClearEntries();
            Succeed(RemovedText);
            _logger.LogInformation("Credential vault: the master password was removed");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Locks the credentials now, for leaving Allalin unattended.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLockNow))]
    private async Task LockNowAsync(CancellationToken cancellationToken)
    {
        // Allowed only when the state is Set; a Locked vault shows the lock settings but cannot be
        // locked again.
        if (!CanLockNow || _store is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Locked through the idle lock, so the countdown stops running rather than firing once into a
            // vault it has already locked.
            var locked = _idleLock is not null
                ? await _idleLock.LockNowAsync(cancellationToken).ConfigureAwait(true)
                : await _store.LockAsync(cancellationToken).ConfigureAwait(true);

            // A lock that did not happen shows no message and leaves the entries as they are.
            if (!locked)
            {
                return;
            }

            // Locking clears every typed password so nothing is left in the page's fields.
            ClearEntries();
            Succeed(LockedNowText);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the latest write is tracked, so a quick second choice replaces the task a test would
    /// wait on.
    /// </summary>
    private Task RememberLockAfterAsync(TimeSpan? lockAfter)
    {
        return LockAfterWritesInFlight = RememberAsync();

        async Task RememberAsync()
        {
            // Callers reach this only after checking _idleLock, hence the null-forgiving operator;
            // a false result means the period applies now but was not kept.
            if (!await _idleLock!.SetAsync(lockAfter, CancellationToken.None).ConfigureAwait(true))
            {
                Fail(LockAfterNotKeptText);
            }
        }
    }

    /// <summary>
    /// Selects the current setting without that counting as a choice being made: the position was read
    /// rather than chosen, and storing it again on every start would write the setting for nothing.
    /// </summary>
    private void SeedLockAfter()
    {
        // Reset in finally so an exception while selecting cannot leave later choices unwritten.
        _seedingLockAfter = true;

        try
        {
            var current = _idleLock?.LockAfter;
            // Picks the choice whose period equals the current one; with no idle lock the current
            // value is null and matches a choice with a null period if there is one, and with no
            // match at all the first choice is selected.
            SelectedLockAfter = LockAfterChoices.FirstOrDefault(choice => choice.LockAfter == current)
                ?? LockAfterChoices[0];
        }
        finally
        {
            _seedingLockAfter = false;
        }
    }

    /// <summary>
    /// Whether the vault is no longer the one Allalin would seal now. Reading it touches nothing, and a
    /// file that will not even read reports no upgrade rather than inventing one.
    /// </summary>
    private static bool VaultNeedsUpgrade(EncryptedFileCredentialStore store)
    {
        // Catches only read and format errors; any other exception still propagates to the
        // property's caller.
        try
        {
            // The whole file is read for two checks: a missing Recovery Key, or a key derivation
            // below current strength, means an upgrade is needed.
            var snapshot = File.ReadAllBytes(store.VaultFilePath);
            return !EncryptedVaultFile.HasRecoveryKey(snapshot)
                || !EncryptedVaultFile.ReadKeyDerivation(snapshot).MeetsCurrentStrength;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EncryptedVaultFileException)
        {
            // A file that cannot be read or parsed reports no upgrade, so no notice appears.
            return false;
        }
    }

    private bool CanLockNow => !IsBusy && State == MasterPasswordState.Set;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        // Runs no work unless the state is NotSet and the store exists.
        if (!CanCreate || _store is null)
        {
            return;
        }

        // Checked before RunAsync, so a bad entry neither sets IsBusy nor triggers Refresh.
        var error = CheckNewPassword();
        if (error is not null)
        {
            Fail(error);
            return;
        }

        // The prepare runs on this copy, so edits made while the dialog is open change nothing.
        var newPassword = NewPassword;

        await RunAsync(async () =>
        {
            // Disposed when the lambda ends, after the commit or after a declined Recovery Key.
            using var pending = await _store.PrepareMasterPasswordAsync(newPassword, cancellationToken).ConfigureAwait(true);

            // The vault is only changed once the Recovery Key has been shown and confirmed, so a dialog
            // that is closed without confirming leaves the password and the Recovery Key as they were.
            if (!await _prompts.ShowRecoveryKeyOnceAsync(pending.Vault.RecoveryKey, cancellationToken).ConfigureAwait(true))
            {
                Fail(NotConfirmedText);
                return;
            }

            // Only now does the file change; ClearEntries then wipes all the password fields.
            await _store.CommitMasterPasswordAsync(pending, cancellationToken).ConfigureAwait(true);

            ClearEntries();
            Succeed(CreatedText);
            _logger.LogInformation("Credential vault: a master password was set");
        }).ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task ChangeAsync(CancellationToken cancellationToken)
    {
        if (!CanChange || _store is null)
        {
            return;
        }

        // The same-as-current test is skipped with a Recovery Key, because then there is no
        // current password to compare.
        var error = CheckNewPassword();
        if (error is null && UsesCurrentPassword
            && string.Equals(CurrentPassword, NewPassword, StringComparison.Ordinal))
        {
            // Ordinal comparison: "Secret123" and "secret123" count as different, so only an exact
            // repeat is refused.
            error = SameAsCurrentText;
        }

        if (error is not null)
        {
            Fail(error);
            return;
        }

        var newPassword = NewPassword;
        // Whichever proof is being used, taken at the moment the change starts.
        var withRecoveryKey = UseRecoveryKey;
        // Captured together with the flag so a toggle during the change cannot mix the two proofs.
        var proof = withRecoveryKey ? RecoveryKeyText : CurrentPassword;

        await RunAsync(async () =>
        {
            var result = withRecoveryKey
                ? await _store.ChangeMasterPasswordWithRecoveryKeyAsync(proof, newPassword, cancellationToken).ConfigureAwait(true)
                : await _store.ChangeMasterPasswordAsync(proof, newPassword, cancellationToken).ConfigureAwait(true);

            if (!result.Succeeded)
            {
                // After a failure only a typed current password is cleared; a Recovery Key stays
                // in its field.
                if (!withRecoveryKey)
                {
                    CurrentPassword = string.Empty;
                }

                // Failure text follows the same rule as the other commands: wrong password first,
                // then the store's message, then the generic text.
                Fail(result.Outcome == MasterPasswordOutcome.WrongMasterPassword
                    ? WrongPasswordText
                    : result.Message ?? FailureText);

                return;
            }

            ClearEntries();
            Succeed(ChangedText);
            _logger.LogInformation(
                "Credential vault: the master password was changed with the {Proof}",
                withRecoveryKey ? "Recovery Key" : "current master password");
        }).ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync(CancellationToken cancellationToken)
    {
        if (!CanVerify || _store is null)
        {
            return;
        }

        // Copied before the work starts and cleared after every attempt, right or wrong.
        var password = VerifyPassword;

        await RunAsync(async () =>
        {
            var result = await _store.VerifyMasterPasswordAsync(password, cancellationToken).ConfigureAwait(true);
            VerifyPassword = string.Empty;

            // A successful check changes no state; Refresh in RunAsync still re-reads it.
            if (result.Succeeded)
            {
                Succeed(VerifiedText);
                return;
            }

            Fail(result.Outcome == MasterPasswordOutcome.WrongMasterPassword
                ? WrongPasswordText
                : result.Message ?? FailureText);
        }).ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private async Task UnlockAsync(CancellationToken cancellationToken)
    {
        // Runs no work unless the vault is Locked and the store exists.
        if (!CanUnlock || _store is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The prompt repeats its own attempts against the store, so one call can cover several
            // tries.
            var unlock = await _prompts.UnlockVaultAsync(new StoreVaultUnlockAttempts(_store), cancellationToken).ConfigureAwait(true);

            // A wrong password is asked for again by the prompt itself; cancelling out of it is the
            // normal way to walk away, and says nothing wrong.
            if (unlock?.IsUnlocked == true)
            {
                Succeed(UnlockedText);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// No whitespace trimming, and equal means ordinally equal.
    /// </summary>
    private string? CheckNewPassword()
    {
        if (NewPassword.Length < MinimumLength)
        {
            return TooShortText;
        }

        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            return MismatchText;
        }

        return null;
    }

    /// <summary>
    /// Shared wrapper for every command's work, so each one gets the busy flag, the same error
    /// handling and a final refresh.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        // Clearing both messages first means a result left from an earlier command never sits
        // beside this one.
        StatusMessage = null;
        FailureMessage = null;

        try
        {
            await work().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            Fail(CancelledText);
        }
        catch (CredentialVaultUnavailableException ex)
        {
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A master password operation on the credential vault failed");
            Fail(FailureText);
        }
        finally
        {
            // The finally clears IsBusy and re-reads the state, even when the work threw.
            IsBusy = false;
            Refresh();
        }
    }

    private void Succeed(string message)
    {
        FailureMessage = null;
        StatusMessage = message;
    }

    private void Fail(string message)
    {
        StatusMessage = null;
        FailureMessage = message;
    }

    /// <summary>
    /// The order matters: an OS-native vault is NotApplicable even with no file store, and Locked
    /// is checked before the protection flag; an unlocked, unprotected store gives NotSet.
    /// </summary>
    private MasterPasswordState ReadState()
    {
        if (_vault.Kind == CredentialVaultKind.OsNative)
        {
            return MasterPasswordState.NotApplicable;
        }

        if (_store is null)
        {
            return MasterPasswordState.Unavailable;
        }

        if (_store.IsLocked)
        {
            return MasterPasswordState.Locked;
        }

        return _store.IsProtectedByMasterPassword ? MasterPasswordState.Set : MasterPasswordState.NotSet;
    }

    /// <summary>
    /// Re-reads the state. Called after an operation, and when the store says its state has changed from
    /// elsewhere.
    /// </summary>
    internal void Refresh()
    {
        State = ReadState();
        OnPropertyChanged(nameof(ShowsWeakVaultNotice));
        OnPropertyChanged(nameof(ShowsRemove));
    }

    /// <summary>
    /// The choices are separate objects whose labels are not raised by the base redraw, so each is
    /// told to redraw itself.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        foreach (var choice in LockAfterChoices)
        {
            choice.Redraw();
        }
    }

    /// <summary>
    /// Empties every password and key entry, including the rotate and remove fields that no other
    /// helper clears.
    /// </summary>
    private void ClearEntries()
    {
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        CurrentPassword = string.Empty;
        RecoveryKeyText = string.Empty;
        VerifyPassword = string.Empty;
        RotatePassword = string.Empty;
        RemovePassword = string.Empty;
    }

    /// <summary>
    /// The store can raise this from any thread; on the UI thread it refreshes at once, otherwise
    /// it posts.
    /// </summary>
    private void OnStoreStateChanged(object? sender, EventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            Refresh();
            return;
        }

        _dispatcher.Post(() =>
        {
            // Checked again because Dispose may run between posting and running.
            if (!_disposed)
            {
                Refresh();
            }
        });
    }

    /// <summary>
    /// A second call does nothing; a lock-after write already started is not stopped.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_store is not null)
        {
            _store.StateChanged -= OnStoreStateChanged;
        }

        // Wipes the typed passwords so they don't stay in the bound properties after the page is
        // closed.
        ClearEntries();
        StopRedrawingWhenTheLanguageChanges();
    }
}
