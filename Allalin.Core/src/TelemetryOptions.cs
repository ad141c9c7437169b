namespace Allalin.Core;

/// <summary>How much <see cref="TelemetryService"/> keeps and how long it waits.</summary>
public sealed record TelemetryOptions
{
    public static TelemetryOptions Default { get; } = new();

    /// <summary>Events kept waiting for a flush; once full, new events are dropped.</summary>
    public int MaximumQueuedEvents { get; init; } = 1000;

    /// <summary>Events sent in one envelope.</summary>
    public int MaximumEventsPerEnvelope { get; init; } = 100;

    /// <summary>How long a dying process waits for its crash report to leave.</summary>
    public TimeSpan CrashFlushTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a normal exit waits for the last batch to leave.</summary>
    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds(3);
}
