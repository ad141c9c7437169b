using System.Runtime.CompilerServices;
using FluentFTP;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// An FTP or FTPS server's files (FluentFTP). Paths are the server's, absolute or relative to the
/// directory the account signs in to.
/// </summary>
public sealed class FtpProvider : ICloudProvider
{
    /// <summary>SupportsCapability reports exactly this set.</summary>
    private static readonly HashSet<CapabilityFlag> Capabilities =
    [
        CapabilityFlag.ResumableDownload, CapabilityFlag.DirectoryRename, CapabilityFlag.ServerSideMove, CapabilityFlag.Folders,
        CapabilityFlag.CoarseListingTimes,
    ];

    /// <summary>
    /// When the constructor gets no options this is FtpTransferOptions.Default, so it is never
    /// null.
    /// </summary>
    private readonly FtpTransferOptions _transferOptions;
    private readonly ProviderLifetime _lifetime = new(nameof(FtpProvider));

    /// <summary>One FTP control connection carries one command at a time.</summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    /// <summary>
    /// _client and _config are set together, and only after a connect succeeds. Both are null
    /// before ConnectAsync and after ResetSession.
    /// </summary>
    private AsyncFtpClient? _client;
    private FtpProviderConfig? _config;

    public FtpProvider(FtpTransferOptions? transferOptions = null)
    {
        _transferOptions = transferOptions ?? FtpTransferOptions.Default;
    }

    public async Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        // From here on, cancellation checks use the token the operation handed back, not the
        // caller's original.
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(credentials);

        var config = FtpProviderConfig.FromCredentials(credentials);
        // Any earlier session is disposed before connecting, so a failed reconnect leaves the
        // provider unconnected rather than on the old client.
        ResetSession();
        var client = config.CreateClient();
        try
        {
            await client.Connect(cancellationToken).ConfigureAwait(false);
            // Under an absolute root a path comes without its leading slash, so it is read from the top, not from the home folder.
            if (credentials.RootPath.StartsWith('/'))
            {
                await client.SetWorkingDirectory("/", cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            // The new client is not stored yet, so nothing else would dispose it.
            client.Dispose();
            // The caller's own cancellation passes through unwrapped. Any other failure, including
            // a cancellation while the token is not cancelled, becomes an FtpProviderException.
            throw new FtpProviderException(FtpErrorMapping.ToErrorReason(exception), DescribeConnectFailure(config, exception),
                exception, FtpErrorMapping.ToFailureScope(exception));
        }

        // Reached only after the connect and the optional change to "/" both succeed.
        _client = client;
        _config = config;
        return ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType, credentials.RootPath);
    }

