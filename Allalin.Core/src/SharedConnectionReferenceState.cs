namespace Allalin.Core;

/// <summary>Where a Connection someone shared with this device stands.</summary>
public enum SharedConnectionReferenceState
{
    /// <summary>
    /// Invited is the zero value: the offer waits for an answer.
    /// </summary>
    Invited,
    Active,
    Declined,
    Withdrawn,
}
