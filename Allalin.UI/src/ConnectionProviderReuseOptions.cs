using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Tunes how long provider instances are kept warm, and which instances may be shared among concurrent loans.
/// </summary>
public sealed record ConnectionProviderReuseOptions
{
    /// <summary>
    /// How long a warm provider survives without a loan before it is disposed.
    /// </summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long a warm <em>exclusive</em> provider survives without a loan before it is disposed.
    /// </summary>
    /// <remarks>
    /// Deliberately much shorter than <see cref="DefaultIdleTimeout"/>, so an exclusive session does not hold its
    /// account longer than needed.
    /// </remarks>
    public static readonly TimeSpan DefaultExclusiveIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a warm provider may live in total, however it has been used in the meantime.
    /// </summary>
    /// <remarks>
    /// Bounds staleness where <see cref="DefaultIdleTimeout"/> cannot: a session that is used steadily never goes
    /// idle.
    /// </remarks>
    public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How many idle sessions are kept after a loan returns them.
    /// </summary>
    public const int DefaultMaximumIdleSessions = 3;

    /// <summary>
    /// The policy that uses the built-in defaults.
    /// </summary>
    public static ConnectionProviderReuseOptions Default { get; } = new();

    /// <summary>
    /// A policy that lets nothing be shared: every loan gets a fresh provider.
    /// </summary>
    public static ConnectionProviderReuseOptions None { get; } = new()
    {
        ReuseFor = _ => ConnectionProviderReuse.None
    };

    /// <summary>How long a warm provider survives without a loan before it is disposed.</summary>
    public TimeSpan IdleTimeout { get; init; } = DefaultIdleTimeout;

    /// <summary>How long a warm <em>exclusive</em> provider survives without a loan before it is disposed.</summary>
    public TimeSpan ExclusiveIdleTimeout { get; init; } = DefaultExclusiveIdleTimeout;

    /// <summary>The longest a warm provider may live, however it has been used in the meantime.</summary>
    public TimeSpan MaximumAge { get; init; } = DefaultMaximumAge;

    /// <summary>How many idle sessions are kept rather than evicted when a loan returns.</summary>
    /// <remarks>
    /// Defaults to <see cref="DefaultMaximumIdleSessions"/>.
    /// </remarks>
    public int MaximumIdleSessions { get; init; } = DefaultMaximumIdleSessions;

    /// <summary>
    /// Decides, per provider type, whether loans may lease a warm instance rather than a fresh one.
    /// </summary>
    /// <remarks>
    /// See <see cref="ReuseByDefault"/> for the default mapping.
    /// </remarks>
    public Func<ProviderType, ConnectionProviderReuse> ReuseFor { get; init; } = ReuseByDefault;

    /// <summary>
    /// Which providers may share a warm instance by default. Unknown types get a fresh instance.
    /// </summary>
    public static ConnectionProviderReuse ReuseByDefault(ProviderType providerType) => providerType switch
    {
        /* Concurrent loans lease one warm session. */
        ProviderType.OneDrive or ProviderType.SharePoint or ProviderType.GoogleDrive or
        ProviderType.Dropbox or ProviderType.Box or ProviderType.Ftp
            => ConnectionProviderReuse.Shared,

        /* Concurrent loans queue on one warm session instead of opening their own. */
        ProviderType.Sftp or ProviderType.RClone
            => ConnectionProviderReuse.Exclusive,

        _ => ConnectionProviderReuse.None
    };

    /// <summary>
    /// Checks the policy before it is relied on.
    /// </summary>
    internal void Validate()
    {
        // Checked first because ReuseFor is an init property a caller can set to null, and every
        // loan calls it.
        ArgumentNullException.ThrowIfNull(ReuseFor);

        // Zero is rejected as well as negative, so a warm provider always survives a positive
        // interval without a loan.
        if (IdleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(IdleTimeout), IdleTimeout, "The idle timeout must be positive.");
        }

        if (ExclusiveIdleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ExclusiveIdleTimeout), ExclusiveIdleTimeout, "The exclusive idle timeout must be positive.");
        }

        if (MaximumAge <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumAge), MaximumAge, "The maximum age must be positive.");
        }

        // Zero is allowed and means no idle session is kept after a loan returns; only a negative
        // count is rejected.
        if (MaximumIdleSessions < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumIdleSessions), MaximumIdleSessions, "The idle session count must not be negative.");
        }
    }
}
