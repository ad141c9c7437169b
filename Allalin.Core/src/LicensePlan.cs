using System;
using System.Collections.Generic;
using System.Linq;

namespace Allalin.Core;

/// <summary>
/// An edition: its name, its numeric <see cref="Limits"/>, and the set of <see cref="Feature"/>s it includes.
/// Immutable after construction; the catalogue of editions that exist is <see cref="LicensePlans"/>.
/// </summary>
public sealed class LicensePlan
{
    /// <summary>
    /// Feature.Unknown is never stored, so Includes(Unknown) is always false; duplicates in the input
    /// collapse.
    /// </summary>
    private readonly HashSet<Feature> _features;

    public LicensePlan(
        LicensePlanId id,
        string name,
        PlanLimits limits,
        IEnumerable<Feature> features)
    {
        // Rejects None and any cast value outside the enum.
        if (id == LicensePlanId.None || !Enum.IsDefined(id))
        {
            throw new ArgumentOutOfRangeException(nameof(id), id, "A plan must have a known id.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(limits);
        ArgumentNullException.ThrowIfNull(features);

        Id = id;
        Name = name;
        Limits = limits;
        _features = features.Where(feature => feature != Feature.Unknown).ToHashSet();
    }

    public LicensePlanId Id { get; }

    public string Name { get; }

    public PlanLimits Limits { get; }

    /// <summary>
    /// Exposes the live set as read-only; the class never changes it after construction.
    /// </summary>
    public IReadOnlySet<Feature> Features => _features;

    public bool Includes(Feature feature) => _features.Contains(feature);

    public override string ToString() => $"{Name} plan";
}
