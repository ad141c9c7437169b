/*
 * Builds the modal editor for one connection around a supplied view model: the factory sets title
 * and button labels, and a save from the view model closes the dialog with true, while Cancel
 * closes it with false. On open, focus goes to the name box when it is visible and to Cancel
 * otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class EditConnectionDialog : Window
{
    public EditConnectionDialog()
    {
        InitializeComponent();

        // The first focusable child is rarely the field to type into.
        DialogKeyboard.FocusWhenOpened(this, () => Form.NameBox.IsEffectivelyVisible ? Form.NameBox : CancelButton);
    }

    public static EditConnectionDialog For(EditConnectionViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        var dialog = new EditConnectionDialog
        {
            Title = EditConnectionViewModel.Title,
            DataContext = viewModel
        };
        dialog.CancelButton.Content = EditConnectionViewModel.CancelLabel;
        dialog.SaveButton.Content = EditConnectionViewModel.SaveLabel;
        viewModel.Saved += dialog.OnSaved;
        // Closing by any route unsubscribes from Saved and cancels the view model's pending work.
        dialog.Closed += delegate
        {
            viewModel.Saved -= dialog.OnSaved;
            viewModel.CancelPendingWork();
        };
        return dialog;
    }

    private void OnSaved(object? sender, EventArgs args)
    {
        // True becomes the result awaited by whoever showed the dialog.
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs args)
    {
        Close(false);
    }
}
