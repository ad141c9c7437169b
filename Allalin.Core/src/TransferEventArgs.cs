namespace Allalin.Core;

/// <summary>
/// The data carried by <see cref="TransferEngine"/> status events.
/// </summary>
public sealed class TransferEventArgs : EventArgs
{
    /// <summary>Creates event data.</summary>
    public TransferEventArgs(TransferStatus status, Exception? exception = null, RetryDecision? retry = null)
    {
        // Status is required; exception and retry may be null when the change carries no error or
        // retry decision.
        ArgumentNullException.ThrowIfNull(status);
        Status = status;
        Exception = exception;
        Retry = retry;
    }

    /// <summary>The status of the Transfer that changed.</summary>
    public TransferStatus Status { get; }

    /// <summary>
    /// The exception associated with the status change, if any.
    /// </summary>
    public Exception? Exception { get; }

    /// <summary>
    /// The engine's decision to try again after waiting, when the Transfer is waiting to retry.
    /// </summary>
    public RetryDecision? Retry { get; }
}
