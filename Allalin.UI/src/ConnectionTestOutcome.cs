namespace Allalin.UI;

/// <summary>
///     How a test ended, so the dialog can tell "the account said no" from "this provider cannot be tested" without
///     parsing the message.
/// </summary>
public enum ConnectionTestOutcome
{
    /// <summary>
    /// Starts at one, so a zero outcome is no valid result.
    /// </summary>
    Connected = 1,
    Failed,

    /// <summary>A kind deliberately without an endpoint or a probe. Saving it is expected, not suspect.</summary>
    NotSupported
}
