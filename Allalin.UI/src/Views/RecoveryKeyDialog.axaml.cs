using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.Security;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Shows a newly generated recovery key and asks the user to confirm they have
/// stored it. The dialog closes with <c>true</c> once the view model reports
/// confirmation, or with <c>false</c> when the user cancels.
/// </summary>
public partial class RecoveryKeyDialog : Window
{
    public RecoveryKeyDialog()
    {
        InitializeComponent();

        // Focus starts on the checkbox, since Continue is not the default button.
        DialogKeyboard.FocusWhenOpened(this, () => SavedItCheckBox);
    }

    /// <summary>Factory for callers that already hold the <see cref="RecoveryKey"/> in hand.</summary>
    public static RecoveryKeyDialog For(RecoveryKey recoveryKey)
        => For(new RecoveryKeyViewModel(recoveryKey));

    public static RecoveryKeyDialog For(RecoveryKeyViewModel viewModel)
    {
        var dialog = new RecoveryKeyDialog
        {
            Title = RecoveryKeyViewModel.Title,
            DataContext = viewModel
        };

        // Texts come from the view model statics, overriding the markup title and empty content.
        dialog.ExplanationText.Text = RecoveryKeyViewModel.Explanation;
        dialog.WarningText.Text = RecoveryKeyViewModel.Warning;
        dialog.SavedItCheckBox.Content = RecoveryKeyViewModel.ConfirmationLabel;
        dialog.ContinueButton.Content = RecoveryKeyViewModel.ContinueLabel;
        dialog.CancelButton.Content = RecoveryKeyViewModel.CancelLabel;

        // Closing with true happens only through the view model's Confirmed event; the Continue
        // button has no click handler of its own.
        viewModel.Confirmed += dialog.OnConfirmed;
        // Unsubscribe and dispose on Closed so a cancelled or window-closed dialog also releases
        // the view model and it cannot close a dead window.
        dialog.Closed += (_, _) =>
        {
            viewModel.Confirmed -= dialog.OnConfirmed;
            viewModel.Dispose();
        };

        return dialog;
    }

    private void OnConfirmed(object? sender, EventArgs args)
    {
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs args)
    {
        Close(false);
    }
}
