namespace Allalin.Core;

/// <summary>
/// Wraps a <see cref="TransferQueueItem"/> and the <see cref="TransferOperation"/> it should be run as.
///
/// The operation must match the row's own record (<see cref="TransferQueueItem.Operation"/>) when there is one,
/// and it decides which of the row's two paths is the local one and which is the remote one.
/// </summary>
public sealed class TransferRequest
{
    /// <summary>
    /// Private, so every request comes from Create or Restored, which check the operation and the
    /// row's state.
    /// </summary>
    private TransferRequest(TransferQueueItem queueItem, TransferOperation operation)
    {
        QueueItem = queueItem;
        Operation = operation;
    }

    public TransferQueueItem QueueItem { get; }

    public TransferOperation Operation { get; }

    public Guid TransferId => QueueItem.Id;

    public Guid ConnectionId => QueueItem.ConnectionId;

    /// <summary>
    /// The path on the local file system end of this Transfer.
    /// </summary>
    public string LocalPath => Operation switch
    {
        TransferOperation.Upload or TransferOperation.DeleteLocal => QueueItem.SourcePath,
        TransferOperation.Download or TransferOperation.DeleteRemote => QueueItem.DestPath,
        _ => throw new InvalidOperationException($"A {Operation} Transfer has no local path.")
    };

    /// <summary>
    /// The path on the remote end of this Transfer.
    /// </summary>
    public string RemotePath => Operation switch
    {
        TransferOperation.Upload or TransferOperation.DeleteLocal => QueueItem.DestPath,
        TransferOperation.Download or TransferOperation.DeleteRemote => QueueItem.SourcePath,
        _ => throw new InvalidOperationException($"A {Operation} Transfer has two remote paths; read them from the queue item.")
    };

    public static TransferRequest Upload(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.Upload);

    /// <summary>
    /// The operation must be defined and match the row's recorded direction when it has one. A row
    /// with no recorded direction takes whatever operation is passed.
    /// </summary>
    public static TransferRequest Create(TransferQueueItem queueItem, TransferOperation operation)
    {
        ArgumentNullException.ThrowIfNull(queueItem);

        if (!Enum.IsDefined(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation), operation, "Not a defined TransferOperation.");
        }

        if (queueItem.Operation is { } recorded && recorded != operation)
        {
            throw new ArgumentException(
                $"Transfer {queueItem.Id} is recorded as a {recorded} and cannot be run as a {operation}.",
                nameof(operation));
        }

        // Only Queued rows are accepted, so a request cannot be built for a row that is running or
        // finished.
        if (queueItem.State is not TransferState.Queued)
        {
            throw new ArgumentException(
                $"Transfer {queueItem.Id} is {queueItem.State}; only a {TransferState.Queued} Transfer can be enqueued.",
                nameof(queueItem));
        }

        return new TransferRequest(queueItem, operation);
    }

    /// <summary>
    /// Whether this is a deletion, remote or local.
    /// </summary>
    public bool IsDelete => Operation is TransferOperation.DeleteRemote or TransferOperation.DeleteLocal;

    /// <summary>
    /// The path to delete: the queue row's source path, whichever end that is for the operation.
    /// </summary>
    public string PathToDelete => IsDelete
        ? QueueItem.SourcePath
        : throw new InvalidOperationException($"A {Operation} Transfer deletes nothing.");

    /// <param name="queueItem">
    /// Its <see cref="TransferQueueItem.SourcePath"/>: the remote path to delete.
    /// </param>
    public static TransferRequest DeleteRemote(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.DeleteRemote);

    /// <param name="queueItem">
    /// Its <see cref="TransferQueueItem.SourcePath"/>: the local path to delete.
    /// </param>
    public static TransferRequest DeleteLocal(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.DeleteLocal);

    /// <summary>
    /// Builds a request for an existing Queued queue row from its own recorded direction.
    /// </summary>
    /// <exception cref="ArgumentException">The row records no direction: a row saved before it was recorded.</exception>
    public static TransferRequest ForQueued(TransferQueueItem queueItem)
    {
        ArgumentNullException.ThrowIfNull(queueItem);

        // Unlike Create, this refuses a row with no direction rather than taking one from the
        // caller.
        if (queueItem.Operation is not { } operation)
        {
            throw new ArgumentException(
                $"Transfer {queueItem.Id} records no direction, so it cannot be re-run without one. " +
                "Rows stored before the direction was recorded have to be given one by their caller.",
                nameof(queueItem));
        }

        return Create(queueItem, operation);
    }

    public static TransferRequest Download(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.Download);

    public static TransferRequest Move(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.Move);

    public static TransferRequest Copy(TransferQueueItem queueItem) =>
        Create(queueItem, TransferOperation.Copy);

    /// <summary>
    /// Builds a request for a Failed or Conflicted row from its own recorded direction, without requiring it to be Queued. A row with no recorded direction, or with one this build does not know, is refused.
    /// </summary>
    internal static TransferRequest Restored(TransferQueueItem queueItem)
    {
        ArgumentNullException.ThrowIfNull(queueItem);

        // The direction is checked against the enum again because a stored value may not be one
        // this build defines.
        if (queueItem.Operation is not { } operation || !Enum.IsDefined(operation))
        {
            throw new ArgumentException(
                $"Transfer {queueItem.Id} records no direction, so it cannot be restored.",
                nameof(queueItem));
        }

        if (queueItem.State is not (TransferState.Failed or TransferState.Conflicted))
        {
            throw new ArgumentException(
                $"Transfer {queueItem.Id} is {queueItem.State}; only a Failed or Conflicted Transfer is restored.",
                nameof(queueItem));
        }

        // The constructor is called directly, bypassing Create and its Queued-only check.
        return new TransferRequest(queueItem, operation);
    }

    public override string ToString() =>
        $"TransferRequest {{ TransferId = {TransferId}, Operation = {Operation}, " +
        $"SourcePath = {QueueItem.SourcePath}, DestPath = {QueueItem.DestPath} }}";
}
