using Allalin.Core;

namespace Allalin.UI;

/// <summary>Which of a Plan's caps a creation is judged against.</summary>
public enum PlanLimitKind
{
    Workspaces,
    Connections,
}

/// <summary>One creation judged against one of a Plan's caps: how many are in use, the cap, and whether one more fits.</summary>
public sealed record PlanLimitCheck(LicensePlan Plan, PlanLimitKind Kind, int? Limit, int InUse)
{
    /// <summary>A null cap always allows; otherwise one more is allowed while fewer than the cap are in use.</summary>
    public bool IsAllowed => Limit is not { } limit || InUse < limit;

    public static PlanLimitCheck Evaluate(LicensePlan plan, PlanLimitKind kind, int inUse)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var limit = kind switch
        {
            PlanLimitKind.Workspaces => plan.Limits.MaxWorkspaces,
            PlanLimitKind.Connections => plan.Limits.MaxConnections,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a plan limit."),
        };
        return new PlanLimitCheck(plan, kind, limit, inUse);
    }
}
