using System;

namespace Allalin.UI;

/// <summary>Drops a connection's cached provider, so the next use builds a fresh one.</summary>
public interface IConnectionProviderCache
{
    /// <summary>
    /// Takes effect on the next use only; a provider already handed out is not touched here.
    /// </summary>
    void Forget(Guid connectionId);
}
