namespace Allalin.UI;

/// <summary>
/// What the sync scheduler follows while it runs: whether it sweeps on its own, and how often. Changes go
/// through <see cref="Set"/> and raise <see cref="Changed"/> only when something actually changed.
/// </summary>
public sealed class SyncSchedule
{
    /// <summary>The shortest interval the schedule accepts; anything shorter is raised to this.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(1);

    /// <summary>The longest interval the schedule accepts; anything longer is lowered to this.</summary>
    public static readonly TimeSpan MaximumInterval = TimeSpan.FromHours(24);

    /// <summary>The intervals a settings screen offers to choose from, shortest first.</summary>
    public static IReadOnlyList<TimeSpan> OfferedIntervals { get; } =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24),
    ];

    /// <summary>
    /// Guards _isEnabled and _interval together, so Set changes both at once and a reader never
    /// sees one new value beside one old one.
    /// </summary>
    private readonly object _sync = new();
    private bool _isEnabled;
    private TimeSpan _interval;

    /// <param name="options">The starting values; <see cref="SyncScheduleOptions.Default"/> when left out.</param>
    public SyncSchedule(SyncScheduleOptions? options = null)
    {
        // Starting values are taken as given and not clamped, so an interval outside
        // MinimumInterval and MaximumInterval lasts until the first Set.
        var startingOptions = options ?? SyncScheduleOptions.Default;
        _isEnabled = startingOptions.Enabled;
        _interval = startingOptions.Interval;
        StartupDelay = startingOptions.StartupDelay;
    }

    /// <summary>Raised after <see cref="IsEnabled"/> or <see cref="Interval"/> changed.</summary>
    public event EventHandler? Changed;

    /// <summary>How long the scheduler waits after starting up before the first sweep; fixed for the schedule's life.</summary>
    public TimeSpan StartupDelay { get; }

    /// <summary>Whether the scheduler sweeps without being asked.</summary>
    public bool IsEnabled
    {
        get
        {
            lock (_sync)
                return _isEnabled;
        }
    }

    /// <summary>How often the scheduler sweeps.</summary>
    public TimeSpan Interval
    {
        get
        {
            lock (_sync)
                return _interval;
        }
    }

    /// <summary>Brings <paramref name="interval"/> within <see cref="MinimumInterval"/> and <see cref="MaximumInterval"/>.</summary>
    public static TimeSpan Clamp(TimeSpan interval)
    {
        // Example: 20 seconds becomes 1 minute, 48 hours becomes 24 hours, and 2 hours is kept as
        // it is.
        if (interval < MinimumInterval)
            return MinimumInterval;
        if (interval > MaximumInterval)
            return MaximumInterval;
        return interval;
    }

    /// <summary>
    /// Sets both values at once, the interval clamped first.
    /// </summary>
    /// <returns>Whether anything changed, and so whether <see cref="Changed"/> was raised.</returns>
    public bool Set(bool isEnabled, TimeSpan interval)
    {
        // Clamped before the lock is taken: Clamp reads only the static bounds, so it needs no
        // lock.
        var clampedInterval = Clamp(interval);
        lock (_sync)
        {
            // Compared after clamping, so asking for 30 seconds when the interval is already 1
            // minute counts as no change and raises nothing.
            if (_isEnabled == isEnabled && _interval == clampedInterval)
                return false;
            _isEnabled = isEnabled;
            _interval = clampedInterval;
        }

        // Raised outside the lock so a handler that reads IsEnabled or Interval, or calls Set
        // again, does not run while the lock is held; two racing Set calls may raise it in either
        // order.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Switches sweeping on or off, keeping the interval.</summary>
    public bool SetEnabled(bool isEnabled) => Set(isEnabled, Interval);

    /// <summary>Changes the interval, keeping whether sweeping is on.</summary>
    public bool SetInterval(TimeSpan interval) => Set(IsEnabled, interval);

    /// <summary>The schedule's current values, as a value detached from it.</summary>
    public SyncScheduleOptions Snapshot() => SyncScheduleOptions.Create(Interval, StartupDelay, IsEnabled);

    /// <summary>
    /// Each property takes the lock on its own, so the two values shown may come from either side
    /// of a concurrent Set.
    /// </summary>
    public override string ToString() => $"SyncSchedule {{ Enabled = {IsEnabled}, Interval = {Interval} }}";
}
