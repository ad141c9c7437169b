using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// A provider that presents a folder on this computer as though it were one more
/// place to keep files, so a pane can be told apart from a remote server only by looking,
/// never by the way it is operated. A pane speaks only in the slash-separated virtual
/// paths that the protocol uses, and translating one of those into a real path is done
/// here and nowhere else.
/// </summary>
public sealed partial class LocalFileSystemProvider : ICloudProvider
{
    /// <summary>
    /// What a deletion that met a folder still holding items says, because removing one is
    /// refused rather than allowed to take every item beneath it along. A property rather
    /// than a constant, so the words are resolved as they are read and so change with the
    /// selected <see cref="System.Globalization.CultureInfo"/>.
    /// </summary>
    public static string FolderIsNotEmptyText => Localized.Of("That folder still holds items, so it was not deleted. Delete what is inside it first.");

    private const string TemporarySuffix = ".allalin-copy";

    /// <summary>The buffer every read and write of a file here goes through.</summary>
    private const int CopyBufferBytes = 81920;

    /// <summary>
    /// What a folder on this computer can do: continue a download part way through, rename a folder,
    /// copy or move an item without the bytes leaving the folder, and keep a folder that is empty.
    /// </summary>
    private static readonly CapabilityFlag[] Supported =
    [
        CapabilityFlag.ResumableDownload,
        CapabilityFlag.DirectoryRename,
        CapabilityFlag.ServerSideCopy,
        CapabilityFlag.ServerSideMove,
        CapabilityFlag.Folders,
    ];

    private readonly string _root;

    private readonly ProviderLifetime _lifetime = new ProviderLifetime(nameof(LocalFileSystemProvider));

