using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Unlocks the credential vault at startup. Offers the master password first and a recovery key as the
/// alternative, and nothing else: Allalin never writes a copy of the master password or of the recovery key
/// anywhere, so there is no third way in for anyone holding neither.
/// </summary>
public sealed partial class VaultUnlockViewModel : ViewModelBase
{
  private readonly IVaultUnlockAttempts _attempts;
  private readonly ILogger<VaultUnlockViewModel> _logger;
  private IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>? _credentials;

  public VaultUnlockViewModel(IVaultUnlockAttempts attempts, ILogger<VaultUnlockViewModel> logger)
  {
    ArgumentNullException.ThrowIfNull(attempts);
    ArgumentNullException.ThrowIfNull(logger);

    _attempts = attempts;
    _logger = logger;
    Method = VaultUnlockMethod.MasterPassword;
    MasterPassword = string.Empty;
    RecoveryKeyText = string.Empty;

    RedrawWhenTheLanguageChanges();
  }

  /// <summary>The window heading.</summary>
  public static string Title => Localized.Of("Unlock your credentials");

  /// <summary>The sentence by the master password entry.</summary>
  public static string MasterPasswordPrompt =>
    Localized.Of("Allalin keeps this computer's credentials in its own encrypted file. Enter your master password to open it.");

  /// <summary>The sentence by the recovery key entry.</summary>
  public static string RecoveryKeyPrompt =>
    Localized.Of("Enter the Recovery Key you saved when this vault was created. It opens the vault on its own, so you do not need your master password.");

  /// <summary>The caption over the master password entry.</summary>
  public static string MasterPasswordEntryLabel => Localized.Of("Master password");

  /// <summary>The caption over the recovery key entry.</summary>
  public static string RecoveryKeyEntryLabel => Localized.Of("Recovery Key");

  /// <summary>The link that switches to the Recovery Key for people who lost the master password.</summary>
  public static string UseRecoveryKeyLabel => Localized.Of("I have lost my master password");

  /// <summary>The link that switches back for people who remember both.</summary>
  public static string UseMasterPasswordLabel => Localized.Of("Use my master password instead");

  /// <summary>The default button.</summary>
  public static string UnlockLabel => Localized.Of("Unlock");

  /// <summary>The button that opens Allalin without the credentials.</summary>
  public static string CancelLabel => Localized.Of("Cancel");

  /// <summary>Tells the user, in plain language, that losing both secrets loses the credentials.</summary>
  public static string NoResetNotice =>
    Localized.Of("Nobody can reset a master password for you, and Allalin keeps no copy of either secret. The Recovery Key is the only other way in, and if both are lost these credentials cannot be opened by anyone.");

  /// <summary>Shown when unlocking throws something we did not predict.</summary>
  public static string UnlockFailureText =>
    Localized.Of("Allalin could not unlock its credential vault. The details are in the log.");

  /// <summary>Which secret the entry field is collecting.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsRecoveryKeyMode), nameof(Prompt), nameof(EntryLabel), nameof(CanUnlock))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand), nameof(UseRecoveryKeyCommand), nameof(UseMasterPasswordCommand))]
  public partial VaultUnlockMethod Method { get; private set; }

  /// <summary>The master password, wiped from the view model once the vault opens.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanUnlock))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
  private string _masterPassword;

  /// <summary>The recovery key the user typed, wiped from the view model once the vault opens.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanUnlock))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
  private string _recoveryKeyText;

  /// <summary>True while the key derivation is running; the entry field is locked then.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanUnlock), nameof(CanSwitchMethod))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand), nameof(UseRecoveryKeyCommand), nameof(UseMasterPasswordCommand))]
  public partial bool IsUnlocking { get; private set; }

  /// <summary>A sentence for the person when the attempt fails, in their own language.</summary>
  [ObservableProperty]
  public partial string? FailureMessage { get; private set; }

  /// <summary>Set once the window can close and start loading.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanUnlock), nameof(CanSwitchMethod))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand), nameof(UseRecoveryKeyCommand), nameof(UseMasterPasswordCommand))]
  public partial bool IsUnlocked { get; private set; }

