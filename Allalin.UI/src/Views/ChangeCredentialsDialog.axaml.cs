/*
 * Builds a window for changing credentials that closes with true when its view model raises Saved,
 * and with false on cancel. The factory links the window to the view model.
 */
#pragma warning disable CS0108, CS0114

using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ChangeCredentialsDialog : Window
{
    public ChangeCredentialsDialog()
    {
        InitializeComponent();
        DialogKeyboard.FocusWhenOpened(this, () => CancelButton);
    }

    public static ChangeCredentialsDialog For(ChangeCredentialsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new ChangeCredentialsDialog { Title = ChangeCredentialsViewModel.Title, DataContext = viewModel };
        viewModel.Saved += dialog.OnSaved;
        // Unsubscribing on Closed keeps the view model's Saved event from holding the closed
        // window.
        dialog.Closed += (_, _) => viewModel.Saved -= dialog.OnSaved;
        return dialog;
    }

    /// <summary>
    /// The true passed to Close becomes the dialog result, so callers can tell a save from a
    /// cancel.
    /// </summary>
    private void OnSaved(object? sender, EventArgs args) => Close(true);

    private void OnCancel(object? sender, RoutedEventArgs args) => Close(false);
}
