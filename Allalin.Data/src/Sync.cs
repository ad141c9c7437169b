using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Everything the sync engine needs to know about a connection before it can open a provider
/// stream: which provider, and how its coordinates compose.
/// </summary>
public sealed record SyncableConnection(
    Guid Id,
    Guid WorkspaceId,
    ProviderType ProviderType,
    string RootPath,
    string LocalFolderPath);

/// <summary>
/// What both sides looked like when their contents were last known to be the same — the third
/// state that makes "changed" and "conflicting" answerable.
/// </summary>
public sealed record SyncBaseline(
    long? Size,
    DateTimeOffset? ModifiedAt,
    string? ContentHash,
    string? HashAlgorithm,
    DateTimeOffset RecordedAt,
    string? RemoteTag = null)
{
    /// <summary>The size in bytes, or <see langword="null"/> when the provider cannot say.</summary>
    public long? Size { get; init; } = Size;

    /// <summary>
    /// The modification time, or <see langword="null"/> when the provider cannot say.
    /// </summary>
    public DateTimeOffset? ModifiedAt { get; init; } = ModifiedAt;

    /// <summary>
    /// The content hash, or <see langword="null"/> when none has been established.
    /// </summary>
    public string? ContentHash { get; init; } = ContentHash;

    /// <summary>
    /// The algorithm <see cref="ContentHash"/> was produced with — hashes produced by different
    /// algorithms must never be compared against one another, so the baseline cannot be read
    /// without knowing which one it means.
    /// </summary>
    public string? HashAlgorithm { get; init; } = HashAlgorithm;

    /// <summary>
    /// When this record was last confirmed.
    /// </summary>
    public DateTimeOffset RecordedAt { get; init; } = RecordedAt;

    /// <summary>
    /// The provider's own change tag, or <see langword="null"/> when none was recorded.
    /// </summary>
    public string? RemoteTag { get; init; } = RemoteTag;
}

/// <summary>
/// Everything the sync engine knows about one side of one file, normalised to what is
/// actually comparable.
/// </summary>
/// <remarks>
/// The local side's knowledge comes from a <see cref="FileInfo"/> and the remote side's from
/// <see cref="StorageItem"/> or <see cref="StorageItemMetadata"/>; both end up as this shape.
/// </remarks>
public sealed record SyncFileState
{
    /// <summary>
    /// Private so that every instance goes through Missing or Present, which enforce the hash and
    /// algorithm pairing and the UTC time.
    /// </summary>
    private SyncFileState(bool exists, long? size, DateTimeOffset? modifiedAt, string? contentHash, string? hashAlgorithm)
    {
        Exists = exists;
        Size = size;
        ModifiedAt = modifiedAt;
        ContentHash = contentHash;
        HashAlgorithm = hashAlgorithm;
    }

    /// <summary>One side's state when the path holds nothing there.</summary>
    public static SyncFileState Missing { get; } = new(exists: false, size: null, modifiedAt: null, contentHash: null, hashAlgorithm: null);

    /// <summary>
    /// Whether the path exists there at all. "Missing" and "zero bytes" are different answers
    /// with equally different consequences, which is why this cannot be inferred from
    /// <see cref="Size"/> alone.
    /// </summary>
    public bool Exists { get; }

    /// <summary>The size in bytes, or <see langword="null"/> when the side exists but cannot be sized.</summary>
    public long? Size { get; }

    /// <summary>
    /// The modification time, normalised to UTC at construction.
    /// </summary>
    public DateTimeOffset? ModifiedAt { get; }

    /// <summary>
    /// The provider's change tag for this side, or <see langword="null"/> when there is none.
    /// </summary>
    public string? VersionTag { get; init; }
    /// <summary>
    /// A digest of the file's content, or <see langword="null"/> when none has been computed.
    /// </summary>
    public string? ContentHash { get; }

    /// <summary>Which algorithm <see cref="ContentHash"/> was produced with.</summary>
    public string? HashAlgorithm { get; }

    /// <summary>
    /// State for a path that exists on this side, with whatever of its size, time and hash is known.
    /// </summary>
    public static SyncFileState Present(
        long? size = null,
        DateTimeOffset? modifiedAt = null,
        string? contentHash = null,
        string? hashAlgorithm = null)
    {
        // A hash without its algorithm (or an algorithm without the hash it produced) is not
        // slightly wrong, it is uninterpretable.
        string? hash = NullIfBlank(contentHash);
        // Blank or whitespace values count as absent and the rest are trimmed, so " " never passes
        // as a hash or algorithm name.
        string? algorithm = NullIfBlank(hashAlgorithm);
        // Either both hash and algorithm are given or neither is; one without the other throws.
        if (hash is not null && algorithm is null)
        {
            throw new ArgumentException(
                "A content hash cannot be offered without the algorithm that produced it, because hashes from different algorithms must never be compared against one another.",
                nameof(hashAlgorithm));
        }
        if (algorithm is not null && hash is null)
        {
            throw new ArgumentException(
                "A hash algorithm cannot be offered without a content hash to go with it.",
                nameof(contentHash));
        }

        return new SyncFileState(
            exists: true,
            size: size,
            modifiedAt: modifiedAt?.ToUniversalTime(),
            contentHash: hash,
            hashAlgorithm: algorithm);
    }

    /// <summary>
    /// Remote-side state from one enumerated <see cref="StorageItem"/>. Carries no
    /// <see cref="ContentHash"/>; the item's tag becomes <see cref="VersionTag"/>.
    /// </summary>
    public static SyncFileState FromStorageItem(StorageItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A directory is recorded as present with no size, time or tag, so only its existence is
        // compared.
        return item.Kind == StorageItemKind.Folder
            ? Present()
            : Present(size: item.SizeInBytes, modifiedAt: item.LastModifiedAt) with { VersionTag = StorageItem.NormalizeTag(item.ContentTag) };
    }

    /// <summary>
    /// Remote state from one metadata read.
    /// </summary>
    public static SyncFileState FromMetadata(StorageItemMetadata metadata, string? contentHash = null, string? hashAlgorithm = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        return Present(size: metadata.SizeInBytes, modifiedAt: metadata.LastModifiedAt, contentHash: contentHash, hashAlgorithm: hashAlgorithm)
            with { VersionTag = StorageItem.NormalizeTag(metadata.ContentTag) };
    }

    /// <summary>Local state from one file, read once.</summary>
    public static SyncFileState FromFile(FileInfo file, string? contentHash = null, string? hashAlgorithm = null)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Refresh discards any cached FileInfo data, so existence, length and write time reflect
        // the disk at this call.
        file.Refresh();
        if (!file.Exists)
        {
            // A file that is absent gives the shared Missing state, and any hash passed in is
            // ignored.
            return Missing;
        }

        return Present(
            size: file.Length,
            modifiedAt: new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
            contentHash: contentHash,
            hashAlgorithm: hashAlgorithm);
    }

    public static SyncFileState FromFile(string path, string? contentHash = null, string? hashAlgorithm = null)
    {
        // An empty or whitespace path throws here instead of being handed to FileInfo.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return FromFile(new FileInfo(path), contentHash, hashAlgorithm);
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
