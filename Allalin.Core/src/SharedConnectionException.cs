namespace Allalin.Core;

/// <summary>
/// A failed request, as seen by the device that made it: what went wrong, told to the person.
/// The exception's message is the plain-language description shown for that code.
/// </summary>
public sealed class SharedConnectionException : Exception
{
    /// <summary>
    /// The message is fixed from the code at construction, so every failure with the same code
    /// reads the same; Status keeps the code for callers that branch on it.
    /// </summary>
    public SharedConnectionException(ConnectionBrokerStatus status)
        : base(MessageFor(status))
    {
        Status = status;
    }

    /// <summary>
    /// The code the other device refused with; unknown codes still carry their value here while the
    /// message falls back to the general one.
    /// </summary>
    public ConnectionBrokerStatus Status { get; }

    /// <summary>
    /// The plain-language description of a failure, one per code.
    /// </summary>
    private static string MessageFor(ConnectionBrokerStatus status) => status switch
    {
        ConnectionBrokerStatus.InvalidRequest => "The other device could not make sense of the request.",
        ConnectionBrokerStatus.NotFound => "That item is not on the shared Connection.",
        ConnectionBrokerStatus.AlreadyExists => "Something with that name is already there.",
        ConnectionBrokerStatus.ParentMissing => "The folder to put it in is not there.",
        ConnectionBrokerStatus.NotAFile => "That is a folder, not a file.",
        ConnectionBrokerStatus.NotSupported => "The shared Connection's storage cannot do that.",
        ConnectionBrokerStatus.Unavailable => "The other device cannot open that Connection right now.",
        ConnectionBrokerStatus.HandleNotFound => "The listing or transfer was closed on the other device.",
        ConnectionBrokerStatus.TooManyOpen => "Too many listings and transfers are open with the other device.",
        ConnectionBrokerStatus.Incomplete => "Fewer bytes were sent than the upload announced.",
        ConnectionBrokerStatus.SourceNotRemoved => "The item was copied but could not be removed from where it was.",
        ConnectionBrokerStatus.Busy => "The other device is busy with other requests; try again shortly.",
        ConnectionBrokerStatus.SessionExpired =>
            "The session with the other device expired; start the listing or transfer again.",
        ConnectionBrokerStatus.ShuttingDown => "The other device is shutting down.",
        ConnectionBrokerStatus.SessionEnded =>
            "The other device ended the session; start the listing or transfer again.",
        _ => "The other device could not carry out the request.",
    };
}
