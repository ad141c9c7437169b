namespace Allalin.Core;

/// <summary>Whether the operating system presently believes it has network connectivity.</summary>
public enum ConnectivityState
{
    /// <summary>
    /// Unknown is the zero default, so an unset state is neither Online nor Offline.
    /// </summary>
    Unknown,
    Offline,
    Online,
}
