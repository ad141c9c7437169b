/*
 * Shows a sharing view model in a window, loading when opened, stopping probing when closed, and
 * returning through the close button whether sharing changed.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class WorkspaceSharingDialog : Window
{
    public WorkspaceSharingDialog()
    {
        InitializeComponent();
        DialogKeyboard.FocusWhenOpened(this, () => CloseButton);
    }

    public static WorkspaceSharingDialog For(WorkspaceSharingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var dialog = new WorkspaceSharingDialog
        {
            Title = WorkspaceSharingViewModel.Title,
            DataContext = viewModel,
        };
        // Loading is started without await or cancellation, so the Opened handler returns at once.
        dialog.Opened += (_, _) => _ = viewModel.LoadAsync(CancellationToken.None);
        dialog.Closed += (_, _) => viewModel.StopProbing();
        return dialog;
    }

    private void OnClose(object? sender, RoutedEventArgs args)
    {
        // A null or non-sharing DataContext closes with false.
        Close((DataContext as WorkspaceSharingViewModel)?.HasChangedSharing == true);
    }
}
