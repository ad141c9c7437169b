using System;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Caller policy for reusing provider connections between Transfers.
/// </summary>
public sealed record TransferProviderReuseOptions
{
    /// <summary>Default for <see cref="IdleTimeout"/>.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Default for MaximumAge.
    /// </summary>
    public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromMinutes(10);
    public static TransferProviderReuseOptions Default { get; } = new();

    /// <summary>
    /// Reuse turned off for every provider type; the timeouts keep their defaults so Validate still
    /// passes.
    /// </summary>
    public static TransferProviderReuseOptions None { get; } = new()
    {
        Reuses = static _ => false
    };

    /// <summary>A time span since a Transfer last released its own lease.</summary>
    public TimeSpan IdleTimeout { get; init; } = DefaultIdleTimeout;

    /// <summary>
    /// Must be positive; Validate rejects zero or negative.
    /// </summary>
    public TimeSpan MaximumAge { get; init; } = DefaultMaximumAge;

    /// <summary>Which provider types may reuse an idle connection. By default only SFTP does.</summary>
    public Func<ProviderType, bool> Reuses { get; init; } = ReusesByDefault;

    public static bool ReusesByDefault(ProviderType providerType) => providerType == ProviderType.Sftp;

    /// <summary>
    /// Throws on a null Reuses or on a zero or negative timespan; an instance built with init can
    /// hold such values until this runs.
    /// </summary>
    internal void Validate()
    {
        ArgumentNullException.ThrowIfNull(Reuses);

        if (IdleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(IdleTimeout), IdleTimeout, "The idle timeout must be positive.");
        }

        if (MaximumAge <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumAge), MaximumAge, "The maximum age must be positive.");
        }
    }
}
