namespace Allalin.Core;

/// <summary>How a destination-exclusive copy ended. <c>Unknown</c> and unrecognised values are failures.</summary>
public enum CopyOutcome
{
    /// <summary>
    /// Unknown is the zero default, so an unset outcome counts as a failure.
    /// </summary>
    Unknown,
    Copied,
    DestinationExists,
    Failed,
}
