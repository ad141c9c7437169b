namespace Allalin.Core;

/// <summary>
/// One storage kind's files, as every pane, transfer and shared connection uses them. A provider is
/// connected once with <see cref="ConnectAsync"/>; every other call works within that session.
/// </summary>
public interface ICloudProvider : IAsyncDisposable, IDisposable
{
    Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default);

    IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default);

    Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Writes the file from <paramref name="startOffset"/> on into <paramref name="destination"/>.</summary>
    Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default);

    Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default);

    Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default);

    Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default);

    bool SupportsCapability(CapabilityFlag capability);

    bool IsDisposed { get; }

    /// <summary>
    /// A copy made by the storage itself. A provider without <see cref="CapabilityFlag.ServerSideCopy"/>
    /// refuses, and the caller copies through this computer instead.
    /// </summary>
    Task<CopyResult> CopyAsync(string sourcePath, string destinationPath, bool overwrite, CancellationToken cancellationToken = default) =>
        Task.FromResult(CopyResult.Failed(ErrorReason.Unknown, "This storage cannot copy a file by itself."));

    /// <summary>
    /// A link that lets anyone holding it read the file until <paramref name="lifetime"/> runs out.
    /// A provider without <see cref="CapabilityFlag.ShareLinks"/> refuses.
    /// </summary>
    Task<ShareLinkResult> CreateShareLinkAsync(string path, TimeSpan lifetime, CancellationToken cancellationToken = default) =>
        Task.FromResult(ShareLinkResult.Failed(ErrorReason.Unknown, "This storage cannot make share links."));
}
