using System;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Signals that the terminal could not be started, with the <see cref="ErrorReason"/> that explains why —
/// so the caller can choose remediation without parsing a message string.
/// </summary>
public sealed class TerminalStartException(string message, Exception? innerException = null, ErrorReason? reason = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Null when the failure has no known cause; callers then have only the message to go on.
    /// </summary>
    public ErrorReason? Reason { get; } = reason;
}
