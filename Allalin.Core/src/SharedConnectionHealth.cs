namespace Allalin.Core;

/// <summary>How well a shared Connection answers, as the device using it shows it.</summary>
public enum SharedConnectionHealth
{
    Healthy,

    /// <summary>Some recent calls failed.</summary>
    Degraded,

    /// <summary>The other device cannot be reached, or too many calls in a row failed.</summary>
    Unavailable,

    /// <summary>The other device refused: the access or the session needs a look.</summary>
    NeedsReview,

    /// <summary>The owner took the access away or no longer knows this device.</summary>
    Revoked,
}
