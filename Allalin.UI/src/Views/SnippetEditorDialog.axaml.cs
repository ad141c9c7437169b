using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Modal for new-snippet and snippet-edit flows alike, titled by the
/// view-model's <see cref="SnippetEditorViewModel.Title" />. Cancel paths close with
/// <see langword="false" />; save success on <see cref="SnippetEditorViewModel.Saved" />
/// closes with <see langword="true" />. Closing the dialog unhooks the save handler
/// and cancels the view-model's pending work.
/// </summary>
public partial class SnippetEditorDialog : Window
{
  public SnippetEditorDialog()
  {
    InitializeComponent();
    // The focus target is resolved lazily because it is only needed once the window opens.
    DialogKeyboard.FocusWhenOpened(this, () => NameBox);
  }


  public static SnippetEditorDialog For(SnippetEditorViewModel viewModel)
  {
    ArgumentNullException.ThrowIfNull(viewModel);
    var dialog = new SnippetEditorDialog
    {
      Title = viewModel.Title,
      DataContext = viewModel,
    };
    // Subscribed per dialog and removed in Closed, so a view-model that outlives this window never
    // keeps it alive or closes it twice.
    viewModel.Saved += dialog.OnSaved;
    dialog.Closed += (_, _) =>
    {
      viewModel.Saved -= dialog.OnSaved;
      // Runs on every close, whether by save, cancel or the window frame, so no pending work
      // continues after the dialog is gone.
      viewModel.CancelPendingWork();
    };
    return dialog;
  }


  private void OnSaved(object? sender, EventArgs args)
  {
    Close(true);
  }


  private void OnCancel(object? sender, RoutedEventArgs args)
  {
    Close(false);
  }
}
