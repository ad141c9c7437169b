using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>Share link dialog: pick an expiry, create the link and copy it.
/// The view only closes itself and delegates everything else to the view
/// model. View code-behind, not a testable slice.</summary>
public partial class ShareLinkDialog : Window
{
    public ShareLinkDialog() => InitializeComponent();

    /// <summary>Factory that wires the close-time tear-down: dropping the
    /// minted link from memory when the surface closes for any reason.</summary>
    public static ShareLinkDialog For(ShareLinkViewModel viewModel)
    {
        var dialog = new ShareLinkDialog { DataContext = viewModel, Title = viewModel.Heading };
        // Focus waits for Opened because the combo cannot take focus before the window is shown.
        dialog.Opened += (_, _) => dialog.ExpiryCombo.Focus();
        // Closed fires however the window ends (Close button, Escape via IsCancel, title bar), so
        // the link is always forgotten on close.
        dialog.Closed += (_, _) => viewModel.Forget();
        return dialog;
    }

    private void OnClose(object? sender, RoutedEventArgs args)
    {
        Close();
    }
}
