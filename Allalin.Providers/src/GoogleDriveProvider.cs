using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>Connects Allalin to a Google Drive.</summary>
/// <remarks>
/// <para>
/// Google Drive is not a file system. An item does not have a path, and two items can share a name.
/// The Drive API identifies an item by an opaque ID, while Allalin addresses it by a path.
/// </para>
/// <para>
/// So a path is resolved by walking it one segment at a time against the <c>parents</c> edge, and
/// the folder IDs found on the way there are remembered. They are a cache, not a commitment: the
/// memory under a path is forgotten when that path is deleted, moved or created again.
/// </para>
/// <para>
/// A folder's <c>size</c> is not reported, so a folder comes back with an unknown size
/// (<see langword="null"/>), not zero, which would read as an empty file.
/// </para>
/// <para>
/// An upload to a name the folder already holds replaces that copy rather than storing a second
/// item beside it, and a move onto a file trashes that file first, so a path keeps naming one item.
/// </para>
/// </remarks>
public sealed partial class GoogleDriveProvider : OAuthDriveProvider
{
    /// <summary>Drive's v3 API.</summary>
    internal const string ApiBase = "https://www.googleapis.com/drive/v3/";

    /// <summary>Where Drive takes file contents.</summary>
    internal const string UploadBase = "https://www.googleapis.com/upload/drive/v3/files";

    /// <summary>The type Drive gives a folder.</summary>
    internal const string FolderMimeType = "application/vnd.google-apps.folder";

    /// <summary>The types of Docs, Sheets, Slides and the other files Drive keeps in its own formats.</summary>
    internal const string WorkspaceMimePrefix = "application/vnd.google-apps.";

    /// <summary>The ids of the folders found so far, by path.</summary>
    private readonly Dictionary<string, string> _folderIds = new(StringComparer.Ordinal);

    public GoogleDriveProvider() : this(null, null, null, 8 * 1024 * 1024, null) { }

    public GoogleDriveProvider(
        HttpMessageHandler? handler,
        TimeProvider? timeProvider = null,
        int? pageSize = null,
        int uploadChunkBytes = 8 * 1024 * 1024,
        OAuthTimeouts? timeouts = null)
        : base(ProviderType.GoogleDrive, OAuthServices.GoogleDrive, handler, timeProvider, pageSize, uploadChunkBytes, timeouts)
    {
    }

    /// <summary>Puts a name inside the quotes Drive's query language uses.</summary>
    public static string QuoteName(string name) => "'" + name.Replace(@"\", @"\\").Replace("'", @"\'") + "'";

    protected override async IAsyncEnumerable<StorageItem> ListItemsAsync(string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var session = Session;
        ArgumentNullException.ThrowIfNull(path);
        var folder = Normalize(path);
        var folderId = await FetchListingPageAsync(cancel => ResolveListingFolderAsync(session, folder, cancel), cancellationToken).ConfigureAwait(false);

        if (folderId is null)
        {
            yield break;
        }

        string? token = null;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageToken = token;

            var page = await FetchListingPageAsync(cancel => FetchPageAsync(session, folder, folderId, pageToken, cancel), cancellationToken).ConfigureAwait(false);

            foreach (var item in page.Entries)
            {
                yield return item;
            }

            token = page.Next;
        }
        while (token is not null);
    }

