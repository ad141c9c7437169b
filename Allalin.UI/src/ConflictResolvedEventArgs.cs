namespace Allalin.UI;

/// <summary>
///     What a resolved conflict announces to whoever is following how conflicts end.
/// </summary>
/// <remarks>
///     Only ever raised for a resolution that was <see cref="ConflictResolutionOutcome.Applied" />.
/// </remarks>
public sealed class ConflictResolvedEventArgs : EventArgs
{
    public ConflictResolvedEventArgs(
        Guid connectionId,
        string path,
        ConflictResolutionResult result,
        IReadOnlyList<Guid> resolvedTransferIds,
        DateTimeOffset resolvedAt)
    {
        if (connectionId == Guid.Empty)
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(resolvedTransferIds);

        // Only an Applied result may be announced as resolved, which keeps the type's promise in
        // its remarks.
        if (!result.Applied)
            throw new ArgumentException(
                $"A ConflictResolved event cannot carry a resolution of {result.Outcome}, because a Conflict " +
                "nobody settled has not been resolved.",
                nameof(result));
        // An empty Transfer id cannot name a Transfer that moved, so the whole list is refused.
        if (resolvedTransferIds.Any(id => id == Guid.Empty))
            throw new ArgumentException("Transfer ids must not be empty.", nameof(resolvedTransferIds));

        ConnectionId = connectionId;
        Path = path;
        Result = result;
        // The list is copied, so a caller changing its own list afterwards does not change what
        // listeners were told.
        ResolvedTransferIds = resolvedTransferIds.ToArray();
        ResolvedAt = resolvedAt.ToUniversalTime();
    }

    /// <summary>
    ///     The Connection the resolved conflict belonged to.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    ///     The path whose conflict was resolved.
    /// </summary>
    public string Path { get; }

    /// <summary>
    ///     What was carried out.
    /// </summary>
    public ConflictResolutionResult Result { get; }

    /// <summary>
    ///     Which direction was carried out — read from <see cref="Result" />.
    /// </summary>
    public ConflictResolutionChoice Choice => Result.Choice;

    /// <summary>
    ///     The queued Transfers previously held in conflict that were moved to Resolved.
    /// </summary>
    public IReadOnlyList<Guid> ResolvedTransferIds { get; }

    /// <summary>
    ///     When the resolution was carried out.
    /// </summary>
    public DateTimeOffset ResolvedAt { get; }

    public override string ToString()
        => $"ConflictResolved {{ ConnectionId = {ConnectionId}, Path = {Path}, Choice = {Choice}, " +
           $"Transfers = {ResolvedTransferIds.Count} }}";
}
