using Allalin.Core;

namespace Allalin.Data;

public partial class UploadSessionRepository
{
    /// <summary>
    /// Whether the queued transfer may still run and resume its session: it has not finished, or it
    /// failed and waits to be retried.
    /// </summary>
    private static bool IsStillOwed(TransferQueueItem item) => !item.IsFinished || item.IsWaitingToBeRetried;
}
