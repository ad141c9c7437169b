namespace Allalin.Core;

/// <summary>The unit of a <see cref="TelemetryEvent.Measured"/> event's value.</summary>
public enum TelemetryUnit
{
    /// <summary>
    /// Unknown is the zero default, which no event may carry; this build names no other yet.
    /// </summary>
    Unknown,
}
