namespace Allalin.Core;

/// <summary>What a <see cref="TelemetryEvent"/> reports.</summary>
public enum TelemetryEventKind
{
    /// <summary>
    /// Unknown is the zero default; no factory makes an event of it.
    /// </summary>
    Unknown,
    FeatureUsage,
    Performance,
    Crash,
}
