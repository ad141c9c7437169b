namespace Allalin.Core;

/// <summary>A feature whose use a <see cref="TelemetryEvent.FeatureUsed"/> event counts.</summary>
public enum TelemetryFeature
{
    /// <summary>
    /// Unknown is the zero default, which no event may carry; this build names no other yet.
    /// </summary>
    Unknown,
}
