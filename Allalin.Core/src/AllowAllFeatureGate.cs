/*
 * Answers every feature check with an allowed result, through one shared instance.
 */
namespace Allalin.Core;

public sealed class AllowAllFeatureGate : IFeatureGate
{
    private AllowAllFeatureGate()
    {
    }

    public static AllowAllFeatureGate Instance { get; } = new();

    public FeatureAccess Check(Feature feature) => FeatureAccess.Allowed(feature);
}
