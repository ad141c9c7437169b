/*
 * Shows a pairing window bound to the given view model, which closes itself when that model raises
 * Decided.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class DevicePairingDialog : Window
{
    public DevicePairingDialog()
    {
        InitializeComponent();
        DialogKeyboard.FocusWhenOpened(this, () => DeclineButton);
    }

    public static DevicePairingDialog For(DevicePairingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new DevicePairingDialog { DataContext = viewModel };
        viewModel.Decided += dialog.OnDecided;
        // Detaching on Closed stops the view model's event from keeping the closed dialog alive or
        // calling Close on it again.
        dialog.Closed += (_, _) => viewModel.Decided -= dialog.OnDecided;
        return dialog;
    }

    private void OnDecided(object? sender, EventArgs args) => Close();
}
