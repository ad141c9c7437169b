namespace Allalin.UI;

/// <summary>
///     Announced when a resolution was attempted and not applied.
/// </summary>
public sealed class ConflictResolutionNotAppliedEventArgs : EventArgs
{
    public ConflictResolutionNotAppliedEventArgs(Guid connectionId, string path, ConflictResolutionResult result)
    {
        if (connectionId == Guid.Empty)
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(result);

        // Undecided and Applied are not announced this way. Accepting them would let a listener
        // report a conflict as still standing when nobody tried, or when it was settled.
        if (result.Outcome is not (ConflictResolutionOutcome.Refused or ConflictResolutionOutcome.Failed))
            throw new ArgumentException(
                $"Only a resolution that was refused or failed is announced as not applied, not {result.Outcome}.",
                nameof(result));

        ConnectionId = connectionId;
        Path = path;
        Result = result;
    }

    /// <summary>
    ///     The Connection the conflict belongs to.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    ///     The path whose conflict was still standing afterwards.
    /// </summary>
    public string Path { get; }

    /// <summary>
    ///     What happened instead, and why.
    /// </summary>
    public ConflictResolutionResult Result { get; }
}
