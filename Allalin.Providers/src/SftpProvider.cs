/*
 * Lets the app browse and change a server's files over SFTP. ConnectAsync must succeed before
 * anything else: it parses the credentials, drops any earlier session, and attaches the host-key
 * check before the handshake. It then stores the client, the config and whether the root is
 * absolute, which every later call reads through RequireConnection and ServerPath. Each public
 * call runs under _lifetime and wraps every server call in SftpDeadline.WaitAsync with a timeout
 * and a description, handing abandoned tasks to Observe. Listing and metadata failures are thrown
 * as ProviderException, transfers and edits return failed results, and the caller's own
 * cancellation passes through unchanged.
 */
using System.Runtime.CompilerServices;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A server's files over SFTP (SSH.NET). The server's host key is checked against the trusted keys
/// before anything is signed in; paths are the server's, absolute or relative to the account's home.
/// </summary>
/// <remarks>
/// An upload is written beside its destination under a temporary name and put in place with one
/// rename at the end, so a failed upload never leaves half a file where the old one was.
/// </remarks>
public sealed class SftpProvider : ICloudProvider
{
    /// <summary>
    /// SupportsCapability answers from this set alone; any flag not listed here is reported as
    /// unsupported.
    /// </summary>
    private static readonly HashSet<CapabilityFlag> Capabilities =
    [
        CapabilityFlag.ResumableDownload, CapabilityFlag.DirectoryRename, CapabilityFlag.ServerSideMove, CapabilityFlag.Folders,
    ];

    /// <summary>
    /// 256 * 1024 is 262,144 bytes, the most one read in CopyAsync asks for, so each timeout window
    /// needs at most that much to move.
    /// </summary>
    private const int CopyBufferBytes = 256 * 1024;

    /// <summary>
    /// Attached to every new client in ConnectAsync, before the handshake.
    /// </summary>
    private readonly ISshHostKeyVerifier _hostKeys;
    private readonly SftpReadStreamOpener _openRead;
    private readonly SftpWriteStreamOpener _openWrite;
    /// <summary>
    /// Shared by every public member; Begin and Track tie each operation to the provider's
    /// disposal, and both Dispose paths run ResetSession through it.
    /// </summary>
    private readonly ProviderLifetime _lifetime = new(nameof(SftpProvider));
    /// <summary>
    /// _client and _config are set together only after a successful connect and cleared together by
    /// ResetSession; RequireConnection demands both.
    /// </summary>
    private SftpClient? _client;
    private SftpProviderConfig? _config;
    /// <summary>
    /// Set from the Connection's root path and read by ServerPath; ResetSession leaves it, and the
    /// next successful connect overwrites it.
    /// </summary>
    private bool _absoluteRoot;

    /// <param name="hostKeys">Decides whether a server's host key is trusted; an unknown key is refused.</param>
    /// <param name="openRead">Opens a file for a download; SSH.NET's own stream unless a test says otherwise.</param>
    /// <param name="openWrite">Opens the temporary file an upload writes; SSH.NET's own stream unless a test says otherwise.</param>
    public SftpProvider(ISshHostKeyVerifier hostKeys, SftpReadStreamOpener? openRead = null, SftpWriteStreamOpener? openWrite = null)
    {
        ArgumentNullException.ThrowIfNull(hostKeys);
        _hostKeys = hostKeys;
        // The defaults open the file for reading as it is, or create the temporary upload file,
        // emptying one left behind by an earlier attempt.
        _openRead = openRead ?? (async (client, path, token) => await client.OpenAsync(path, FileMode.Open, FileAccess.Read, token).ConfigureAwait(false));
        _openWrite = openWrite ?? (async (client, path, token) => await client.OpenAsync(path, FileMode.Create, FileAccess.Write, token).ConfigureAwait(false));
    }

    /// <summary>"host:port" of the connected server.</summary>
    public string? Server => _config?.Server;

