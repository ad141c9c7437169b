/*
 * Builds a window that shows sharing invitations from a view model: loading starts when the window
 * opens, the view model is disposed when it closes, and the dialog's result reports whether an
 * invitation was accepted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SharingInvitationsDialog : Window
{
    public SharingInvitationsDialog()
    {
        InitializeComponent();
        DialogKeyboard.FocusWhenOpened(this, () => CloseButton);
    }

    public static SharingInvitationsDialog For(SharingInvitationsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var dialog = new SharingInvitationsDialog
        {
            Title = SharingInvitationsViewModel.Title,
            DataContext = viewModel,
        };
        dialog.Opened += (_, _) => _ = viewModel.LoadAsync(default);
        dialog.Closed += (_, _) => viewModel.Dispose();
        return dialog;
    }

    private void OnClose(object? sender, RoutedEventArgs args)
    {
        // The result is false unless the data context is this view model and HasAccepted is true,
        // so a missing or replaced data context closes with false.
        Close((DataContext as SharingInvitationsViewModel)?.HasAccepted == true);
    }
}
