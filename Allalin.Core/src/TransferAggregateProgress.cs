namespace Allalin.Core;

/// <summary>Immutable aggregate state for all transfers preserved by a manager.</summary>
/// <param name="Total">All managed transfers, including terminal records that have not been removed.</param>
/// <param name="Pending">Persisted transfers waiting for a worker.</param>
/// <param name="Running">Transfers currently copying bytes.</param>
/// <param name="Paused">Transfers waiting for their pause signal to be resumed.</param>
/// <param name="Succeeded">Transfers that finished without conflicts.</param>
/// <param name="Faulted">Transfers that stopped because of a provider error.</param>
/// <param name="Cancelled">Transfers cancelled by the owner.</param>
/// <param name="Conflicted">Stale jobs that were not processed because a saved conflict is unresolved.</param>
/// <param name="BytesTransferred">Bytes copied after the furthest hitherto observed transfer offset.</param>
/// <param name="TotalBytes">Sum of known snapshot lengths, or <see langword="null"/> until every length is known.</param>
/// <param name="BytesPerSecond">Weighted throughput, or <see langword="null"/> until a comparable progress sample exists.</param>
/// <remarks>
/// <para>
/// An aggregate is computed independently of the lifetime of its underlying
/// transfer. Failed and cancelled records keep their status until removed, so a
/// visible failure count is not cleared only because work has stopped.
/// </para>
/// <para>
/// <see cref="BytesTransferred"/> is a non-decreasing restart offset rather than
/// physically rewritten progress per attempt. <see cref="BytesPerSecond"/> tracks
/// the newly copied bytes only while the monotonic restart offset advances; a
/// short polling increment contributes no throughput. Paused and conflicted work
/// is non-runnable and cannot occupy a bandwidth-active lane.
/// </para>
/// </remarks>
public sealed record TransferAggregateProgress(
    int Total,
    int Pending,
    int Running,
    int Paused,
    int Succeeded,
    int Faulted,
    int Cancelled,
    int Conflicted,
    long BytesTransferred,
    long? TotalBytes,
    double? BytesPerSecond = null)
{
    /// <summary>Progress fraction; cannot be known while the batch has no size or no managed transfers.</summary>
    public TransferProgress Progress => new(BytesTransferred, TotalBytes, BytesPerSecond);

    /// <summary>Normalized completion percentage, or <see langword="null"/> when unknown.</summary>
    public double? PercentComplete => Progress.PercentComplete;
}
