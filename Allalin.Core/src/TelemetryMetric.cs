namespace Allalin.Core;

/// <summary>What a <see cref="TelemetryEvent.Measured"/> event measures.</summary>
public enum TelemetryMetric
{
    /// <summary>
    /// Unknown is the zero default, which no event may carry; this build names no other yet.
    /// </summary>
    Unknown,
}
