namespace Allalin.Core;

/// <summary>
/// The numeric caps of a <see cref="LicensePlan"/>; a null cap is no cap.
/// </summary>
/// <param name="MaxWorkspaces">How many workspaces may exist.</param>
/// <param name="MaxConnections">How many connections may exist across all workspaces.</param>
public sealed record PlanLimits(int? MaxWorkspaces, int? MaxConnections)
{
    /// <summary>No caps at all.</summary>
    public static PlanLimits None { get; } = new(null, null);
}