    private ProviderSession? _session;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalFileSystemProvider"/> class over a
    /// folder that is not examined until connection, so describing the place need not wait
    /// on it.
    /// </summary>
    /// <param name="rootFolderPath">
    /// The folder whose contents this provider presents and which is the outermost beyond
    /// which no path may escape.
    /// </param>
    public LocalFileSystemProvider(string rootFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolderPath);
        // Made absolute once here, so every later prefix comparison against the root compares like
        // with like.
        _root = Path.GetFullPath(rootFolderPath.Trim());
    }

    /// <summary>
    /// Gets the folder whose contents this provider presents, as an absolute path so that a
    /// comparison between it and a candidate cannot be defeated by one spelling the same
    /// place as <c>/tmp/x/../x</c>.
    /// </summary>
    public string RootFolderPath
    {
        get { return _root; }
    }

    /// <summary>
    /// Turns backslashes into slashes and removes the blanks and slashes around a path, so
    /// "folder/", " folder " and "folder" name the same item. The separator used on the wire
    /// is the slash.
    /// </summary>
    /// <param name="path">The path as given, possibly <see langword="null"/>.</param>
    /// <returns>The path the provider compares and reports, with the slash as the separator.</returns>
    public static string NormalizeVirtualPath(string? path)
    {
        // For example, " \a\b/ " becomes "a/b". A null, blank or all-slash path becomes empty,
        // which names the root.
        return (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
    }

    /// <summary>
    /// Works out where an item with the specified virtual path lives on this computer.
    /// </summary>
    /// <param name="virtualPath">The protocol path, relative to this provider's folder.</param>
    /// <returns>The local path of that item, in this platform's own shape.</returns>
    public string ToLocalPath(string virtualPath)
    {
        return ResolveUnder(_root, virtualPath);
    }

    /// <summary>
    /// Combines a protocol path with a folder and refuses a result that escapes the folder,
    /// so a pane can never be led outside the folder it is showing.
    /// </summary>
    /// <param name="rootFolderPath">The folder within which the path must stay.</param>
    /// <param name="virtualPath">The protocol path to resolve.</param>
    /// <returns>The absolute local path the virtual path names.</returns>
    /// <exception cref="ProviderException">The path resolved outside the folder.</exception>
    public static string ResolveUnder(string rootFolderPath, string virtualPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolderPath);
        string root = Path.GetFullPath(rootFolderPath.Trim());
        string normalized = NormalizeVirtualPath(virtualPath);
        // An empty path, once normalized, names the root. That is the only path returned without
        // the prefix check.
        if (normalized.Length == 0)
        {
            return root;
        }

        // GetFullPath folds away "." and ".." before the check, so "a/../../etc" resolves to a
        // place beside the root and is refused, rather than passing a plain text test.
        string candidate = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsUnder(root, candidate))
        {
            throw new ProviderException(
                ErrorReason.PermissionDenied,
                $"\"{virtualPath}\" is outside the folder this pane is showing.",
                scope: FailureScope.Provider);
        }

        return candidate;
    }

    /// <inheritdoc />
    public Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        // From here on the operation's token is used, which also fires when the provider is
        // disposed, not only when the caller's token is cancelled.
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(credentials);
        cancellationToken.ThrowIfCancellationRequested();

        // The folder is examined here rather than when the provider is constructed, so that
        // describing a place need not wait on the disk, while presenting it still fails at the
        // moment a pane asks for it.
        if (!Directory.Exists(_root))
        {
            throw new ProviderException(
                ErrorReason.NotFound,
                $"The folder \"{_root}\" is not on this computer, so there is nothing local to show.");
        }

        // A session exists only after the folder was found, and every other operation checks for
        // it through RequireConnection.
        _session = ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType);
        return Task.FromResult(_session);
    }

    /// <inheritdoc />
    public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        // Checked as the enumeration is read rather than as its method is called: an iterator
        // does nothing until it is consumed, so a guard put inside it would be the last thing a
        // caller saw.
        return _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);
    }

    private async IAsyncEnumerable<StorageItem> ListItemsAsync(
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        RequireConnection();

        string virtualPath = NormalizeVirtualPath(path);
        string local = ToLocalPath(virtualPath);
        if (!Directory.Exists(local))
        {
            // Thrown as the listing is read, since nothing in an iterator runs until the caller
            // starts consuming it.
            throw new DirectoryNotFoundException($"\"{virtualPath}\" is no longer on this computer.");
        }

        // Folders are all listed before files, each group in the order the file system gives.
        foreach (FileSystemInfo system in Entries(local, files: false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return StorageItem.CreateFolder(
                Join(virtualPath, system.Name),
                system.Name,
                new DateTimeOffset?(Utc(system.LastWriteTimeUtc)));
        }

        foreach (FileSystemInfo system in Entries(local, files: true))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // EnumerateFiles yields only FileInfo, so this cast cannot fail.
            FileInfo file = (FileInfo)system;
            yield return StorageItem.CreateFile(
                Join(virtualPath, file.Name),
                file.Name,
                LengthOf(file),
                new DateTimeOffset?(Utc(file.LastWriteTimeUtc)));
        }

        // The only await in the method. It gives the async iterator an await without changing what
        // it yields.
        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<TransferResult> UploadAsync(
        Stream source,
        string destinationPath,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(source);
        RequireConnection();

        // "Upload" into a folder is a copy onto this computer, which is the whole point of the
        // provider: the operation a transfer performs is one the app cannot tell apart from the
        // same operation performed against a server.
        string local = RequireItemPath(destinationPath);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // FileMode.Create truncates an existing file, so an upload replaces the destination
            // outright.
            await using FileStream destination = new FileStream(
                local,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                CopyBufferBytes,
                useAsync: true);
            // The total is the number of bytes left from the stream's current position when it can
            // seek, and null otherwise.
            long copied = await CopyAsync(source, destination, KnownLengthOf(source), progress, cancellationToken);
            return TransferResult.Completed(copied);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Reported rather than thrown, the same way a failed download is reported.
            return TransferResult.Failed(ReasonFor(exception), Describe(exception, local));
        }
    }

    /// <inheritdoc />
    public async Task<TransferResult> DownloadAsync(
        string sourcePath,
        Stream destination,
        long startOffset = 0,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        RequireConnection();

        string local = RequireItemPath(sourcePath);
        try
        {
            // FileShare.ReadWrite lets the file be downloaded while another program still has it
            // open for writing.
            await using FileStream source = new FileStream(
                local,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                CopyBufferBytes,
                useAsync: true);
            // An offset equal to the length is accepted and copies zero bytes. Only an offset past
            // the end is refused.
            if (startOffset > source.Length)
            {
                return TransferResult.Failed(
                    ErrorReason.Unknown,
                    $"\"{sourcePath}\" is shorter than the {startOffset} bytes already copied, so it cannot be continued.");
            }

            source.Seek(startOffset, SeekOrigin.Begin);
            // The total reported is what remains after the offset. For example, a 1000-byte file
            // resumed at 400 reports a total of 600.
            long copied = await CopyAsync(source, destination, source.Length - startOffset, progress, cancellationToken);
            await destination.FlushAsync(cancellationToken);
            return TransferResult.Completed(copied);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return TransferResult.Failed(ReasonFor(exception), Describe(exception, local));
        }
    }

    /// <inheritdoc />
    public Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        RequireConnection();
        cancellationToken.ThrowIfCancellationRequested();

        string local = RequireItemPath(path);
        try
        {
            if (Directory.Exists(local))
            {
                // Only the first entry is read, so deciding whether a folder is empty does not
                // walk everything inside it.
                if (Directory.EnumerateFileSystemEntries(local).GetEnumerator().MoveNext())
                {
                    // A folder that still holds items is refused rather than removed with
                    // everything inside it.
                    return Task.FromResult(Result.Failure(ErrorReason.Unknown, FolderIsNotEmptyText));
                }

                Directory.Delete(local);
            }
            else
            {
                // File.Delete does nothing when no file exists, so deleting an item that is
                // already gone succeeds.
                File.Delete(local);
            }

            return Task.FromResult(Result.Success());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Result.Failure(ReasonFor(exception), Describe(exception, local)));
        }
    }

    /// <inheritdoc />
    public Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        RequireConnection();
        cancellationToken.ThrowIfCancellationRequested();

        string from = RequireItemPath(sourcePath);
        string to = RequireItemPath(destinationPath);
        // Compared exactly, so a move between two casings of one name on a case-insensitive
        // system is carried out as a rename rather than counted as a move onto itself.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            // A move onto itself moves nothing and needs nothing, which is what the contract
            // promises rather than an error.
            return Task.FromResult(Result.Success());
        }

        try
        {
            // A missing parent folder of the destination is created first, so a move into a new
            // subfolder works.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (Directory.Exists(from))
            {
                // Directory.Move refuses to replace anything at the destination, whereas a file
                // already there is replaced below.
                Directory.Move(from, to);
            }
            else
            {
                // A file already at the destination is replaced. A folder at the destination makes
                // Directory.Move above throw, and that is reported as a failure.
                File.Move(from, to, overwrite: true);
            }

            return Task.FromResult(Result.Success());
        }
        catch (FileNotFoundException exception)
        {
            return Task.FromResult(Result.Failure(ErrorReason.NotFound, Describe(exception, from)));
        }
        catch (DirectoryNotFoundException exception)
        {
            return Task.FromResult(Result.Failure(ErrorReason.NotFound, Describe(exception, from)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Result.Failure(ReasonFor(exception), Describe(exception, from)));
        }
    }

    /// <inheritdoc />
    public async Task<CopyResult> CopyAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite,
        CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        RequireConnection();
        cancellationToken.ThrowIfCancellationRequested();

        // A copy onto itself would open the same file once to read and once to write, so it is
        // refused as a request the caller got wrong.
        string from = RequireItemPath(sourcePath);
        string to = RequireItemPath(destinationPath);
        if (string.Equals(from, to, PathComparison))
        {
            throw new ArgumentException("A file cannot be copied onto itself; choose a different destination.", nameof(destinationPath));
        }

        if (Directory.Exists(from))
        {
            return CopyResult.Failed(ErrorReason.NotFound, ProviderCopy.SourceIsAFolderText(sourcePath));
        }

        if (!File.Exists(from))
        {
            return CopyResult.Failed(ErrorReason.NotFound, ProviderCopy.SourceMissingText(sourcePath));
        }

        if (Directory.Exists(to))
        {
            return CopyResult.Failed(ErrorReason.PermissionDenied, ProviderCopy.FolderInTheWayText(destinationPath));
        }

        // Checked before anything is written rather than left to the final rename.
        if (!overwrite && File.Exists(to))
        {
            return CopyResult.DestinationExists();
        }

        // The copy is built beside its destination and only then put in its place, so a copy
        // stopped part way never leaves a half-written file under the destination's name.
        //
        // The name carries a hidden mark and a random part and opens exclusively, so two copies
        // into the same folder at once cannot share one half-built file.
        string directory = Path.GetDirectoryName(to)!;
        string temporary = Path.Combine(
            directory,
            $".{Path.GetFileName(to)}.{Guid.NewGuid().ToString("N")[..8]}{TemporarySuffix}");
        bool placed = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // The source's modification time is read before it is opened, so the copy can be
            // given the same time.
            DateTime modified = File.GetLastWriteTimeUtc(from);
            // FileShare.Read lets others keep reading the source but stops them writing to it
            // while it is copied.
            await using FileStream source = new FileStream(
                from,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                CopyBufferBytes,
                useAsync: true);
            // CreateNew fails instead of truncating if that name somehow already exists, so a file
            // this copy did not create is never written over.
            await using FileStream destination = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferBytes,
                useAsync: true);
            long copied = await CopyAsync(
                source,
                destination,
                KnownLengthOf(source),
                progress: null,
                cancellationToken).ConfigureAwait(false);
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

            // The copy keeps the source's modification time.
            File.SetLastWriteTimeUtc(temporary, modified);

            // Checked once more now that the work is done, because a file may have appeared at
            // the destination while the copy ran. The window between this check and the rename
            // is kept small rather than claimed as absent.
            if (!overwrite && File.Exists(to))
            {
                return CopyResult.DestinationExists();
            }

            // With overwrite false, this rename fails when a file appeared after the check above.
            // The IOException filter below turns that failure into DestinationExists.
            File.Move(temporary, to, overwrite);
            // Set only after the rename succeeds, so the cleanup below never deletes a file that
            // now sits under the destination's name.
            placed = true;
            return CopyResult.Copied(serverSide: true, bytesCopied: copied);
        }
        catch (FileNotFoundException exception)
        {
            return CopyResult.Failed(ErrorReason.NotFound, Describe(exception, from));
        }
        catch (DirectoryNotFoundException exception)
        {
            return CopyResult.Failed(ErrorReason.NotFound, Describe(exception, from));
        }
        catch (IOException) when (!overwrite && File.Exists(to))
        {
            // Something else created the destination between the check above and the rename.
            return CopyResult.DestinationExists();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return CopyResult.Failed(ReasonFor(exception), Describe(exception, from));
        }
        finally
        {
            if (!placed)
            {
                // A copy that did not finish leaves no part of itself behind. Best effort: the
                // reason the copy stopped is the thing reported.
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <inheritdoc />
    public Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        RequireConnection();
        cancellationToken.ThrowIfCancellationRequested();

        string local = RequireItemPath(path);
        try
        {
            if (Directory.Exists(local))
            {
                // Already there is the outcome the caller wanted rather than a failure to report:
                // this is what makes creating a folder safe to issue more than once.
                return Task.FromResult(FolderCreationResult.AlreadyExists());
            }

            if (File.Exists(local))
            {
                return Task.FromResult(FolderCreationResult.Failed(
                    ErrorReason.Unknown,
                    Localized.Format("A file named \"{0}\" is already there, so a folder cannot be created.", Path.GetFileName(local))));
            }

            // CreateDirectory also creates every folder the path passes through that is not there
            // yet.
            Directory.CreateDirectory(local);
            return Task.FromResult(FolderCreationResult.Created());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(FolderCreationResult.Failed(ReasonFor(exception), Describe(exception, local)));
        }
    }

    /// <inheritdoc />
    public Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
    {
        using ProviderOperation operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        RequireConnection();
        cancellationToken.ThrowIfCancellationRequested();

        string virtualPath = NormalizeVirtualPath(path);
        string local = RequireItemPath(path);
        // Directories are looked for first, so a path naming a folder is reported as one.
        if (Directory.Exists(local))
        {
            DirectoryInfo directory = new DirectoryInfo(local);
            return Task.FromResult(new StorageItemMetadata(
                virtualPath,
                directory.Name,
                StorageItemKind.Folder,
                new long?(),
                new DateTimeOffset?(Utc(directory.LastWriteTimeUtc)),
                new DateTimeOffset?(Utc(directory.CreationTimeUtc)),
                ContentType: null));
        }

        FileInfo file = new FileInfo(local);
        if (!file.Exists)
        {
            // A path that is neither a folder nor a file is thrown rather than returned as a
            // result, unlike the other operations.
            throw new FileNotFoundException($"\"{virtualPath}\" is not on this computer.", local);
        }

        return Task.FromResult(new StorageItemMetadata(
            virtualPath,
            file.Name,
            StorageItemKind.File,
            new long?(file.Length),
            new DateTimeOffset?(Utc(file.LastWriteTimeUtc)),
            new DateTimeOffset?(Utc(file.CreationTimeUtc)),
            ContentType: null));
    }

    /// <inheritdoc />
    public bool SupportsCapability(CapabilityFlag capability)
    {
        // A capability counts as supported only if it appears in the Supported list.
        return Array.IndexOf(Supported, capability) >= 0;
    }

    /// <summary>
    /// Linux and FreeBSD file names are case-sensitive, so there "A.txt" and "a.txt" are different
    /// items. Elsewhere they are compared ignoring case, so a differently cased spelling of the
    /// root is not taken for a way out of it.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD()
        ? StringComparison.Ordinal
        : StringComparison.OrdinalIgnoreCase;

    private static string Join(string folder, string name)
    {
        // For example, Join("", "a") gives "a", while Join("docs", "a") gives "docs/a", so items
        // at the root carry no leading slash.
        return folder.Length == 0 ? name : folder + "/" + name;
    }

    private static DateTimeOffset Utc(DateTime value)
    {
        // The values passed in come from the *Utc properties, so marking them as UTC gives an
        // offset of zero instead of converting them as local time.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    private static long? LengthOf(FileInfo file)
    {
        // A file that cannot be measured reports no length rather than failing the whole
        // listing.
        try
        {
            return file.Length;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static long? KnownLengthOf(Stream stream)
    {
        // The length still to be read when the stream can tell it, and unknown otherwise.
        try
        {
            // Reading Length can throw on some streams even after CanSeek is checked, hence the
            // catch.
            return stream.CanSeek ? stream.Length - stream.Position : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    private static ErrorReason ReasonFor(Exception exception)
    {
        // Only a permission failure gets a specific reason. Every other I/O failure is Unknown.
        return exception is UnauthorizedAccessException ? ErrorReason.PermissionDenied : ErrorReason.Unknown;
    }

    private static string Describe(Exception exception, string local)
    {
        return $"\"{local}\" could not be used: {exception.Message}";
    }

    /// <summary>
    /// The entries directly inside a folder, either its files or its folders, read one at a
    /// time rather than gathered first. A failure part way through a walk ends it at that
    /// point rather than failing the whole listing.
    /// </summary>
    /// <param name="local">The folder to walk.</param>
    /// <param name="files">Whether to report files or the folders.</param>
    /// <returns>The entries asked for, lazily.</returns>
    private static IEnumerable<FileSystemInfo> Entries(string local, bool files)
    {
        IEnumerable<FileSystemInfo> entries;
        try
        {
            DirectoryInfo directory = new DirectoryInfo(local);

            // Asked for one grouping at a time, so a folder with many files need not be walked
            // for its folders as well.
            entries = files
                ? directory.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                : directory.EnumerateDirectories("*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be opened lists as empty here instead of throwing.
            yield break;
        }

        using IEnumerator<FileSystemInfo> walker = entries.GetEnumerator();
        while (true)
        {
            try
            {
                if (!walker.MoveNext())
                {
                    yield break;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An error partway through ends the walk, so items already yielded are kept.
                yield break;
            }

            yield return walker.Current;
        }
    }

    private static async Task<long> CopyAsync(
        Stream source,
        Stream destination,
        long? total,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[CopyBufferBytes];
        long copied = 0;
        // A zero report goes out first, so a listener learns the total even for an empty source.
        progress?.Report(new TransferProgress(0, total));
        while (true)
        {
            // A read of zero bytes is the only end condition. A short read just means fewer bytes
            // this round.
            int read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            progress?.Report(new TransferProgress(copied, total));
        }

        return copied;
    }

    private bool IsUnderRoot(string candidate)
    {
        return IsUnder(_root, candidate);
    }

    private static bool IsUnder(string root, string candidate)
    {
        // The root itself counts as under the root, which is the one candidate the prefix test
        // below would reject.
        if (string.Equals(candidate, root, PathComparison))
        {
            return true;
        }

        // A drive root such as "C:\" already ends with the separator, so appending another would
        // give "C:\\" and no candidate would ever start with it.
        string start = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // The separator appended above is what stops a sibling from passing as a child: with root
        // "/data/a", the candidate "/data/ab" fails because it does not start with "/data/a/",
        // though it does start with "/data/a".
        return candidate.StartsWith(start, PathComparison);
    }

    private string RequireItemPath(string path)
    {
        string virtualPath = NormalizeVirtualPath(path);
        // Only the root normalizes to empty, so this keeps delete, move, copy and folder creation
        // from ever acting on the root itself.
        if (virtualPath.Length == 0)
        {
            throw new ArgumentException("That path names no item.", nameof(path));
        }

        return ToLocalPath(virtualPath);
    }

    /// <inheritdoc />
    public bool IsDisposed => _lifetime.IsDisposed;

    /// <inheritdoc />
    public ValueTask DisposeAsync() => new ValueTask(_lifetime.DisposeAsync(() => _session = null));

    /// <inheritdoc />
    public void Dispose() => _lifetime.Dispose(() => _session = null);

    private void RequireConnection()
    {
        _lifetime.ThrowIfDisposed();
        // Dispose clears the session, so a disposed provider fails here even if ThrowIfDisposed
        // above were bypassed.
        if (_session is null)
        {
            throw new InvalidOperationException("ConnectAsync must be called before this local folder can be read.");
        }
    }
}
