using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Settles a decided conflict on the connection's own storage: keeping this computer's copy uploads it
/// over the remote one, keeping the remote copy downloads it over the local one, and keeping both renames
/// the local copy aside (<see cref="LocalCopyName"/>) before the remote one is downloaded.
/// </summary>
/// <remarks>
/// The two copies then agree, so the file's sync record is written as it would be after a transfer, and
/// the next sync does not find the same conflict again.
/// </remarks>
public sealed class ProviderConflictResolutionActions : ConflictResolutionActions
{
    private readonly ConnectionRepository _connections;
    private readonly ConnectionProviderFactory _providers;
    private readonly CachedStorageItemStore _cache;
    private readonly ILogger<ProviderConflictResolutionActions> _logger;

    public ProviderConflictResolutionActions(
        ConnectionRepository connections,
        ConnectionProviderFactory providers,
        CachedStorageItemStore cache,
        ILogger<ProviderConflictResolutionActions> logger)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(logger);
        _connections = connections;
        _providers = providers;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc />
    public override async Task<ConflictResolutionResult> ApplyAsync(
        ConflictDetails conflict,
        ConflictResolutionChoice choice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        if (choice == ConflictResolutionChoice.Undecided)
        {
            return ConflictResolutionResult.Undecided();
        }

        if (conflict.LocalPath is not { } localPath)
        {
            return ConflictResolutionResult.Refused(choice, "The conflict names no copy on this computer.");
        }

        if (await _connections.FindConnectionAsync(conflict.ConnectionId, cancellationToken).ConfigureAwait(false) is not { } connection)
        {
            return ConflictResolutionResult.Refused(choice, SyncRuns.ConnectionGoneText);
        }

        try
        {
            await using var opened = await _providers.ConnectAsync(
                new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, ConnectionName.LabelFor(connection)),
                cancellationToken).ConfigureAwait(false);
            var provider = opened.Provider;

            long bytes;
            string message;
            switch (choice)
            {
                case ConflictResolutionChoice.KeepLocal:
                    await using (var source = File.OpenRead(localPath))
                    {
                        bytes = Transferred(await provider.UploadAsync(source, conflict.Path, cancellationToken: cancellationToken).ConfigureAwait(false));
                    }

                    message = "This computer's copy replaced the remote one.";
                    break;

                case ConflictResolutionChoice.KeepRemote:
                    bytes = await DownloadOverAsync(provider, conflict.Path, localPath, cancellationToken).ConfigureAwait(false);
                    message = "The remote copy replaced the one on this computer.";
                    break;

                default:
                    var aside = Aside(localPath);
                    File.Move(localPath, aside);
                    bytes = await DownloadOverAsync(provider, conflict.Path, localPath, cancellationToken).ConfigureAwait(false);
                    message = $"Both copies were kept: this computer's is now \"{Path.GetFileName(aside)}\".";
                    break;
            }

            var hash = await LocalContentHash.TryComputeAsync(localPath, bytes, cancellationToken).ConfigureAwait(false);
            await _cache.RecordSyncedAsync(
                conflict.ConnectionId,
                conflict.Path,
                size: bytes,
                contentHash: hash,
                hashAlgorithm: hash is null ? null : "sha256",
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
            return ConflictResolutionResult.ForApplied(choice, bytes, message);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The conflict on {Path} of connection {ConnectionId} could not be settled as {Choice}",
                conflict.Path, conflict.ConnectionId, choice);
            return ConflictResolutionResult.Failed(choice, exception.Message);
        }
    }

    /// <summary>Downloads the remote copy into a file beside the local one, then puts it in its place.</summary>
    private static async Task<long> DownloadOverAsync(ICloudProvider provider, string remotePath, string localPath, CancellationToken cancellationToken)
    {
        var incoming = localPath + ".allalin-download";
        long bytes;
        await using (var destination = File.Create(incoming))
        {
            bytes = Transferred(await provider.DownloadAsync(remotePath, destination, cancellationToken: cancellationToken).ConfigureAwait(false));
        }

        File.Move(incoming, localPath, overwrite: true);
        return bytes;
    }

    /// <summary>The first local-copy name beside <paramref name="localPath"/> that is free.</summary>
    private static string Aside(string localPath)
    {
        var folder = Path.GetDirectoryName(localPath)!;
        var name = Path.GetFileName(localPath);
        for (var copy = 1; ; copy++)
        {
            var candidate = Path.Combine(folder, LocalCopyName.For(name, copy));
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private static long Transferred(TransferResult result) =>
        result.IsSuccess ? result.BytesTransferred : throw new IOException(result.ErrorMessage ?? "The transfer failed.");
}
