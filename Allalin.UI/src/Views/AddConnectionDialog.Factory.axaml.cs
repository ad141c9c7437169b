/*
 * Builds the dialog with a new AddConnectionViewModel as its DataContext, forwarding the view
 * model's Created event to the dialog until the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class AddConnectionDialog : Window
{
    public static AddConnectionDialog Create()
    {
        var dialog = new AddConnectionDialog();
        var viewModel = new AddConnectionViewModel();
        dialog.DataContext = viewModel;
        viewModel.Created += dialog.OnCreated;
        // Closing detaches OnCreated, so the view model keeps no event reference to the closed
        // window, then calls CancelPendingWork.
        dialog.Closed += (_, _) =>
        {
            viewModel.Created -= dialog.OnCreated;
            viewModel.CancelPendingWork();
        };
        return dialog;
    }
}
