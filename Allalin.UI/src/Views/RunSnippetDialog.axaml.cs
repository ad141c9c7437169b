using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Confirmation surface for sending one snippet to active terminals.
///
/// Dialog lifetime ownership:
/// * <see cref="For"/> wires <see cref="RunSnippetViewModel.Completed"/> to
///   <see cref="Window.Close(object?)"/> and removes that handler again when
///   the window closes.
/// * Every close path must call
///   <see cref="RunSnippetViewModel.CancelPendingWork"/>; the window's
///   <see cref="Window.Closed"/> event does so, which also covers the Cancel
///   button. That is what lets a Cancel during an in-flight send abort the
///   transfer.
/// </summary>
public partial class RunSnippetDialog : Window
{
    public RunSnippetDialog()
    {
        InitializeComponent();
        DestinationList.ItemTemplate = DestinationRowTemplate;

        // Run is the primary action, but only while it is enabled; otherwise
        // Cancel holds focus instead.
        DialogKeyboard.FocusWhenOpened(this, () => RunButton.IsEffectivelyEnabled ? RunButton : CancelButton);
    }

    /// <summary>
    /// Creates a dialog bound to <paramref name="viewModel"/> with its
    /// completion/disposal ownership wired up; see the type remarks.
    /// </summary>
    public static RunSnippetDialog For(RunSnippetViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var dialog = new RunSnippetDialog
        {
            Title = RunSnippetViewModel.DialogTitle,
            DataContext = viewModel
        };

        // Subscribing the dialog instance keeps it reachable from the view model until Closed
        // removes the handler.
        viewModel.Completed += dialog.OnCompleted;
        dialog.Closed += (_, _) =>
        {
            // Unsubscribe before cancelling so a Completed raised by the cancellation cannot call
            // Close on a window that is already closing.
            viewModel.Completed -= dialog.OnCompleted;
            viewModel.CancelPendingWork();
        };

        return dialog;
    }

    /// <summary>
    /// The view model finished the send, so the dialog result is true.
    /// </summary>
    private void OnCompleted(object? sender, EventArgs args) => Close(true);

    /// <summary>
    /// Closing here raises Closed, which cancels any send still in progress; the result is false.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs args) => Close(false);
}
