namespace Allalin.Data;

/// <summary>
/// What "old enough to evict" means for a finished Transfer: how long one stays in the queue before
/// <see cref="TransferQueueRepository.EvictFinishedAsync"/> may drop it, so a Transfer that ended
/// overnight is still there in the morning rather than already being gone.
/// </summary>
/// <remarks>
/// A value, passed into each eviction pass rather than captured as configuration: the window is a
/// user setting that can change while the host is running, so it rides in alongside rather than
/// inside the repository.
/// </remarks>
public sealed record TransferQueueRetention
{
    /// <summary>The window a new profile starts with until the user chooses otherwise: a month.</summary>
    public static readonly TimeSpan DefaultFinishedFor = TimeSpan.FromDays(30);

    /// <summary>
    /// The retention in force: <see cref="DefaultFinishedFor"/>. A single shared instance rather than
    /// an allocation per pass.
    /// </summary>
    public static readonly TransferQueueRetention Default = new(DefaultFinishedFor);

    /// <summary>
    /// A private field behind a get-only property keeps the validated window out of reach of a
    /// with-expression on FinishedFor.
    /// </summary>
    private readonly TimeSpan _finishedFor;

    /// <summary>Sets the window: how long a finished Transfer is kept, measured from when it finished.</summary>
    public TransferQueueRetention(TimeSpan finishedFor)
    {
        // Zero or a negative window would put the cutoff at or after "now", so every finished
        // Transfer would be evictable the moment it finished; only a strictly positive span is
        // accepted.
        if (finishedFor <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(finishedFor),
                finishedFor,
                "A finished Transfer must be kept for some time.");
        }

        // Set only here, so every instance in circulation already holds a validated window.
        _finishedFor = finishedFor;
    }

    /// <summary>How long a finished Transfer is kept, measured from when it finished.</summary>
    public TimeSpan FinishedFor => _finishedFor;

    /// <summary>The moment under which a finished Transfer is old enough to be evicted, given "now".</summary>
    public DateTimeOffset CutoffAt(DateTimeOffset now) => now - FinishedFor;
}