    internal override async Task VerifyAccountAsync(OAuthSession session, CancellationToken cancellationToken)
    {
        using var response = await session.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, ApiBase + "about?fields=user(emailAddress)"), cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    internal override async Task<long> UploadCoreAsync(OAuthSession session, Stream source,
        string path, CumulativeProgressReporter reporter, CancellationToken cancellationToken)
    {
        var parentId = await EnsureFolderAsync(session, ParentOf(path), cancellationToken).ConfigureAwait(false);
        var name = NameOf(path);
        var existing = await FindChildAsync(session, parentId, name, cancellationToken).ConfigureAwait(false);

        if (existing is { IsFolder: true })
        {
            throw new DriveRefusalException(ErrorReason.Unknown, "Google Drive already has a folder at '" + path + "', so a file cannot be uploaded there.");
        }

        // The name and the parent are fixed when the session is opened, so the session names the
        // copy this upload is replacing and a retry cannot create a second one beside it.
        var sessionUri = await StartResumableAsync(session, parentId, name, existing?.Id, "id", cancellationToken).ConfigureAwait(false);
        var total = RemainingLengthOf(source);
        var buffer = new byte[UploadChunkBytes];
        var offset = 0L;

        while (true)
        {
            var read = await FillAsync(source, buffer, cancellationToken).ConfigureAwait(false);
            // A read shorter than the buffer marks the last chunk even when the total is unknown,
            // and a known total ends it once the bytes sent reach it, so a source that ends
            // exactly on a chunk boundary still closes the upload.
            var last = read < buffer.Length || total is { } length && offset + read >= length;
            var from = offset;
            var count = read;

            using var response = await session.SendAsync(() =>
            {
                // The request is built inside the delegate, so a resend by the session builds it
                // again over the same buffer slice; count and from are copied first so that the
                // delegate does not read the loop's changing offset.
                var content = new ByteArrayContent(buffer, 0, count);
                // An empty final chunk sends only the offset; an intermediate chunk states the
                // total only when it is known; the last chunk declares the total as the end of
                // this chunk. For example, 8 MiB chunks of a 20 MiB file end with bytes
                // 16777216-20971519/20971520.
                content.Headers.ContentRange = count == 0
                    ? new ContentRangeHeaderValue(from)
                    : !last
                        ? total is { } size
                            ? new ContentRangeHeaderValue(from, from + count - 1, size)
                            : new ContentRangeHeaderValue(from, from + count - 1)
                        : new ContentRangeHeaderValue(from, from + count - 1, from + count);
                return new HttpRequestMessage(HttpMethod.Put, sessionUri) { Content = content };
            }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            // The offset moves forward only by what was read here, not by Drive's Range reply, so
            // this path assumes Drive kept every byte it was sent.
            offset += read;
            reporter.Report(offset);

            // 308 means Drive wants more bytes; after the last chunk that is a contradiction
            // rather than a reason to loop.
            if (response.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                if (last)
                {
                    throw new DriveRefusalException(ErrorReason.NetworkFailure, $"Google Drive asked for more of '{path}' after all {offset} bytes had been sent.");
                }

                continue;
            }

            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            return offset;
        }
    }

    // ---- a session that survives the process ------------------------------------------------

    internal override string UploadSessionKind => "gdrive-resumable";

    internal override bool IsUsableHandle(string handle) => IsHttpsUrl(handle);

    internal override async Task<long> UploadInSessionCoreAsync(OAuthSession session, ResumableUploadSource source,
        string path, DriveUploadSession? stored, IUploadSessionJournal journal,
        CumulativeProgressReporter reporter, CancellationToken cancellationToken)
    {
        var parentId = await EnsureFolderAsync(session, ParentOf(path), cancellationToken).ConfigureAwait(false);
        var name = NameOf(path);
        var existing = await FindChildAsync(session, parentId, name, cancellationToken).ConfigureAwait(false);

        if (existing is { IsFolder: true })
        {
            throw new DriveRefusalException(ErrorReason.Unknown, "Google Drive already has a folder at '" + path + "', so a file cannot be uploaded there.");
        }

        var attempt = 0;

        while (true)
        {
            long offset = 0;

            if (stored is not null)
            {
                var status = await QuerySessionAsync(session, new Uri(stored.Handle), source.Length, cancellationToken).ConfigureAwait(false);

                if (status.Finished is { } done)
                {
                    // The file is already there; only its durable copy of the session stood in the way.
                    return await FinishSessionAsync(source, path, done, journal, cancellationToken).ConfigureAwait(false);
                }

                // A session opened against a different existing copy would replace the wrong item,
                // or none, so it is dropped and a new one is opened for what the path names now.
                if (status.Gone || !string.Equals(stored.TargetId, existing?.Id, StringComparison.Ordinal))
                {
                    if (!status.Gone)
                    {
                        // Only a live session is cancelled; a gone one has nothing left to delete.
                        await AbandonQuietlyAsync(session, stored).ConfigureAwait(false);
                    }

                    // CancellationToken.None keeps the journal from being left pointing at a
                    // dropped session when the caller cancels partway.
                    await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                    stored = null;
                }
                else
                {
                    offset = status.Received;
                }
            }

            if (stored is null)
            {
                // The first pass and one restart after a dropped session may open sessions; a
                // session dropped after that is reported as expired instead of looping for ever.
                if (attempt > 1)
                {
                    throw new DriveRefusalException(ErrorReason.NetworkFailure, SessionExpiredText(path));
                }

                var sessionUri = await StartResumableAsync(session, parentId, name, existing?.Id, "id,size,md5Checksum", cancellationToken).ConfigureAwait(false);
                stored = new DriveUploadSession(UploadSessionKind, path, sessionUri.AbsoluteUri,
                    source.Length, source.Version, existing?.Id);

                // A source that cannot be resumed is not journalled, because a later run could not
                // reopen the same bytes to continue it.
                if (source.CanBeResumed)
                {
                    await journal.SaveAsync(UploadSessionStates.Write(stored), CancellationToken.None).ConfigureAwait(false);
                }
            }

            reporter.Report(offset);
            var finished = await SendSessionAsync(session, stored, source, path, offset, journal, reporter, cancellationToken).ConfigureAwait(false);

            if (finished is not null)
            {
                return await FinishSessionAsync(source, path, finished, journal, cancellationToken).ConfigureAwait(false);
            }

            // Drive has dropped these bytes, so the journal cannot stand in the way of
            // the next attempt and there are bytes left to send it.
            stored = null;
            attempt++;
        }
    }

    internal override async Task AbandonSessionCoreAsync(OAuthSession session, DriveUploadSession stored, CancellationToken cancellationToken)
    {
        using var response = await session.SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, stored.Handle), cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        // 499, 410 and 404 all say the session is already gone, which is what was wanted.
        if (response.IsSuccessStatusCode || response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone or (HttpStatusCode)499)
        {
            return;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>
    /// The finished file, or <see langword="null"/> when Drive has dropped the session.</returns>
    private async Task<SessionFile?> SendSessionAsync(OAuthSession session, DriveUploadSession stored,
        ResumableUploadSource source, string path, long offset,
        IUploadSessionJournal journal, CumulativeProgressReporter reporter, CancellationToken cancellationToken)
    {
        var sessionUri = new Uri(stored.Handle);
        var length = source.Length;
        var reader = new SessionReader(source, UploadChunkBytes);

        await using (reader.ConfigureAwait(false))
        {
            while (true)
            {
                var at = offset;
                // Once the offset reaches the length, an empty PUT asks Drive to finalise with the
                // total it already has.
                var count = at >= length ? 0 : await reader.ReadAtAsync(at, cancellationToken).ConfigureAwait(false);
                var from = at;

                // A file that has changed since the session was opened must not be finished under
                // it, so the source is checked once the last chunk is reached.
                if (from + count >= length && source.CanBeResumed && !await source.IsUnchangedAsync(cancellationToken).ConfigureAwait(false))
                {
                    await AbandonQuietlyAsync(session, stored).ConfigureAwait(false);
                    await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                    throw new DriveRefusalException(ErrorReason.NetworkFailure, "The file changed on this computer while it was being uploaded, so the upload will start over.");
                }

                using var response = await session.SendAsync(() =>
                {
                    var content = new ByteArrayContent(reader.Buffer, 0, count);
                    // Every chunk states the full length, because a resumable source always knows
                    // its size. For a 10-byte file sent as 0-5, the ranges are 0-5/10 and then
                    // 6-9/10.
                    content.Headers.ContentRange = count == 0
                        ? new ContentRangeHeaderValue(length)
                        : new ContentRangeHeaderValue(from, from + count - 1, length);
                    return new HttpRequestMessage(HttpMethod.Put, sessionUri) { Content = content };
                }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.PermanentRedirect)
                {
                    // Drive's Range reply, not the amount just sent, decides the next offset, so
                    // bytes it did not keep are sent again.
                    var received = ReceivedFrom(response);
                    if (received >= length)
                    {
                        throw new DriveRefusalException(ErrorReason.NetworkFailure, $"Google Drive asked for more of '{path}' after all {length} bytes had been sent.");
                    }

                    offset = received;
                    reporter.Report(offset);
                    continue;
                }

                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    // The journal is what kept this handle alive, and the handle is being thrown
                    // away, so it must not outlive it: a later start would reattach to a dead URL
                    // and never get as far as opening a session of its own.
                    await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                    return null;
                }

                await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
                return await SessionFile.ReadAsync(response, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <returns>How much of the file Drive already holds, or that it has dropped the session.</returns>
    private async Task<SessionStatus> QuerySessionAsync(OAuthSession session, Uri sessionUri, long length, CancellationToken cancellationToken)
    {
        using var response = await session.SendAsync(() =>
        {
            var content = new ByteArrayContent([]);
            content.Headers.ContentRange = new ContentRangeHeaderValue(length);
            return new HttpRequestMessage(HttpMethod.Put, sessionUri) { Content = content };
        }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return new SessionStatus(Gone: true, 0, null);
        }

        if (response.StatusCode == HttpStatusCode.PermanentRedirect)
        {
            return new SessionStatus(Gone: false, ReceivedFrom(response), null);
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var finished = await SessionFile.ReadAsync(response, cancellationToken).ConfigureAwait(false);
        // A finished session has received everything, so the received count is the full length.
        return new SessionStatus(Gone: false, length, finished);
    }

    /// <summary>The file Drive has finished, checked against what was meant to be sent.</summary>
    private static async Task<long> FinishSessionAsync(ResumableUploadSource source, string path,
        SessionFile file, IUploadSessionJournal journal, CancellationToken cancellationToken)
    {
        // The journal is cleared before the checks, so a mismatch starts a fresh upload next time
        // instead of reattaching to a session that is already finished.
        await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);

        // A missing size or checksum is not treated as a mismatch; only a value that Drive reports
        // and that differs fails the upload.
        if (file.Size is { } size && size != source.Length)
        {
            throw new DriveRefusalException(ErrorReason.NetworkFailure, ChecksumMismatchText);
        }

        if (file.Md5 is { } expected)
        {
            // The hash is taken over the source again from byte 0, because a resumed upload never
            // saw the bytes sent by an earlier run.
            await using var reread = await source.OpenRangeAsync(0, source.Length, cancellationToken).ConfigureAwait(false);
            var hash = Convert.ToHexStringLower(await MD5.HashDataAsync(reread, cancellationToken).ConfigureAwait(false));

            if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new DriveRefusalException(ErrorReason.NetworkFailure, ChecksumMismatchText);
            }
        }

        return source.Length;
    }

    /// <summary>How far Drive has got with a session, or that it has let it go.</summary>
    private readonly record struct SessionStatus(bool Gone, long Received, SessionFile? Finished);

    /// <summary>The finished <c>files</c> resource.</summary>
    private sealed record SessionFile(long? Size, string? Md5)
    {
        public static async Task<SessionFile> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            try
            {
                using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                // A reply that is not a JSON object, or that will not parse, gives a file with no
                // size and no hash, which skips both checks.
                return document.RootElement.ValueKind == JsonValueKind.Object
                    ? new SessionFile(ParseSize(document.RootElement, "size"), StringOf(document.RootElement, "md5Checksum"))
                    : new SessionFile(null, null);
            }
            catch (JsonException)
            {
                return new SessionFile(null, null);
            }
        }
    }

    /// <summary>The bytes Drive holds, read from the <c>Range</c> header of its reply.</summary>
    private static long ReceivedFrom(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Range", out var values))
        {
            return 0;
        }

        var range = values.FirstOrDefault() ?? string.Empty;
        // The last dash splits a value such as bytes=0-1048575, which ends at byte 1048575 and so
        // means 1048576 bytes are held.
        var separator = range.LastIndexOf('-');

        // With no Range header Drive holds nothing, so the upload restarts at byte 0.
        return separator >= 0 && long.TryParse(range[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var last)
            ? last + 1
            : 0;
    }

    // ---- download ---------------------------------------------------------------------------

    internal override async Task<HttpResponseMessage?> OpenDownloadAsync(OAuthSession session, string path, long startOffset, CancellationToken cancellationToken)
    {
        var file = await ResolveAsync(session, path, cancellationToken).ConfigureAwait(false);

        if (file is null)
        {
            return null;
        }

        if (file.IsFolder)
        {
            throw new DriveRefusalException(ErrorReason.NotFound, "'" + path + "' is a folder on Google Drive, not a file.");
        }

        // The workspace formats have no bytes of their own to send; Drive only renders them
        // through an export. Refusing here, rather than letting alt=media come back empty,
        // says what actually stops the download.
        if (file.MimeType is { } kind && kind.StartsWith(WorkspaceMimePrefix, StringComparison.Ordinal))
        {
            throw new DriveRefusalException(ErrorReason.Unknown, "'" + path + "' is a Google Docs, Sheets or Slides file, which has no bytes of its own to download. Export it from Google Drive instead.");
        }

        return await session.SendAsync(() =>
        {
            // The file ID is escaped because it is placed into the path of the URL.
            var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + "files/" + Uri.EscapeDataString(file.Id) + "?alt=media");

            // An open-ended range resumes from startOffset; zero sends no Range header, so the
            // whole file comes back with 200.
            if (startOffset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(startOffset, null);
            }

            return request;
        }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
    }

    // ---- mutation ---------------------------------------------------------------------------

    internal override async Task DeleteCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        var file = await ResolveAsync(session, path, cancellationToken).ConfigureAwait(false);

        if (file is null)
        {
            return;
        }

        await TrashAsync(session, file.Id, cancellationToken).ConfigureAwait(false);
        // The cache is forgotten only after the trash succeeds, so a failed trash leaves the IDs
        // in place.
        ForgetFoldersUnder(path);
    }

    internal override async Task CreateFolderCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        // Stale IDs under this path are dropped first, so a folder that was recreated elsewhere is
        // looked up again instead of being reused from memory.
        ForgetFoldersUnder(path);
        await EnsureFolderAsync(session, path, cancellationToken).ConfigureAwait(false);
    }

    internal override async Task MoveCoreAsync(OAuthSession session, string from, string to, CancellationToken cancellationToken)
    {
        var moving = await ResolveAsync(session, from, cancellationToken).ConfigureAwait(false)
                     ?? throw new DriveRefusalException(ErrorReason.NotFound, "Google Drive has no item at '" + from + "' to move.");
        var targetParent = await EnsureFolderAsync(session, ParentOf(to), cancellationToken).ConfigureAwait(false);
        var targetName = NameOf(to);
        var occupant = await FindChildAsync(session, targetParent, targetName, cancellationToken).ConfigureAwait(false);

        if (occupant is not null && occupant.Id != moving.Id)
        {
            if (occupant.IsFolder)
            {
                throw new DriveRefusalException(ErrorReason.Unknown, "Google Drive already has a folder at '" + to + "'.");
            }

            // Drive keeps two items with one name in one folder, and a path then cannot say which
            // one a later call meant. The contract replaces instead, and only ever what the path
            // itself named.
            await TrashAsync(session, occupant.Id, cancellationToken).ConfigureAwait(false);
        }

        var uri = new StringBuilder(ApiBase + "files/" + Uri.EscapeDataString(moving.Id) + "?fields=id");
        // An item with no parent reported is renamed in place and not moved.
        var oldParent = moving.ParentId;

        // The parents change only when the target differs; for the same folder the call is a plain
        // rename.
        if (oldParent is not null && oldParent != targetParent)
        {
            uri.Append("&addParents=").Append(Uri.EscapeDataString(targetParent));
            uri.Append("&removeParents=").Append(Uri.EscapeDataString(oldParent));
        }

        var address = uri.ToString();
        var body = JsonSerializer.Serialize(new { name = targetName });

        using var response = await session.SendAsync(() =>
            new HttpRequestMessage(HttpMethod.Patch, address) { Content = new StringContent(body, Encoding.UTF8, "application/json") },
            cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Both the moved folder's own entry and those beneath it are forgotten; the new path is
        // learned again on its next lookup.
        ForgetFoldersUnder(from);
    }

    internal override async Task<StorageItemMetadata?> GetMetadataCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        var file = await ResolveAsync(session, path, cancellationToken).ConfigureAwait(false);
        if (file is null)
        {
            return null;
        }

        // The root has an empty path and so an empty name.
        var name = path.Length == 0 ? string.Empty : NameOf(path);
        return new StorageItemMetadata(path, name, file.IsFolder ? StorageItemKind.Folder : StorageItemKind.File,
            file.IsFolder ? null : file.Size,
            file.ModifiedAt, file.CreatedAt, file.IsFolder ? null : file.MimeType)
        {
            Checksums = file.IsFolder
                ? []
                : ContentChecksum.TryFromHex(ChecksumAlgorithm.Md5, file.Md5) is { } checksum
                    ? [checksum]
                    : [],
        };
    }

    // ---- resolution and the path memory -----------------------------------------------------

    public override IReadOnlyCollection<ChecksumAlgorithm> ChecksumAlgorithms => [ChecksumAlgorithm.Md5];

    protected override void OnDisconnected()
    {
        lock (_folderIds)
        {
            _folderIds.Clear();
        }
    }

    private async Task<string?> ResolveListingFolderAsync(OAuthSession session, string folder, CancellationToken cancellationToken)
    {
        try
        {
            var found = await ResolveAsync(session, folder, cancellationToken).ConfigureAwait(false);
            return found is { IsFolder: true } ? found.Id : null;
        }
        catch (Exception failure) when (!IsCallersCancellation(failure, cancellationToken))
        {
            // The root is shown as "/" in the message, because its normalised path is empty.
            throw Fail("list", folder.Length == 0 ? "/" : folder, failure);
        }
    }

    /// <returns>One page of the folder's children and the token of the next page, if any.</returns>
    private async Task<(IReadOnlyList<StorageItem> Entries, string? Next)> FetchPageAsync(OAuthSession session, string folder,
        string folderId, string? pageToken, CancellationToken cancellationToken)
    {
        try
        {
            var fields = "nextPageToken,files(id,name,mimeType,size,modifiedTime,createdTime,parents,md5Checksum)";
            var address = new StringBuilder(ApiBase)
                .Append("files?q=").Append(Uri.EscapeDataString(QuoteName(folderId) + " in parents and trashed = false"))
                .Append("&fields=").Append(Uri.EscapeDataString(fields))
                .Append("&orderBy=").Append(Uri.EscapeDataString("folder,name"));

            if (PageSize is { } limit)
            {
                address.Append("&pageSize=").Append(limit);
            }

            if (pageToken is not null)
            {
                address.Append("&pageToken=").Append(Uri.EscapeDataString(pageToken));
            }

            var url = address.ToString();
            using var response = await session.SendAsync(() => Listing(new HttpRequestMessage(HttpMethod.Get, url)), cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            var entries = new List<StorageItem>();

            if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in files.EnumerateArray())
                {
                    var file = DriveFile.From(entry);

                    if (file is null)
                    {
                        continue;
                    }

                    var childPath = Join(folder, file.Name);

                    if (file.IsFolder)
                    {
                        // Listing feeds the folder cache, so a walk after a listing skips the
                        // lookups for children it has already seen.
                        Remember(childPath, file.Id);
                        entries.Add(StorageItem.CreateFolder(childPath, file.Name, file.ModifiedAt));
                    }
                    else
                    {
                        entries.Add(StorageItem.CreateFile(childPath, file.Name, file.Size, file.ModifiedAt).WithContentTag(file.Md5));
                    }
                }
            }

            return (entries, StringOf(root, "nextPageToken"));
        }
        catch (Exception failure) when (!IsCallersCancellation(failure, cancellationToken))
        {
            throw Fail("list", folder.Length == 0 ? "/" : folder, failure);
        }
    }

    /// <returns>The item at <paramref name="path"/>, or <see langword="null"/> when Drive has none.</returns>
    private async Task<DriveFile?> ResolveAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        if (path.Length == 0)
        {
            // Drive accepts the alias "root" for the top folder, so the empty path needs no
            // request.
            return new DriveFile("root", string.Empty, FolderMimeType, null, null, null, null);
        }

        var parentId = "root";
        var built = string.Empty;
        var segments = path.Split('/');

        for (var index = 0; index < segments.Length; index++)
        {
            built = Join(built, segments[index]);
            var last = index == segments.Length - 1;

            // The final segment is always looked up, because the cache holds only folder IDs while
            // the final item may be a file, and its metadata is needed.
            if (!last && Remembered(built) is { } cached)
            {
                parentId = cached;
                continue;
            }

            var child = await FindChildAsync(session, parentId, segments[index], cancellationToken).ConfigureAwait(false);

            if (child is null)
            {
                return null;
            }

            if (last)
            {
                if (child.IsFolder)
                {
                    Remember(built, child.Id);
                }

                return child;
            }

            if (!child.IsFolder)
            {
                // A file has no children to address, so the path itself is dangling.
                return null;
            }

            Remember(built, child.Id);
            parentId = child.Id;
        }

        // This is reached only if the split yields no segments, which a non-empty path never does.
        return null;
    }

