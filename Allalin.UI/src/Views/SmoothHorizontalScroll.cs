using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Allalin.UI.Views;

/// <summary>
/// Glides a horizontally-scrolling <see cref="ScrollViewer"/> toward a target offset a little on
/// every tick, so a wheel notch moves the strip smoothly instead of jumping.
/// Sixteen milliseconds, a small ease and a bounded target add up to motion without making the
/// window feel sluggish.
/// One coordinator per viewer, so the easing state lives on it rather than in a handler.
/// </summary>
internal sealed class SmoothHorizontalScroll
{
    /// <summary>Horizontal distance, in pixels, one whole wheel notch asks for.</summary>
    internal const double PixelsPerNotch = 60;

    /// <summary>Fraction of the remaining distance closed each tick.</summary>
    internal const double EasePerTick = 0.35;

    static internal readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(16);

    private readonly Func<ScrollViewer?> _viewer;
    private readonly DispatcherTimer _timer;
    private double _target;

    public SmoothHorizontalScroll(Func<ScrollViewer?> viewer)
    {
        ArgumentNullException.ThrowIfNull(viewer);
        _viewer = viewer;
        _timer = new DispatcherTimer { Interval = TickInterval };
        _timer.Tick += (_, _) => Tick();
    }

    internal bool IsGliding => _timer.IsEnabled;

    internal double Target => _target;

    /// <summary>
    /// Offsets the target by the wheel's movement on both axes — many wheels report a notch on
    /// <see cref="Vector.Y"/> only — and restarts the glide. A missing viewer, and one with
    /// nothing to scroll, is left untouched so the ordinary scroll can take the wheel.
    /// </summary>
    public bool Scroll(Vector delta)
    {
        var viewer = _viewer();
        if (viewer == null)
        {
            return false;
        }

        // Extent 1000 and viewport 400 give a maximum of 600; no overflow means returning false so
        // the wheel goes to ordinary handling.
        var maximum = Math.Max(0, viewer.Extent.Width - viewer.Viewport.Width);
        if (maximum <= 0)
        {
            return false;
        }

        // Progress from where the viewer really is only when nothing is gliding, so a second wheel
        // notch during the glide lands where the strip is headed instead of fighting it.
        if (!_timer.IsEnabled)
        {
            _target = viewer.Offset.X;
        }

        // The wheel's X and Y add, and a positive notch moves left: from offset 200, one notch of
        // Y = 1 targets 140, clamped to 0..maximum.
        _target = Math.Clamp(_target - ((delta.X + delta.Y) * PixelsPerNotch), 0, maximum);
        _timer.Start();
        return true;
    }

    internal void Tick()
    {
        // The viewer can disappear mid-glide; the timer stops rather than ticking against nothing.
        var viewer = _viewer();
        if (viewer == null)
        {
            _timer.Stop();
            return;
        }

        var current = viewer.Offset.X;
        // Each tick closes 35% of the gap: from 0 toward 140 the first tick reaches 49, the next
        // 80.85.
        var next = current + ((_target - current) * EasePerTick);
        if (Math.Abs(_target - next) < 0.5)
        {
            // Close enough that further easing is invisible — land exactly so the chips read
            // as aligned in the pane instead of within a pixel of it.
            next = _target;
            _timer.Stop();
        }

        // Only X changes; the vertical offset is kept as it was.
        viewer.Offset = new Vector(next, viewer.Offset.Y);
    }

    public void Stop() => _timer.Stop();
}
