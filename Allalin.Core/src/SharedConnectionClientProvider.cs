using System.Runtime.CompilerServices;

namespace Allalin.Core;

/// <summary>
/// A Connection another device shares with this one, as every pane and transfer uses a provider: each
/// call goes to the owner's device through <see cref="SharedConnectionClient"/>, which answers it on
/// its own Connection. What the provider can do follows the access the owner granted; a request the
/// owner refuses fails with the owner's own message.
/// </summary>
public sealed class SharedConnectionClientProvider : ICloudProvider
{
    private readonly SharedConnectionClient _client;
    private readonly Guid _connectionId;
    private readonly SharingPermissions _permissions;
    private int _disposed;

    /// <param name="client">The client of the owner's device.</param>
    /// <param name="connectionId">The Connection's id on the owner's device.</param>
    /// <param name="permissions">What the owner lets this device do with it.</param>
    public SharedConnectionClientProvider(SharedConnectionClient client, Guid connectionId, SharingPermissions permissions)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
        _connectionId = connectionId;
        _permissions = permissions;
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Nothing to sign in to here: the owner's device holds the Connection's credentials.</summary>
    public Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        return Task.FromResult(ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType));
    }

    public async IAsyncEnumerable<StorageItem> ListAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var items = _client.ListAsync(_connectionId, Shared(path), cancellationToken).GetAsyncEnumerator(cancellationToken);
        await using (items.ConfigureAwait(false))
        {
            while (true)
            {
                try
                {
                    if (!await items.MoveNextAsync().ConfigureAwait(false))
                        yield break;
                }
                catch (Exception failure) when (failure is not OperationCanceledException)
                {
                    throw new ProviderException(ReasonFor(failure), failure.Message, failure);
                }

                yield return items.Current;
            }
        }
    }

    public async Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // The owner is told the length before the bytes; a stream that cannot say it is read here first.
            if (!source.CanSeek)
            {
                var buffered = new MemoryStream();
                await source.CopyToAsync(buffered, cancellationToken).ConfigureAwait(false);
                buffered.Position = 0;
                source = buffered;
            }

            var stored = await _client.UploadAsync(_connectionId, source, Shared(destinationPath), source.Length - source.Position,
                progress: progress, cancellationToken: cancellationToken).ConfigureAwait(false);
            return TransferResult.Completed(stored);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return TransferResult.Failed(ReasonFor(failure), failure.Message);
        }
    }

    public async Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return TransferResult.Completed(await _client.DownloadAsync(_connectionId, Shared(sourcePath), destination, startOffset,
                progress, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return TransferResult.Failed(ReasonFor(failure), failure.Message);
        }
    }

    public Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default)
        => ResultOf(_client.DeleteAsync(_connectionId, Shared(path), cancellationToken));

    /// <summary>A move within one folder is a rename, which the owner may allow without allowing moves.</summary>
    public Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        var (source, destination) = (Shared(sourcePath), Shared(destinationPath));
        return ResultOf(SharedConnectionPath.ParentOf(source) == SharedConnectionPath.ParentOf(destination)
            ? _client.RenameAsync(_connectionId, source, SharedConnectionPath.NameOf(destination), cancellationToken)
            : _client.MoveAsync(_connectionId, source, destination, cancellationToken));
    }

    public async Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.CreateFolderAsync(_connectionId, Shared(path), cancellationToken).ConfigureAwait(false);
            return FolderCreationResult.Created();
        }
        catch (SharedConnectionException refusal) when (refusal.Status == ConnectionBrokerStatus.AlreadyExists)
        {
            return FolderCreationResult.AlreadyExists();
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return FolderCreationResult.Failed(ReasonFor(failure), failure.Message);
        }
    }

    public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
    {
        StorageItem item;
        try
        {
            item = await _client.DetailsAsync(_connectionId, Shared(path), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            throw new ProviderException(ReasonFor(failure), failure.Message, failure);
        }

        return new StorageItemMetadata(item.Path, item.Name, item.Kind, item.SizeInBytes, item.LastModifiedAt, null, null)
        {
            ContentTag = item.ContentTag,
        };
    }

    public async Task<CopyResult> CopyAsync(string sourcePath, string destinationPath, bool overwrite, CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.CopyAsync(_connectionId, Shared(sourcePath), Shared(destinationPath), overwrite, cancellationToken)
                .ConfigureAwait(false);
            return CopyResult.Copied(serverSide: true);
        }
        catch (SharedConnectionException refusal) when (refusal.Status == ConnectionBrokerStatus.AlreadyExists)
        {
            return CopyResult.DestinationExists();
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return CopyResult.Failed(ReasonFor(failure), failure.Message);
        }
    }

    /// <summary>Only what the owner's grant allows: the broker checks every request against it all the same.</summary>
    public bool SupportsCapability(CapabilityFlag capability) => capability switch
    {
        CapabilityFlag.ResumableDownload => _permissions.Grants(SharingPermissions.Download),
        CapabilityFlag.DirectoryRename => _permissions.Grants(SharingPermissions.Rename),
        CapabilityFlag.ServerSideMove => _permissions.Grants(SharingPermissions.Move),
        CapabilityFlag.ServerSideCopy => _permissions.Grants(SharingPermissions.Download | SharingPermissions.Upload),
        CapabilityFlag.Folders => _permissions.Grants(SharingPermissions.CreateFolder),
        _ => false,
    };

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public void Dispose() => Interlocked.Exchange(ref _disposed, 1);

    private async Task<Result> ResultOf(Task request)
    {
        try
        {
            await request.ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return Result.Failure(ReasonFor(failure), failure.Message);
        }
    }

    /// <summary>A path as the owner's broker takes it: relative, the root empty.</summary>
    private static string Shared(string path) => path.Trim('/');

    /// <summary>
    /// What a failed request says about retrying it: a status the broker answered with, or how the
    /// link to the owner's device fared.
    /// </summary>
    private ErrorReason ReasonFor(Exception failure) => failure switch
    {
        SharedConnectionException { Status: ConnectionBrokerStatus.NotFound } => ErrorReason.NotFound,
        SharedConnectionException { Status: ConnectionBrokerStatus.Unavailable or ConnectionBrokerStatus.Busy
            or ConnectionBrokerStatus.ShuttingDown } => ErrorReason.NetworkFailure,
        SharedConnectionException or InvalidDataException => ErrorReason.Unknown,
        _ => _client.Health is SharedConnectionHealth.NeedsReview or SharedConnectionHealth.Revoked
            ? ErrorReason.PermissionDenied
            : ErrorReason.NetworkFailure,
    };
}
