using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Side-by-side view of one sync conflict. "Decide later" just closes it without touching anything
/// (Esc does the same). It only talks to its view model — the local (<see cref="LocalPanel"/>) and
/// remote (<see cref="RemotePanel"/>) panels are rendered by the conflict-side DataTemplate in the
/// dialog's own resources.
/// </summary>
public partial class ConflictResolutionDialog : Window
{
    /// <summary>
    /// How often the time-since-last-sync and per-side "modified" strings are recomputed while the
    /// dialog is open — "last sync 5 minutes ago" has to keep reading true rather than freezing at
    /// construction time.
    /// </summary>
    internal static readonly TimeSpan RelativeTimeRefreshInterval = TimeSpan.FromSeconds(30);

    public ConflictResolutionDialog()
    {
        InitializeComponent();

        // Hand keyboard focus to "Decide later" when the dialog opens, so an Enter keystroke can never
        // run a resolution that discards a copy.
        DialogKeyboard.FocusWhenOpened(this, () => DecideLaterButton);
    }

    /// <summary>
    /// Builds the dialog already wired to <paramref name="viewModel"/>: closes when it resolves, and keeps
    /// its relative-time labels fresh while it is open.
    /// </summary>
    public static ConflictResolutionDialog For(ConflictResolutionViewModel viewModel)
    {
        // Builds the dialog already wired to its view model; a null one is rejected here, before
        // any handler is attached to it.
        ArgumentNullException.ThrowIfNull(viewModel);

        var dialog = new ConflictResolutionDialog { DataContext = viewModel };

        // One timer for the dialog's lifetime, started only while it's open — a dialog that never opens
        // never spins up a ticker to refresh labels nobody is looking at.
        var ticker = new DispatcherTimer(DispatcherPriority.Background) { Interval = RelativeTimeRefreshInterval };
        ticker.Tick += (_, _) => viewModel.RefreshRelativeTimes();

        // The view model keeps a reference to the dialog through this handler until Closed removes
        // it below.
        viewModel.Resolved += dialog.OnResolved;

        dialog.Opened += (_, _) => ticker.Start();
        dialog.Closed += (_, _) =>
        {
            // Stopping here also halts refreshes for a dialog closed by Esc or "Decide later",
            // which never raises Resolved.
            ticker.Stop();

            // Unhook, so the view model never points back at a closed window.
            viewModel.Resolved -= dialog.OnResolved;
        };

        return dialog;
    }

    /// <summary>
    /// Runs whichever resolution the view model completed; closing here is the only way a
    /// resolution ends the dialog.
    /// </summary>
    private void OnResolved(object? sender, EventArgs args) => Close();

    /// <summary>
    /// Leaves the conflict as it is: no view-model command runs, so nothing is kept or discarded.
    /// </summary>
    private void OnDecideLater(object? sender, RoutedEventArgs args) => Close();
}
