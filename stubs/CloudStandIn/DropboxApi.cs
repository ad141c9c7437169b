// Part of the cloud stand-in (see Program.cs): the Dropbox API v2 - users/get_current_account and
// files/get_metadata, list_folder (+continue, with cursors), create_folder_v2, move_v2 and delete_v2 at
// api.dropboxapi.com; files/upload, upload_session/start, append_v2 and finish (with offsets checked) and
// download (with ranges) at content.dropboxapi.com. Files live as a folder tree under dropbox/root, and each
// file's content_hash is Dropbox's 4 MiB-block SHA-256.
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>
/// Serves Dropbox API v2 calls from a folder tree on disk. HandleAsync checks four things in turn:
/// that the function belongs to the request's host, that the method is POST, that the bearer token
/// is valid for the Dropbox grant, and that the token has the function's scope. It then reads the
/// argument from the JSON body or the Dropbox-API-Arg header and dispatches the call. Handlers that
/// take a path run through WithPath and return their reply as a Func&lt;Task&gt;, built through
/// Reply.Locked on _sync. Upload sessions are kept in an in-memory map keyed by buffer id, and
/// finish passes the buffer to Commit just as a simple upload does. Unlike Dropbox, every valid
/// token gets the same fixed account.
/// </summary>
internal sealed class DropboxApi
{
    public const string AccountId = "dbid:AADs1TnYQnXk3ZxQ2Hb3aBXwq6mWRT5cM0s";
    private const long SimpleUploadMaximum = 150L * 1024 * 1024;
    private const int DefaultLimit = 500;

    private static readonly Dictionary<string, (string Host, string Scope)> Endpoints = new()
    {
        ["users/get_current_account"] = (Hosts.DropboxApi, "account_info.read"),
        ["files/get_metadata"] = (Hosts.DropboxApi, "files.metadata.read"),
        ["files/list_folder"] = (Hosts.DropboxApi, "files.metadata.read"),
        ["files/list_folder/continue"] = (Hosts.DropboxApi, "files.metadata.read"),
        ["files/create_folder_v2"] = (Hosts.DropboxApi, "files.content.write"),
        ["files/move_v2"] = (Hosts.DropboxApi, "files.content.write"),
        ["files/delete_v2"] = (Hosts.DropboxApi, "files.content.write"),
        ["files/upload"] = (Hosts.DropboxContent, "files.content.write"),
        ["files/upload_session/start"] = (Hosts.DropboxContent, "files.content.write"),
        ["files/upload_session/append_v2"] = (Hosts.DropboxContent, "files.content.write"),
        ["files/upload_session/finish"] = (Hosts.DropboxContent, "files.content.write"),
        ["files/download"] = (Hosts.DropboxContent, "files.content.read"),
    };

    private readonly OAuthServer _oauth;
    private readonly string _root;
    private readonly string _sessionsFolder;
    private readonly object _sync = new();
    private readonly Dictionary<string, (UploadBuffer Buffer, bool Closed)> _sessions = new();

    public DropboxApi(Settings settings, OAuthServer oauth)
    {
        _oauth = oauth;
        _root = settings.Folder("dropbox/root");
        _sessionsFolder = settings.Folder("sessions");
    }

    public async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        var function = path.StartsWith("/2/", StringComparison.Ordinal) ? path[3..] : "";
        if (!Endpoints.TryGetValue(function, out var endpoint) || endpoint.Host != context.Request.Host.Host.ToLowerInvariant())
        {
            await Reply.Text(context, 404, "Unknown API function: \"" + function + "\"");
            return;
        }

        if (context.Request.Method != "POST")
        {
            await Reply.Text(context, 405, "Request method must be POST.");
            return;
        }

        if (Reply.Bearer(context) is null)
        {
            await BadInput(context, function, "Must provide HTTP header \"Authorization\" or URL parameter \"authorization\".");
            return;
        }

        var (grant, problem) = _oauth.Check(context, OAuthServer.Dropbox);
        if (grant is null)
        {
            var tag = problem == "expired" ? "expired_access_token" : "invalid_access_token";
            await Reply.Json(context, 401, new JsonObject { ["error_summary"] = tag + "/..", ["error"] = new JsonObject { [".tag"] = tag } });
            return;
        }

