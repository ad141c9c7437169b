/*
 * Builds a workspaces dialog in code, with no markup. For attaches a WorkspacesViewModel as data
 * context and sets the title, and the constructor asks for the new-name box to be focused when the
 * window opens. FocusTheNameBeingRenamed waits for layout, then focuses the visible rename box.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class WorkspacesDialog : Window
{
    public WorkspacesDialog()
    {
        InitializeComponent();
        // The box is passed as a lambda, not a value, so the lookup can happen after BuildLayout
        // has registered it.
        DialogKeyboard.FocusWhenOpened(this, () => NewWorkspaceBox);
    }

    /// <summary>The box a new workspace's name is typed in, registered by <see cref="BuildLayout"/>.</summary>
    private TextBox NewWorkspaceBox => this.FindControl<TextBox>(nameof(NewWorkspaceBox))!;

    /// <summary>This dialog has no markup: its layout is built in code.</summary>
    private void InitializeComponent() => BuildLayout();

    public static WorkspacesDialog For(WorkspacesViewModel viewModel)
    {
        // A null view model fails here instead of producing a dialog with no data context.
        ArgumentNullException.ThrowIfNull(viewModel);
        return new WorkspacesDialog
        {
            Title = WorkspacesViewModel.Title,
            DataContext = viewModel,
        };
    }

    public void FocusTheNameBeingRenamed()
    {
        // Loaded priority lets pending layout create the rename box before the search runs.
        Dispatcher.UIThread.Post(() =>
        {
            var nameBox = this.GetVisualDescendants()
                              .OfType<TextBox>()
                              .FirstOrDefault(candidate => candidate.Name == "DraftNameBox"
                                                           && candidate.IsEffectivelyVisible);
            // When no visible rename box exists, nothing is focused.
            if (nameBox is not null)
            {
                nameBox.Focus();
                // Selecting all lets typing replace the old name at once.
                nameBox.SelectAll();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnClose(object? sender, RoutedEventArgs args) => Close();
}
