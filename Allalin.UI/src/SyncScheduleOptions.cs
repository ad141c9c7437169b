namespace Allalin.UI;

/// <summary>
/// Checked, immutable startup values for the scheduled sweep: how often it sweeps, what Allalin starts
/// from, and how long the scheduler waits before its first sweep. The values <see cref="SyncSchedule"/>
/// holds afterwards change through its setters.
/// </summary>
public sealed record SyncScheduleOptions
{
    /// <summary>Sweep every 15 minutes unless told otherwise.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(15);

    /// <summary>Wait this long after starting up before the first sweep.</summary>
    public static readonly TimeSpan DefaultStartupDelay = TimeSpan.FromSeconds(30);

    /// <summary>The ordinary startup schedule.</summary>
    public static SyncScheduleOptions Default { get; } = new(DefaultInterval, DefaultStartupDelay, enabled: true);

    /// <summary>
    /// Private so every instance comes through Create or Default, which keeps the checks on
    /// interval and startup delay.
    /// </summary>
    private SyncScheduleOptions(TimeSpan interval, TimeSpan startupDelay, bool enabled)
    {
        Interval = interval;
        StartupDelay = startupDelay;
        Enabled = enabled;
    }

    /// <summary>How often the scheduler sweeps, from this point's sweep to the next.</summary>
    public TimeSpan Interval { get; }

    /// <summary>How long the scheduler waits after starting up before the first sweep.</summary>
    public TimeSpan StartupDelay { get; }

    /// <summary>Whether the scheduler sweeps without being asked.</summary>
    public bool Enabled { get; }

    /// <summary>Null means the ordinary value for that setting.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="interval"/> is not a positive length of time, or <paramref name="startupDelay"/> is negative.</exception>
    public static SyncScheduleOptions Create(TimeSpan? interval = null, TimeSpan? startupDelay = null, bool enabled = true)
    {
        // Only a null argument falls back to the default; a value passed in explicitly is checked
        // below and never replaced.
        var effectiveInterval = interval ?? DefaultInterval;
        var effectiveStartupDelay = startupDelay ?? DefaultStartupDelay;
        // Zero is refused as well as negative values: a zero interval would have the loop sweep
        // back to back without waiting.
        if (effectiveInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), effectiveInterval,
                "How often the scheduler sweeps must be a positive length of time.");
        // Zero is allowed here and means the first sweep starts as soon as the loop runs.
        if (effectiveStartupDelay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(startupDelay), effectiveStartupDelay,
                "How long the scheduler waits before its first sweep must not be negative.");

        // Not clamped to SyncSchedule's bounds, so an interval of 1 second passes here and stays
        // in force until the schedule is first Set.
        return new SyncScheduleOptions(effectiveInterval, effectiveStartupDelay, enabled);
    }

    public override string ToString() =>
        $"SyncScheduleOptions {{ Enabled = {Enabled}, Interval = {Interval}, StartupDelay = {StartupDelay} }}";
}
