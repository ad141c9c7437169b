/*
 * Code-behind for the run-snippet dialog that connects its controls to a RunSnippetViewModel read
 * from DataContext, and closes the window with whatever result object the view model builds. Every
 * handler does nothing when DataContext is not that view model type. Taps and key presses on the
 * summary and command surfaces, and presses on the bare window, go to the view model first. The
 * event is marked handled only when the view model reports that it acted. Initial focus depends on
 * how many destinations the view model offers.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class RunSnippetDialog : Window
{
    public RunSnippetDialog()
    {
        // InitializeComponent must run before the subscriptions below, because the named controls
        // they attach to are only assigned during it.
        InitializeComponent();

        SnippetSummary.Tapped += OnOutsideRunSummaryActivated;
        SnippetSummary.KeyDown += OnRunSummaryKeyDown;
        CommandPreview.Tapped += OnOutsideRunCommandActivated;
        CommandPreview.KeyDown += OnRunCommandKeyDown;
        CopyCommandButton.Click += OnCopyClick;
        ExecuteModeButton.Click += OnExecuteModeClick;
        PasteOnlyModeButton.Click += OnPasteOnlyModeClick;
        PasteBufferButton.Click += OnPasteBufferClick;
        RunButton.Click += OnRunClick;
        NewTerminalButton.Click += OnNewTerminalClick;

        // Focus waits for Opened, when the controls can take focus and DataContext is normally
        // already set.
        Opened += (_, _) => FocusDefaultControl();
        PointerPressed += OnDialogPointerPressed;
    }

    private void OnDialogPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only presses whose source is the window itself count, so presses that bubble up from
        // child controls are ignored here.
        if (!ReferenceEquals(e.Source, this))
            return;

        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        // When the view model declines, Handled stays false and the press keeps routing normally.
        if (!viewModel.TryHandleDialogOutsideActivation())
            return;

        e.Handled = true;
    }

    private void OnOutsideRunSummaryActivated(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        if (!viewModel.TryHandleDialogOutsideActivation())
            return;

        e.Handled = true;
    }

    private void OnOutsideRunCommandActivated(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        if (!viewModel.TryHandleDialogOutsideActivation())
            return;

        e.Handled = true;
    }

    private void OnRunSummaryKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        // Both the summary and the command preview use this one view-model shortcut routine, so a
        // key behaves the same on either surface.
        if (!viewModel.TryHandleSummarySurfaceShortcut(e.Key, e.KeyModifiers))
            return;

        e.Handled = true;
    }

    private void OnRunCommandKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        if (!viewModel.TryHandleSummarySurfaceShortcut(e.Key, e.KeyModifiers))
            return;

        e.Handled = true;
    }

    private void FocusDefaultControl()
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        // For example, zero destinations focuses the target box, exactly one focuses the Execute
        // mode button, and two or more focuses the destination list.
        switch (viewModel.AvailableDestinations.Count)
        {
            case 0:
                FocusTargetBox.Focus();
                break;
            case 1:
                ExecuteModeButton.Focus();
                break;
            default:
                DestinationList.Focus();
                break;
        }
    }

    private void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RunSnippetViewModel viewModel)
            viewModel.CopyCommand();
    }

    private void OnExecuteModeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RunSnippetViewModel viewModel)
            viewModel.SelectExecutionMode(RunSnippetExecutionMode.Execute);
    }

    private void OnPasteOnlyModeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RunSnippetViewModel viewModel)
            viewModel.SelectExecutionMode(RunSnippetExecutionMode.PasteOnly);
    }

    private void OnPasteBufferClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RunSnippetViewModel viewModel)
        {
            // The built result is handed to Close unchecked, so this button closes the dialog even
            // when BuildResult returns null.
            Close(viewModel.BuildResult(RunSnippetActionMode.PasteBuffer));
        }
    }

    private void OnRunClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        var result = viewModel.BuildResult(RunSnippetActionMode.RunInTerminal);
        // A null result leaves the dialog open; otherwise the result becomes the dialog's return
        // value.
        if (result is null)
            return;

        Close(result);
    }

    private void OnNewTerminalClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RunSnippetViewModel viewModel)
            return;

        var result = viewModel.BuildNewTerminalResult();
        if (result is null)
            return;

        Close(result);
    }
}
