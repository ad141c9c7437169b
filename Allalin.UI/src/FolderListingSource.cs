namespace Allalin.UI;

/// <summary>
///     Where a folder's listing came from: a cached listing, or the provider read directly.
/// </summary>
public enum FolderListingSource
{
    /// <summary>
    /// Starts at one, so an unset source is neither a cache nor a provider read.
    /// </summary>
    Cache = 1,
    Provider,
}
