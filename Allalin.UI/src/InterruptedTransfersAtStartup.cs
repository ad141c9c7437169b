/*
 * Looks up the transfers interrupted by the last shutdown in the background, then on one call to
 * AskAndApplyAsync waits for that lookup and for credentials, asks the user, and resumes or
 * cancels them. Prepared starts the lookup lazily under a lock, so Start and AskAndApplyAsync
 * share one task. A second AskAndApplyAsync returns AlreadyAsked without asking. Cancellation, or
 * a prompt that throws, leaves the transfers for the next launch. Any other error is logged and
 * reported through an optional notification.
 */
namespace Allalin.UI;

using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

/// <summary>
/// Asks once per launch what to do with the transfers the last shutdown interrupted, and carries
/// out the answer.
/// </summary>
public sealed class InterruptedTransfersAtStartup
{
    public InterruptedTransfersAtStartup(
        TransferRecovery recovery,
        InterruptedTransferPrompts prompts,
        ILogger<InterruptedTransfersAtStartup> logger,
        CredentialReadiness? credentials = null,
        UploadSessionJanitor? janitor = null,
        SystemNotifications? notifications = null)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _recovery = recovery;
        _prompts = prompts;
        _logger = logger;
        // _credentials is never null below, so the readiness check needs no null test.
        _credentials = credentials ?? CredentialReadiness.AlwaysReady;
        _janitor = janitor;
        _notifications = notifications;
    }

    private readonly TransferRecovery _recovery;
    private readonly InterruptedTransferPrompts _prompts;
    private readonly ILogger<InterruptedTransfersAtStartup> _logger;
    private readonly CredentialReadiness _credentials;
    private readonly UploadSessionJanitor? _janitor;
    private readonly SystemNotifications? _notifications;
    /// <summary>
    /// Created at most once, by Prepared, and shared by every reader after that.
    /// </summary>
    private Task<InterruptedTransfers>? _prepared;
    /// <summary>
    /// Holds 0 until the first AskAndApplyAsync call and 1 after it; it is swapped atomically so
    /// two concurrent callers cannot both ask.
    /// </summary>
    private int _asked;
    private readonly object _sync = new();

    public static string FailedTitle => Localized.Of("Interrupted transfers");

    public static string FailedMessage =>
        Localized.Of(
            "Allalin could not carry out your choice about the transfers that were interrupted. They are left as they were and you will be asked again the next time Allalin starts."
        );

    /// <summary>
    /// The interrupted transfers, looked up in the background the first time this is read.
    /// </summary>
    public Task<InterruptedTransfers> Prepared
    {
        get
        {
            lock (_sync)
            {
                // The lock stops two first reads at once from starting two lookups. The default
                // token means no caller's cancellation stops the shared lookup.
                return _prepared ??= _recovery.PrepareInBackground(default);
            }
        }
    }

    public Task<InterruptedTransfers> Start() => Prepared;

    public async Task<InterruptedTransfersOutcome> AskAndApplyAsync(
        CancellationToken cancellationToken = default)
    {
        // The flag is set before any await and never reset, so a call that fails or is cancelled
        // still uses up the one ask: if the first call returns Failed, the second returns
        // AlreadyAsked.
        if (Interlocked.Exchange(ref _asked, 1) == 1)
        {
            return InterruptedTransfersOutcome.AlreadyAsked;
        }

        try
        {
            // The continuation resumes on the captured context, so the credential wait and the
            // prompt below run where the call started.
            var interrupted = await Prepared.ConfigureAwait(true);

            if (interrupted.IsEmpty)
            {
                return InterruptedTransfersOutcome.NothingInterrupted;
            }

            if (!_credentials.IsReady)
            {
                _logger.LogInformation(
                    "Asking about {Count} interrupted Transfers waits until the credential vault is unlocked",
                    interrupted.Count);

                await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(true);
            }

            InterruptedTransfersDecision decision;
            try
            {
                decision = await _prompts
                    .AskWhetherToResumeAsync(interrupted, cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the outer handler turns cancellation into LeftForTheNextLaunch
                // instead of treating it as a failed prompt.
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Asking whether to resume interrupted Transfers failed");
                // A prompt that throws counts as no choice, so the default branch leaves the
                // transfers as they were instead of returning Failed.
                decision = InterruptedTransfersDecision.Undecided;
            }

            switch (decision)
            {
                case InterruptedTransfersDecision.Resume:
                    _logger.LogInformation("Interrupted Transfers: resuming {Count}", interrupted.Count);
                    await _recovery.ResumeAsync(interrupted, cancellationToken).ConfigureAwait(false);
                    return InterruptedTransfersOutcome.Resumed;

                case InterruptedTransfersDecision.Cancel:
                    _logger.LogInformation("Interrupted Transfers: cancelling {Count}", interrupted.Count);
                    await _recovery.CancelAsync(interrupted, cancellationToken).ConfigureAwait(false);
                    // Runs only after CancelAsync has finished; if that throws, the sweep is
                    // skipped and the outcome is Failed.
                    await SweepAbandonedUploadSessionsAsync(cancellationToken).ConfigureAwait(false);
                    return InterruptedTransfersOutcome.Cancelled;

                default:
                    _logger.LogInformation(
                        "Interrupted Transfers: no choice made, so {Count} are left as they were and offered again at the next launch",
                        interrupted.Count);
                    return InterruptedTransfersOutcome.LeftForTheNextLaunch;
            }
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation from any step, including the credential wait.
            return InterruptedTransfersOutcome.LeftForTheNextLaunch;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Recovering the Transfers interrupted by the last shutdown failed");

            try
            {
                // With no notifications service, only the log records the failure.
                _notifications?.Show(NotificationRequest.Error(FailedTitle, FailedMessage));
            }
            catch (Exception)
            {
                /* A notification that cannot be shown changes nothing about the outcome. */
            }

            return InterruptedTransfersOutcome.Failed;
        }
    }

    /// <summary>
    /// A sweep error other than cancellation is logged as a warning and does not change the
    /// Cancelled outcome. Cancellation reaches the outer handler, which returns
    /// LeftForTheNextLaunch even though CancelAsync has already run.
    /// </summary>
    private async Task SweepAbandonedUploadSessionsAsync(CancellationToken cancellationToken)
    {
        if (_janitor is null)
        {
            return;
        }

        try
        {
            await _janitor.SweepAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Upload sessions of cancelled Transfers could not be given up yet");
        }
    }
}
