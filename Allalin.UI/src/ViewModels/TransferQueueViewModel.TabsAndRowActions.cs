using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>The filter tabs and the bucket a row is grouped into - one value so the badge and the filter cannot disagree.</summary>
public enum TransferQueueTab
{
    /// <summary>
    /// Starts at one, so an unset tab matches no bucket.
    /// </summary>
    Queued = 1,
    Active,
    Completed,
    Failed
}

/// <summary>What a transfer queue row's buttons do.</summary>
public interface ITransferQueueRowActions
{
    /// <summary>
    /// Each action takes its row, so one set of actions serves every row.
    /// </summary>
    Task PauseAsync(TransferQueueItemViewModel row);
    Task ResumeAsync(TransferQueueItemViewModel row);
    Task CancelAsync(TransferQueueItemViewModel row);
    Task RetryAsync(TransferQueueItemViewModel row);
    Task DismissAsync(TransferQueueItemViewModel row);
}