    public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default) =>
        _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);

    private async IAsyncEnumerable<StorageItem> ListItemsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // In an async iterator these checks run when enumeration starts, not when ListAsync
        // returns.
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        FtpListItem[] entries;
        try
        {
            // The whole listing is fetched under the lock and the lock is released before the
            // first yield, so a slow consumer does not hold the connection.
            entries = await OneAtATimeAsync(token => client.GetListing(ServerPath(path), token), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            throw Failure($"list '{Shown(path)}'", config, exception);
        }

        // Folders come first (false sorts before true), then names in ordinal order. For example,
        // folder "b" is listed before file "a".
        foreach (var entry in entries.OrderBy(entry => entry.Type != FtpObjectType.Directory).ThenBy(entry => entry.Name, StringComparer.Ordinal))
        {
            // "." and ".." entries and links are never yielded.
            if (entry.Name is "." or ".." || entry.Type == FtpObjectType.Link)
            {
                continue;
            }

            var child = SftpProvider.Join(path, entry.Name);
            // A negative size means unknown and is reported as null.
            yield return entry.Type == FtpObjectType.Directory
                ? StorageItem.CreateFolder(child, entry.Name, Utc(entry.Modified))
                : StorageItem.CreateFile(child, entry.Name, entry.Size >= 0 ? entry.Size : null, Utc(entry.Modified));
        }
    }

    public async Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(source);
        var destination = RequireItemPath(destinationPath, nameof(destinationPath));

        // Only the bytes left from the current position are counted. For example, Length 1000 at
        // Position 200 gives 800. A non-seekable source gives null, meaning unknown.
        long? total = source.CanSeek ? Math.Max(0, source.Length - source.Position) : null;
        var reporter = new CumulativeProgressReporter(progress, total);
        var counting = new CountingStream(source, reporter);
        try
        {
            // An existing remote file is overwritten. Whether missing parent folders are made
            // comes from the transfer options.
            var status = await OneAtATimeAsync(token => client.UploadStream(counting, destination, FtpRemoteExists.Overwrite,
                _transferOptions.CreateRemoteDirectories, null, token), cancellationToken).ConfigureAwait(false);
            // A Failed status is returned rather than thrown, so it carries the bytes counted so
            // far and the reason Unknown.
            if (status == FtpStatus.Failed)
            {
                return TransferResult.Failed(ErrorReason.Unknown, $"The FTP server at {Server(config)} did not take '{destination}'.", reporter.BytesTransferred);
            }
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            // Upload failures are returned, not thrown, so the caller still gets the partial byte
            // count.
            return TransferResult.Failed(FtpErrorMapping.ToErrorReason(exception), Describe($"upload '{destination}'", config, exception), reporter.BytesTransferred);
        }

        return TransferResult.Completed(reporter.BytesTransferred);
    }

    public async Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        var path = RequireItemPath(sourcePath, nameof(sourcePath));

        // Set inside the command, so it stays null if the size query fails. The failure result
        // then reports 0 bytes.
        CumulativeProgressReporter? reporter = null;
        try
        {
            await OneAtATimeAsync(async token =>
            {
                // REST asks the server to start at the offset, so a resumed download reads only what is left.
                var size = await client.GetFileSize(path, -1, token).ConfigureAwait(false);
                // The total is what remains after the offset. For example, size 1000 at offset 400
                // gives 600, and an offset past the end gives 0. A size of -1 (unknown) gives
                // null.
                reporter = new CumulativeProgressReporter(progress, size >= 0 ? Math.Max(0, size - startOffset) : null);
                var counting = new CountingStream(destination, reporter);
                var done = await client.DownloadStream(counting, path, startOffset, null, token).ConfigureAwait(false);
                if (!done)
                {
                    // This has no inner exception, so the catch below maps it to Unknown.
                    throw new FtpProviderException(ErrorReason.Unknown, $"The FTP server at {Server(config)} did not send '{path}'.");
                }

                // The value is ignored; OneAtATimeAsync only needs a result type.
                return true;
            }, cancellationToken).ConfigureAwait(false);
            // The flush runs outside the lock, and a flush failure is also turned into a Failed
            // result.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return TransferResult.Failed(FtpErrorMapping.ToErrorReason(exception), Describe($"download '{path}'", config, exception), reporter?.BytesTransferred ?? 0);
        }

        // Non-null here because the command ran to completion before this point.
        return TransferResult.Completed(reporter!.BytesTransferred);
    }

    public async Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        var item = RequireItemPath(path, nameof(path));
        try
        {
            await OneAtATimeAsync(async token =>
            {
                // A file is tested before a folder. A path that is neither is treated as success.
                if (await client.FileExists(item, token).ConfigureAwait(false))
                {
                    await client.DeleteFile(item, token).ConfigureAwait(false);
                }
                else if (await client.DirectoryExists(item, token).ConfigureAwait(false))
                {
                    // Only an empty folder goes: its contents are deleted one by one before it.
                    await client.DeleteDirectory(item, FtpListOption.NoPath, token).ConfigureAwait(false);
                }

                // Something already gone is what was asked for.
                return true;
            }, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return Result.Failure(FtpErrorMapping.ToErrorReason(exception), Describe($"delete '{item}'", config, exception));
        }
    }

    public async Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        var from = RequireItemPath(sourcePath, nameof(sourcePath));
        var to = RequireItemPath(destinationPath, nameof(destinationPath));
        // Both paths are already trimmed, so "a/b/" and "a/b" count as the same and the server is
        // not contacted. The comparison is ordinal, so a case-only change still moves.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return Result.Success();
        }

        try
        {
            // Folders use Skip, so an existing destination folder makes the move return false
            // instead of merging. Files use Overwrite.
            var moved = await OneAtATimeAsync(async token =>
                await client.DirectoryExists(from, token).ConfigureAwait(false)
                    ? await client.MoveDirectory(from, to, FtpRemoteExists.Skip, token).ConfigureAwait(false)
                    : await client.MoveFile(from, to, FtpRemoteExists.Overwrite, token).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
            return moved
                ? Result.Success()
                : Result.Failure(ErrorReason.Unknown, $"The FTP server at {Server(config)} did not move '{from}' to '{to}'; a folder may already be there.");
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return Result.Failure(FtpErrorMapping.ToErrorReason(exception), Describe($"move '{from}' to '{to}'", config, exception));
        }
    }

    public async Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        var folder = RequireItemPath(path, nameof(path));
        try
        {
            return await OneAtATimeAsync(async token =>
            {
                if (await client.DirectoryExists(folder, token).ConfigureAwait(false))
                {
                    return FolderCreationResult.AlreadyExists();
                }

                // A file at the path blocks the folder, and Unknown is reported.
                if (await client.FileExists(folder, token).ConfigureAwait(false))
                {
                    return FolderCreationResult.Failed(ErrorReason.Unknown, $"There is already a file at '{folder}' on {Server(config)}, so a folder cannot be created there.");
                }

                // Missing parents are made too.
                return await client.CreateDirectory(folder, true, token).ConfigureAwait(false)
                    ? FolderCreationResult.Created()
                    : FolderCreationResult.AlreadyExists();
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return FolderCreationResult.Failed(FtpErrorMapping.ToErrorReason(exception), Describe($"create the folder '{folder}'", config, exception));
        }
    }

    public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        StorageItemMetadata? found;
        try
        {
            found = await OneAtATimeAsync<StorageItemMetadata?>(async token =>
            {
                // The name is the last segment after trailing slashes are trimmed. For example,
                // "docs/report.txt" gives "report.txt" and "docs/" gives "docs"; "" and "/" give
                // an empty name.
                var name = path.TrimEnd('/') is var trimmed && trimmed.LastIndexOf('/') is var slash and >= 0 ? trimmed[(slash + 1)..] : path.TrimEnd('/');
                // The empty path is the home folder and is reported as a folder without asking the
                // server.
                if (path.Length == 0 || await client.DirectoryExists(ServerPath(path), token).ConfigureAwait(false))
                {
                    return new StorageItemMetadata(path, name, StorageItemKind.Folder, null, null, null, null);
                }

                if (!await client.FileExists(path, token).ConfigureAwait(false))
                {
                    // Null means nothing is there. The throw happens after the try, so it is never
                    // rewrapped as a provider failure.
                    return null;
                }

                // -1 is asked for when the size is unknown, and any negative result becomes null.
                var size = await client.GetFileSize(path, -1, token).ConfigureAwait(false);
                var modified = await client.GetModifiedTime(path, token).ConfigureAwait(false);
                return new StorageItemMetadata(path, name, StorageItemKind.File, size >= 0 ? size : null, Utc(modified), null, null);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            throw Failure($"read the details of '{Shown(path)}'", config, exception);
        }

        return found ?? throw new FileNotFoundException($"There is nothing at '{Shown(path)}' on {Server(config)}.", path);
    }

    public bool SupportsCapability(CapabilityFlag capability) => Capabilities.Contains(capability);

    public bool IsDisposed => _lifetime.IsDisposed;

    public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(ResetSession));

    public void Dispose() => _lifetime.Dispose(ResetSession);

    private (AsyncFtpClient Client, FtpProviderConfig Config) RequireConnection()
    {
        // Disposal is checked before connection state.
        _lifetime.ThrowIfDisposed();
        return _client is { } client && _config is { } config
            ? (client, config)
            : throw new InvalidOperationException("ConnectAsync must be called before any other operation on FtpProvider.");
    }

    private void ResetSession()
    {
        _client?.Dispose();
        _client = null;
        _config = null;
    }

    private async Task<T> OneAtATimeAsync<T>(Func<CancellationToken, Task<T>> command, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _oneAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await command(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    /// <summary>
    /// An empty path is sent as ".", the current working directory.
    /// </summary>
    private static string ServerPath(string path) => path.Length == 0 ? "." : path;

    private static string Shown(string path) => path.Length == 0 ? "the home folder" : path;

    private static string Server(FtpProviderConfig config) => $"{config.Host}:{config.Port}";

    private static string RequireItemPath(string path, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(path, parameterName);
        // Trailing slashes are trimmed except on a one-character path. For example, "docs/" gives
        // "docs", "/" stays "/" and is rejected, and "//" trims to "" and is rejected.
        var trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        return trimmed.Length == 0 || trimmed == "/"
            ? throw new ArgumentException("A path naming an item is required; the root is not an item.", parameterName)
            : trimmed;
    }

    /// <summary>FluentFTP gives times in UTC (the configuration asks it to); an unknown time is the minimum value.</summary>
    private static DateTimeOffset? Utc(DateTime value) =>
        value == DateTime.MinValue ? null : new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Only an OperationCanceledException while this token is cancelled counts. Other cancellations
    /// are mapped as transport failures.
    /// </summary>
    private static bool IsCallersCancellation(Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

    private static FtpProviderException Failure(string action, FtpProviderConfig config, Exception exception) =>
        new(FtpErrorMapping.ToErrorReason(exception), Describe(action, config, exception), exception, FtpErrorMapping.ToFailureScope(exception));

    /// <summary>
    /// The reason is worked out again here, so the message always matches the reason reported
    /// beside it. The NotFound, PermissionDenied and AuthFailure texts leave out the exception
    /// message.
    /// </summary>
    private static string Describe(string action, FtpProviderConfig config, Exception exception) => FtpErrorMapping.ToErrorReason(exception) switch
    {
        ErrorReason.NotFound => $"The FTP server at {Server(config)} could not {action}: there is no such file or folder.",
        ErrorReason.PermissionDenied => $"The FTP server at {Server(config)} did not allow this account to {action}.",
        ErrorReason.AuthFailure => $"The FTP server at {Server(config)} refused the sign-in. Check the username and the password.",
        ErrorReason.NetworkFailure => $"Allalin lost the connection to the FTP server at {Server(config)} while trying to {action}: {exception.Message}",
        _ => $"The FTP server at {Server(config)} could not {action}: {exception.Message}",
    };

    private static string DescribeConnectFailure(FtpProviderConfig config, Exception exception) => FtpErrorMapping.ToErrorReason(exception) switch
    {
        ErrorReason.AuthFailure => $"The FTP server at {Server(config)} refused the sign-in. Check the username and the password.",
        ErrorReason.NetworkFailure => $"Allalin could not reach the FTP server at {Server(config)}. Check the host, the port, the encryption and the network. ({exception.Message})",
        _ => $"Connecting to the FTP server at {Server(config)} failed: {exception.Message}",
    };

    /// <summary>Counts the bytes that pass through a stream into a progress reporter.</summary>
    private sealed class CountingStream(Stream inner, CumulativeProgressReporter reporter) : Stream
    {
        /// <summary>
        /// This is a running total, and each report carries the total rather than the chunk size.
        /// For example, reads of 4096 then 100 report 4096 then 4196.
        /// </summary>
        private long _count;

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }

        /// <summary>
        /// It counts what the inner stream returned, not what was requested. A 0 at the end
        /// re-reports the unchanged total.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Counted(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// The array overloads route through the memory overloads, so every read or write path
        /// counts its bytes exactly once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            // Counted only after the inner write returns, so a write that throws adds nothing.
            Counted(count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            Counted(buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        /// <summary>
        /// Seeking does not change the count, which only grows with bytes actually moved.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);

        private int Counted(int count)
        {
            _count += count;
            reporter.Report(_count);
            return count;
        }
    }
}
