using Allalin.Core;

namespace Allalin.UI;

/// <summary>Where a row watching one Transfer gets that Transfer's live progress.</summary>
public interface ITransferProgressSource
{
    /// <summary>Reports the Transfer's progress to <paramref name="observer"/> until the returned handle is disposed.</summary>
    IDisposable Observe(Guid transferId, IProgress<TransferProgress> observer);
}