    public async Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        // From here on the token the lifetime hands back stands in for the caller's, in every
        // deadline and in the catch filter below.
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(credentials);

        // The credentials are parsed before the old session is dropped, so if FromCredentials
        // throws, ResetSession is never reached and the previous connection stays.
        var config = SftpProviderConfig.FromCredentials(credentials);
        ResetSession();

        var client = new SftpClient(config.CreateConnectionInfo());
        // The SSH.NET timeout and the SftpDeadline below both use SftpTimeouts.Connect.
        client.ConnectionInfo.Timeout = SftpTimeouts.Connect;
        // Attached before ConnectAsync so the guard sees the server's key during the handshake and
        // can stop the sign-in.
        SshHostKeyGuard.Attach(client, config.Host, config.Port, _hostKeys);
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            await deadline.WaitAsync(SftpTimeouts.Connect, "signing in", token => client.ConnectAsync(token), Observe).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            client.Dispose();
            // A host-key refusal is reported as such instead of as the connection failure it
            // caused, so the user learns why the server was rejected.
            if (SshHostKeyGuard.RefusalFor(client) is { } refusal)
            {
                throw new SshHostKeyException(refusal, exception);
            }

            throw new ProviderException(SftpErrorMapping.ToErrorReason(exception), DescribeConnectFailure(config, exception),
                exception, SftpErrorMapping.ToFailureScope(exception));
        }

        // Stored only once signed in, so a failed connect leaves the provider unconnected.
        _client = client;
        _config = config;
        // For example a root of "/srv/data" makes this true and "data" makes it false.
        _absoluteRoot = credentials.RootPath.StartsWith('/');
        return ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType, credentials.RootPath);
    }

    /// <summary>
    /// The enumeration is wrapped so it is tracked by the lifetime; no server work happens until it
    /// is enumerated.
    /// </summary>
    public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default) =>
        _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);

    private async IAsyncEnumerable<StorageItem> ListItemsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Inside an async iterator these checks run only when the sequence is first enumerated,
        // not when ListAsync is called.
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        // The whole listing is gathered under one Operation window before anything is yielded,
        // because C# allows no yield return inside a try with a catch; a failure midway therefore
        // yields no partial listing.
        List<ISftpFile> entries = [];
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            entries = await deadline.WaitAsync(SftpTimeouts.Operation, $"listing '{Shown(path)}'", async token =>
            {
                var found = new List<ISftpFile>();
                await foreach (var entry in client.ListDirectoryAsync(ServerPath(path), token).ConfigureAwait(false))
                {
                    found.Add(entry);
                }

                return found;
            }, Observe).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            throw Failure($"list '{Shown(path)}'", config, exception);
        }

        // Sorting by !IsDirectory puts folders (false) first, then names in ordinal order, so "B"
        // comes before "a".
        foreach (var entry in entries.OrderBy(entry => !entry.IsDirectory).ThenBy(entry => entry.Name, StringComparer.Ordinal))
        {
            // The server's own entries for the folder and its parent are not items.
            if (entry.Name is "." or "..")
            {
                continue;
            }

            // Child paths are built from the caller's path, not ServerPath, so items carry the
            // pane's own paths; "docs" and "a.txt" give "docs/a.txt".
            var child = Join(path, entry.Name);
            yield return entry.IsDirectory
                ? StorageItem.CreateFolder(child, entry.Name, Utc(entry.LastWriteTimeUtc))
                : StorageItem.CreateFile(child, entry.Name, entry.Length, Utc(entry.LastWriteTimeUtc));
        }
    }

    public async Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(source);
        var destination = RequireItemPath(destinationPath, nameof(destinationPath));
        // Kept in the same folder so the final rename stays inside it; "docs/report.pdf" uploads
        // first to "docs/.report.pdf.allalin-upload".
        var temporary = Join(ParentOf(destination), "." + NameOf(destination) + ".allalin-upload");

        // Counts only what is left to read: a seekable stream of length 1000 at position 200 gives
        // 800, and Max holds a position past the end at 0. A stream that cannot seek gives no
        // total.
        long? total = source.CanSeek ? Math.Max(0, source.Length - source.Position) : null;
        var reporter = new CumulativeProgressReporter(progress, total);
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            // A destination folder that is not there yet is made, as a folder upload expects.
            var parent = ParentOf(destination);
            // The home folder ("") and the root ("/") are never created; CreateFolderAsync makes
            // any missing ancestors too, under its own lifetime operation and deadlines.
            if (parent.Length > 0 && parent != "/" && await FindAsync(client, parent, deadline).ConfigureAwait(false) is null)
            {
                var made = await CreateFolderAsync(parent, cancellationToken).ConfigureAwait(false);
                if (!made.IsSuccess)
                {
                    // The folder's failure is passed on as the upload's, with no bytes counted.
                    return TransferResult.Failed(made.Reason ?? ErrorReason.Unknown, made.ErrorMessage!);
                }
            }

            var target = await deadline.WaitAsync(SftpTimeouts.Operation, $"opening '{destination}' for writing",
                token => _openWrite(client, ServerPath(temporary), token), Observe).ConfigureAwait(false);
            // The temporary file is closed before the rename is attempted.
            await using (target.ConfigureAwait(false))
            {
                await CopyAsync(source, target, reporter, deadline, cancellationToken).ConfigureAwait(false);
            }

            // The posix rename replaces a file already at the destination in one step.
            await deadline.WaitAsync(SftpTimeouts.Operation, $"putting '{destination}' in place",
                _ => Task.Run(() => client.RenameFile(ServerPath(temporary), ServerPath(destination), isPosix: true), CancellationToken.None),
                Observe).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            // Any failure, including a failed rename, removes the temporary file and reports the
            // bytes that had been copied.
            await DeleteQuietlyAsync(client, temporary).ConfigureAwait(false);
            return TransferResult.Failed(SftpErrorMapping.ToErrorReason(exception),
                Describe($"upload '{destination}'", config, exception), reporter.BytesTransferred);
        }
        catch (OperationCanceledException)
        {
            // A cancelled upload leaves nothing of itself on the server either.
            await DeleteQuietlyAsync(client, temporary).ConfigureAwait(false);
            // Only the caller's cancellation reaches this catch, because the first catch takes
            // every other exception; it is rethrown rather than turned into a result.
            throw;
        }

        // Repeats the final count so progress ends on the total after the rename has succeeded.
        reporter.Report(reporter.BytesTransferred);
        return TransferResult.Completed(reporter.BytesTransferred);
    }

    public async Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(destination);
        // Zero downloads the whole file; a positive offset resumes from that byte.
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        var path = RequireItemPath(sourcePath, nameof(sourcePath));

        // Created only once the source is open, since the total depends on that stream; a failure
        // before then reports 0 bytes.
        CumulativeProgressReporter? reporter = null;
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            var source = await deadline.WaitAsync(SftpTimeouts.Operation, $"opening '{path}'",
                token => _openRead(client, ServerPath(path), token), Observe).ConfigureAwait(false);
            await using (source.ConfigureAwait(false))
            {
                // A resumed download reads only what is left; the server seeks, nothing is skipped over the wire.
                if (startOffset > 0)
                {
                    source.Seek(startOffset, SeekOrigin.Begin);
                }

                // A file of 5000 bytes resumed at 2000 gives a total of 3000; an offset past the
                // end gives 0.
                reporter = new CumulativeProgressReporter(progress, source.CanSeek ? Math.Max(0, source.Length - startOffset) : null);
                await CopyAsync(source, destination, reporter, deadline, cancellationToken).ConfigureAwait(false);
            }

            // Flushed after the source is closed; a flush failure is reported like any other.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return TransferResult.Failed(SftpErrorMapping.ToErrorReason(exception),
                Describe($"download '{path}'", config, exception), reporter?.BytesTransferred ?? 0);
        }

        // The count covers only what this call copied, not the bytes before startOffset.
        return TransferResult.Completed(reporter.BytesTransferred);
    }

    public async Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        // Trailing slashes are dropped and the root is refused, so the home folder or "/" can
        // never be deleted here.
        var item = RequireItemPath(path, nameof(path));
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            // The entry is looked up first to tell a folder from a file and to treat a missing
            // item as done.
            var found = await FindAsync(client, item, deadline).ConfigureAwait(false);
            // Something already gone is what was asked for.
            if (found is null)
            {
                return Result.Success();
            }

            // A folder goes only once it is empty; its contents are deleted one by one before it.
            await deadline.WaitAsync(SftpTimeouts.Operation, $"deleting '{item}'",
                token => found.IsDirectory ? client.DeleteDirectoryAsync(ServerPath(item), token) : client.DeleteFileAsync(ServerPath(item), token),
                Observe).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return Result.Failure(SftpErrorMapping.ToErrorReason(exception), Describe($"delete '{item}'", config, exception));
        }
    }

    public async Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        var from = RequireItemPath(sourcePath, nameof(sourcePath));
        var to = RequireItemPath(destinationPath, nameof(destinationPath));
        // Compared after trailing slashes are trimmed, so "a/b/" to "a/b" succeeds without a
        // server call; the comparison is case-sensitive.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return Result.Success();
        }

        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            // RenameFile is synchronous, so it runs on the thread pool without the token; the
            // deadline can stop waiting but not stop the rename, and Observe absorbs a later
            // failure. An item already at the destination is replaced as in an upload.
            await deadline.WaitAsync(SftpTimeouts.Operation, $"moving '{from}' to '{to}'",
                _ => Task.Run(() => client.RenameFile(ServerPath(from), ServerPath(to), isPosix: true), CancellationToken.None),
                Observe).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return Result.Failure(SftpErrorMapping.ToErrorReason(exception), Describe($"move '{from}' to '{to}'", config, exception));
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
            using var deadline = new SftpDeadline(cancellationToken);
            var found = await FindAsync(client, folder, deadline).ConfigureAwait(false);
            if (found is not null)
            {
                // A folder already there counts as success; a file in its place is a failure,
                // reported as Unknown.
                return found.IsDirectory
                    ? FolderCreationResult.AlreadyExists()
                    : FolderCreationResult.Failed(ErrorReason.Unknown, $"There is already a file at '{folder}' on {config.Server}, so a folder cannot be created there.");
            }

            // Missing parents are made first, one level at a time.
            var parent = ParentOf(folder);
            if (parent.Length > 0 && parent != "/" && await FindAsync(client, parent, deadline).ConfigureAwait(false) is null)
            {
                // For "a/b/c" where only "a" exists, this call makes "a/b" (whose own parent check
                // finds "a"), and then "c" is created below; a parent's failure is returned
                // unchanged.
                var made = await CreateFolderAsync(parent, cancellationToken).ConfigureAwait(false);
                if (!made.IsSuccess)
                {
                    return made;
                }
            }

            await deadline.WaitAsync(SftpTimeouts.Operation, $"creating '{folder}'",
                token => client.CreateDirectoryAsync(ServerPath(folder), token), Observe).ConfigureAwait(false);
            return FolderCreationResult.Created();
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            return FolderCreationResult.Failed(SftpErrorMapping.ToErrorReason(exception), Describe($"create the folder '{folder}'", config, exception));
        }
    }

    public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (client, config) = RequireConnection();
        // Unlike the other operations, an empty path or "/" is allowed here and describes the home
        // folder or the root.
        ArgumentNullException.ThrowIfNull(path);

        ISftpFile? found;
        try
        {
            using var deadline = new SftpDeadline(cancellationToken);
            found = await FindAsync(client, path, deadline).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            throw Failure($"read the details of '{Shown(path)}'", config, exception);
        }

        if (found is null)
        {
            // A missing item is thrown as FileNotFoundException, not as a ProviderException.
            throw new FileNotFoundException($"There is nothing at '{Shown(path)}' on {config.Server}.", path);
        }

        // Trailing slashes are dropped first, so "docs/a.txt/" is named "a.txt".
        var name = NameOf(path.TrimEnd('/'));
        return found.IsDirectory
            ? new StorageItemMetadata(path, name, StorageItemKind.Folder, null, Utc(found.LastWriteTimeUtc), null, null)
            : new StorageItemMetadata(path, name, StorageItemKind.File, found.Length, Utc(found.LastWriteTimeUtc), null, null);
    }

    public bool SupportsCapability(CapabilityFlag capability) => Capabilities.Contains(capability);

    public bool IsDisposed => _lifetime.IsDisposed;

    /// <summary>
    /// Both dispose paths hand ResetSession to the lifetime, which runs it as part of disposal.
    /// </summary>
    public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(ResetSession));

    public void Dispose() => _lifetime.Dispose(ResetSession);

    private (SftpClient Client, SftpProviderConfig Config) RequireConnection()
    {
        // Disposal is checked first, so a disposed provider reports that rather than a missing
        // connection.
        _lifetime.ThrowIfDisposed();
        return _client is { } client && _config is { } config
            ? (client, config)
            : throw new InvalidOperationException("ConnectAsync must be called before any other operation on SftpProvider.");
    }

    private void ResetSession()
    {
        // Also run by ConnectAsync before each new connection, so at most one client is held.
        _client?.Dispose();
        _client = null;
        _config = null;
    }

    /// <summary>The entry at <paramref name="path"/>, or null when the server has none.</summary>
    private async Task<ISftpFile?> FindAsync(SftpClient client, string path, SftpDeadline deadline)
    {
        try
        {
            // Lookups run under the caller's deadline, so they share its cancellation.
            return await deadline.WaitAsync(SftpTimeouts.Operation, $"looking up '{Shown(path)}'",
                token => client.GetAsync(ServerPath(path), token), Observe).ConfigureAwait(false);
        }
        catch (SftpPathNotFoundException)
        {
            // Only a missing path becomes null; every other failure reaches the calling method's
            // catch.
            return null;
        }
    }

    private static async Task CopyAsync(Stream source, Stream destination, CumulativeProgressReporter reporter, SftpDeadline deadline, CancellationToken cancellationToken)
    {
        var buffer = new byte[CopyBufferBytes];
        long copied = 0;
        // Reporting 0 first lets a listener show the transfer as started before any bytes arrive.
        reporter.Report(0);
        while (true)
        {
            // Each read and write has its own clock, so a large file is never limited as a whole.
            var read = await deadline.WaitAsync(SftpTimeouts.Operation, "moving the file's bytes",
                token => source.ReadAsync(buffer, token).AsTask(), Observe).ConfigureAwait(false);
            // A read of 0 bytes means the end of the source.
            if (read == 0)
            {
                return;
            }

            // Only the bytes just read are written, so a short read of, say, 1000 bytes writes
            // 1000, not the whole buffer.
            await deadline.WaitAsync(SftpTimeouts.Operation, "moving the file's bytes",
                token => destination.WriteAsync(buffer.AsMemory(0, read), token).AsTask(), Observe).ConfigureAwait(false);
            copied += read;
            reporter.Report(copied);
            // Checked after each chunk and its progress report, in addition to the token each
            // WaitAsync receives.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    private async Task DeleteQuietlyAsync(SftpClient client, string path)
    {
        try
        {
            // Runs on its own Operation timeout rather than the caller's token, so the cleanup
            // still happens after the caller has cancelled.
            using var timeout = new CancellationTokenSource(SftpTimeouts.Operation);
            await client.DeleteFileAsync(ServerPath(path), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A temporary file that cannot be removed is left; the next upload of the name replaces it.
        }
    }

    /// <summary>A call given up by its deadline may still fail later; its failure is observed so it is not reported as unobserved.</summary>
    private static void Observe(Task pending) => pending.ContinueWith(static task => _ = task.Exception, TaskScheduler.Default);

    /// <summary>
    /// The path as the server reads it: the account's home for an empty path. Under an absolute root the
    /// pane hands on paths without their leading slash, so they are read from the top.
    /// </summary>
    private string ServerPath(string path) => _absoluteRoot && !path.StartsWith('/') ? "/" + path : path.Length == 0 ? "." : path;

    /// <summary>
    /// Used only in messages and descriptions; the path itself is passed on unchanged.
    /// </summary>
    private static string Shown(string path) => path.Length == 0 ? "the home folder" : path;

    private static string RequireItemPath(string path, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(path, parameterName);
        // "a/b/" becomes "a/b"; a lone "/" is kept as it is because its length is 1 and is then
        // refused, while "//" trims to "" and is refused too.
        var trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        return trimmed.Length == 0 || trimmed == "/"
            ? throw new ArgumentException("A path naming an item is required; the root is not an item.", parameterName)
            : trimmed;
    }

    /// <summary>
    /// "" and "x" give "x", "/" and "x" give "/x", and "docs" and "x" give "docs/x".
    /// </summary>
    internal static string Join(string folder, string name) =>
        folder.Length == 0 ? name : folder.EndsWith('/') ? folder + name : folder + "/" + name;

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        // "a" has the parent "", "/a" has "/", and "a/b/c" has "a/b".
        return slash < 0 ? string.Empty : slash == 0 ? "/" : path[..slash];
    }

    private static string NameOf(string path)
    {
        var slash = path.LastIndexOf('/');
        // "a/b/c" gives "c"; a path without a slash is its own name.
        return slash < 0 ? path : path[(slash + 1)..];
    }

    /// <summary>
    /// SpecifyKind keeps the clock reading and only labels it UTC, so the result has a zero offset.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Only an OperationCanceledException while the token itself is cancelled counts; one from a
    /// timeout with the token still live is treated as a failure.
    /// </summary>
    private static bool IsCallersCancellation(Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

    /// <summary>
    /// Used by the operations that throw (listing and metadata), with the same reason and scope
    /// mapping as the result-returning ones.
    /// </summary>
    private static ProviderException Failure(string action, SftpProviderConfig config, Exception exception) =>
        new(SftpErrorMapping.ToErrorReason(exception), Describe(action, config, exception), exception, SftpErrorMapping.ToFailureScope(exception));

    /// <summary>
    /// The message is chosen by the mapped reason; the action text is phrased to follow "could not"
    /// and "to".
    /// </summary>
    private static string Describe(string action, SftpProviderConfig config, Exception exception) => SftpErrorMapping.ToErrorReason(exception) switch
    {
        ErrorReason.NotFound => $"The server at {config.Server} could not {action}: there is no such file or folder.",
        ErrorReason.PermissionDenied => $"The server at {config.Server} did not allow {config.Username} to {action}.",
        ErrorReason.AuthFailure => $"The server at {config.Server} refused to sign {config.Username} in. Check the password or the private key.",
        ErrorReason.NetworkFailure => $"Allalin lost the connection to {config.Server} while trying to {action}: {exception.Message}",
        _ => $"The server at {config.Server} could not {action}: {exception.Message}",
    };

    /// <summary>
    /// Sign-in has its own wording: a network failure points at the host, the port and the network
    /// rather than at an action.
    /// </summary>
    private static string DescribeConnectFailure(SftpProviderConfig config, Exception exception) => SftpErrorMapping.ToErrorReason(exception) switch
    {
        ErrorReason.AuthFailure => $"The server at {config.Server} refused to sign {config.Username} in. Check the password or the private key.",
        ErrorReason.NetworkFailure => $"Allalin could not reach the SFTP server at {config.Server}. Check the host, the port and the network. ({exception.Message})",
        _ => $"Connecting to the SFTP server at {config.Server} failed: {exception.Message}",
    };
}
