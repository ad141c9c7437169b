using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The connection-sharing management window. Hosts the reusable
/// <see cref="ManageSharingForm"/>. Closes with <c>true</c> when the user changed
/// sharing, so the caller can refresh the product.
/// </summary>
public partial class ManageConnectionSharingDialog : Window
{
    public ManageConnectionSharingDialog()
    {
        InitializeComponent();
        // The focus target is passed as a lambda so CloseButton is read only after the window
        // opens.
        DialogKeyboard.FocusWhenOpened(this, () => CloseButton);
    }

    /// <summary>Creates the window hosting a prebuilt view model.</summary>
    public static ManageConnectionSharingDialog For(ManageConnectionSharingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        // Title comes from the view model and overrides the XAML title.
        var dialog = new ManageConnectionSharingDialog
        {
            Title = ManageConnectionSharingViewModel.Title,
            DataContext = viewModel
        };

        // Load the member list once the window is shown.
        dialog.Opened += (_, _) => _ = viewModel.LoadAsync();
        return dialog;
    }

    /// <summary>
    /// Escape also closes through here, because the button is IsCancel.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs args)
    {
        // When the data context is not this view model, the close result falls back to false, so
        // the caller skips the refresh.
        var changed = (DataContext as ManageConnectionSharingViewModel)?.HasChangedSharing ?? false;
        Close(changed);
    }
}
