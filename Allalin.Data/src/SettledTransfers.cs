namespace Allalin.Data;

using System;
using System.Collections.Generic;

/// <summary>
/// Which transfers were settled after failing, and in which way: cancelled, or given up on because they
/// had already failed too many times to be retried.
/// </summary>
public sealed record SettledTransfers(IReadOnlyList<Guid> Cancelled, IReadOnlyList<Guid> RetriesAbandoned)
{
    /// <summary>
    /// One shared empty instance with a Count of zero, for results where nothing was settled.
    /// </summary>
    public static SettledTransfers None { get; } = new(Array.Empty<Guid>(), Array.Empty<Guid>());

    /// <summary>
    /// This is the sum of both lists; an id that appears in both is counted twice.
    /// </summary>
    public int Count => this.Cancelled.Count + this.RetriesAbandoned.Count;
}
