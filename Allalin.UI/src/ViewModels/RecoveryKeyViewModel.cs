/*
 * Shows a recovery key once and lets go of it as soon as the user confirms or the view model is
 * disposed. The constructor keeps the key and copies its display string into DisplayText. Ticking
 * HasSavedIt enables ConfirmCommand through CanContinue. Confirm marks the key confirmed, discards
 * it and then raises Confirmed. Discard is shared by Confirm and Dispose, and it disposes the key,
 * clears the text and refreshes the command state.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

public sealed partial class RecoveryKeyViewModel : ViewModelBase, IDisposable
{
    // The secret has to leave managed memory at some point (the UI binds to a string), but
    // it does not have to stay there: every path that is finished with it drops the copy.
    public const string DiscardedText = "";

    private RecoveryKey? _recoveryKey;

    public static string KeyFieldName => Localized.Of("Your Recovery Key");

    public string KeyName => KeyFieldName;

    public static string Title => Localized.Of("Save your Recovery Key");

    public static string Explanation => Localized.Of("This is the only way back into your credentials if you forget your master password. Allalin does not keep a copy of it, so write it down or put it in a password manager now.");

    public static string Warning => Localized.Of("It is shown once and cannot be shown again. If you lose both this key and your master password, the credentials in this vault cannot be recovered by anyone, including Allalin.");

    public static string ConfirmationLabel => Localized.Of("I have saved this somewhere safe");

    public static string ContinueLabel => Localized.Of("Continue");

    public static string CancelLabel => Localized.Of("Cancel");

    public RecoveryKeyViewModel(RecoveryKey recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);

        _recoveryKey = recoveryKey;
        // DisplayText holds a string copy of the key, and Discard replaces it with DiscardedText.
        DisplayText = recoveryKey.ToDisplayString();

        RedrawWhenTheLanguageChanges();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _hasSavedIt;

    [ObservableProperty]
    private string _displayText = DiscardedText;

    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// This turns false after a confirm or a discard, so the command can't run twice.
    /// </summary>
    public bool CanContinue => HasSavedIt && !IsConfirmed && _recoveryKey is not null;

    public event EventHandler? Confirmed;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private void Confirm()
    {
        // Repeats the CanExecute check so that calls reaching Execute directly do nothing.
        if (!CanContinue)
        {
            return;
        }

        // IsConfirmed is set before Discard, so the notifications Discard raises already report
        // CanContinue as false.
        IsConfirmed = true;
        Discard();
        Confirmed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Discard();

    private void Discard()
    {
        // The null check lets Discard run more than once, so Dispose after Confirm does nothing.
        if (_recoveryKey is null)
        {
            return;
        }

        _recoveryKey.Dispose();
        _recoveryKey = null;
        DisplayText = DiscardedText;

        // CanContinue reads _recoveryKey, a plain field, so the generated properties don't raise
        // its change and it is raised here by hand.
        OnPropertyChanged(nameof(CanContinue));
        ConfirmCommand.NotifyCanExecuteChanged();
    }
}
