using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Allalin.Core;

/// <summary>
/// What a failed transfer, test or sharing request should do next: run again after a wait,
/// keep waiting for the machine to be back online, or stop this instead of going around again.
/// The decision is taken from <see cref="ErrorReason"/>, never from message text.
/// </summary>
/// <remarks>
/// Failures arrive already classified by the capture site. Nothing here sniffs an exception's
/// type name or message; classifying a failure stays the capture site's job.
/// </remarks>
public sealed class RetryPolicy
{
    /// <summary>
    /// The wording a test is pinned to, so a refactor cannot quietly change what a user reads
    /// when their computer has no network.
    /// </summary>
    public const string OfflineExplanation =
        "This computer is offline, so the work is held rather than retried, and will be tried again once the network comes back.";

    /// <summary>
    /// Shown only when the provider refuses the sign-in, since an auth failure always stops rather
    /// than retrying.
    /// </summary>
    public const string AuthFailureExplanation =
        "Signing in was refused, and trying the same credentials again will not change that answer.";

    public const string PermissionDeniedExplanation =
        "Access was refused, and trying the same request again will not change that answer.";

    public const string NotFoundExplanation =
        "The provider says there is nothing at that path, and trying again will not put one there.";

    public const string RangeNotSatisfiableExplanation =
        "The provider refused the part of the file that was asked for, because the file is no longer what it was, " +
        "and asking for the same part again will not change that answer.";

    /// <summary>
    /// The assessor is required, because every asynchronous decision starts with its diagnosis.
    /// </summary>
    private readonly ReachabilityAssessor _assessor;
    private readonly RetryPolicyOptions _options;
    private readonly Func<double> _jitterSource;

    /// <param name="jitterSource">
    /// A value in [0,1) per decision. It is injectable only so a test can pin the delay it
    /// computes; production takes the thread-safe shared source.
    /// </param>
    public RetryPolicy(
        ReachabilityAssessor assessor,
        RetryPolicyOptions? options = null,
        Func<double>? jitterSource = null)
    {
        ArgumentNullException.ThrowIfNull(assessor);
        _assessor = assessor;
        _options = options ?? RetryPolicyOptions.Default;
        // Random.Shared is safe to call from many threads at once, so one policy can serve
        // concurrent transfers.
        _jitterSource = jitterSource ?? Random.Shared.NextDouble;
    }

    public RetryPolicyOptions Options => _options;

    /// <summary>
    /// Diagnoses a failure and takes the decision for it. When a diagnosis is already at hand,
    /// <see cref="Decide(ReachabilityDiagnosis, int)"/> takes the cheaper way in.
    /// </summary>
    public async ValueTask<RetryDecision> DecideAsync(
        ErrorReason reason, Exception exception, int attemptsMade,
        CancellationToken cancellationToken = default)
    {
        // Checked before the assessor runs, so a bad count fails without a network diagnosis being
        // spent on it.
        RequireAnAttempt(attemptsMade);
        var diagnosis = await _assessor.AssessAsync(reason, exception, cancellationToken).ConfigureAwait(false);
        return Decide(diagnosis, attemptsMade);
    }

    /// <summary>
    /// Takes the decision for a diagnosis already made: rerun, wait for the network, stop, or
    /// stop because a further attempt is refused.
    /// </summary>
    /// <param name="attemptsMade">
    /// How many times this work has been attempted, counting the one that failed, and so at
    /// least <c>1</c>.
    /// </param>
    public RetryDecision Decide(ReachabilityDiagnosis diagnosis, int attemptsMade)
    {
        ArgumentNullException.ThrowIfNull(diagnosis);
        RequireAnAttempt(attemptsMade);

        // Refusals are checked before the offline test, so a refused range or sign-in stops even
        // when the machine also looks offline.
        if (RefusedByTheProvider(diagnosis.Reason))
        {
            return new RetryDecision(
                RetryDisposition.Stop, attemptsMade, TimeSpan.Zero, diagnosis,
                ExplanationFor(diagnosis.Reason));
        }

        // Being offline is no answer to a transfer, so it is never counted against an attempt.
        if (diagnosis.Scope is FailureScope.LocalNetwork)
        {
            return new RetryDecision(
                RetryDisposition.WaitForNetwork, attemptsMade, _options.OfflineRecheckInterval, diagnosis,
                OfflineExplanation);
        }

        // MaxAttempts counts runs, so with the default of 5 the fifth failure stops and the fourth
        // still retries.
        if (attemptsMade >= _options.MaxAttempts)
        {
            return new RetryDecision(
                RetryDisposition.Stop, attemptsMade, TimeSpan.Zero, diagnosis,
                $"This has failed {attemptsMade} times, which is as many attempts as it is given, " +
                $"so it will not be tried again on its own.");
        }

        // Only reached with attemptsMade below MaxAttempts, so the first retry waits about
        // InitialDelay.
        var delay = BackoffFor(attemptsMade);
        return new RetryDecision(
            RetryDisposition.RetryAfterDelay, attemptsMade, delay, diagnosis,
            $"Attempt {attemptsMade} of {_options.MaxAttempts} failed and the failure looks temporary, " +
            $"so it will be tried again in about {Describe(delay)}.");
    }

