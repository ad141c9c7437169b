/*
 * Holds fuller metadata for one stored entry and converts it to a StorageItem, dropping creation
 * time, content type and checksums.
 */
namespace Allalin.Core;

public sealed record StorageItemMetadata(
    string Path,
    string Name,
    StorageItemKind Kind,
    long? SizeInBytes,
    DateTimeOffset? LastModifiedAt,
    DateTimeOffset? CreatedAt,
    string? ContentType)
{
    public string? ContentTag { get; init; }

    public IReadOnlyList<ContentChecksum> Checksums { get; init; } = [];

    /// <summary>
    /// The tag goes through WithContentTag, so surrounding quotes are stripped and a blank tag
    /// becomes null.
    /// </summary>
    public StorageItem ToStorageItem() => new StorageItem(Path, Name, Kind, SizeInBytes, LastModifiedAt)
        .WithContentTag(ContentTag);
}
