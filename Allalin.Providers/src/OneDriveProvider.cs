/*
 * Maps the drive operations of OAuthDriveProvider onto Microsoft Graph calls against the signed-in
 * account's drive, addressing items by path under me/drive/root. Paths are escaped segment by
 * segment into Graph's colon-delimited form, and listings follow @odata.nextLink page by page.
 * Uploads first make sure the parent folders exist. Small content then goes up in one PUT, and
 * larger content goes through an upload session fed in chunks. The resumable variant journals each
 * session's offset so a later call can continue from the byte the service expects next. A
 * per-instance set of confirmed folders saves repeated create calls; deletes and moves trim it,
 * and disconnecting empties it.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// <para>
/// Supports OneDrive through Microsoft Graph, including listing, deletes, folder moves, metadata, resumable
/// uploads, downloads, and checksums.
/// </para>
/// <para>
/// Paths are relative to the drive root and use portable segments such as folder/file.txt.
/// </para>
/// </summary>
public sealed partial class OneDriveProvider : OAuthDriveProvider
{
    /// <summary>Microsoft Graph's v1.0 API.</summary>
    internal const string ApiBase = "https://graph.microsoft.com/v1.0/";

    /// <summary>The item properties a listing asks for.</summary>
    internal const string ItemFields = "id,name,size,folder,file,lastModifiedDateTime,cTag";

    /// <summary>The largest file Graph takes in one PUT; anything larger goes through an upload session.</summary>
    internal const int SimpleUploadLimit = 4 * 1024 * 1024;

    /// <summary>
    /// Uses no custom handler, time provider, page size or timeouts, and a 10 MiB upload chunk, the
    /// same chunk size the other constructor defaults to.
    /// </summary>
    public OneDriveProvider()
        : this(null, null, null, 10 * 1024 * 1024, null)
    {
    }

    /// <summary>
    /// Passes the settings to OAuthDriveProvider along with the OneDrive provider type and OAuth
    /// service; uploadChunkBytes sizes the buffer each upload reads into.
    /// </summary>
    public OneDriveProvider(
        HttpMessageHandler? handler,
        TimeProvider? timeProvider = null,
        int? pageSize = null,
        int uploadChunkBytes = 10 * 1024 * 1024,
        OAuthTimeouts? timeouts = null)
        : base(ProviderType.OneDrive, OAuthServices.OneDrive, handler, timeProvider, pageSize, uploadChunkBytes, timeouts)
    {
    }

    /// <summary>The id of the drive the account opened, once connected; a mount names it.</summary>
    public string? DriveId { get; private set; }

    /// <summary>The kind of that drive: personal, business or documentLibrary.</summary>
    public string? DriveType { get; private set; }

    public static string ItemAddress(string normalized)
    {
        // The empty path is the drive root itself; any other path becomes the colon-delimited path
        // address, so "Docs/a b.txt" gives "me/drive/root:/Docs/a%20b.txt:", to which callers
        // append /content, /createUploadSession or a query.
        return normalized.Length == 0
            ? "me/drive/root"
            : $"me/drive/root:/{EscapePath(normalized)}:";
    }

    public static string ChildrenAddress(string normalized)
    {
        // Same addressing as ItemAddress but for a folder's children collection, used both to list
        // a folder and to create a subfolder inside it.
        return normalized.Length == 0
            ? "me/drive/root/children"
            : $"me/drive/root:/{EscapePath(normalized)}:/children";
    }

    public static string EscapePath(string normalized)
    {
        // Splitting on '/' keeps the separators literal while each segment is percent-escaped: "Q1
        // #2/r.txt" becomes "Q1%20%232/r.txt", so a '#' or '?' in a name cannot be read as a
        // fragment or query.
        return string.Join('/', normalized.Split('/').Select(Uri.EscapeDataString));
    }

    /// <summary>Lists the files and folders directly inside <paramref name="path"/>, without looking into subfolders.</summary>
    protected override async IAsyncEnumerable<StorageItem> ListItemsAsync(
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The session is taken once, and that one session serves every page of this listing.
        OAuthSession session = Session;
        ArgumentNullException.ThrowIfNull(path);
        string folder = Normalize(path);
        // $top is added only when a page size was configured; otherwise no $top goes out with the
        // request.
        string pageSize = PageSize is { } top
            ? $"&$top={top}"
            : string.Empty;
        // Only the first request is built here, selecting just the fields FetchPageAsync reads;
        // every later request uses the next link exactly as the previous page returned it.
        string? next = $"{ApiBase}{ChildrenAddress(folder)}?$select={ItemFields}{pageSize}";
        while (next is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Copied into a loop-local so the fetch delegate captures this page's URL, not the
            // variable that is reassigned once the page has been read.
            string url = next;
            (IReadOnlyList<StorageItem> Items, string? NextLink)? page = await FetchListingPageAsync(
                cancel => FetchPageAsync(session, folder, url, cancel),
                cancellationToken).ConfigureAwait(false);
            // When no page comes back, the listing ends with whatever was already yielded.
            if (!page.HasValue)
                break;
            foreach (StorageItem entry in page.Value.Items)
                yield return entry;
            // A null next link means the last page was reached and the loop stops.
            next = page.Value.NextLink;
        }
    }

    private async Task<(IReadOnlyList<StorageItem> Items, string? NextLink)?> FetchPageAsync(
        OAuthSession session,
        string folder,
        string url,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await session.SendAsync(
                () => Listing(new HttpRequestMessage(HttpMethod.Get, url)),
                cancellationToken,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A folder that is not there yields null rather than an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            List<StorageItem> items = [];
            // A body with no value array gives an empty page that can still carry a next link.
            if (root.TryGetProperty("value", out JsonElement values) && values.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement raw in values.EnumerateArray())
                {
                    string name = StringOf(raw, "name");
                    // Entries without a name are skipped, since no child path can be built for
                    // them.
                    if (string.IsNullOrEmpty(name))
                        continue;
                    string child = Join(folder, name);
                    // The presence of a folder facet alone decides the kind; only files get a
                    // size, and they carry their cTag as the content tag.
                    items.Add(raw.TryGetProperty("folder", out _)
                        ? StorageItem.CreateFolder(child, name, ParseTimestamp(raw, "lastModifiedDateTime"))
                        : StorageItem.CreateFile(child, name, ParseSize(raw, "size"), ParseTimestamp(raw, "lastModifiedDateTime"))
                            .WithContentTag(StringOf(raw, "cTag")));
                }
            }
            return (items, StringOf(root, "@odata.nextLink"));
        }
        catch (Exception exception) when (!IsCallersCancellation(exception, cancellationToken))
        {
            // Failures other than the caller's own cancellation are rewrapped by Fail with the
            // list operation and the folder, shown as "/" for the root.
            throw Fail("list", folder.Length == 0 ? "/" : folder, exception);
        }
    }

    internal override async Task VerifyAccountAsync(OAuthSession session, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await session.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive?$select=id,driveType"),
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // A failed response stops here, before either property is touched; afterwards each is
        // stored as null when the body lacks it or it is not a JSON string.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        DriveId = root.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;
        DriveType = root.TryGetProperty("driveType", out JsonElement kind) && kind.ValueKind == JsonValueKind.String
            ? kind.GetString()
            : null;
    }

    internal override async Task<long> UploadCoreAsync(
        OAuthSession session,
        Stream source,
        string path,
        CumulativeProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        // Every missing parent folder is created before any content bytes go out.
        await EnsureFolderAsync(session, ParentOf(path), cancellationToken).ConfigureAwait(false);
        // May be null when the stream cannot say how much is left; that only matters if the
        // content needs an upload session.
        long? total = RemainingLengthOf(source);
        byte[] buffer = new byte[UploadChunkBytes];
        int read = await FillAsync(source, buffer, cancellationToken).ConfigureAwait(false);
        // One buffer-load decides the route. Fewer bytes than the buffer holds means the source
        // ended inside it, and if that is also at most 4 MiB it goes up in a single PUT: with 10
        // MiB chunks a 3 MiB file takes this path, while a 6 MiB or 25 MiB file does not.
        if (read < buffer.Length && read <= SimpleUploadLimit)
        {
            using HttpResponseMessage simple = await session.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Put, $"{ApiBase}{ItemAddress(path)}/content")
                {
                    Content = Octets(buffer, read),
                },
                cancellationToken,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            await EnsureSuccessAsync(simple, cancellationToken).ConfigureAwait(false);
            return read;
        }
        // The whole source already sits in the buffer, so its length is exactly what was read, for
        // example 6 MiB, even when RemainingLengthOf could not tell.
        if (read < buffer.Length)
            total = read;
        // A source that filled the buffer needs a known length for the Content-Range totals;
        // without one the upload is refused before any session is opened.
        long length = total
            ?? throw new DriveRefusalException(ErrorReason.NetworkFailure,
                $"OneDrive needs to know how large '{path}' is before it can be uploaded in parts.");
        // A session opened here is never written to a journal, so this path cannot be resumed by a
        // later call.
        Uri uploadUrl = await CreateUploadSessionAsync(session, path, cancellationToken).ConfigureAwait(false);
        long offset = 0;
        while (true)
        {
            long start = offset;
            using HttpRequestMessage chunk = new(HttpMethod.Put, uploadUrl)
            {
                Content = Octets(buffer, read),
            };
            // Each chunk states its inclusive byte range and the full length: the first 10 MiB of
            // a 25 MiB file is bytes 0-10485759/26214400. A zero-byte read sends only the total.
            chunk.Content.Headers.ContentRange = read == 0
                ? new ContentRangeHeaderValue(length)
                : new ContentRangeHeaderValue(start, start + read - 1, length);
            using HttpResponseMessage response = await session.Http.SendAsync(
                chunk,
                cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            offset += read;
            reporter.Report(offset);
            // 201 or 200: the session is done and the finished item rides in the body.
            if (response.StatusCode is HttpStatusCode.Created or HttpStatusCode.OK || offset >= length)
                return offset;
            // Continues with the next buffer-load, so 25 MiB goes as 10, 10 and 5 MiB, the last
            // one bringing offset up to length. A source that runs dry before its stated length is
            // refused instead of sending an empty chunk.
            read = await FillAsync(source, buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                throw new DriveRefusalException(ErrorReason.NetworkFailure,
                    $"'{path}' ended after {offset} of the {length} bytes it was meant to hold.");
        }
    }

    /// <summary>
    /// Wraps just the first count bytes of the shared buffer, so a short final read never sends
    /// bytes left over from the previous chunk.
    /// </summary>
    private static ByteArrayContent Octets(byte[] buffer, int count) => new(buffer, 0, count)
    {
        Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
    };

    private async Task<Uri> CreateUploadSessionAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        // Replacing an existing item rather than being refused is the same choice the one-shot
        // path makes, so a retried upload never trips over its own earlier attempt.
        const string body = "{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"}}";
        using HttpResponseMessage response = await session.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}{ItemAddress(path)}/createUploadSession")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            },
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        // The reply must hold an absolute https uploadUrl; anything else is treated as no session
        // at all.
        if (!Uri.TryCreate(
                StringOf(document.RootElement, "uploadUrl"),
                UriKind.Absolute,
                out Uri? uploadUrl) || uploadUrl.Scheme != Uri.UriSchemeHttps)
            throw new DriveRefusalException(ErrorReason.NetworkFailure, "OneDrive did not open an upload session.");
        return uploadUrl;
    }

    /// <summary>
    /// Tags the journal entries this provider writes; the same string is stored in each
    /// DriveUploadSession this class creates.
    /// </summary>
    internal override string UploadSessionKind => "onedrive-session";

    /// <summary>
    /// A stored handle is an upload URL, and IsHttpsUrl decides whether it can be reused.
    /// </summary>
    internal override bool IsUsableHandle(string handle) => IsHttpsUrl(handle);

    internal override async Task<long> UploadInSessionCoreAsync(
        OAuthSession session,
        ResumableUploadSource source,
        string path,
        DriveUploadSession? stored,
        IUploadSessionJournal journal,
        CumulativeProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        // Parent folders are ensured before any stored session is inspected or a new one opened.
        await EnsureFolderAsync(session, ParentOf(path), cancellationToken).ConfigureAwait(false);
        // Every Content-Range total and the final size check are measured against this length from
        // the source.
        long total = source.Length;
        // The reader is disposed asynchronously when the method leaves, whether by return or by
        // throw.
        SessionReader reader = new(source, UploadChunkBytes);
        await using (reader.ConfigureAwait(false))
        {
            // Each pass either resumes the stored session or opens a new one. A session lost in
            // pass 0 or 1 leads to another pass, and a third pass with no session throws, so one
            // call opens at most two sessions.
            for (int attempt = 0; ; attempt++)
            {
                long offset = 0;
                if (stored is not null)
                {
                    long? expected = await NextExpectedAsync(session, new Uri(stored.Handle), cancellationToken).ConfigureAwait(false);
                    // The service is asked where to continue, and an answer at or below the total
                    // resumes there: 20971520 for a 26214400-byte file skips the first 20 MiB.
                    if (expected is { } next && next <= total)
                    {
                        offset = next;
                    }
                    else
                    {
                        // Gone, expired, or nothing left outstanding: the next session starts over.
                        await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                        stored = null;
                    }
                }
                if (stored is null)
                {
                    if (attempt > 1)
                        throw new DriveRefusalException(ErrorReason.NetworkFailure, SessionExpiredText(path));
                    Uri uploadUrl = await CreateUploadSessionAsync(session, path, cancellationToken).ConfigureAwait(false);
                    stored = new DriveUploadSession("onedrive-session", path, uploadUrl.AbsoluteUri, total, source.Version, null, 0);
                    // Saved before any bytes go out, so an interruption during the first fragment
                    // still leaves a session to ask about on the next call.
                    await SaveSessionAsync(journal, source, stored).ConfigureAwait(false);
                }
                // Reports the resume point first, so a resumed upload's progress does not start
                // from zero.
                reporter.Report(offset);
                if (await SendFragmentsAsync(session, stored, source, reader, offset, journal, reporter,
                        cancellationToken).ConfigureAwait(false))
                    return total;
                // The session was lost, so the next attempt opens a fresh one and starts from the beginning.
                stored = null;
            }
        }
    }

    /// <summary>
    /// Deletes the upload session at its URL. A 404 or 410 means it is already gone and counts as
    /// done; any other failure status goes through EnsureSuccessAsync.
    /// </summary>
    internal override async Task AbandonSessionCoreAsync(OAuthSession session, DriveUploadSession stored, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, stored.Handle);
        using HttpResponseMessage response = await session.Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode || response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the file's bytes fragment by fragment, starting at <paramref name="offset"/>. Returns
    /// <see langword="true"/> when the finished item came down and was checked against the file's full length.
    /// Returns <see langword="false"/> when the session is gone or no longer says where to go on, so a fresh
    /// session has to start again. Everything else ends by throwing: an error the session did not survive, a
    /// file that changed while it was being sent, or a completed upload whose length is not the file's.
    /// </summary>
    private async Task<bool> SendFragmentsAsync(
        OAuthSession session,
        DriveUploadSession stored,
        ResumableUploadSource source,
        SessionReader reader,
        long offset,
        IUploadSessionJournal journal,
        CumulativeProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        // The URL and total stay fixed for the whole call; only offset and the journaled copy of
        // stored move on.
        Uri uploadUrl = new(stored.Handle);
        long total = source.Length;
        while (true)
        {
            // Reads up to one buffer at offset, and no read is tried once offset reaches the
            // total. A zero count therefore means the service wants bytes past the end, or the
            // reader returned nothing.
            int count = offset < total
                ? await reader.ReadAtAsync(offset, cancellationToken).ConfigureAwait(false)
                : 0;
            if (count == 0)
                throw new DriveRefusalException(ErrorReason.NetworkFailure,
                    $"OneDrive is still waiting for bytes past the end of the {total} bytes '{stored.Path}' holds.");
            // The file changed while this session was being fed from it, so the upload cannot finish as it stands.
            if (offset + count >= total && source.CanBeResumed && !await source.IsUnchangedAsync(cancellationToken).ConfigureAwait(false))
            {
                // The service may already hold every byte, and a completion it never reported would spend
                // the session without the item's size ever being checked against this file, so the
                // session is taken down before a fresh one reads from the start.
                await AbandonQuietlyAsync(session, stored).ConfigureAwait(false);
                // Cleared with CancellationToken.None, as every journal write in this class is, so
                // the caller's cancellation cannot interrupt it. The change check only runs on the
                // fragment that reaches the total.
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                throw new DriveRefusalException(ErrorReason.NetworkFailure, SourceChangedText);
            }
            using HttpRequestMessage chunk = new(HttpMethod.Put, uploadUrl)
            {
                Content = Octets(reader.Buffer, count),
            };
            // Ranges are inclusive: 5242880 bytes at offset 20971520 of a 26214400-byte file go
            // out as bytes 20971520-26214399/26214400.
            chunk.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, total);
            using HttpResponseMessage response = await session.Http.SendAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK)
            {
                // Done, and the finished item comes down with the answer. Nothing is left to resume.
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                using JsonDocument finished = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                // A parsed size that differs from total throws after the journal is already
                // cleared, so the next attempt starts a new session; a reply with no parsed size
                // skips the check.
                if (ParseSize(finished.RootElement, "size") is { } checkedSize && checkedSize != total)
                    throw new DriveRefusalException(ErrorReason.NetworkFailure,
                        "The uploaded copy did not match the file on this computer, so the upload will start over.");
                reporter.Report(total);
                return true;
            }
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                // The service dropped the session on its own, so the asks left behind are ones nothing
                // will come back for and resuming would only fail.
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                // Returning false sends UploadInSessionCoreAsync round its loop to open a new
                // session from byte zero.
                return false;
            }
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // The range did not sit where the session expected it. Asking what the session
                // still wants settles whether the fragment landed partway.
                if (await NextExpectedAsync(session, uploadUrl, cancellationToken).ConfigureAwait(false) is not { } expected
                    || expected > total)
                {
                    // No answer, or one past the total, leaves nothing to resume, so the journal
                    // is cleared and a fresh session is needed.
                    await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                    return false;
                }
                // The next pass re-reads from the byte the service wants, which may lie before or
                // after the fragment just sent.
                offset = expected;
            }
            else
            {
                // Any other failure status throws here and leaves the journal at the last saved
                // offset.
                await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
                using JsonDocument body = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                // The service's next expected byte is used only when it moves forward and stays
                // within the file; otherwise the whole fragment counts as taken. With offset 0,
                // count 10485760 and a reply of "10485760-", both agree on 10485760.
                offset = NextExpectedFrom(body.RootElement) is { } next && next > offset && next <= total
                    ? next
                    : offset + count;
            }
            // Each accepted step is journaled and reported before the next read, so the journal
            // never lags more than one fragment behind.
            stored = stored with { Offset = offset };
            await SaveSessionAsync(journal, source, stored).ConfigureAwait(false);
            reporter.Report(offset);
        }
    }

    /// <summary>
    /// The byte the session expects next, or <see langword="null"/> when the session is gone or holds
    /// nothing more to receive.
    /// </summary>
    private async Task<long?> NextExpectedAsync(OAuthSession session, Uri uploadUrl, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uploadUrl);
        using HttpResponseMessage response = await session.Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing or expired session reads as null, as does a reply with no usable range.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        return NextExpectedFrom(document.RootElement);
    }

    private static long? NextExpectedFrom(JsonElement root)
    {
        // Takes the start of the first entry shaped like "start-" or "start-end": ["26214400-"]
        // gives 26214400 and ["0-511","1024-"] gives 0. NumberStyles.None admits digits only, dash
        // > 0 needs at least one of them, and entries that fail are skipped.
        if (!root.TryGetProperty("nextExpectedRanges", out JsonElement ranges) || ranges.ValueKind != JsonValueKind.Array)
            return null;
        foreach (JsonElement range in ranges.EnumerateArray())
        {
            string? text = range.ValueKind == JsonValueKind.String ? range.GetString() : null;
            int dash = text?.IndexOf('-') ?? -1;
            if (dash > 0 && long.TryParse(text![..dash], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long value))
                return value;
        }
        return null;
    }

    private static async Task SaveSessionAsync(IUploadSessionJournal journal, ResumableUploadSource source,
        DriveUploadSession stored)
    {
        // Nothing is journaled for a source that cannot be resumed, so such an upload leaves no
        // session behind to pick up later.
        if (source.CanBeResumed)
            await journal.SaveAsync(UploadSessionStates.Write(stored), CancellationToken.None).ConfigureAwait(false);
    }

    internal override async Task<HttpResponseMessage?> OpenDownloadAsync(
        OAuthSession session,
        string path,
        long startOffset,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response = await session.SendAsync(
            () =>
            {
                HttpRequestMessage request = new(
                    HttpMethod.Get,
                    $"{ApiBase}{ItemAddress(path)}/content");
                // A resumed download asks for an open-ended range from startOffset, such as
                // bytes=1048576-; offset 0 sends no Range header and gets the whole file.
                if (startOffset > 0)
                    request.Headers.Range = new RangeHeaderValue(startOffset, null);
                return request;
            },
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // A missing file gives null, and its response is disposed here. Any other response,
        // failure statuses included, is returned for the caller to check and dispose.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            return null;
        }
        return response;
    }

    internal override async Task DeleteCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await session.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, $"{ApiBase}{ItemAddress(path)}"),
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Deleting an item that is not there succeeds quietly.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // After a successful delete, the path and every cached folder beneath it are dropped, so a
        // later upload creates them again.
        ForgetFoldersUnder(path);
    }

    internal override async Task CreateFolderCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken)
    {
        // A folder that was gone might exist now, and one that just moved away needs creating again.
        ForgetFoldersUnder(path);
        // Each segment is then created or confirmed from the root down, ending with the folder
        // itself.
        await EnsureFolderAsync(session, path, cancellationToken).ConfigureAwait(false);
    }

    internal override async Task MoveCoreAsync(OAuthSession session, string from, string to, CancellationToken cancellationToken)
    {
        string parent = ParentOf(to);
        // Destination parent folders are created before the move is requested.
        await EnsureFolderAsync(session, parent, cancellationToken).ConfigureAwait(false);
        // parentReference.path names the parent by drive path, "/drive/root:" for the root and
        // "/drive/root:/a/b" otherwise; the same body is sent on both attempts.
        string body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = NameOf(to),
            ["parentReference"] = new Dictionary<string, string>
            {
                ["path"] = parent.Length == 0 ? "/drive/root:" : $"/drive/root:/{parent}",
            },
        });
        // At most two PATCHes go out. A conflict on the first try with a file at the destination
        // deletes that file and retries once; a second conflict, or one over a folder, falls
        // through to EnsureSuccessAsync.
        for (int attempt = 0; ; attempt++)
        {
            using HttpResponseMessage response = await session.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Patch, $"{ApiBase}{ItemAddress(from)}")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                },
                cancellationToken,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new DriveRefusalException(
                    ErrorReason.NotFound,
                    $"OneDrive has no item at '{from}' to move.");
            if (attempt == 0 && response.StatusCode == HttpStatusCode.Conflict
                && await GetMetadataCoreAsync(session, to, cancellationToken).ConfigureAwait(false)
                    is { Kind: StorageItemKind.File })
            {
                // Allalin promises an existing destination file is replaced, but the item PATCH refuses to
                // rename onto a name that is already taken. Taking out that name first and trying again
                // achieves it. A folder already at the destination is refused all the same, since moving on
                // top of one would quietly fold the two together.
                await DeleteCoreAsync(session, to, cancellationToken).ConfigureAwait(false);
                continue;
            }
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            // Cached folders under the old path no longer hold there, so they are forgotten.
            ForgetFoldersUnder(from);
            return;
        }
    }

    internal override async Task<StorageItemMetadata?> GetMetadataCoreAsync(
        OAuthSession session,
        string path,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await session.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}{ItemAddress(path)}?$select=id,name,size,folder,file,lastModifiedDateTime,createdDateTime"),
            cancellationToken,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // A missing item gives null. Otherwise size is left null for folders, the root gets an
        // empty name, and the MIME type comes from the file facet when there is one.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        JsonElement item = document.RootElement;
        bool directory = item.TryGetProperty("folder", out _);
        return new StorageItemMetadata(
            path,
            path.Length == 0 ? string.Empty : NameOf(path),
            directory ? StorageItemKind.Folder : StorageItemKind.File,
            directory ? null : ParseSize(item, "size"),
            ParseTimestamp(item, "lastModifiedDateTime"),
            ParseTimestamp(item, "createdDateTime"),
            directory || !item.TryGetProperty("file", out JsonElement file)
                ? null
                : StringOf(file, "mimeType"))
        {
            // Folders have no hashes of their own.
            Checksums = directory ? [] : ChecksumsOf(item),
        };
    }

    /// <summary>The checksums exposed by OneDrive for a file item: the <c>hashes</c> object under its <c>file</c> facet.</summary>
    internal static IReadOnlyList<ContentChecksum> ChecksumsOf(JsonElement item)
    {
        // Items with no file facet, or whose hashes is not an object, report no checksums.
        if (!item.TryGetProperty("file", out JsonElement file)
            || !file.TryGetProperty("hashes", out JsonElement hashes)
            || hashes.ValueKind != JsonValueKind.Object)
            return [];
        // SHA-256 goes first, then SHA-1, each kept only when TryFromHex yields a value from the
        // hex text.
        List<ContentChecksum> checksums = new(2);
        if (ContentChecksum.TryFromHex(ChecksumAlgorithm.Sha256, StringOf(hashes, "sha256Hash")) is { } sha256)
            checksums.Add(sha256);
        if (ContentChecksum.TryFromHex(ChecksumAlgorithm.Sha1, StringOf(hashes, "sha1Hash")) is { } sha1)
            checksums.Add(sha1);
        return checksums;
    }

    /// <summary>The checksums OneDrive reports per file: SHA-256 and SHA-1.</summary>
    public override IReadOnlyCollection<ChecksumAlgorithm> ChecksumAlgorithms =>
        [ChecksumAlgorithm.Sha256, ChecksumAlgorithm.Sha1];

    protected override void OnDisconnected()
    {
        // Forgets every confirmed folder, so folders seen under an earlier connection are checked
        // again after reconnecting.
        lock (_knownFolders)
            _knownFolders.Clear();
    }

    /// <summary>
    /// The folders already confirmed to exist, so uploads and moves do not ask to create them again.
    /// </summary>
    private readonly HashSet<string> _knownFolders = new(StringComparer.Ordinal);

    /// <summary>
    /// Walks the folder path from the top, so "a/b/c" checks "a", then "a/b", then "a/b/c". Each
    /// path not yet cached is created by a POST to its parent's children with conflictBehavior
    /// fail, and success or a 409 adds it to the cache. The lock guards only the set, never a
    /// request, so two callers can both ask for the same folder and one of them gets the conflict.
    /// </summary>
    private async Task EnsureFolderAsync(OAuthSession session, string folder, CancellationToken cancellationToken)
    {
        // An empty path is the root, which needs no creating.
        if (folder.Length == 0)
            return;
        string built = string.Empty;
        foreach (string segment in folder.Split('/'))
        {
            string parent = built;
            built = Join(built, segment);
            lock (_knownFolders)
            {
                if (_knownFolders.Contains(built))
                    continue;
            }
            string body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["name"] = segment,
                ["folder"] = new Dictionary<string, object?>(),
                ["@microsoft.graph.conflictBehavior"] = "fail",
            });
            using HttpResponseMessage response = await session.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}{ChildrenAddress(parent)}")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                },
                cancellationToken,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A conflict means the folder is there, whichever request made it there.
            if (response.StatusCode != HttpStatusCode.Conflict)
                await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            lock (_knownFolders)
                _knownFolders.Add(built);
        }
    }

    private void ForgetFoldersUnder(string path)
    {
        // Removes the path and its descendants but not siblings sharing a prefix: forgetting "a"
        // drops "a" and "a/b" yet keeps "ab", because the prefix test adds a trailing slash.
        lock (_knownFolders)
            _knownFolders.RemoveWhere(folder => string.Equals(folder, path, StringComparison.Ordinal)
                || folder.StartsWith(path + "/", StringComparison.Ordinal));
    }
}
