using System;
using System.Collections.Generic;
using System.Linq;

namespace Allalin.Core;

/// <summary>
/// The two editions that exist: a limited one and an unlimited one. <see cref="Default"/> is the
/// <see cref="Free"/> edition.
/// </summary>
public static class LicensePlans
{
    /// <summary>The workspace cap of the Free edition.</summary>
    public const int FreeMaxWorkspaces = 1;

    /// <summary>The connection cap of the Free edition.</summary>
    public const int FreeMaxConnections = 5;

    // The editions differ only in numeric limits, so they share one feature set.
    private static readonly Feature[] EveryFeature = Enum.GetValues<Feature>()
        .Where(feature => feature != Feature.Unknown)
        .ToArray();

    public static LicensePlan Free { get; } = new(
        LicensePlanId.Free,
        "Free",
        new PlanLimits(FreeMaxWorkspaces, FreeMaxConnections),
        EveryFeature);

    public static LicensePlan Unlimited { get; } = new(
        LicensePlanId.Unlimited,
        "Unlimited",
        PlanLimits.None,
        EveryFeature);

    /// <summary>
    /// Each edition is built once and reused, so reference equality holds between For and the
    /// properties.
    /// </summary>
    public static IReadOnlyList<LicensePlan> All { get; } = [Free, Unlimited];

    /// <summary>
    /// Returns the same instance as Free, not a copy.
    /// </summary>
    public static LicensePlan Default => Free;

    /// <summary>
    /// The edition with the given id. An id with no edition, <see cref="LicensePlanId.None"/> included, is a bug at
    /// the caller rather than a condition to report, so it throws instead of falling back.
    /// </summary>
    public static LicensePlan For(LicensePlanId id) =>
        All.FirstOrDefault(plan => plan.Id == id)
        ?? throw new ArgumentOutOfRangeException(nameof(id), id, "No such plan.");
}
