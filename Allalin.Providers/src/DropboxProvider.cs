/*
 * Connects the drive-provider base to Dropbox's HTTP API: it lists folders page by page, uploads
 * in one request or through upload sessions, downloads, deletes, creates folders, moves and reads
 * metadata. JSON calls go through PostJsonAsync to the RPC host, and byte-carrying calls go
 * through SendContentAsync to the content host with their arguments in the Dropbox-API-Arg header;
 * both hand a request-building function to the OAuthSession. A missing path comes back as a 409
 * whose error code holds not_found, so several methods read the body with IsNotFoundAsync and turn
 * that case into null or a quiet return. The resumable upload saves the session handle and offset
 * to a journal after each chunk, and checks size and content hash once the file is committed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Dropbox-specific provider built on OAuthDriveProvider; every request goes through the
/// OAuthSession the base supplies.
/// </summary>
public sealed class DropboxProvider : OAuthDriveProvider
{
    /// <summary>Dropbox's RPC endpoints, which take JSON.</summary>
    internal const string ApiBase = "https://api.dropboxapi.com/2/";

    /// <summary>Dropbox's content endpoints, which take and give file bytes.</summary>
    internal const string ContentBase = "https://content.dropboxapi.com/2/";

    /// <summary>The header a content request carries its arguments in.</summary>
    internal const string ArgumentHeader = "Dropbox-API-Arg";

    /// <summary>
    /// Passes no handler, time provider, page size or timeouts, and 8 * 1024 * 1024 =
    /// 8,388,608-byte chunks, the same as the other constructor's default.
    /// </summary>
    public DropboxProvider()
        : this(null, null, null, 8 * 1024 * 1024, null)
    {
    }

    /// <summary>
    /// Identifies itself to the base as ProviderType.Dropbox with the Dropbox OAuth service; the
    /// other arguments pass straight through.
    /// </summary>
    public DropboxProvider(
        HttpMessageHandler? handler,
        TimeProvider? timeProvider = null,
        int? pageSize = null,
        int uploadChunkBytes = 8 * 1024 * 1024,
        OAuthTimeouts? timeouts = null)
        : base(ProviderType.Dropbox, OAuthServices.Dropbox, handler, timeProvider, pageSize, uploadChunkBytes, timeouts)
    {
    }

    /// <summary>
    /// The root, which is the empty normalized path, goes to Dropbox as an empty string; anything
    /// else gets a leading slash, so "a/b" becomes "/a/b".
    /// </summary>
    public static string ToDropboxPath(string normalized) =>
        normalized.Length == 0 ? string.Empty : "/" + normalized;

    /// <summary>
    /// Pages through a folder in one listing, following the cursor Dropbox hands
    /// back.
    /// </summary>
    protected override async IAsyncEnumerable<StorageItem> ListItemsAsync(
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Taken into a local so that every page's request-building lambda uses this one session.
        OAuthSession session = Session;
        ArgumentNullException.ThrowIfNull(path);
        string folder = Normalize(path);

        (IReadOnlyList<StorageItem> Items, string? Cursor)? page =
            await FetchListingPageAsync(token =>
                FetchPageAsync(session, folder, cursor: null, token), cancellationToken).ConfigureAwait(false);

        // A null page means the listing ended before any entries, so the loop never runs and
        // nothing is yielded.
        while (page is { } owned)
        {
            foreach (StorageItem item in owned.Items)
            {
                yield return item;
            }

            // A null cursor is what FetchPageAsync returns when has_more was not true, so this
            // page was the last.
            string? cursor = owned.Cursor;
            if (cursor is null)
            {
                break;
            }

            // Checked between pages so that a cancelled caller does not start another request
            // after it has taken this page's items.
            cancellationToken.ThrowIfCancellationRequested();
            page = await FetchListingPageAsync(token => FetchPageAsync(session, folder, cursor, token),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// /users/get_current_account - a POST that reads nothing and changes
    /// nothing.
    /// </summary>
    internal override async Task VerifyAccountAsync(OAuthSession session, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await session.SendAsync(
            static () => new HttpRequestMessage(HttpMethod.Post, "https://api.dropboxapi.com/2/users/get_current_account"),
            cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // The response body is never read; only the status matters to the check.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One file of any size in bytes, sent where the caller's buffer still
    /// holds them - the commit rides in files/upload's Dropbox-API-Arg header,
    /// so a file that fits in one chunk is one request, not two.
    ///
    /// Past the chunk size it is an upload session - start, append_v2, finish -
    /// with the commit sent on finish. The commit's mode says what happens to a
    /// destination that is already there.
    /// </summary>
    internal override async Task<long> UploadCoreAsync(
        OAuthSession session, Stream source, string path, CumulativeProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        // One chunk-sized buffer, filled and resent for every request of this upload, so memory
        // stays at one chunk whatever the file size.
        byte[] buffer = new byte[UploadChunkBytes];
        // The commit rides with files/upload or with the session's finish; "overwrite" replaces a
        // file already at the path, and autorename false keeps Dropbox from picking a different
        // name.
        var commit = new Dictionary<string, object?>
        {
            ["path"] = ToDropboxPath(path),
            ["mode"] = "overwrite",
            ["autorename"] = false,
            ["mute"] = true,
        };

        // A short read means the source ended inside the first chunk. For example, with 8 MiB
        // chunks a 3 MB file is sent as one files/upload, while a file of exactly 8 MiB fills the
        // buffer and goes through a session whose finish carries zero bytes.
        int read = await FillAsync(source, buffer, cancellationToken).ConfigureAwait(false);
        if (read < buffer.Length)
        {
            using HttpResponseMessage single = await SendContentAsync(session, "files/upload", commit,
                buffer, read, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(single, cancellationToken).ConfigureAwait(false);
            // The single-request path returns the byte count it sent.
            return read;
        }

        // The first full chunk opens the session; close false keeps it open for appends.
        string sessionId;
        using (HttpResponseMessage start = await SendContentAsync(session, "files/upload_session/start",
                   new Dictionary<string, object?> { ["close"] = false }, buffer, read, cancellationToken)
               .ConfigureAwait(false))
        {
            await EnsureSuccessAsync(start, cancellationToken).ConfigureAwait(false);
            using JsonDocument document = await ReadJsonAsync(start, cancellationToken).ConfigureAwait(false);
            // The session id from start's JSON is needed by every later append and by finish;
            // without it the upload cannot continue.
            sessionId = StringOf(document.RootElement, "session_id")
                ?? throw new DriveRefusalException(ErrorReason.Unknown,
                    "Dropbox did not open an upload session.");
        }

        // Offset counts bytes already in the session and goes in every cursor, so Dropbox can
        // check that chunks arrive in order.
        long offset = read;
        reporter.Report(offset);
        while (true)
        {
            read = await FillAsync(source, buffer, cancellationToken).ConfigureAwait(false);
            var cursor = new Dictionary<string, object?> { ["session_id"] = sessionId, ["offset"] = offset };
            // A short read marks the last chunk. For example, a 20 MiB file in 8 MiB chunks is
            // start (8), append at offset 8 MiB (8), then finish at offset 16 MiB with 4,
            // returning 20 MiB.
            if (read < buffer.Length)
            {
                using HttpResponseMessage finished = await SendContentAsync(session, "files/upload_session/finish",
                    new Dictionary<string, object?> { ["cursor"] = cursor, ["commit"] = commit },
                    buffer, read, cancellationToken).ConfigureAwait(false);
                await EnsureSuccessAsync(finished, cancellationToken).ConfigureAwait(false);
                return offset + read;
            }

            using HttpResponseMessage appended = await SendContentAsync(session,
                "files/upload_session/append_v2",
                new Dictionary<string, object?> { ["cursor"] = cursor, ["close"] = false },
                buffer, read, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(appended, cancellationToken).ConfigureAwait(false);
            // The offset only moves after the append succeeds, so the next cursor names the right
            // position.
            offset += read;
            reporter.Report(offset);
        }
    }

    /// <summary>
    /// The kind written into every DriveUploadSession this provider creates.
    /// </summary>
    internal override string UploadSessionKind => "dropbox-session";

    /// <summary>
    /// Resumable upload: an outer loop opens or reuses a session, and an inner loop sends one chunk
    /// per pass from the stored offset. On success the journal is cleared and the committed file is
    /// checked against the local source. A session Dropbox reports as gone is dropped and the
    /// upload restarts in a fresh one.
    /// </summary>
    internal override async Task<long> UploadInSessionCoreAsync(
        OAuthSession session, ResumableUploadSource source, string path, DriveUploadSession? stored,
        IUploadSessionJournal? journal, CumulativeProgressReporter reporter, CancellationToken cancellationToken)
    {
        var commit = new Dictionary<string, object?>
        {
            ["path"] = ToDropboxPath(path), ["mode"] = "overwrite", ["autorename"] = false, ["mute"] = true,
        };
        // The size is fixed here; the last-chunk test and the stored record both use this value,
        // not a later reading.
        long size = source.Length;
        // ReadAtAsync returns a byte count, and those bytes are sent from framed.Buffer by the
        // requests below.
        var framed = new SessionReader(source, UploadChunkBytes);
        await using (framed.ConfigureAwait(false))
        {
            // The loop only ends by return or throw; opening counts passes, so the limit below can
            // stop repeated restarts.
            for (int opening = 0; ; opening++)
            {
                // Remembers whether this pass started from a stored session; only then can a gone
                // session mean an earlier run already committed the file.
                bool resumed = stored is not null;
                if (stored is null)
                {
                    // Tracing it: a pass that starts empty opens a session at opening 0; if that
                    // is lost, opening 1 opens another; a third loss throws at opening 2. Starting
                    // from a stored session also allows two fresh openings, so one call opens at
                    // most two new sessions.
                    if (opening > 1)
                    {
                        throw new DriveRefusalException(ErrorReason.NetworkFailure,
                            SessionExpiredText(path));
                    }

                    using HttpResponseMessage start = await SendContentAsync(
                        session, "files/upload_session/start", new Dictionary<string, object?> { ["close"] = false },
                        [], 0, cancellationToken).ConfigureAwait(false);
                    // The session opens with no bytes, so all data goes through append_v2 and
                    // finish, starting at offset 0.
                    await EnsureSuccessAsync(start, cancellationToken).ConfigureAwait(false);
                    using JsonDocument document = await ReadJsonAsync(start, cancellationToken).ConfigureAwait(false);
                    string sessionId = StringOf(document.RootElement, "session_id") ??
                        throw new DriveRefusalException(ErrorReason.Unknown,
                            "Dropbox did not open an upload session.");

                    // The new record carries the handle, path, size and source.Version.
                    stored = new DriveUploadSession(UploadSessionKind, path, sessionId,
                        size, source.Version, null, 0);
                    // Saved before any chunk is sent, so a failure after this point still leaves a
                    // handle a later call can pick up.
                    await SaveAsync(journal, source, stored).ConfigureAwait(false);
                }

                long offset = stored.Offset;
                reporter.Report(offset);
                while (true)
                {
                    // When the offset already equals the size, for example for an empty file or a
                    // corrected offset at the end, nothing is read and finish goes out with zero
                    // bytes.
                    int read = offset < size
                        ? await framed.ReadAtAsync(offset, cancellationToken).ConfigureAwait(false)
                        : 0;
                    // For example, with size 20 MiB and 8 MiB chunks, offset 16 MiB plus a 4 MiB
                    // read reaches 20 MiB, so this chunk is sent with finish.
                    bool lastChunk = offset + read >= size;
                    var cursor = new Dictionary<string, object?> { ["session_id"] = stored.Handle, ["offset"] = offset };

                    // Checked only before the finish: when a resumable source has changed, the
                    // journal is cleared and the commit is never sent, so nothing reaches the
                    // destination.
                    if (lastChunk && source.CanBeResumed && !await source.IsUnchangedAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await journal!.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                        throw new DriveRefusalException(ErrorReason.Unknown,
                            "The file changed on this computer while it was being uploaded, so the upload will start over.");
                    }

                    using HttpResponseMessage response = lastChunk
                        ? await SendContentAsync(
                            session, "files/upload_session/finish",
                            new Dictionary<string, object?> { ["cursor"] = cursor, ["commit"] = commit },
                            framed.Buffer, read, cancellationToken).ConfigureAwait(false)
                        : await SendContentAsync(
                            session, "files/upload_session/append_v2",
                            new Dictionary<string, object?> { ["cursor"] = cursor, ["close"] = false },
                            framed.Buffer, read, cancellationToken).ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        if (lastChunk)
                        {
                            // The journal is cleared once the commit has succeeded and before
                            // verification, so a failed check does not lead to resuming a
                            // committed session.
                            await journal!.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                            using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                            // The size and content_hash come from the finish response; VerifyAsync
                            // compares them with the local source.
                            await VerifyAsync(source, ParseSize(document.RootElement, "size"), StringOf(document.RootElement, "content_hash"), cancellationToken).ConfigureAwait(false);
                            return size;
                        }

                        offset += read;
                        // Each acknowledged chunk is written back with its new offset, so a
                        // resumed upload starts at the first unsent chunk.
                        stored = stored with { Offset = offset };
                        await SaveAsync(journal, source, stored).ConfigureAwait(false);
                        reporter.Report(offset);
                        continue;
                    }

                    // 409 is the protocol's way of saying the session thinks
                    // otherwise - gone for good, or ahead of it. Anything else
                    // is an ordinary refusal.
                    if (response.StatusCode != HttpStatusCode.Conflict)
                    {
                        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
                    }

                    // Only a 409 body gets this far to be parsed for a correct offset or a gone
                    // session.
                    string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    SessionError error = SessionError.From(body);
                    // Dropbox's offset is accepted only within 0..size; the loop then resends from
                    // there. For example, if a chunk was sent at 8 MiB but the session already
                    // holds 16 MiB, the next read starts at 16 MiB.
                    if (error.CorrectOffset is long correct && correct >= 0 && correct <= size)
                    {
                        offset = correct;
                        stored = stored with { Offset = offset };
                        await SaveAsync(journal, source, stored).ConfigureAwait(false);
                        reporter.Report(offset);
                        continue;
                    }

                    // A 409 that neither corrects the offset nor says the session is gone is
                    // raised with its status and code.
                    if (!error.IsGone)
                    {
                        throw new DriveRequestException(response.StatusCode, ErrorCodeFrom(body));
                    }

                    // The session is gone, so the journal entry pointing at it is removed before
                    // anything else.
                    await journal!.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                    // A resumed session may have vanished because an earlier run's finish
                    // succeeded; when the remote file already has the same size and hash, the
                    // upload is done.
                    if (resumed && await AlreadyHoldsAsync(session, path, source, cancellationToken).ConfigureAwait(false))
                    {
                        return size;
                    }

                    // Clearing stored makes the next outer pass open a fresh session from offset
                    // 0.
                    stored = null;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Dropbox sessions are dropped here without any request.
    /// </summary>
    internal override Task AbandonSessionCoreAsync(OAuthSession session, DriveUploadSession stored, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Writes the record only for a resumable source. CancellationToken.None keeps the caller's
    /// cancellation from cutting a save short.
    /// </summary>
    private static async Task SaveAsync(IUploadSessionJournal? journal, ResumableUploadSource source, DriveUploadSession stored)
    {
        if (source.CanBeResumed)
        {
            await journal!.SaveAsync(UploadSessionStates.Write(stored), CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A reported size that differs fails the check. With no content_hash only the size is checked;
    /// otherwise the local Dropbox content hash must match, ignoring letter case.
    /// </summary>
    private static async Task VerifyAsync(ResumableUploadSource source, long? size, string? contentHash, CancellationToken cancellationToken)
    {
        if (size is { } bytes && bytes != source.Length)
        {
            throw new DriveRefusalException(ErrorReason.Unknown, ChecksumMismatchText);
        }

        if (contentHash is null)
        {
            return;
        }

        if (!string.Equals(await LocalHashAsync(source, cancellationToken).ConfigureAwait(false), contentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new DriveRefusalException(ErrorReason.Unknown, ChecksumMismatchText);
        }
    }

    /// <summary>
    /// Hashes the whole source, reading the range from 0 to its length.
    /// </summary>
    private static async Task<string> LocalHashAsync(ResumableUploadSource source, CancellationToken cancellationToken)
    {
        Stream body = await source.OpenRangeAsync(0, source.Length, cancellationToken).ConfigureAwait(false);
        await using (body.ConfigureAwait(false))
        {
            return await DropboxContentHash.OfAsync(body, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any failed metadata call, a non-file, a size mismatch or a missing content_hash counts as
    /// not holding the file; only a matching hash counts as holding it.
    /// </summary>
    private async Task<bool> AlreadyHoldsAsync(OAuthSession session, string path, ResumableUploadSource source, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await PostJsonAsync(session, "files/get_metadata",
            new { path = ToDropboxPath(path) }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        if (!string.Equals(StringOf(root, ".tag"), "file", StringComparison.Ordinal) ||
            ParseSize(root, "size") != source.Length ||
            StringOf(root, "content_hash") is not { } remote)
        {
            return false;
        }

        return string.Equals(await LocalHashAsync(source, cancellationToken).ConfigureAwait(false), remote, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the open response for the caller to read, or null when the path names nothing. A
    /// start offset above zero asks for the rest of the file, so 1000 becomes "bytes=1000-"; zero
    /// sends no Range header.
    /// </summary>
    internal override async Task<HttpResponseMessage?> OpenDownloadAsync(
        OAuthSession session, string path, long startOffset, CancellationToken cancellationToken)
    {
        HttpResponseMessage response = await session.SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download");
            request.Headers.TryAddWithoutValidation(ArgumentHeader, Argument(new { path = ToDropboxPath(path) }));
            if (startOffset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(startOffset, null);
            }
            return request;
        }, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        // A path that does not name a file reaches here as 409 rather than 404;
        // IsNotFoundAsync reads the not_found out of its body. Any other 409 is
        // the caller's.
        if (response.StatusCode == HttpStatusCode.Conflict && await IsNotFoundAsync(response, cancellationToken).ConfigureAwait(false))
        {
            // Disposed here because nobody else receives this response.
            response.Dispose();
            return null;
        }

        // Not disposed here: whoever takes the body disposes the response with it.
        return response;
    }

    /// <summary>
    /// A 409 with a not_found code counts as done, so deleting a missing path succeeds; any other
    /// failure goes to EnsureSuccessAsync.
    /// </summary>
    internal override async Task DeleteCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await PostJsonAsync(session, "files/delete_v2",
            new { path = ToDropboxPath(path) }, cancellationToken).ConfigureAwait(false);

        // Gone already: nothing to do.
        if (response.StatusCode == HttpStatusCode.Conflict && await IsNotFoundAsync(response, cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The body is only read when the call fails, to pick the error code that decides the outcome.
    /// </summary>
    internal override async Task CreateFolderCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await PostJsonAsync(session, "files/create_folder_v2",
            new { path = ToDropboxPath(path), autorename = false }, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? code = ErrorCodeFrom(body);

        // A folder already there is what the caller asked for. Any other
        // "path/conflict" means a file already owns the name, so the 409 says
        // that rather than surfacing raw.
        if (code is not null && code.StartsWith("path/conflict/folder", StringComparison.Ordinal))
        {
            return;
        }
        if (code is not null && code.StartsWith("path/conflict", StringComparison.Ordinal))
        {
            throw new DriveRefusalException(ErrorReason.Unknown,
                $"Dropbox already has a file at '{path}', so a folder cannot be created there.");
        }

        // Any other failure is raised with its status and Dropbox code.
        throw new DriveRequestException(response.StatusCode, code);
    }

    /// <summary>
    /// Dropbox will not move onto an existing file, so a file at the
    /// destination is deleted once and the move tried again.
    /// </summary>
    internal override async Task MoveCoreAsync(OAuthSession session, string from, string to, CancellationToken cancellationToken)
    {
        // Attempt 0 may clear a file at the destination; on attempt 1 the same conflict falls
        // through to the final throw, so there is one delete at most.
        for (int attempt = 0; ; attempt++)
        {
            HttpResponseMessage response = await PostJsonAsync(session, "files/move_v2",
                new { from_path = ToDropboxPath(from), to_path = ToDropboxPath(to), autorename = false },
                cancellationToken).ConfigureAwait(false);
            // The using block disposes each response before the loop continues or leaves.
            using (response)
            {
                if (response.IsSuccessStatusCode)
                {
                    return;
                }

                string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                string? code = ErrorCodeFrom(body);

                // A file already at the destination comes back as
                // to/conflict/file.
                if (attempt == 0 && code is not null && code.StartsWith("to/conflict/file", StringComparison.Ordinal))
                {
                    // DeleteCoreAsync accepts a missing destination, so losing a race with another
                    // delete still reaches the retry.
                    await DeleteCoreAsync(session, to, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The one 409 that says the source itself is what is missing.
                if (code is not null && code.StartsWith("from_lookup/not_found", StringComparison.Ordinal))
                {
                    throw new DriveRefusalException(
                        ErrorReason.NotFound,
                        $"Dropbox has no item at '{from}' to move.");
                }

                throw new DriveRequestException(response.StatusCode, code);
            }
        }
    }

    /// <summary>
    /// The root has no Dropbox metadata call, so it is answered locally as an empty-named folder.
    /// </summary>
    internal override async Task<StorageItemMetadata?> GetMetadataCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        if (path.Length == 0)
        {
            return new StorageItemMetadata(string.Empty, string.Empty, StorageItemKind.Folder, null, null, null, null);
        }

        using HttpResponseMessage response = await PostJsonAsync(session, "files/get_metadata",
            new { path = ToDropboxPath(path) }, cancellationToken).ConfigureAwait(false);
        // A not_found 409 means no item, which this method reports as null.
        if (response.StatusCode == HttpStatusCode.Conflict && await IsNotFoundAsync(response, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        if (string.Equals(StringOf(root, ".tag"), "folder", StringComparison.Ordinal))
        {
            return new StorageItemMetadata(path, NameOf(path), StorageItemKind.Folder, null, null, null, null);
        }

        // A file's size and server_modified come from the response; a missing or unparsable
        // content_hash leaves Checksums empty.
        return new StorageItemMetadata(path, NameOf(path), StorageItemKind.File,
            ParseSize(root, "size"), ParseTimestamp(root, "server_modified"), null, null)
        {
            Checksums = ContentChecksum.TryFromHex(ChecksumAlgorithm.DropboxContentHash, StringOf(root, "content_hash")) is { } checksum
                ? [checksum]
                : [],
        };
    }

    /// <summary>
    /// The only algorithm ever filled into Checksums by GetMetadataCoreAsync.
    /// </summary>
    public override IReadOnlyCollection<ChecksumAlgorithm> ChecksumAlgorithms => [ChecksumAlgorithm.DropboxContentHash];

    /// <summary>
    /// One page of a folder listing, gathered before ListItemsAsync yields it.
    /// </summary>
    private async Task<(IReadOnlyList<StorageItem> Items, string? Cursor)?> FetchPageAsync(
        OAuthSession session,
        string folder,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // Failures other than the caller's own cancellation are wrapped by Fail as a "list"
        // failure, with the root shown as "/".
        try
        {
            using HttpResponseMessage response = await PostJsonAsync(
                session,
                cursor is null ? "files/list_folder" : "files/list_folder/continue",
                // The two endpoints take different bodies: list_folder the query,
                // continue nothing but the cursor.
                cursor is null ? ListArguments(folder) : new { cursor },
                cancellationToken, listing: true).ConfigureAwait(false);
            // A not_found 409 on the first request means the folder is missing; a later not_found
            // is not turned into null.
            if (cursor is null && response.StatusCode == HttpStatusCode.Conflict &&
                await IsNotFoundAsync(response, cancellationToken).ConfigureAwait(false))
            {
                // Only the first request can name a missing folder.
                return null;
            }

            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            var entries = new List<StorageItem>();

            // A missing or non-array entries field gives an empty page, and entries ToItem rejects
            // are skipped.
            if (root.TryGetProperty("entries", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement entry in items.EnumerateArray())
                {
                    StorageItem? item = ToItem(folder, entry);
                    if (item is not null)
                    {
                        entries.Add(item);
                    }
                }
            }

            // Only a JSON true counts; a missing or non-boolean has_more ends the listing.
            bool more = root.TryGetProperty("has_more", out JsonElement moreProperty) && moreProperty.ValueKind == JsonValueKind.True;

            // Dropbox answers has_more:true with a cursor; a page that says
            // more without one is refused.
            string? next = more ? StringOf(root, "cursor") : null;
            if (more && next is null)
            {
                throw new DriveRefusalException(ErrorReason.Unknown,
                    $"Dropbox said '{folder}' has more entries but gave no way to fetch them.");
            }

            // A null next ends ListItemsAsync's loop after this page is yielded.
            return (entries, next);
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            throw Fail("list", folder.Length == 0 ? "/" : folder, exception);
        }
    }

    /// <summary>
    /// The limit is sent only when PageSize is set, so Dropbox picks its own page size otherwise.
    /// </summary>
    private object ListArguments(string folder)
    {
        var arguments = new Dictionary<string, object?>
        {
            ["path"] = ToDropboxPath(folder),
            ["recursive"] = false,
            ["include_deleted"] = false,
        };

        if (PageSize is { } pageSize)
        {
            arguments["limit"] = pageSize;
        }

        return arguments;
    }

    /// <summary>
    /// Entries with no name, or with a .tag other than file or folder, are dropped. The item's path
    /// is built from the listed folder and the name, not from a path field in the entry.
    /// </summary>
    private static StorageItem? ToItem(string folder, JsonElement entry)
    {
        string? name = StringOf(entry, "name");
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        string path = Join(folder, name);
        return StringOf(entry, ".tag") switch
        {
            "folder" => StorageItem.CreateFolder(path, name),
            "file" => StorageItem.CreateFile(
                    path,
                    name,
                    ParseSize(entry, "size"),
                    ParseTimestamp(entry, "server_modified"))
                .WithContentTag(StringOf(entry, "content_hash")),
            _ => null,
        };
    }

    /// <summary>
    /// The JSON is serialized once, outside the lambda; each call of the lambda builds a new
    /// request with new content from that string.
    /// </summary>
    private Task<HttpResponseMessage> PostJsonAsync(
        OAuthSession session,
        string endpoint,
        object body,
        CancellationToken cancellationToken,
        bool listing = false)
    {
        string json = JsonSerializer.Serialize(body);
        return session.SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            return listing ? Listing(request) : request;
        }, cancellationToken, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// The argument header is serialized once, and each call of the lambda wraps the first count
    /// bytes of buffer as an octet-stream body.
    /// </summary>
    private static Task<HttpResponseMessage> SendContentAsync(
        OAuthSession session, string endpoint, object argument, byte[] buffer, int count,
        CancellationToken cancellationToken)
    {
        string header = Argument(argument);
        return session.SendAsync(() =>
        {
            var content = new ByteArrayContent(buffer, 0, count);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var request = new HttpRequestMessage(HttpMethod.Post, ContentBase + endpoint) { Content = content };
            request.Headers.TryAddWithoutValidation(ArgumentHeader, header);
            return request;
        }, cancellationToken, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// The JSON that rides in the Dropbox-API-Arg header.
    /// </summary>
    internal static string Argument(object value) =>
        JsonSerializer.Serialize(value);

    /// <summary>
    /// Reads the whole body to get the error code; any code containing not_found, in any position,
    /// counts.
    /// </summary>
    private async Task<bool> IsNotFoundAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? code = ErrorCodeFrom(body);
        return code is not null && code.Contains("not_found", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sorts Dropbox's 409 codes by substring: not_found, write permission, space and name codes,
    /// and too_many_write_operations, which is treated like a network failure. A 400 with no code
    /// is Unknown; everything else goes to the base mapping.
    /// </summary>
    internal override ErrorReason ReasonFor(HttpStatusCode status, string? code)
    {
        if (status == HttpStatusCode.Conflict && code is not null)
        {
            if (code.Contains("not_found", StringComparison.Ordinal))
            {
                return ErrorReason.NotFound;
            }
            if (code.Contains("no_write_permission", StringComparison.Ordinal)
                || code.Contains("insufficient_space", StringComparison.Ordinal)
                || code.Contains("disallowed_name", StringComparison.Ordinal))
            {
                return ErrorReason.PermissionDenied;
            }
            if (code.Contains("too_many_write_operations", StringComparison.Ordinal))
            {
                return ErrorReason.NetworkFailure;
            }
        }

        return status == HttpStatusCode.BadRequest && code is null
            ? ErrorReason.Unknown
            : base.ReasonFor(status, code);
    }

    /// <summary>
    /// What a failed session request's body says, found by Walk anywhere in the JSON.
    /// </summary>
    private readonly record struct SessionError(long? CorrectOffset, bool IsGone)
    {
        /// <summary>
        /// The two 409s this protocol promises: correct_offset inside an
        /// incorrect_offset error - the offset to resume from - and a session
        /// that is not_found or closed. correct_offset is read wherever it sits;
        /// gone is said by a tag, or by the error_summary.
        /// </summary>
        public static SessionError From(string body)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                long? correct = null;
                bool gone = false;
                Walk(document.RootElement, ref correct, ref gone);
                return new SessionError(correct, gone);
            }
            catch (JsonException)
            {
                // A body that is not JSON gives neither an offset nor a gone session, so the
                // caller raises it as a request error.
                return new SessionError(null, false);
            }
        }

        /// <summary>
        /// Depth-first walk through nested objects; arrays and scalars are skipped, and a later
        /// correct_offset overwrites an earlier one.
        /// </summary>
        private static void Walk(JsonElement element, ref long? correct, ref bool gone)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.NameEquals("correct_offset") && property.Value.TryGetInt64(out long offset))
                {
                    correct = offset;
                }
                else if (property.NameEquals(".tag") &&
                         property.Value.GetString() is "not_found" or "closed")
                {
                    gone = true;
                }
                else if (property.NameEquals("error_summary") &&
                         property.Value.GetString() is { } summary &&
                         (summary.Contains("not_found", StringComparison.Ordinal) ||
                          summary.StartsWith("closed", StringComparison.Ordinal) ||
                          summary.Contains("/closed", StringComparison.Ordinal)))
                {
                    gone = true;
                }
                else
                {
                    // Only properties that did not match go deeper, so a matched value is never
                    // searched.
                    Walk(property.Value, ref correct, ref gone);
                }
            }
        }
    }
}
