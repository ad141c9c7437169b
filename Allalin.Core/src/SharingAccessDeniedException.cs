namespace Allalin.Core;

/// <summary>
/// Thrown when a peer's access check fails for a request. Its message says no more than that
/// the action is not allowed.
/// </summary>
public sealed class SharingAccessDeniedException : Exception
{
    /// <summary>
    /// The message is fixed, so it does not reveal which check failed.
    /// </summary>
    public SharingAccessDeniedException() : base("This device is not allowed to do that.")
    {
    }
}