  /// <summary>
  /// Stops further tries when another one could not change the answer, so a stranger at the keyboard cannot be
  /// asked forever.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanUnlock))]
  [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
  public partial bool CannotTryAgain { get; private set; }

  /// <summary>The method the vault actually opened with; the refresh line words itself with this.</summary>
  public VaultUnlockMethod? UnlockedWith { get; private set; }

  /// <summary>True when the entry field is collecting the Recovery Key.</summary>
  public bool IsRecoveryKeyMode => Method == VaultUnlockMethod.RecoveryKey;

  /// <summary>The sentence above the entry field.</summary>
  public string Prompt => IsRecoveryKeyMode ? RecoveryKeyPrompt : MasterPasswordPrompt;

  /// <summary>The caption above the entry field.</summary>
  public string EntryLabel => IsRecoveryKeyMode ? RecoveryKeyEntryLabel : MasterPasswordEntryLabel;

  /// <summary>
  /// Unlocking is offered only while no attempt is running, the vault is still locked, the last
  /// failure left retries open and the active field holds something to send.
  /// </summary>
  public bool CanUnlock => !IsUnlocking && !IsUnlocked && !CannotTryAgain && HasSomethingToTry;

  /// <summary>
  /// Switching stays allowed after a failure that forbids retries, since CannotTryAgain is not part
  /// of this check.
  /// </summary>
  public bool CanSwitchMethod => !IsUnlocking && !IsUnlocked;

  /// <summary>Raised once the credentials are available.</summary>
  public event EventHandler? Unlocked;

  /// <summary>
  /// Hands the unlocked credentials over, once, and then clears them here. Null before the vault opens and
  /// after they have been taken.
  /// </summary>
  public IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>? TakeUnlockedCredentials()
  {
    // Read-then-null gives the credentials out once; a second call returns null.
    var credentials = _credentials;
    _credentials = null;
    return credentials;
  }

  /// <summary>
  /// A master password counts as soon as it has any character, spaces included, so a password made
  /// only of spaces can still be tried; a recovery key that is blank or only whitespace is not
  /// sent.
  /// </summary>
  private bool HasSomethingToTry => IsRecoveryKeyMode
    ? !string.IsNullOrWhiteSpace(RecoveryKeyText)
    : MasterPassword.Length > 0;

  private bool CanUseRecoveryKey => CanSwitchMethod && !IsRecoveryKeyMode;

  private bool CanUseMasterPassword => CanSwitchMethod && IsRecoveryKeyMode;

  [RelayCommand(CanExecute = nameof(CanUseRecoveryKey))]
  private void UseRecoveryKey() => SwitchTo(VaultUnlockMethod.RecoveryKey);

  [RelayCommand(CanExecute = nameof(CanUseMasterPassword))]
  private void UseMasterPassword() => SwitchTo(VaultUnlockMethod.MasterPassword);

  [RelayCommand(CanExecute = nameof(CanUnlock))]
  private async Task UnlockAsync(CancellationToken cancellationToken)
  {
    // The command's CanExecute is checked again here because the method can be called directly,
    // and a second call could start while the bound state is still catching up.
    if (!CanUnlock)
    {
      return;
    }

    // The method is captured before the await so the log line and the password wipe refer to the
    // secret that was actually sent, even if Method changes later.
    var attempted = Method;
    IsUnlocking = true;
    FailureMessage = null;

    try
    {
      // ConfigureAwait(true) resumes on the captured context, so the observable properties set in
      // Accept raise their change notifications on the UI thread.
      var result = attempted == VaultUnlockMethod.RecoveryKey
        ? await _attempts.WithRecoveryKeyAsync(RecoveryKeyText, cancellationToken).ConfigureAwait(true)
        : await _attempts.WithMasterPasswordAsync(MasterPassword, cancellationToken).ConfigureAwait(true);

      Accept(attempted, result);
    }
    catch (OperationCanceledException)
    {
      // The attempt was cancelled; nothing to report.
    }
    catch (Exception exception)
    {
      // Only the method is logged, never the secret itself; the person sees a generic sentence and
      // the details stay in the log.
      _logger.LogError(exception, "Unlocking the credential vault with the {Method} failed.", attempted);
      FailureMessage = UnlockFailureText;
    }
    finally
    {
      // Clearing the busy flag in finally re-enables the field and commands after success, failure
      // or cancellation alike.
      IsUnlocking = false;
    }
  }

  private void Accept(VaultUnlockMethod attempted, VaultUnlockResult result)
  {
    if (result.IsUnlocked)
    {
      // The credentials are stored before IsUnlocked and the event are raised, so a handler that
      // calls TakeUnlockedCredentials finds them.
      _credentials = result.Credentials;
      // The opened-with method comes from the result, not from the attempted one, so the wording
      // follows whatever the vault reports.
      UnlockedWith = result.Method;
      IsUnlocked = true;
      MasterPassword = string.Empty;
      RecoveryKeyText = string.Empty;

      // This is raised only after both secrets are wiped, so a handler that closes the window
      // leaves nothing typed behind.
      Unlocked?.Invoke(this, EventArgs.Empty);
      return;
    }

    FailureMessage = result.Message;
    // A single result that reports no retry locks unlocking for the rest of this view model's
    // life, because nothing resets the flag.
    CannotTryAgain = !result.CanTryAgain;

    // A wrong master password is wiped, so the next try starts from an empty field.
    if (attempted == VaultUnlockMethod.MasterPassword)
    {
      MasterPassword = string.Empty;
    }
  }

  /// <summary>
  /// Both fields and the old failure message are cleared on every switch, so a secret typed for one
  /// method is never sent as the other.
  /// </summary>
  private void SwitchTo(VaultUnlockMethod method)
  {
    if (!CanSwitchMethod || Method == method)
    {
      return;
    }

    MasterPassword = string.Empty;
    RecoveryKeyText = string.Empty;
    FailureMessage = null;
    // Method is set last; its change notifications re-evaluate CanUnlock and the commands after
    // both fields are already empty.
    Method = method;
  }
}
