namespace Allalin.Core;

public sealed record StorageItem(
    string Path,
    string Name,
    StorageItemKind Kind,
    long? SizeInBytes,
    DateTimeOffset? LastModifiedAt)
{
    /// <summary>
    /// An entity tag for this object's content. Nullable: many providers cannot promise one.
    /// </summary>
    public string? ContentTag { get; init; }

    /// <summary>
    /// Setting the tag through this method normalises it, so tags compare equal however the service
    /// quoted them.
    /// </summary>
    public StorageItem WithContentTag(string? contentTag) =>
        this with { ContentTag = NormalizeTag(contentTag) };

    /// <summary>HTTP quotes entity tags; trim them so quoted and unquoted tags compare equal.</summary>
    public static string? NormalizeTag(string? contentTag)
    {
        // Trimming again after removing quotes means "\" abc \"" becomes "abc".
        var trimmed = contentTag?.Trim().Trim('"').Trim();
        // Empty, blank or bare-quote tags all become null, so "no tag" has one representation.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    public static StorageItem CreateFile(
        string path,
        string name,
        long? sizeInBytes,
        DateTimeOffset? lastModifiedAt) =>
        new(path, name, StorageItemKind.File, sizeInBytes, lastModifiedAt);

    /// <summary>
    /// A folder never carries a size.
    /// </summary>
    public static StorageItem CreateFolder(string path, string name, DateTimeOffset? lastModifiedAt = null) =>
        new(path, name, StorageItemKind.Folder, null, lastModifiedAt);
}
