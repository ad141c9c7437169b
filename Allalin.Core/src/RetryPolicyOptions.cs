namespace Allalin.Core;

/// <summary>
/// The budget a failed transfer, test or sharing request gets: how many times it is run in
/// all, how long to wait between those runs, and how long to leave an offline computer before
/// looking at it again.
/// </summary>
/// <remarks><see cref="Create(int?, TimeSpan?, TimeSpan?, double?, double?, TimeSpan?, int?)"/> validates what reaches the private constructor.</remarks>
public sealed class RetryPolicyOptions
{
    /// <summary>5 attempts in all.</summary>
    public const int DefaultMaxAttempts = 5;

    /// <summary>
    /// Doubling. Changing this changes how long a flaky provider is given before a transfer
    /// is held, not whether it is, which is why it is a tunable here rather than a constant at
    /// a call site.
    /// </summary>
    public const double DefaultBackoffFactor = 2.0;

    /// <summary>
    /// 25 percent either side. Pure exponential backoff is what keeps the fleet of devices in
    /// one office retrying together after a shared outage.
    /// </summary>
    public const double DefaultJitterFactor = 0.25;

    /// <summary>
    /// No limit on waits for a machine that is offline rather than the file being bad.
    /// </summary>
    public const int UnboundedOfflineWaits = int.MaxValue;

    /// <summary>
    /// Create checks that MaxDelay is at least InitialDelay, and these two defaults meet that rule.
    /// </summary>
    public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DefaultMaxDelay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultOfflineRecheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// This is built straight from the constants without going through Create's checks, so each
    /// default has to satisfy those checks itself.
    /// </summary>
    public static readonly RetryPolicyOptions Default = new(
        maxAttempts: DefaultMaxAttempts,
        initialDelay: DefaultInitialDelay,
        maxDelay: DefaultMaxDelay,
        backoffFactor: DefaultBackoffFactor,
        jitterFactor: DefaultJitterFactor,
        offlineRecheckInterval: DefaultOfflineRecheckInterval,
        maxOfflineWaits: UnboundedOfflineWaits);

    /// <summary>
    /// The constructor is private so that every instance comes from Create or Default and none
    /// skips validation.
    /// </summary>
    private RetryPolicyOptions(
        int maxAttempts,
        TimeSpan initialDelay,
        TimeSpan maxDelay,
        double backoffFactor,
        double jitterFactor,
        TimeSpan offlineRecheckInterval,
        int maxOfflineWaits)
    {
        MaxAttempts = maxAttempts;
        InitialDelay = initialDelay;
        MaxDelay = maxDelay;
        BackoffFactor = backoffFactor;
        JitterFactor = jitterFactor;
        OfflineRecheckInterval = offlineRecheckInterval;
        MaxOfflineWaits = maxOfflineWaits;
    }

    /// <summary>
    /// How many times the work is run in all, not how many retries.
    /// </summary>
    public int MaxAttempts { get; }

    /// <summary>The wait before the first retry; each later wait is <see cref="BackoffFactor"/> times longer.</summary>
    public TimeSpan InitialDelay { get; }

    /// <summary>The ceiling the growing delay stops at.</summary>
    public TimeSpan MaxDelay { get; }

    /// <summary>
    /// Create rejects values below 1, NaN and infinity, so the delay never shrinks from one retry
    /// to the next and is never computed from a NaN factor.
    /// </summary>
    public double BackoffFactor { get; }

    /// <summary>
    /// Applied as a share of the grown delay in either direction: at 0.25, a 4000 ms wait lands
    /// between 3000 and 5000 ms.
    /// </summary>
    public double JitterFactor { get; }

    /// <summary>
    /// How often a computer with no network is looked at again rather than holding a process's
    /// attention for an answer that cannot come.
    /// </summary>
    public TimeSpan OfflineRecheckInterval { get; }

    /// <summary>
    /// RetryPolicy does not read this value; it is only validated and carried here.
    /// </summary>
    public int MaxOfflineWaits { get; }

