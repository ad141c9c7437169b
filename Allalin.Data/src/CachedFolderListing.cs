using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// A provider folder listing plus the instant <see cref="ListingsCacheService"/> stored it at, so a caller
/// rendering it from cache can say how fresh it is.
/// </summary>
public sealed record CachedFolderListing(IReadOnlyList<StorageItem> Items, DateTimeOffset CachedAt);
