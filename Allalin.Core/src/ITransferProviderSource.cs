namespace Allalin.Core;

/// <summary>
/// Lends a Transfer the connected provider of the Connection it names.
/// </summary>
public interface ITransferProviderSource
{
    /// <summary>
    /// A provider connected to <paramref name="connectionId"/>; disposing the lease hands it back.
    /// </summary>
    ValueTask<ITransferProviderLease> LeaseAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
