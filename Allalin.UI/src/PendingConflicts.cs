namespace Allalin.UI;

/// <summary>One active Conflict whose owning Operation has paused until a single decision is recorded. Its key is
/// the same source/destination identity as the Engine's Conflict; Details carry both Devices' observations and the
/// Operation/replay identifiers needed to make the choice safely.</summary>
public sealed class PendingConflict
{
    /// <summary>
    /// Continuations run asynchronously so a waiter on Decision does not resume inline on the
    /// thread that records the choice, which may still be raising Changed.
    /// </summary>
    private readonly TaskCompletionSource<ConflictResolutionChoice> _decision =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PendingConflict(ConflictKey key, ConflictDetails details)
    {
        Key = key;
        Details = details;
    }

    public ConflictKey Key { get; }
    public ConflictDetails Details { get; }

    /// <summary>Completes with the user's choice, or a cancellation when the Conflict is closed without one.</summary>
    public Task<ConflictResolutionChoice> Decision => _decision.Task;
    /// <summary>
    /// True once any outcome is set, including cancellation, not only after a recorded choice.
    /// </summary>
    public bool IsDecided => _decision.Task.IsCompleted;

    /// <summary>Raised on the presenting thread when this Conflict's response prompt may be shown.</summary>
    public event EventHandler? Activated;

    public void Activate() => Activated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// TrySetResult makes a second decision a no-op returning false instead of throwing.
    /// </summary>
    internal bool Decide(ConflictResolutionChoice choice) => _decision.TrySetResult(choice);
}

/// <summary>Thread-safe registry of the single visible Conflict response prompt. One pending instance is kept for each
/// stable conflict identity; a repeated Changed event for the same paused file reuses that instance instead of
/// opening another response state. Different identities remain queued, and decisions are removed atomically so duplicate
/// user or global actions resolve once while Engine ownership remains exact.</summary>
public sealed class PendingConflicts
{
    private readonly object _gate = new();
    private readonly Dictionary<ConflictKey, PendingConflict> _pending = [];

    /// <summary>Raised after every change to the set, when it may have moved the response state. Observers that
    /// drive a visual state can reconcile rather than subscribing to the event's payload.</summary>
    public event EventHandler<PendingConflictsChangedEventArgs>? Changed;

    /// <summary>Remembers one Conflict and returns the instance the caller observes. A matching key returns the
    /// existing paused Operation's prompt and reports it as not new.</summary>
    public PendingConflict Begin(ConflictDetails conflict, out bool isNew)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        var key = ConflictKey.For(conflict);
        PendingConflict pending;
        int count;
        // Lookup and insert share one lock, so two racing calls for the same key get the same
        // instance and only one sees isNew true.
        lock (_gate)
        {
            if (_pending.TryGetValue(key, out var existing))
            {
                isNew = false;
                // A repeat returns without raising Changed, since the set did not change.
                return existing;
            }

            pending = new(key, conflict);
            _pending.Add(key, pending);
            // The count is captured inside the lock so the event reports the size this change
            // produced, not a later one.
            count = _pending.Count;
            isNew = true;
        }

        // Raised outside the lock so a handler can call back into this registry without
        // deadlocking.
        Changed?.Invoke(this, new(pending, isAwaitingDecision: true, pendingCount: count));
        return pending;
    }

    /// <summary>Records the choice and removes the entry under one lock, so exactly one of any number of racing
    /// decisions for the same Conflict succeeds and the caller knows which Operation the choice applies to.
    /// False when the Conflict was already decided or closed.</summary>
    public bool Decide(ConflictKey key, ConflictResolutionChoice choice)
    {
        PendingConflict pending;
        int count;
        lock (_gate)
        {
            // Removing under the lock is what picks the single winner among racing decisions;
            // losers find no entry and return false.
            if (!_pending.Remove(key, out var removed))
            {
                return false;
            }

            pending = removed;
            count = _pending.Count;
        }

        // Completed outside the lock; it cannot fail because only the caller that removed the
        // entry reaches here.
        pending.Decide(choice);
        Changed?.Invoke(this, new(pending, isAwaitingDecision: false, pendingCount: count));
        return true;
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _pending.Count;
            }
        }
    }

    public bool IsAwaitingDecision(ConflictKey key)
    {
        lock (_gate)
        {
            return _pending.ContainsKey(key);
        }
    }

    /// <summary>
    /// A connection and path that do not form a key count as not awaiting.
    /// </summary>
    public bool IsAwaitingDecision(Guid connectionId, string path)
        => ConflictKey.TryFor(connectionId, path, out var key) && IsAwaitingDecision(key);

    public PendingConflict? Find(ConflictKey key)
    {
        lock (_gate)
        {
            return _pending.GetValueOrDefault(key);
        }
    }

    public IReadOnlyList<PendingConflict> Snapshot()
    {
        lock (_gate)
        {
            // A copy, so callers can enumerate while other threads add or remove entries.
            return [.. _pending.Values];
        }
    }
}

/// <summary>Details of one change to the prompt set; a new Conflict and its closure raise separate events so a
/// subscriber can focus a response without reconstructing what arrived.</summary>
public sealed class PendingConflictsChangedEventArgs : EventArgs
{
    public PendingConflictsChangedEventArgs(PendingConflict conflict, bool isAwaitingDecision, int pendingCount)
    {
        Conflict = conflict ?? throw new ArgumentNullException(nameof(conflict));
        // Zero is valid: closing the last Conflict reports an empty set.
        ArgumentOutOfRangeException.ThrowIfNegative(pendingCount);
        IsAwaitingDecision = isAwaitingDecision;
        PendingCount = pendingCount;
    }

    public PendingConflict Conflict { get; }
    public bool IsAwaitingDecision { get; }
    public int PendingCount { get; }
}
