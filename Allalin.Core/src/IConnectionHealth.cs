namespace Allalin.Core;

/// <summary>
/// Whether the Worker may assume a cached connection is still usable.
/// </summary>
public interface IConnectionHealth
{
    /// <summary>
    /// Whether the cached clients may safely be retried as-is.
    /// </summary>
    bool IsConnectionAlive { get; }
}
