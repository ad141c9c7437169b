using System;
using System.Collections.Generic;

namespace Allalin.Core;

/// <summary>
/// One batch of events, as a Collector is going to receive it: which session they all belong to,
/// followed by the events themselves - nothing else.
/// </summary>
public sealed class TelemetryEnvelope
{
    private TelemetryEnvelope(TelemetrySessionContext session, IReadOnlyList<TelemetryEvent> events)
    {
        Session = session;
        Events = events;
    }

    public TelemetrySessionContext Session { get; }

    public IReadOnlyList<TelemetryEvent> Events { get; }

    public static TelemetryEnvelope Create(TelemetrySessionContext session, IReadOnlyList<TelemetryEvent> events)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(events);

        // Refused here, so a caller cannot send an envelope with nothing in it.
        if (events.Count == 0)
        {
            throw new ArgumentException("An envelope with no events in it must not be sent at all.", nameof(events));
        }

        // Copying into an array means later changes to the caller's list cannot alter the
        // envelope.
        var snapshot = new TelemetryEvent[events.Count];
        for (var i = 0; i < events.Count; i++)
        {
            snapshot[i] = events[i] ?? throw new ArgumentException("An envelope must hold no null event.", nameof(events));
        }

        return new TelemetryEnvelope(session, snapshot);
    }

    public override string ToString()
    {
        return $"TelemetryEnvelope {{ Session = {Session.SessionId}, Events = {Events.Count} }}";
    }
}
