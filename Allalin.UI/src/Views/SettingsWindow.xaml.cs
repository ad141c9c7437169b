using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Application settings, organised into tabs and bound to <see cref="SettingsViewModel"/>.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Must run first so SettingsTabs exists before the focus callback is registered.
        InitializeComponent();

        DialogKeyboard.FocusWhenOpened(
            this,
            () => SettingsTabs.ContainerFromIndex(Math.Max(0, SettingsTabs.SelectedIndex)));
        DialogKeyboard.CloseOnEscape(this);

        // Each paired device is shown as its sharing card.
        PairedDevicesList.ItemTemplate = new FuncDataTemplate<TrustedDeviceRowViewModel>((_, _) => BuildSharingCard());
    }

    /// <summary>Creates a titled settings window bound to the given view-model.</summary>
    public static SettingsWindow For(SettingsViewModel viewModel)
    {
        // Fails at creation rather than leaving the window with no data to bind.
        ArgumentNullException.ThrowIfNull(viewModel);
        return new SettingsWindow { Title = SettingsViewModel.Title, DataContext = viewModel };
    }
}
