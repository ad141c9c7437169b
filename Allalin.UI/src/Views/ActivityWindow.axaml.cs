using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The activity log surface: a searchable, filterable, columnar feed of things Allalin has
/// done on this device.
/// </summary>
public partial class ActivityWindow : Window
{
    /// <summary>
    /// Cached for the window's lifetime, so the shortcut hint shown in the window and the
    /// keys the handler below reacts to come from the same set.
    /// </summary>
    private readonly FileShortcuts _shortcuts = FileShortcuts.ForThisPlatform();

    /// <summary>
    /// Parameterless constructor kept for design-time tooling. Prefer <see cref="For"/> at
    /// runtime.
    /// </summary>
    public ActivityWindow()
    {
        InitializeComponent();

        DialogKeyboard.FocusWhenOpened(this, () => SearchBox);

        // Label the shortcut for this platform rather than hard-coding Ctrl+F. The hint is
        // hidden if no chord is configured.
        var chord = _shortcuts.GesturesFor(ShortcutCommand.Search).FirstOrDefault();
        SearchShortcutHint.Text = chord?.ToString("p", null) ?? string.Empty;
        SearchShortcutChip.IsVisible = chord is not null;

        // Registered on the tunnel route so the window sees the chord before a focused TextBox can
        // mark it handled.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Builds the window bound to the given view model.
    /// </summary>
    public static ActivityWindow For(ActivityViewModel viewModel)
    {
        // A null view model is rejected here, before the window is created.
        ArgumentNullException.ThrowIfNull(viewModel);
        // Title and DataContext are set through the initializer, so they are applied after the
        // constructor has already built the controls.
        return new ActivityWindow { Title = ActivityViewModel.Title, DataContext = viewModel };
    }

    /// <summary>
    /// Moves focus into the search box when the pressed chord is this platform's search
    /// command. It listens on the tunnel route because a focused TextBox consumes (and marks
    /// Handled on) the keystrokes it reacts to.
    /// </summary>
    private void OnKeyDownTunnel(object? sender, KeyEventArgs args)
    {
        if (_shortcuts.CommandFor(args) != ShortcutCommand.Search) return;

        // Marking the event handled stops the chord from reaching the focused control, so it isn't
        // also processed as an ordinary keystroke.
        args.Handled = true;
        SearchBox.Focus(NavigationMethod.Tab);
        // Selecting all lets a repeated search shortcut replace the current query by typing,
        // instead of appending to it.
        SearchBox.SelectAll();
    }

    private void OnClose(object? sender, RoutedEventArgs args) => Close();
}
