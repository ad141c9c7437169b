using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
///     Carries out the decision somebody gave when a prompt asked who a conflict's Connection keeps.
/// </summary>
public sealed class ConflictResolutions
{
    private readonly ConflictResolutionPrompts _prompts;
    private readonly ConflictResolutionActions _actions;
    private readonly TransferQueueRepository? _transfers;
    private readonly TimeProvider _clock;
    private readonly ILogger<ConflictResolutions> _logger;

    public ConflictResolutions(
        ConflictResolutionPrompts prompts,
        ConflictResolutionActions actions,
        ILogger<ConflictResolutions> logger,
        TransferQueueRepository? transfers = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(logger);

        _prompts = prompts;
        _actions = actions;
        _transfers = transfers;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    ///     Announced once a resolution has been applied and the Transfers it was holding up have been moved to
    ///     Resolved.
    /// </summary>
    public event EventHandler<ConflictResolvedEventArgs>? ConflictResolved;

    /// <summary>
    ///     Announced when a resolution was attempted and not applied — it was refused, or it failed — so the conflict
    ///     is still there, for whoever is showing the conflict to report.
    /// </summary>
    public event EventHandler<ConflictResolutionNotAppliedEventArgs>? ResolutionNotApplied;

    /// <summary>
    ///     Asks who the conflict's Connection keeps, then carries out what was decided.
    /// </summary>
    /// <returns>
    ///     What happened when the decision was carried out.
    /// </returns>
    public async Task<ConflictResolutionResult> ResolveAsync(
        ConflictDetails conflict,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        // The prompt may return Undecided. That value still goes to the actions, and what they
        // report is passed back unchanged.
        var choice = await _prompts.ResolveAsync(conflict, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "The conflict on {Path} of connection {ConnectionId} was decided as {Choice}",
            conflict.Path, conflict.ConnectionId, choice);

        return await CarryOutAsync(conflict, choice, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Carries out a conflict's Connection's own decision, without asking anybody.
    /// </summary>
    /// <remarks>
    ///     The same things happen here as when a prompt gave the answer.
    /// </remarks>
    public Task<ConflictResolutionResult> ApplyAsync(
        ConflictDetails conflict,
        ConflictResolutionChoice choice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        _logger.LogInformation(
            "The conflict on {Path} of connection {ConnectionId} was settled as {Choice} by the connection's sync rule",
            conflict.Path, conflict.ConnectionId, choice);

        return CarryOutAsync(conflict, choice, cancellationToken);
    }

    /// <summary>
    /// The actions run first. Held Transfers are released only once the result is Applied, so a
    /// refused or failed resolution leaves them in Conflict.
    /// </summary>
    private async Task<ConflictResolutionResult> CarryOutAsync(
        ConflictDetails conflict,
        ConflictResolutionChoice choice,
        CancellationToken cancellationToken)
    {
        var result = await _actions.ApplyAsync(conflict, choice, cancellationToken).ConfigureAwait(false);
        if (!result.Applied)
        {
            AnnounceNotApplied(conflict, result);
            return result;
        }

        var resolvedTransferIds = await MarkTheTransfersItSettledAsync(conflict).ConfigureAwait(false);

        Announce(conflict, result, resolvedTransferIds);
        return result;
    }

    private async Task<IReadOnlyList<Guid>> MarkTheTransfersItSettledAsync(ConflictDetails conflict)
    {
        // Without a repository no Transfers are tracked, so ConflictResolved still fires, with an
        // empty list.
        if (_transfers is null)
            return Array.Empty<Guid>();

        var resolved = new List<Guid>();
        try
        {
            // CancellationToken.None is used here because the resolution has already been carried
            // out. Cancelling now would leave Transfers held for a conflict that no longer exists.
            var held = await _transfers.ListAsync(
                    TransferState.Conflicted, conflict.ConnectionId, CancellationToken.None)
                .ConfigureAwait(false);

            foreach (var queued in held.Where(queued => IsAbout(queued, conflict)))
            {
                var resolvedTransfer = await _transfers.UpdateStateAsync(
                        queued.Id, TransferState.Resolved, _clock, CancellationToken.None)
                    .ConfigureAwait(false);
                // A null result is skipped, so only Transfers that really moved are reported.
                if (resolvedTransfer is not null)
                    resolved.Add(resolvedTransfer.Id);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "The conflict on {Path} of connection {ConnectionId} was resolved, but the queued Transfers it " +
                "was holding up could not all be moved to Resolved",
                conflict.Path, conflict.ConnectionId);
        }

        if (resolved.Count > 0)
            _logger.LogInformation(
                "Resolving the conflict on {Path} of connection {ConnectionId} settled {TransferCount} queued Transfers",
                conflict.Path, conflict.ConnectionId, resolved.Count);
        return resolved;
    }

    private void Announce(
        ConflictDetails conflict,
        ConflictResolutionResult result,
        IReadOnlyList<Guid> resolvedTransferIds)
    {
        // The delegate is copied once, so a listener that unsubscribes mid-call cannot make this a
        // null invocation.
        var handler = ConflictResolved;
        if (handler is null)
            return;

        try
        {
            handler(
                this,
                new ConflictResolvedEventArgs(
                    conflict.ConnectionId, conflict.Path, result, resolvedTransferIds, _clock.GetUtcNow()));
        }
        catch (Exception exception)
        {
            // One listener's bug is not the conflict's: the resolution has already been carried out.
            _logger.LogWarning(
                exception,
                "A listener threw while being told that the conflict on {Path} of connection {ConnectionId} had been resolved",
                conflict.Path, conflict.ConnectionId);
        }
    }

    private void AnnounceNotApplied(ConflictDetails conflict, ConflictResolutionResult result)
    {
        // Undecided also arrives here, and nobody is told about it, since nothing was attempted.
        if (result.Outcome is not (ConflictResolutionOutcome.Refused or ConflictResolutionOutcome.Failed))
            return;

        try
        {
            ResolutionNotApplied?.Invoke(this, new ConflictResolutionNotAppliedEventArgs(
                conflict.ConnectionId, conflict.Path, result));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "A listener threw while being told that the conflict on {Path} of connection {ConnectionId} could not be resolved",
                conflict.Path, conflict.ConnectionId);
        }
    }

    /// <summary>
    /// A Transfer is held for the conflict when either its source or its destination names the
    /// conflicted path, after both sides are normalized.
    /// </summary>
    private static bool IsAbout(TransferQueueItem queued, ConflictDetails conflict)
    {
        var path = ConflictKey.Normalize(conflict.Path);
        return ConflictKey.Normalize(queued.SourcePath) == path
               || ConflictKey.Normalize(queued.DestPath) == path;
    }
}
