using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Standalone, themed, decorated window hosting <see cref="ShareConnectionForm"/>. This wrapper
/// adds the dialog chrome (a title bar and a Close footer) and pauses discovery probing on close.
/// </summary>
public partial class ShareConnectionDialog : Window
{
    public ShareConnectionDialog()
    {
        InitializeComponent();
        DialogKeyboard.FocusWhenOpened(this, () => CloseButton);
    }

    /// <summary>
    /// Opens a dialog for the given (shared) view-model: loads the received area when it appears
    /// and pauses the progressive subnet sweep when it closes.
    /// </summary>
    public static ShareConnectionDialog For(ShareConnectionViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new ShareConnectionDialog
        {
            Title = ShareConnectionViewModel.Title,
            DataContext = viewModel,
        };
        // LoadAsync is not awaited because Opened is a plain event; any exception it throws is not
        // observed here.
        dialog.Opened += (_, _) => _ = viewModel.LoadAsync();
        // Closing by any route, including Escape through IsCancel or the title bar, stops probing.
        dialog.Closed += (_, _) => viewModel.StopProbing();
        return dialog;
    }

    /// <summary>
    /// Reports true only when the view-model says something was shared; no view-model, or nothing
    /// sent, closes with false.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs args)
        => Close((DataContext as ShareConnectionViewModel)?.HasShared == true);
}
