using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// An open listing of one folder, as <see cref="CachedListingService"/> hands it out: the items, where they
/// come from, and the provider a live listing reads through, which the holder disposes with it.
/// </summary>
public sealed class FolderListingHandle
{
    public FolderListingHandle(
        FolderListingSource source,
        IAsyncEnumerator<StorageItem> items,
        ConnectionProvider? provider,
        DateTimeOffset? cachedAt = null,
        bool isRefreshingInBackground = false)
    {
        ArgumentNullException.ThrowIfNull(items);
        Source = source;
        Items = items;
        Provider = provider;
        CachedAt = cachedAt;
        IsRefreshingInBackground = isRefreshingInBackground;
    }

    public FolderListingSource Source { get; }

    public IAsyncEnumerator<StorageItem> Items { get; }

    /// <summary>The provider a live listing reads through; null for one served from the cache.</summary>
    public ConnectionProvider? Provider { get; }

    /// <summary>When a listing served from the cache was cached.</summary>
    public DateTimeOffset? CachedAt { get; }

    /// <summary>Whether a listing served from the cache is being fetched again behind it.</summary>
    public bool IsRefreshingInBackground { get; }
}
