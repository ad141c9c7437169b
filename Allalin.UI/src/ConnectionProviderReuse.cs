namespace Allalin.UI;

/// <summary>Whether a connection's provider instance may be reused, and by whom.</summary>
public enum ConnectionProviderReuse
{
    /// <summary>
    /// None is zero, so a provider is never reused unless a connection says so.
    /// </summary>
    None = 0,
    Shared,
    Exclusive
}