        if (!grant.Allows(endpoint.Scope))
        {
            await Reply.Json(context, 401, new JsonObject
            {
                ["error_summary"] = "missing_scope/..",
                ["error"] = new JsonObject { [".tag"] = "missing_scope", ["required_scope"] = endpoint.Scope },
            });
            return;
        }

        // The api host takes its argument as a JSON body; the content host in the Dropbox-API-Arg header.
        JsonObject argument;
        try
        {
            var text = endpoint.Host == Hosts.DropboxContent
                ? context.Request.Headers["Dropbox-API-Arg"].FirstOrDefault() ?? Reply.Query(context, "arg")
                : await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted);
            argument = string.IsNullOrWhiteSpace(text) || text.Trim() == "null" ? [] : JsonNode.Parse(text)!.AsObject();
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
        {
            await BadInput(context, function, "request body: could not decode input as JSON");
            return;
        }

        if (endpoint.Host == Hosts.DropboxApi && argument.Count > 0 && !(context.Request.ContentType ?? "").StartsWith("application/json", StringComparison.Ordinal))
        {
            await BadInput(context, function, "Bad HTTP \"Content-Type\" header: \"" + context.Request.ContentType + "\". Expecting \"application/json\".");
            return;
        }

        await (function switch
        {
            "users/get_current_account" => Reply.Json(context, 200, Account()),
            "files/get_metadata" => WithPath(context, function, argument, "path", allowRoot: false, GetMetadata),
            "files/list_folder" => WithPath(context, function, argument, "path", allowRoot: true, ListFolder),
            "files/list_folder/continue" => ContinueAsync(context, function, argument),
            "files/create_folder_v2" => WithPath(context, function, argument, "path", allowRoot: false, CreateFolder),
            "files/delete_v2" => WithPath(context, function, argument, "path", allowRoot: false, Delete),
            "files/move_v2" => MoveAsync(context, function, argument),
            "files/download" => WithPath(context, function, argument, "path", allowRoot: false, Download),
            "files/upload" => UploadAsync(context, function, argument),
            "files/upload_session/start" => StartAsync(context, argument),
            "files/upload_session/append_v2" => AppendAsync(context, argument, finish: false),
            _ => AppendAsync(context, argument, finish: true),
        });
    }

    // ---- the api host ------------------------------------------------------------------------

    private static JsonObject Account() => new()
    {
        ["account_id"] = AccountId,
        ["name"] = new JsonObject
        {
            ["given_name"] = "Allalin", ["surname"] = "Tests", ["familiar_name"] = "Allalin",
            ["display_name"] = "Allalin Tests", ["abbreviated_name"] = "AT",
        },
        ["email"] = "allalin.tests@example.com",
        ["email_verified"] = true,
        ["disabled"] = false,
        ["country"] = "CH",
        ["locale"] = "en",
        ["account_type"] = new JsonObject { [".tag"] = "basic" },
        ["root_info"] = new JsonObject { [".tag"] = "user", ["root_namespace_id"] = "1", ["home_namespace_id"] = "1" },
    };

    private Func<Task> GetMetadata(HttpContext context, string relative) => Exists(relative)
        ? () => Reply.Json(context, 200, Metadata(relative))
        : () => Conflict(context, "path/not_found");

    private Func<Task> ListFolder(HttpContext context, string relative)
    {
        var argument = (JsonObject)context.Items["argument"]!;
        var limit = argument["limit"]?.GetValue<int>() ?? DefaultLimit;
        if (limit is < 1 or > 2000)
        {
            return () => BadInput(context, "files/list_folder", "limit: must be between 1 and 2000");
        }

        if (!Directory.Exists(Full(relative)))
        {
            return () => Conflict(context, File.Exists(Full(relative)) ? "path/not_folder" : "path/not_found");
        }

        var recursive = argument["recursive"]?.GetValue<bool>() ?? false;
        return Page(context, relative, recursive, 0, limit);
    }

    private async Task ContinueAsync(HttpContext context, string function, JsonObject argument)
    {
        JsonObject? cursor = null;
        try
        {
            cursor = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(argument["cursor"]?.ToString() ?? "")))?.AsObject();
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException)
        {
        }

        if (cursor is null)
        {
            await BadInput(context, function, "cursor: invalid");
            return;
        }

        var relative = cursor["path"]!.ToString();
        await Reply.Locked(_sync, () => Directory.Exists(Full(relative))
            ? Page(context, relative, cursor["recursive"]!.GetValue<bool>(), cursor["offset"]!.GetValue<int>(), cursor["limit"]!.GetValue<int>())
            : () => Conflict(context, "reset"));
    }

    /// <summary>One page of a folder's entries, in path order, with the cursor that goes on from its end.</summary>
    private Func<Task> Page(HttpContext context, string relative, bool recursive, int offset, int limit)
    {
        var full = Full(relative);
        var all = Directory.EnumerateFileSystemEntries(full, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Select(entry => Path.GetRelativePath(_root, entry).Replace('\\', '/'))
            .OrderBy(entry => entry, StringComparer.Ordinal)
            .ToList();
        var page = all.Skip(offset).Take(limit).ToList();
        // This cursor holds only an offset into a fresh sorted listing, so continue lists the
        // folder again and any entries added or removed in between shift the page. Dropbox's
        // list_folder/continue instead returns the changes made since the cursor.
        var cursor = new JsonObject { ["path"] = relative, ["recursive"] = recursive, ["offset"] = offset + page.Count, ["limit"] = limit };
        var body = new JsonObject
        {
            ["entries"] = new JsonArray(page.Select(entry => (JsonNode)Metadata(entry)).ToArray()),
            ["cursor"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(cursor.ToJsonString())),
            ["has_more"] = offset + page.Count < all.Count,
        };
        return () => Reply.Json(context, 200, body);
    }

    private Func<Task> CreateFolder(HttpContext context, string relative)
    {
        if (Exists(relative))
        {
            return () => Conflict(context, Directory.Exists(Full(relative)) ? "path/conflict/folder" : "path/conflict/file");
        }

        if (!ParentsCanHold(relative))
        {
            return () => Conflict(context, "path/conflict/file");
        }

        Directory.CreateDirectory(Full(relative));
        var metadata = Metadata(relative);
        return () => Reply.Json(context, 200, new JsonObject { ["metadata"] = metadata });
    }

    private Func<Task> Delete(HttpContext context, string relative)
    {
        if (!Exists(relative))
        {
            return () => Conflict(context, "path_lookup/not_found");
        }

        var metadata = Metadata(relative);
        if (Directory.Exists(Full(relative)))
        {
            Directory.Delete(Full(relative), recursive: true);
        }
        else
        {
            File.Delete(Full(relative));
        }

        return () => Reply.Json(context, 200, new JsonObject { ["metadata"] = metadata });
    }

    private Task MoveAsync(HttpContext context, string function, JsonObject argument) =>
        WithPath(context, function, argument, "from_path", allowRoot: false, (_, from) =>
        {
            if (ToRelative(argument["to_path"]?.ToString(), allowRoot: false) is not { } to)
            {
                return () => BadInput(context, function, "to_path: did not match pattern");
            }

            if (!Exists(from))
            {
                return () => Conflict(context, "from_lookup/not_found");
            }

            if (to == from || to.StartsWith(from + "/", StringComparison.Ordinal))
            {
                return () => Conflict(context, to == from ? "duplicated_or_nested_paths" : "cant_move_folder_into_itself");
            }

            if (Exists(to))
            {
                return () => Conflict(context, Directory.Exists(Full(to)) ? "to/conflict/folder" : "to/conflict/file");
            }

            if (!ParentsCanHold(to))
            {
                return () => Conflict(context, "to/conflict/file");
            }

            if (Directory.Exists(Full(from)))
            {
                Directory.Move(Full(from), Full(to));
            }
            else
            {
                File.Move(Full(from), Full(to));
            }

            var metadata = Metadata(to);
            return () => Reply.Json(context, 200, new JsonObject { ["metadata"] = metadata });
        });

    // ---- the content host --------------------------------------------------------------------

    private Func<Task> Download(HttpContext context, string relative)
    {
        if (!Exists(relative))
        {
            return () => Conflict(context, "path/not_found");
        }

        if (Directory.Exists(Full(relative)))
        {
            return () => Conflict(context, "path/not_file");
        }

        context.Response.Headers["Dropbox-API-Result"] = Metadata(relative).ToJsonString();
        var file = Full(relative);
        return () => Reply.FileAsync(context, file, "application/octet-stream");
    }

    private async Task UploadAsync(HttpContext context, string function, JsonObject argument)
    {
        if (context.Request.ContentLength > SimpleUploadMaximum)
        {
            await BadInput(context, function, "files/upload takes at most 150 MiB; use an upload session.");
            return;
        }

        var buffer = new UploadBuffer(_sessionsFolder);
        await buffer.AppendAsync(context.Request.Body, 0, context.RequestAborted);
        await Commit(context, function, argument, buffer);
    }

    private async Task StartAsync(HttpContext context, JsonObject argument)
    {
        var buffer = new UploadBuffer(_sessionsFolder);
        await buffer.AppendAsync(context.Request.Body, 0, context.RequestAborted);
        lock (_sync)
        {
            _sessions[buffer.Id] = (buffer, argument["close"]?.GetValue<bool>() ?? false);
        }

        await Reply.Json(context, 200, new JsonObject { ["session_id"] = buffer.Id });
    }

    /// <summary>
    /// append_v2, or finish with its commit. The cursor's offset must be exactly the bytes the session holds;
    /// finish's lookup errors are nested under lookup_failed.
    /// </summary>
    private async Task AppendAsync(HttpContext context, JsonObject argument, bool finish)
    {
        var prefix = finish ? "lookup_failed/" : "";
        var sessionId = argument["cursor"]?["session_id"]?.ToString() ?? "";
        var offset = argument["cursor"]?["offset"]?.GetValue<long>() ?? -1;
        (UploadBuffer Buffer, bool Closed) session;
        lock (_sync)
        {
            _sessions.TryGetValue(sessionId, out session);
        }

        if (session.Buffer is null || session.Buffer.Expires < DateTimeOffset.UtcNow)
        {
            await Conflict(context, prefix + "not_found");
            return;
        }

        if (offset != session.Buffer.Received)
        {
            await Conflict(context, prefix + "incorrect_offset", new JsonObject { ["correct_offset"] = session.Buffer.Received });
            return;
        }

        if (session.Closed && (context.Request.ContentLength ?? 0) > 0)
        {
            await Conflict(context, prefix + "closed");
            return;
        }

        await session.Buffer.AppendAsync(context.Request.Body, offset, context.RequestAborted);
        if (!finish)
        {
            lock (_sync)
            {
                _sessions[sessionId] = (session.Buffer, session.Closed || (argument["close"]?.GetValue<bool>() ?? false));
            }

            await Reply.Json(context, 200, null);
            return;
        }

        lock (_sync)
        {
            _sessions.Remove(sessionId);
        }

        await Commit(context, "files/upload_session/finish", argument["commit"] as JsonObject ?? [], session.Buffer);
    }

    /// <summary>Puts received bytes at the commit's path, as its mode says (add or overwrite).</summary>
    private Task Commit(HttpContext context, string function, JsonObject commit, UploadBuffer buffer) =>
        WithPath(context, function, commit, "path", allowRoot: false, (_, relative) =>
        {
            var mode = commit["mode"] is JsonObject tagged ? tagged[".tag"]?.ToString() : commit["mode"]?.ToString();
            // Any mode other than add overwrites here, so update's rev is never compared and
            // autorename is ignored. Dropbox conflicts when an update's rev does not match, and it
            // renames the file on a conflict when autorename is set.
            if (Directory.Exists(Full(relative)) || (mode is null or "add" && File.Exists(Full(relative))) || !ParentsCanHold(relative))
            {
                buffer.Discard();
                var kind = Directory.Exists(Full(relative)) ? "folder" : "file";
                return () => Conflict(context, "path/conflict/" + kind);
            }

            buffer.MoveTo(Full(relative));
            var metadata = Metadata(relative);
            return () => Reply.Json(context, 200, metadata);
        });

    // ---- paths and metadata ------------------------------------------------------------------

    /// <summary>
    /// Reads a Dropbox path ("" for the root, else "/a/b") from <paramref name="argument"/> and runs
    /// <paramref name="work"/> with it under the lock; a malformed path is a 400 as Dropbox gives it.
    /// </summary>
    private Task WithPath(HttpContext context, string function, JsonObject argument, string name, bool allowRoot, Func<HttpContext, string, Func<Task>> work)
    {
        if (ToRelative(argument[name]?.ToString(), allowRoot) is not { } relative)
        {
            return BadInput(context, function, $"{name}: '{argument[name]}' did not match pattern '(/(.|[\\r\\n])*)?|id:.*|(ns:[0-9]+(/.*)?)'");
        }

        context.Items["argument"] = argument;
        return Reply.Locked(_sync, () => work(context, relative));
    }

    private static string? ToRelative(string? path, bool allowRoot)
    {
        if (path is null || (path.Length == 0 && !allowRoot))
        {
            return null;
        }

        if (path.Length == 0)
        {
            return "";
        }

        var segments = path.Split('/');
        // Only paths that begin with '/' pass this check, so id: and ns: paths fail with the 400
        // even though its message lists them and Dropbox accepts them.
        return path[0] == '/' && segments.Skip(1).All(segment => segment.Length > 0 && segment is not ("." or "..")) ? path[1..] : null;
    }

    private JsonObject Metadata(string relative)
    {
        var full = Full(relative);
        // The id is derived from the path, so a move or rename gives the entry a new id, whereas a
        // Dropbox id stays with the file.
        var metadata = new JsonObject
        {
            [".tag"] = Directory.Exists(full) ? "folder" : "file",
            ["name"] = Path.GetFileName(relative),
            ["path_lower"] = "/" + relative.ToLowerInvariant(),
            ["path_display"] = "/" + relative,
            ["id"] = "id:" + Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(relative)))[..22].Replace('+', '-').Replace('/', '_'),
        };
        if (File.Exists(full))
        {
            var info = new FileInfo(full);
            // Both client_modified and server_modified come from the file's write time, and rev is
            // that time's ticks. Dropbox instead keeps the client_modified that the upload
            // supplied and gives each revision its own rev.
            var modified = info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            metadata["client_modified"] = modified;
            metadata["server_modified"] = modified;
            metadata["rev"] = info.LastWriteTimeUtc.Ticks.ToString("x");
            metadata["size"] = info.Length;
            metadata["is_downloadable"] = true;
            metadata["content_hash"] = FileHashes.Of(full).DropboxContentHash;
        }

        return metadata;
    }

    /// <summary>
    /// Lookups go through the host file system, so whether "/A" finds "/a" depends on that file
    /// system, where Dropbox matches paths without regard to case.
    /// </summary>
    private string Full(string relative) => relative.Length == 0 ? _root : Path.Combine(_root, relative);

    private bool Exists(string relative) => Directory.Exists(Full(relative)) || File.Exists(Full(relative));

    /// <summary>Whether every folder above <paramref name="relative"/> is a folder or can be made one; makes them.</summary>
    private bool ParentsCanHold(string relative)
    {
        var slash = relative.LastIndexOf('/');
        var parent = slash < 0 ? "" : relative[..slash];
        var built = "";
        foreach (var segment in parent.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            built = built.Length == 0 ? segment : built + "/" + segment;
            if (File.Exists(Full(built)))
            {
                return false;
            }
        }

        Directory.CreateDirectory(Full(parent));
        return true;
    }

    /// <summary>A 409 whose summary, such as <c>to/conflict/file</c>, also gives the nested tagged error.</summary>
    private static Task Conflict(HttpContext context, string summary, JsonObject? detail = null)
    {
        var tags = summary.Split('/');
        JsonObject? inner = null;
        for (var index = tags.Length - 1; index >= 0; index--)
        {
            var level = new JsonObject { [".tag"] = tags[index] };
            if (inner is not null)
            {
                level[tags[index]] = inner;
            }
            else if (detail is not null)
            {
                foreach (var (name, value) in detail)
                {
                    level[name] = value?.DeepClone();
                }
            }

            inner = level;
        }

        return Reply.Json(context, 409, new JsonObject { ["error_summary"] = summary + "/..", ["error"] = inner });
    }

    private static Task BadInput(HttpContext context, string function, string message) =>
        Reply.Text(context, 400, $"Error in call to API function \"{function}\": {message}");
}
