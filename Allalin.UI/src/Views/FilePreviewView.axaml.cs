namespace Allalin.UI.Views;

using System;
using Avalonia.Controls;
using Avalonia.Threading;

public partial class FilePreviewView : UserControl
{
    public FilePreviewView()
    {
        this.InitializeComponent();
    }
}

// Slides a grid column's pixel width to a target. Start retargets an animation already
// running, beginning from the column's current width.
internal sealed class GridColumnTransition
{
    internal static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(200);

    internal static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(16);

    private readonly ColumnDefinition _column;
    private readonly DispatcherTimer _timer;
    private double _from;
    private double _to;
    private Action _completed;

    // Real time the animation has run, so frames missed under load skip ahead in the easing
    // instead of delaying it.
    private readonly System.Diagnostics.Stopwatch _clock = new();

    public GridColumnTransition(ColumnDefinition column)
    {
        ArgumentNullException.ThrowIfNull(column);
        _column = column;
        _timer = new DispatcherTimer { Interval = TickInterval };
        _timer.Tick += (_, _) => Tick();
    }

    internal bool IsRunning => _timer.IsEnabled;

    // Animates the column to the target width, then invokes the callback.
    internal void Start(double to, Action completed = null)
    {
        // Drops the pending callback of a slide being replaced; it is never invoked.
        Stop();
        // A star or auto column has no pixel value, so its laid-out width is the starting point
        // instead.
        _from = _column.Width.IsAbsolute ? _column.Width.Value : _column.ActualWidth;
        _to = to;
        _completed = completed;
        _clock.Restart();
        _timer.Start();
    }

    // Settles the column on its target and reports completion, if an animation is running.
    internal void Finish()
    {
        if (!_timer.IsEnabled)
        {
            return;
        }
        _timer.Stop();
        _column.Width = new GridLength(_to);
        // Cleared before the call so a callback that starts a new slide keeps its own completion.
        Action completed = _completed;
        _completed = null;
        completed?.Invoke();
    }

    // Ends the animation without moving the column or reporting completion.
    internal void Stop()
    {
        _timer.Stop();
        _completed = null;
    }

    private void Tick()
    {
        // Elapsed over Duration is the fraction of real time used, capped at 1; at 100 ms of 200
        // ms progress is 0.5.
        double progress = Math.Min(1, _clock.Elapsed / Duration);
        if (progress >= 1)
        {
            Finish();
            return;
        }
        // Ease-out cubic: fast start, slow finish. At progress 0.5 eased is 1 - 0.125 = 0.875, so
        // a 100 to 300 slide sits at 275.
        double eased = 1 - Math.Pow(1 - progress, 3);
        _column.Width = new GridLength(_from + (_to - _from) * eased);
    }
}
