using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>A Plan together with how many of each thing the user has, so a prompt can say what is left before
/// it asks for the last one rather than only after refusing it.</summary>
public sealed record PlanUsage(LicensePlan Plan, int Workspaces, int Connections)
{
    /// <summary>Whether making a workspace would exceed the Plan. Every workspace already made is kept either way.</summary>
    public PlanLimitCheck ForNewWorkspace() => PlanLimitCheck.Evaluate(Plan, PlanLimitKind.Workspaces, Workspaces);

    /// <summary>Whether making a Connection would exceed the Plan.</summary>
    public PlanLimitCheck ForNewConnection() => PlanLimitCheck.Evaluate(Plan, PlanLimitKind.Connections, Connections);
}

/// <summary>Counts what the Plan talks about *now* -- how many workspaces the user has, and how many Connections
/// across them -- so a limit is judged against the library as it is. Both counts come out of one read of the
/// workspaces, and creations can be held one at a time while a limit is judged.</summary>
public sealed class PlanLimitEnforcer : IDisposable
{
    private readonly ConnectionRepository _repository;
    private readonly ILicenseProvider _license;
    private readonly Microsoft.Extensions.Logging.ILogger<PlanLimitEnforcer>? _logger;
    /// <summary>
    /// Count of one makes holds exclusive across all workspace and Connection creations.
    /// </summary>
    private readonly SemaphoreSlim _oneCreationAtATime = new(1, 1);

    public PlanLimitEnforcer(
        ConnectionRepository repository, ILicenseProvider license, Microsoft.Extensions.Logging.ILogger<PlanLimitEnforcer>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(license);
        _repository = repository;
        _license = license;
        _logger = logger;
    }

    /// <summary>Read at the decision rather than cached: a limit check in the same breath as the creation that
    /// would break it must see the Plan the user actually holds right now, and the licence is swapped in place.</summary>
    public LicensePlan Plan => _license.Plan;

    /// <summary>The one creation the limit has to count is the one being judged, so no other may start in the
    /// window between reading the count and making the row. Disposing the result releases the hold once.</summary>
    public async Task<IDisposable> HoldAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before a Release exists, so nothing must be released
        // in that case.
        await _oneCreationAtATime.WaitAsync(cancellationToken);
        return new Release(_oneCreationAtATime);
    }

    /// <summary>What both limits judge by, in one read: the workspaces that exist and the Connections made across
    /// them, so a caller that needs both does not interrogate the store twice to no purpose.</summary>
    public async Task<PlanUsage> ReadUsageAsync(CancellationToken cancellationToken = default)
    {
        // Both counts come from this single list, so they describe the same moment.
        var workspaces = await _repository.ListWorkspacesAsync(cancellationToken);
        // Connections are summed over workspaces; a workspace with 2 and another with 3 give 5.
        return new(_license.Plan, workspaces.Count, workspaces.Sum(workspace => workspace.ConnectionCount));
    }

    /// <summary>Refuses the Plan's workspace limit, or returns null when the Plan allows one more workspace.</summary>
    public async Task<string?> RefusalForNewWorkspaceAsync(CancellationToken cancellationToken = default)
    {
        var check = (await ReadUsageAsync(cancellationToken)).ForNewWorkspace();
        return Refusal(check);
    }

    /// <summary>Refuses either limit the creation could break: the Plan's allowance of Connections, or -- for a
    /// Connection outside any workspace while none exists yet -- its allowance of workspaces.</summary>
    public async Task<string?> RefusalForNewConnectionAsync(Guid? workspaceId, CancellationToken cancellationToken = default)
    {
        // The read happens before judging; only a caller holding HoldAsync keeps the count from
        // changing before the row is made.
        var usage = await ReadUsageAsync(cancellationToken);

        // The Connection limit is checked first, so when both limits would refuse the user sees
        // the Connection refusal.
        if (Refusal(usage.ForNewConnection()) is { } outOfConnections)
        {
            return outOfConnections;
        }

        // Only a Connection with no workspace, made while there is no workspace yet, also needs ForNewWorkspace's allowance.
        var needsNewWorkspace = workspaceId is null && usage.Workspaces == 0;
        // A Connection without a workspace made while none exists also consumes the workspace
        // allowance, so it is judged against that limit too.
        return needsNewWorkspace ? Refusal(usage.ForNewWorkspace()) : null;
    }

    public void Dispose()
    {
        _oneCreationAtATime.Dispose();
    }

    /// <summary>Null when the check allows the creation; otherwise logs the refused limit and returns the text
    /// the user is shown.</summary>
    private string? Refusal(PlanLimitCheck check)
    {
        if (check.IsAllowed)
        {
            return null;
        }
        _logger?.LogInformation("The {Plan} plan's {Kind} limit of {Limit} stopped a creation ({InUse} in use)",
            check.Plan.Id, check.Kind, check.Limit, check.InUse);
        return PlanLimitText.RefusalFor(check);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange makes only the first Dispose release the semaphore; a second would
            // otherwise over-release it or throw.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}

/// <summary>What a user is told when the Plan refuses something, and the Plan's name in that sentence.
///
/// The catalogue carries the Plan's display name and every count in the sentence. The enforcer's diagnostics
/// keep the Plan id and kind.</summary>
public static class PlanLimitText
{
    /// <summary>The name a person sees for a Plan.
    ///
    /// Free and Unlimited have fixed display names; any other Plan keeps its own name.</summary>
    public static string NameOf(LicensePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Id switch
        {
            LicensePlanId.Free => Localized.Of("Free"),
            LicensePlanId.Unlimited => Localized.Of("Unlimited"),
            _ => plan.Name,
        };
    }

    /// <summary>The reason a Plan gives for refusing a creation.</summary>
    public static string RefusalFor(PlanLimitCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        // Also rejects a refusing check without a limit, since the sentence needs a number.
        if (check.IsAllowed || check.Limit is not { } limit)
        {
            // A check that refuses carries its reason (PlanLimitCheck.Evaluate); one that does not has no refusal.
            throw new ArgumentException("Only a check that refuses has a refusal.", nameof(check));
        }

        var plan = NameOf(check.Plan);
        return check.Kind switch
        {
            PlanLimitKind.Workspaces => limit == 1
                ? Localized.Format("The {0} plan includes 1 workspace, and you already have {1}. Delete a workspace before creating another, or add your connections to the one you have.", plan, check.InUse)
                : Localized.Format("The {0} plan includes {1} workspaces, and you already have {2}. Delete a workspace before creating another.", plan, limit, check.InUse),
            PlanLimitKind.Connections => limit == 1
                ? Localized.Format("The {0} plan includes 1 connection across all workspaces, and you already have {1}. Remove a connection before adding another.", plan, check.InUse)
                : Localized.Format("The {0} plan includes {1} connections across all workspaces, and you already have {2}. Remove a connection before adding another.", plan, limit, check.InUse),
            _ => throw new ArgumentOutOfRangeException(nameof(check), check.Kind, "Not a plan limit."),
        };
    }
}
