using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow() => InitializeComponent();

    /// <summary>
    /// Builds the dialog around an existing view model; the label and working notice are set here
    /// because the markup leaves them without text.
    /// </summary>
    public static OnboardingWindow For(OnboardingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var window = new OnboardingWindow { Title = OnboardingViewModel.Title, DataContext = viewModel };
        window.WorkspaceNameLabelText.Text = OnboardingViewModel.WorkspaceNameLabel;
        window.WorkingText.Text = OnboardingViewModel.WorkingNotice;
        // Every handler added here is removed again on Closed, so a view model that outlives the
        // dialog keeps no reference to it.
        viewModel.Finished += window.OnFinished;
        viewModel.PropertyChanged += window.OnViewModelChanged;
        // Unsubscribe the window from the view model again when it closes.
        window.Closed += (_, _) =>
        {
            viewModel.Finished -= window.OnFinished;
            viewModel.PropertyChanged -= window.OnViewModelChanged;
        };
        // Initial focus goes to the primary button, which is also the default button, so Enter
        // triggers it right away.
        window.Opened += (_, _) => window.PrimaryButton.Focus();
        window.KeyDown += window.OnKeyDown;
        return window;
    }

    private void OnFinished(object? sender, EventArgs args) => Close();

    // Escape closes the window, but only while the view model can act.
    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || DataContext is not OnboardingViewModel { CanAct: true })
        {
            return;
        }

        // Marked handled so that Escape does not travel further once it has closed the dialog.
        args.Handled = true;
        Close();
    }

    // Moving to the naming step focuses the name box; any other step focuses the primary
    // button. Posted, because the panel's visibility binding only takes effect after this pass.
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a change of Step moves focus; other property changes leave it where it is.
        if (args.PropertyName != nameof(OnboardingViewModel.Step)
            || sender is not OnboardingViewModel viewModel)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (viewModel.IsNamingWorkspace)
            {
                WorkspaceNameBox.Focus();
                WorkspaceNameBox.SelectAll();
            }
            else
            {
                PrimaryButton.Focus();
            }
        });
    }
}