    /// <param name="maxAttempts">Null takes <see cref="DefaultMaxAttempts"/>.</param>
    /// <param name="initialDelay">Null takes <see cref="DefaultInitialDelay"/>.</param>
    /// <param name="maxDelay">Null takes <see cref="DefaultMaxDelay"/>.</param>
    /// <param name="backoffFactor">Null takes <see cref="DefaultBackoffFactor"/>.</param>
    /// <param name="jitterFactor">Null takes <see cref="DefaultJitterFactor"/>.</param>
    /// <param name="offlineRecheckInterval">Null takes <see cref="DefaultOfflineRecheckInterval"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A budget of no attempts, a delay shorter than nothing, a ceiling beneath the first
    /// delay, a shrinking backoff, or a jitter fraction outside 0..1.
    /// </exception>
    public static RetryPolicyOptions Create(
        int? maxAttempts = null,
        TimeSpan? initialDelay = null,
        TimeSpan? maxDelay = null,
        double? backoffFactor = null,
        double? jitterFactor = null,
        TimeSpan? offlineRecheckInterval = null,
        int? maxOfflineWaits = null)
    {
        // A zero or negative budget would stop work that has never been retried, so the smallest
        // budget allowed is the attempt that already failed.
        var resolvedAttempts = maxAttempts ?? DefaultMaxAttempts;
        if (resolvedAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxAttempts), resolvedAttempts,
                "A failure is worth at least the one attempt that produced it; pass null for the default.");
        }

        var resolvedInitialDelay = initialDelay ?? DefaultInitialDelay;
        if (resolvedInitialDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(initialDelay), resolvedInitialDelay,
                "The first backoff must not be negative; pass TimeSpan.Zero to retry at once.");
        }

        var resolvedMaxDelay = maxDelay ?? DefaultMaxDelay;
        if (resolvedMaxDelay < resolvedInitialDelay)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxDelay), resolvedMaxDelay,
                "The backoff ceiling must not be below the first backoff; pass null for the default.");
        }

        var resolvedBackoffFactor = backoffFactor ?? DefaultBackoffFactor;
        // NaN fails every comparison, so it slips past the < 1.0 test and needs its own check.
        if (resolvedBackoffFactor < 1.0 || double.IsNaN(resolvedBackoffFactor)
            || double.IsInfinity(resolvedBackoffFactor))
        {
            throw new ArgumentOutOfRangeException(
                nameof(backoffFactor), resolvedBackoffFactor,
                "Backoff must not shrink between attempts; pass 1.0 for a constant delay.");
        }

        var resolvedJitterFactor = jitterFactor ?? DefaultJitterFactor;
        // A factor above 1 could pull the jittered delay below zero before the clamp, so the upper
        // bound keeps the spread symmetric.
        if (resolvedJitterFactor < 0 || resolvedJitterFactor > 1 || double.IsNaN(resolvedJitterFactor))
        {
            throw new ArgumentOutOfRangeException(
                nameof(jitterFactor), resolvedJitterFactor,
                "Jitter is a fraction of the delay between 0 and 1; pass 0 to spread nothing.");
        }

        var resolvedOfflineRecheck = offlineRecheckInterval ?? DefaultOfflineRecheckInterval;
        // A zero interval would make offline work poll the network with no wait between checks.
        if (resolvedOfflineRecheck <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offlineRecheckInterval), resolvedOfflineRecheck,
                "An offline machine must be left some time before it is looked at again; pass null for the default.");
        }

        var resolvedMaxOfflineWaits = maxOfflineWaits ?? UnboundedOfflineWaits;
        if (resolvedMaxOfflineWaits < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxOfflineWaits), resolvedMaxOfflineWaits,
                "An offline machine is worth waiting for at least once; pass null to wait as long as it takes.");
        }

        return new RetryPolicyOptions(
            resolvedAttempts, resolvedInitialDelay, resolvedMaxDelay,
            resolvedBackoffFactor, resolvedJitterFactor, resolvedOfflineRecheck, resolvedMaxOfflineWaits);
    }

    public override string ToString()
        => $"RetryPolicyOptions {{ MaxAttempts = {MaxAttempts}, InitialDelay = {InitialDelay}, " +
           $"MaxDelay = {MaxDelay}, BackoffFactor = {BackoffFactor}, JitterFactor = {JitterFactor}, " +
           $"OfflineRecheckInterval = {OfflineRecheckInterval}, MaxOfflineWaits = {MaxOfflineWaits} }}";
}
