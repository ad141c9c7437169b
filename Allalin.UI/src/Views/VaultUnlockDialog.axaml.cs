using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The window that asks for the master password or the recovery key to unlock the
/// stored credentials. What is asked for and how it is checked belong to
/// <see cref="VaultUnlockViewModel"/>. This window only sets its captions and labels,
/// puts the caret in the right box and closes once the credentials are unlocked.
/// </summary>
public partial class VaultUnlockDialog : Window
{
    /// <summary>
    /// The caption shown while the unlock is being checked, so that the wait does not
    /// read as a failure.
    /// </summary>
    public static string UnlockingNotice => Localized.Of(
        "Checking that, which takes a moment by design.");

    /// <summary>Creates the window and loads its layout.</summary>
    public VaultUnlockDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the unlock window for the ViewModel. It sets the title, the captions and
    /// the button labels, closes the window once the ViewModel reports the unlock and
    /// focuses the entry box when the window opens.
    /// </summary>
    /// <param name="viewModel">The ViewModel to act for.</param>
    /// <returns>The prepared unlock window.</returns>
    public static VaultUnlockDialog For(VaultUnlockViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new VaultUnlockDialog
        {
            Title = VaultUnlockViewModel.Title,
            DataContext = viewModel,
        };
        dialog.NoResetText.Text = VaultUnlockViewModel.NoResetNotice;
        // The notice lives on this window, not the ViewModel, and shows only while IsUnlocking is
        // true.
        dialog.UnlockingText.Text = UnlockingNotice;
        dialog.UseRecoveryKeyButton.Content = VaultUnlockViewModel.UseRecoveryKeyLabel;
        dialog.UseMasterPasswordButton.Content = VaultUnlockViewModel.UseMasterPasswordLabel;
        dialog.UnlockButton.Content = VaultUnlockViewModel.UnlockLabel;
        dialog.CancelButton.Content = VaultUnlockViewModel.CancelLabel;
        // Subscribing here rather than in the constructor ties the close to this ViewModel; a
        // window made with the plain constructor never closes itself on unlock.
        viewModel.Unlocked += dialog.OnUnlocked;
        // The handler is removed when the window closes, so a ViewModel that outlives this window
        // never calls Close on a window that is already gone.
        dialog.Closed += (_, _) => viewModel.Unlocked -= dialog.OnUnlocked;
        // Focus waits for Opened because a control cannot take focus before the window is shown.
        dialog.Opened += (_, _) => dialog.FocusTheEntry();
        return dialog;
    }

    /// <summary>
    /// Puts the caret in the box the person is asked to fill in, the password or the
    /// recovery key, so the window can be used from the keyboard the moment it
    /// appears.
    /// </summary>
    private void FocusTheEntry()
    {
        // Only one box is visible at a time, chosen by IsRecoveryKeyMode, so focus goes to the one
        // on screen; the mode at opening decides which.
        if (DataContext is VaultUnlockViewModel { IsRecoveryKeyMode: true })
        {
            RecoveryKeyBox.Focus();
        }
        else
        {
            MasterPasswordBox.Focus();
        }
    }

    /// <summary>Closes successfully once the credentials are unlocked.</summary>
    private void OnUnlocked(object? sender, EventArgs args)
    {
        // True tells the caller of ShowDialog that the credentials are unlocked; cancel returns
        // false.
        Close(true);
    }

    /// <summary>Closes without unlocking, leaving the credentials locked.</summary>
    private void OnCancel(object? sender, RoutedEventArgs args)
    {
        Close(false);
    }
}