    /// <summary>
    /// Whether an exception is programmer error rather than an environmental fault, so it
    /// should run at most once and always be reported.
    /// </summary>
    /// <remarks>
    /// This is an authored shortlist of exactly these five types and no base types, so a
    /// <c>NotImplementedException</c> or an <c>IndexOutOfRangeException</c> is never caught
    /// here. Telling where the exception came from (HTTP status, <c>OperationCanceledException</c>,
    /// a native error code) stays the capture site's job, not this predicate's.
    /// </remarks>
    public static bool IsCallerBug(Exception exception)
    {
        // Pattern matching on these types also matches subclasses such as ArgumentNullException
        // and ObjectDisposedException.
        return exception is ArgumentException
            or InvalidOperationException
            or NotSupportedException
            or FormatException
            or KeyNotFoundException;
    }

    /// <summary>Whether a failure was an answer from the provider that a retry cannot change.</summary>
    /// <remarks>
    /// <see cref="ErrorReason.RangeNotSatisfiable"/> belongs here: the provider refuses the
    /// range, and the answer is the same on every repetition, offline or not.
    /// </remarks>
    public static bool RefusedByTheProvider(ErrorReason reason) => reason is
        ErrorReason.AuthFailure or
        ErrorReason.PermissionDenied or
        ErrorReason.NotFound or
        ErrorReason.RangeNotSatisfiable;

    /// <summary>
    /// The default arm also serves NotFound, so a new refusal reason added to RefusedByTheProvider
    /// needs its own arm here or it reads as not found.
    /// </summary>
    private static string ExplanationFor(ErrorReason reason) => reason switch
    {
        ErrorReason.AuthFailure => AuthFailureExplanation,
        ErrorReason.PermissionDenied => PermissionDeniedExplanation,
        ErrorReason.RangeNotSatisfiable => RangeNotSatisfiableExplanation,
        _ => NotFoundExplanation,
    };

    /// <remarks>The delay grows over <c>attemptsMade - 1</c> retries, so the first wait is <see cref="RetryPolicyOptions.InitialDelay"/>.</remarks>
    private TimeSpan BackoffFor(int attemptsMade)
    {
        // With the defaults, attempt 3 grows to 1000 * 2^2 = 4000 ms, and jitter puts it between
        // 3000 and 5000 ms.
        var maxMilliseconds = _options.MaxDelay.TotalMilliseconds;
        // For a large attempt count the power overflows to infinity and Math.Min brings it back to
        // the ceiling. The NaN test covers a product that is not a number.
        var grown = _options.InitialDelay.TotalMilliseconds
                    * Math.Pow(_options.BackoffFactor, attemptsMade - 1);

        // +-25% by default keeps a fleet that failed together from retrying together.
        var jittered = Math.Clamp(
            (double.IsNaN(grown) ? maxMilliseconds : Math.Min(grown, maxMilliseconds))
            * (1 + ((_jitterSource() * 2) - 1) * _options.JitterFactor),
            0, maxMilliseconds);

        // The clamp keeps the jittered value within 0..MaxDelay, so a delay near the ceiling is
        // never pushed above it.
        return TimeSpan.FromMilliseconds(jittered);
    }

    /// <summary>
    /// Below a second the wait is shown in whole milliseconds, for example "750 ms"; otherwise it
    /// is shown in seconds to one place, for example "1.5 seconds".
    /// </summary>
    private static string Describe(TimeSpan delay)
        => delay < TimeSpan.FromSeconds(1)
            ? $"{delay.TotalMilliseconds:0} ms"
            : $"{delay.TotalSeconds:0.#} seconds";

    private static void RequireAnAttempt(int attemptsMade)
    {
        if (attemptsMade < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(attemptsMade), attemptsMade,
                "A retry is decided after an attempt has failed, so at least one has been made.");
        }
    }
}
