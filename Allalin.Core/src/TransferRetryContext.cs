namespace Allalin.Core;

/// <summary>
/// Identifies one Transfer for the duration of its run and keeps count of its attempts and retry decisions, so that each retry decision can be reported through <see cref="OnRetrying"/>.
/// </summary>
public sealed class TransferRetryContext
{
    /// <summary>
    /// Starts at the attempts already spent, so it counts across runs and not just this one.
    /// </summary>
    private int _attemptsSpent;
    private int _attemptsStarted;
    private RetryDecision? _lastDecision;
    /// <summary>
    /// Reset by BeginAttempt and set by RecordDecision, so it is false between the start of an
    /// attempt and its decision.
    /// </summary>
    private bool _lastAttemptAccountedFor;

    // Guards the counters and the last decision against concurrent access.
    private readonly object _sync = new();

    /// <param name="transferId">The <see cref="TransferQueueItem.Id"/> this run is for.</param>
    /// <param name="operation">The direction of the run.</param>
    /// <param name="onRetrying">Called with each reported retry decision; an error it raises does not stop the run.</param>
    /// <param name="attemptsAlreadySpent">How many attempts the Transfer has already spent before this run; <see cref="AttemptsSpent"/> continues from there. Zero by default.</param>
    public TransferRetryContext(Guid transferId, TransferOperation operation, Action<RetryDecision>? onRetrying = null,
        int attemptsAlreadySpent = 0)
    {
        // An empty id could not be matched to any queue row, so it is refused.
        if (transferId == Guid.Empty)
        {
            throw new ArgumentException("Transfer id must not be empty.", nameof(transferId));
        }

        if (!Enum.IsDefined(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation), operation, "Not a defined TransferOperation.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(attemptsAlreadySpent);

        TransferId = transferId;
        Operation = operation;
        OnRetrying = onRetrying;
        AttemptsAlreadySpent = attemptsAlreadySpent;
        _attemptsSpent = attemptsAlreadySpent;
    }

    public Guid TransferId { get; }

    public TransferOperation Operation { get; }

    /// <summary>
    /// Called with each reported retry decision; <see langword="null"/> disables notices.
    /// </summary>
    public Action<RetryDecision>? OnRetrying { get; }

    /// <summary>
    /// How many attempts the Transfer had spent before this run. Zero by default.
    /// </summary>
    public int AttemptsAlreadySpent { get; }

    /// <summary>
    /// How many attempts this Transfer has now spent, including <see cref="AttemptsAlreadySpent"/>.
    /// </summary>
    public int AttemptsSpent
    {
        get
        {
            lock (_sync)
            {
                return _attemptsSpent;
            }
        }
    }

    public int AttemptsStarted
    {
        get
        {
            lock (_sync)
            {
                return _attemptsStarted;
            }
        }
    }

    public RetryDecision? LastDecision
    {
        get
        {
            lock (_sync)
            {
                return _lastDecision;
            }
        }
    }

    /// <summary>
    /// Whether a decision has been recorded for the attempt that was started last.
    /// </summary>
    public bool LastAttemptAccountedFor
    {
        get
        {
            lock (_sync)
            {
                return _lastAttemptAccountedFor;
            }
        }
    }

    /// <summary>
    /// Starts accounting for one of this run's attempts; called before each attempt.
    /// </summary>
    public void BeginAttempt()
    {
        lock (_sync)
        {
            // A started attempt is not counted as spent. Only RecordDecision adds to the spent
            // count.
            _attemptsStarted++;
            _lastDecision = null;
            _lastAttemptAccountedFor = false;
        }
    }

    /// <summary>
    /// Accounts for the decision made on the attempt just spent: a missing decision, or one that consumed an attempt, counts as a spent attempt.
    /// </summary>
    public void RecordDecision(RetryDecision decision)
    {
        lock (_sync)
        {
            // A null decision is counted as a spent attempt, so an attempt with no decision still
            // uses one up. The parameter is therefore not null-checked.
            if (decision is null || decision.ConsumedAnAttempt)
            {
                _attemptsSpent++;
            }

            _lastDecision = decision;
            _lastAttemptAccountedFor = true;
        }
    }

    /// <summary>
    /// Tells the user about a retry decision; swallows failures of the callback so that a broken notice pipeline never changes the outcome of the attempt being reported on.
    /// </summary>
    public void Report(RetryDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // No lock is taken because the callback is read-only and set once in the constructor.
        if (OnRetrying is null)
        {
            return;
        }

        try
        {
            // The callback runs outside the lock, so it can read the counters without deadlocking.
            OnRetrying(decision);
        }
        catch (Exception)
        {
            // The Transfer's own fate must not change because the notice pipeline is broken.
        }
    }
}
