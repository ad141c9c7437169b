namespace Allalin.Core;

/// <summary>Decides whether a <see cref="Feature"/> may be used.</summary>
public interface IFeatureGate
{
    FeatureAccess Check(Feature feature);
}
