using System;

namespace Allalin.UI.ViewModels;

/// <summary>One menu entry of the master-password window's "lock after" picker.
/// The picker is the source of the list's label (ADR-060).</summary>
public sealed class LockAfterChoice : ViewModelBase
{
    public LockAfterChoice(TimeSpan? lockAfter) => LockAfter = lockAfter;

    /// <summary>Null when the lock never runs.</summary>
    public TimeSpan? LockAfter { get; }

    /// <summary>
    /// A null LockAfter shows the never text; otherwise whole minutes are shown, so 90 seconds
    /// reads as 1 minute.
    /// </summary>
    public string Label => LockAfter is { } after
        ? MasterPasswordSettingsViewModel.MinutesText((long)after.TotalMinutes)
        : MasterPasswordSettingsViewModel.NeverText;

    /// <summary>
    /// Label reads shared text each time, so a language change only needs this notification to
    /// redraw the entry.
    /// </summary>
    internal void Redraw() => OnPropertyChanged(nameof(Label));

    /// <summary>The value is the label, so a screen reader names the menu entry.</summary>
    public override string ToString() => Label;
}
