namespace Allalin.UI;

/// <summary>
/// Thrown when a transfer cannot be queued because the Transfer Queue has halted itself.
/// </summary>
public sealed class TransferQueueUnavailableException : Exception
{
    /// <summary>
    /// Used when the queue has halted, so callers can tell this refusal apart from other enqueue
    /// failures.
    /// </summary>
    public TransferQueueUnavailableException(string message) : base(message)
    {
    }

    public TransferQueueUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
