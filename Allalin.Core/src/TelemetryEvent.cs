using System;

namespace Allalin.Core;

/// <summary>
/// One event, as a Collector receives it, recorded within a <see cref="TelemetrySessionContext"/>.
/// </summary>
/// <remarks>
/// Constructed only through this type's own factories, each of which enforces one invariant: a
/// <see cref="TelemetryEventKind.FeatureUsage"/> event carries a feature and a positive count, and
/// nothing else; a <see cref="TelemetryEventKind.Performance"/> event carries a named <see cref="Metric"/>,
/// a <see cref="Unit"/> and a finite, non-negative <see cref="Value"/>; a
/// <see cref="TelemetryEventKind.Crash"/> event carries a <see cref="Crash"/> report.
/// </remarks>
public sealed class TelemetryEvent
{
    private TelemetryEvent(
        Guid eventId,
        DateTimeOffset occurredAt,
        TelemetryEventKind kind,
        TelemetryFeature? feature,
        long? count,
        TelemetryMetric? metric,
        double? value,
        TelemetryUnit? unit,
        TelemetryCrashReport? crash,
        TelemetryDimensions dimensions)
    {
        EventId = eventId;
        OccurredAt = occurredAt;
        Kind = kind;
        Feature = feature;
        Count = count;
        Metric = metric;
        Value = value;
        Unit = unit;
        Crash = crash;
        Dimensions = dimensions;
    }

    /// <summary>
    /// Uniquely identifies this event, so two structurally-equal events can still be told apart.
    /// </summary>
    public Guid EventId { get; }

    public DateTimeOffset OccurredAt { get; }

    public TelemetryEventKind Kind { get; }

    public TelemetryFeature? Feature { get; }

    public long? Count { get; }

    public TelemetryMetric? Metric { get; }

    public double? Value { get; }

    public TelemetryUnit? Unit { get; }

    public TelemetryCrashReport? Crash { get; }

    public TelemetryDimensions Dimensions { get; }

    /// <summary>
    /// An event's <see cref="OccurredAt"/> is taken from <paramref name="timeProvider"/>, or from the
    /// system clock when none is given, so a test can swap out the clock.
    /// </summary>
    public static TelemetryEvent FeatureUsed(
        TelemetryFeature feature,
        long count = 1,
        TelemetryDimensions dimensions = default,
        TimeProvider? timeProvider = null)
    {
        // Enum.IsDefined also refuses a number cast to the enum that names no member.
        if (!Enum.IsDefined(feature) || feature == TelemetryFeature.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(feature),
                feature,
                "A feature usage event must name a feature this build knows about.");
        }

        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(count),
                count,
                "A feature usage count must be at least one.");
        }

        // Version 7 GUIDs begin with a timestamp, so event ids sort roughly in the order the
        // events were created.
        return new TelemetryEvent(
            Guid.CreateVersion7(),
            Now(timeProvider),
            TelemetryEventKind.FeatureUsage,
            feature,
            count,
            metric: null,
            value: null,
            unit: null,
            crash: null,
            dimensions);
    }

    /// <summary>
    /// A duration, count, or size - distinct from any operation's own success/failure, which belongs in
    /// <paramref name="dimensions"/> (<see cref="TelemetryDimensions.ErrorReason"/> /
    /// <see cref="TelemetryDimensions.FailureScope"/>) rather than making a
    /// whole separate performance vocabulary of its own.
    /// </summary>
    public static TelemetryEvent Measured(
        TelemetryMetric metric,
        double value,
        TelemetryUnit unit,
        TelemetryDimensions dimensions = default,
        TimeProvider? timeProvider = null)
    {
        if (!Enum.IsDefined(metric) || metric == TelemetryMetric.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(metric),
                metric,
                "A performance event must name a metric this build knows about.");
        }

        if (!Enum.IsDefined(unit) || unit == TelemetryUnit.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(unit),
                unit,
                "A performance event must say what unit its value is in.");
        }

        // NaN fails every comparison, so it needs its own check. Zero is allowed.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                "A performance value must be a finite number that is not negative.");
        }

        return new TelemetryEvent(
            Guid.CreateVersion7(),
            Now(timeProvider),
            TelemetryEventKind.Performance,
            feature: null,
            count: null,
            metric,
            value,
            unit,
            crash: null,
            dimensions);
    }

    public static TelemetryEvent Crashed(
        TelemetryCrashReport crash,
        TelemetryDimensions dimensions = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(crash);

        return new TelemetryEvent(
            Guid.CreateVersion7(),
            Now(timeProvider),
            TelemetryEventKind.Crash,
            feature: null,
            count: null,
            metric: null,
            value: null,
            unit: null,
            crash: crash,
            dimensions);
    }

    private static DateTimeOffset Now(TimeProvider? timeProvider)
    {
        // The time is in UTC whatever the clock, so events from different machines can be
        // compared.
        return (timeProvider ?? TimeProvider.System).GetUtcNow();
    }

    public override string ToString()
    {
        return Kind switch
        {
            TelemetryEventKind.FeatureUsage => $"TelemetryEvent {{ {Kind}, Feature = {Feature}, Count = {Count}, {Dimensions} }}",
            TelemetryEventKind.Performance => $"TelemetryEvent {{ {Kind}, Metric = {Metric}, Value = {Value} {Unit}, {Dimensions} }}",
            TelemetryEventKind.Crash => $"TelemetryEvent {{ {Kind}, {Crash}, {Dimensions} }}",
            _ => $"TelemetryEvent {{ {Kind} }}",
        };
    }
}