    private async Task<DriveFile?> FindChildAsync(OAuthSession session, string parentId, string name, CancellationToken cancellationToken)
    {
        // The query quotes both the parent ID and the name through QuoteName, so a name containing
        // a quote or backslash still matches itself exactly.
        var query = QuoteName(parentId) + " in parents and name = " + QuoteName(name) + " and trashed = false";
        var fields = "files(id,name,mimeType,size,modifiedTime,createdTime,parents,md5Checksum)";
        var url = ApiBase + "files?q=" + Uri.EscapeDataString(query)
                  + "&fields=" + Uri.EscapeDataString(fields) + "&pageSize=10";

        using var response = await session.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        DriveFile? shared = null;

        if (document.RootElement.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in files.EnumerateArray())
            {
                var file = DriveFile.From(entry);

                if (file is not null && string.Equals(file.Name, name, StringComparison.Ordinal))
                {
                    if (file.IsFolder)
                    {
                        return file;
                    }

                    // A folder has to win, because the memory that sits beside this search counts
                    // only folders, so resolving a parent path through a same-named file would
                    // leave the walk stranded where the memory could not say so.
                    shared ??= file;
                }
            }
        }

        // No folder has the name, but a file may still share it, and naming the copy that is
        // there beats creating a second one beside it.
        return shared;
    }

    /// <returns>The id of the folder at <paramref name="folder"/>, creating any that are missing.</returns>
    private async Task<string> EnsureFolderAsync(OAuthSession session, string folder, CancellationToken cancellationToken)
    {
        var parentId = "root";
        var built = string.Empty;

        if (folder.Length == 0)
        {
            return parentId;
        }

        foreach (var segment in folder.Split('/'))
        {
            built = Join(built, segment);

            // A cached folder is trusted without a check; a folder deleted outside this provider
            // stays cached until its path is forgotten or the provider disconnects.
            if (Remembered(built) is { } cached)
            {
                parentId = cached;
                continue;
            }

            var existing = await FindChildAsync(session, parentId, segment, cancellationToken).ConfigureAwait(false);

            if (existing is { IsFolder: true })
            {
                parentId = existing.Id;
            }
            else if (existing is not null)
            {
                throw new DriveRefusalException(ErrorReason.Unknown, "Google Drive has a file at '" + built + "', so it cannot be used as a folder.");
            }
            else
            {
                parentId = await CreateFolderAsync(session, parentId, segment, cancellationToken).ConfigureAwait(false);
            }

            // A folder created here is remembered at once, so later segments and later calls do
            // not look it up again.
            Remember(built, parentId);
        }

        return parentId;
    }

    private async Task<string> CreateFolderAsync(OAuthSession session, string parentId, string name, CancellationToken cancellationToken)
    {
        var address = ApiBase + "files?fields=id";
        var body = JsonSerializer.Serialize(new { name, mimeType = FolderMimeType, parents = new[] { parentId } });

        using var response = await session.SendAsync(() =>
            new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(body, Encoding.UTF8, "application/json") },
            cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        return StringOf(document.RootElement, "id")
               ?? throw new DriveRefusalException(ErrorReason.NetworkFailure, "Google Drive did not create the folder '" + name + "'.");
    }

    /// <returns>The session a resumable upload should be sent to.</returns>
    /// <remarks>
    /// An existing copy is updated, and both routes return the session as the
    /// <c>Location</c> header rather than as a body, which is why the caller reads
    /// one off the response instead of deserialising it.
    /// </remarks>
    private async Task<Uri> StartResumableAsync(OAuthSession session, string parentId, string name, string? existingId, string fields, CancellationToken cancellationToken)
    {
        // Without an existing ID a new file is created in the parent; with one, the existing
        // file's content is replaced and its name and parent stay as they are.
        var address = existingId is null
            ? UploadBase + "?uploadType=resumable&fields=" + fields
            : UploadBase + "/" + Uri.EscapeDataString(existingId) + "?uploadType=resumable&fields=" + fields;
        var body = existingId is null
            ? JsonSerializer.Serialize(new { name, parents = new[] { parentId } })
            : "{}";

        using var response = await session.SendAsync(() =>
            new HttpRequestMessage(existingId is null ? HttpMethod.Post : new HttpMethod("PATCH"), address)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var location = response.Headers.Location;

        // Only an absolute https Location is accepted, which matches IsUsableHandle for handles
        // that are stored.
        if (location is null || !location.IsAbsoluteUri || location.Scheme != Uri.UriSchemeHttps)
        {
            throw new DriveRefusalException(ErrorReason.NetworkFailure, "Google Drive did not open an upload session.");
        }

        return location;
    }

    private async Task TrashAsync(OAuthSession session, string id, CancellationToken cancellationToken)
    {
        using var response = await session.SendAsync(() =>
            new HttpRequestMessage(new HttpMethod("PATCH"), ApiBase + "files/" + Uri.EscapeDataString(id) + "?fields=id")
            {
                Content = new StringContent("{\"trashed\":true}", Encoding.UTF8, "application/json"),
            }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        // An item that is already gone counts as trashed, so a repeated delete or replace
        // succeeds.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private string? Remembered(string path)
    {
        lock (_folderIds)
        {
            return _folderIds.GetValueOrDefault(path);
        }
    }

    private void Remember(string path, string id)
    {
        lock (_folderIds)
        {
            _folderIds[path] = id;
        }
    }

    /// <summary>Forgets the folder at <paramref name="path"/> and everything beneath it.</summary>
    private void ForgetFoldersUnder(string path)
    {
        lock (_folderIds)
        {
            // The slash keeps a/b from forgetting a/bc while it still forgets a/b/c; ToList copies
            // the keys before any are removed.
            foreach (var key in _folderIds.Keys.Where(key => key == path || key.StartsWith(path + "/", StringComparison.Ordinal)).ToList())
            {
                _folderIds.Remove(key);
            }
        }
    }

    /// <summary>One item as the Drive API describes it.</summary>
    private sealed record DriveFile(string Id, string Name, string? MimeType, long? Size, DateTimeOffset? ModifiedAt, DateTimeOffset? CreatedAt, string? ParentId)
    {
        public bool IsFolder => MimeType == FolderMimeType;

        /// <summary>The bytes' MD5, which Drive computes itself. Absent for folders.</summary>
        public string? Md5 { get; init; }

        public static DriveFile? From(JsonElement entry)
        {
            var id = StringOf(entry, "id");
            var name = StringOf(entry, "name");

            // Entries without an ID or a name cannot be addressed by path and are skipped.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
            {
                return null;
            }

            string? parentId = null;

            if (entry.TryGetProperty("parents", out var parents) && parents.ValueKind == JsonValueKind.Array && parents.GetArrayLength() > 0)
            {
                // Only the first parent is kept; a move then removes only that one.
                parentId = parents[0].GetString();
            }

            return new DriveFile(id, name, StringOf(entry, "mimeType"),
                    ParseSize(entry, "size"), ParseTimestamp(entry, "modifiedTime"), ParseTimestamp(entry, "createdTime"), parentId)
                { Md5 = StringOf(entry, "md5Checksum") };
        }
    }
}
