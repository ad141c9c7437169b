using Microsoft.Extensions.Logging;

using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// Decides, while an SSH connection is being made, what a host key check should lead to: go
/// on, hand the server to the user to be trusted, or stop.
/// </summary>
/// <remarks>
/// <para>
/// This is the one place that applies a host key decision, so every connection agrees on
/// what <i>Trust</i> and <i>Replace</i> write down, and on what cancel means.
/// </para>
/// <para>
/// It never guesses. A key that differs from the one trusted for a server, or a trusted-hosts
/// file that cannot be read, is a stop, not a question with a friendlier default behind it.
/// </para>
/// </remarks>
/// <param name="hostKeys">where trusted host keys are read and written.</param>
/// <param name="prompts">how the user is asked.</param>
/// <param name="logger">where decisions and failures are written.</param>
public sealed class SshHostKeyTrust(KnownHostsFile hostKeys, HostKeyPrompts prompts, ILogger<SshHostKeyTrust> logger)
{
    /// <summary>
    /// How many attempts <see cref="ConnectAsync{T}"/> makes: the first, and one more after
    /// each time the user has trusted the key an attempt refused.
    /// </summary>
    public const int MostAttempts = 3;

    private readonly HostKeyPrompts _prompts = prompts ?? throw new ArgumentNullException(nameof(prompts));
    private readonly ILogger<SshHostKeyTrust> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly object _sync = new();
    private readonly Dictionary<string, Task<bool>> _asking = new(StringComparer.Ordinal);

    /// <summary>Gets the store decisions are applied to, so callers can persist it when it asks to be saved.</summary>
    public KnownHostsFile HostKeys { get; } = hostKeys ?? throw new ArgumentNullException(nameof(hostKeys));

    /// <summary>
    /// Reads the check behind a refused connection out of a failure the provider reported.
    /// </summary>
    /// <param name="exception">the failure, with its causes walked through.</param>
    /// <returns>the check, or <see langword="null"/> when the failure was not a refusal.</returns>
    /// <remarks>
    /// A host key failure may arrive wrapped in other exceptions, so this looks through up
    /// to eight causes rather than assuming the failure arrives unwrapped.
    /// </remarks>
    public static SshHostKeyCheck? RefusalIn(Exception exception)
    {
        int depth = 0;
        // At most eight exceptions deep, which also ends the walk if a chain of inner exceptions
        // never reaches null.
        for (Exception? current = exception; current is not null && depth < 8; current = current.InnerException, depth++)
        {
            if (current is SshHostKeyException refusal)
            {
                return refusal.Check;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs a connection attempt, asking before one that stops at an untrusted host key and
    /// once more when the user chooses to trust the key it reported.
    /// </summary>
    /// <typeparam name="T">what a successful attempt produces.</typeparam>
    /// <param name="attempt">the attempt to run; it may be started again on a new cancellation scope.</param>
    /// <param name="cancellationToken">cancels the prompt and the attempt.</param>
    /// <returns>what the final attempt produced, or the refusal's exception when the user stopped.</returns>
    public async Task<T> ConnectAsync<T>(Func<CancellationToken, Task<T>> attempt, CancellationToken cancellationToken)
    {
        for (int remaining = MostAttempts; ; remaining--)
        {
            try
            {
                return await attempt(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (remaining > 1 && RefusalIn(exception) is { } check)
            {
                if (!await ResolveAsync(check, cancellationToken).ConfigureAwait(false))
                {
                    // A bare throw keeps the original exception and stack, so the caller can still
                    // read the refusal out of it with RefusalIn.
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Asks the user what should happen about a host key check, on behalf of every
    /// connection waiting on that server at the same time.
    /// </summary>
    /// <param name="check">the not-trusted check to decide about.</param>
    /// <param name="cancellationToken">cancels the wait for the answer; the question on screen is not the waiter's to drop.</param>
    /// <returns><see langword="true"/> when the key was trusted and the attempt should be repeated.</returns>
    /// <remarks>
    /// A prompt that fails counts as a refusal: the provider has already stopped, so retrying
    /// the same attempt could only stop again. Several connections racing at the same
    /// untrusted server all wait for the one decision, so the same dialog is not shown twice
    /// and a second answer is not applied to a key already trusted.
    /// </remarks>
    public Task<bool> ResolveAsync(SshHostKeyCheck check, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(check);
        // A trusted check was never a refusal, so there is nothing to ask and nothing to retry.
        if (check.Status == SshHostKeyStatus.Trusted)
        {
            return Task.FromResult(false);
        }
        SshHostKey presented = check.Presented;
        // The key includes the key bytes, so two different keys presented for the same host are
        // asked about separately rather than sharing one answer.
        string key = $"{presented.HostPattern}|{presented.Algorithm}|{presented.KeyBase64}";
        Task<bool> task;
        lock (_sync)
        {
            if (!_asking.TryGetValue(key, out task!))
            {
                task = AskAndApplyAsync(presented);
                _asking[key] = task;
                // The entry is dropped when the question finishes, so a later refusal for the same
                // key asks again instead of reusing an old answer.
                task.ContinueWith(
                    _ =>
                    {
                        lock (_sync)
                        {
                            _asking.Remove(key);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        // Only this caller's wait is cancelled; the shared question stays open for the others.
        return task.WaitAsync(cancellationToken);
    }

    private async Task<bool> AskAndApplyAsync(SshHostKey presented)
    {
        // The trusted hosts file can be locked by another process or to protect its host
        // names: say so when the question could not be asked, rather than treating every
        // server as not trusted.
        SshHostKeyCheck current;
        try
        {
            // The store is checked again before asking, because another connection may already
            // have trusted this key.
            current = HostKeys.Check(presented);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "The trusted SSH hosts could not be read while checking {Host}",
                presented.HostPattern);
            return false;
        }
        if (current.IsTrusted)
        {
            return true;
        }

        HostKeyDecision decision;
        try
        {
            // The dialog is not cancelled by any single waiter, since others may still be waiting
            // on the same answer.
            decision = await _prompts.DecideAsync(current, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Asking whether to trust the host key of {Host} failed",
                presented.HostPattern);
            return false;
        }

        try
        {
            switch (decision)
            {
                // Trust is only applied to an unknown key and Replace only to a changed one; a
                // mismatched decision falls to the refusal below.
                case HostKeyDecision.Trust when current.Status == SshHostKeyStatus.New:
                    HostKeys.Trust(presented);
                    _logger.LogInformation(
                        "Trusted the new SSH host key of {Host}: {Fingerprint}",
                        presented.HostPattern,
                        presented.Fingerprint);
                    return true;

                case HostKeyDecision.Replace when current.Status == SshHostKeyStatus.Changed:
                    HostKeys.Replace(presented);
                    _logger.LogWarning(
                        "Replaced the trusted SSH host key of {Host} with {Fingerprint} at the user's request",
                        presented.HostPattern,
                        presented.Fingerprint);
                    return true;

                default:
                    _logger.LogInformation(
                        "Refused the {Status} SSH host key of {Host}: {Fingerprint}",
                        current.Status,
                        presented.HostPattern,
                        presented.Fingerprint);
                    return false;
            }
        }
        catch (Exception exception)
        {
            // A failed write counts as a refusal, so the attempt is not repeated against a key
            // that was never saved.
            _logger.LogWarning(
                exception,
                "The trusted SSH hosts could not be updated for {Host}",
                presented.HostPattern);
            return false;
        }
    }
}
