using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Fails closed until the application's ordinary queue can guarantee the Transfer endpoint/credential-vault boundary.
/// No Operation row or Transfer is accepted or started through this controller.
/// </summary>
public sealed class PendingEngineTransferQueueController : TransferQueueController
{
    public static string UnavailableText =>
        Localized.Of("Transfers are not running yet: the credential vault that a Transfer needs to reach a provider has not been built, so nothing can be queued.");

    /// <summary>Never raised: no Transfer can have started.</summary>
    public override event EventHandler<TransferEventArgs>? TransferChanged
    {
        // Handlers are discarded rather than stored, since nothing would ever raise them.
        add { }
        remove { }
    }

    /// <summary>No Transfers can exist before the durable queue is executable.</summary>
    public override IReadOnlyList<TransferStatus> GetStatuses() => [];

    /// <summary>Accepts the observer contract but delivers nothing and never subscribes.</summary>
    public override IDisposable Observe(Guid transferId, IProgress<TransferProgress> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        // One shared no-op subscription; disposing it any number of times has no effect.
        return NullSubscription.Instance;
    }

    /// <summary>
    /// Throws rather than returning a status, so no caller can treat a Transfer as queued.
    /// </summary>
    public override ValueTask<TransferStatus> EnqueueAsync(
        Guid connectionId, TransferOperation operation, string sourcePath, string destPath, CancellationToken cancellationToken = default)
        => throw new TransferQueueUnavailableException(UnavailableText);

    // Nothing is ever running, so there is nothing to pause, resume, or cancel.
    public override bool Pause(Guid transferId) => false;
    public override bool Resume(Guid transferId) => false;
    public override bool Cancel(Guid transferId) => false;

    /// <summary>
    /// Nothing is recorded, so there is never a finished Transfer to forget.
    /// </summary>
    public override bool Forget(Guid transferId) => false;

    public override ValueTask<TransferStatus> RetryAsync(Guid transferId, CancellationToken cancellationToken = default)
        => throw new TransferQueueUnavailableException(UnavailableText);

    private sealed class NullSubscription : IDisposable
    {
        public static readonly NullSubscription Instance = new();
        public void Dispose() { }
    }
}
