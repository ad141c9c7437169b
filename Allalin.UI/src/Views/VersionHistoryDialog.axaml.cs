/*
 * Avalonia window for a version history view model; the factory binds the view model, copies its
 * heading into the title and moves focus to the version list once opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class VersionHistoryDialog : Window
{
    public VersionHistoryDialog()
    {
        InitializeComponent();
    }

    public static VersionHistoryDialog For(VersionHistoryViewModel viewModel)
    {
        var dialog = new VersionHistoryDialog
        {
            DataContext = viewModel,
            Title = viewModel.Heading
        };
        // Focus waits for the Opened event so it is set once the window is on screen.
        dialog.Opened += (_, _) => dialog.VersionList.Focus();
        return dialog;
    }

    private void OnClose(object? sender, RoutedEventArgs args) => Close();
}
