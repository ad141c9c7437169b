// Part of the cloud stand-in (see Program.cs): the OneDrive part of Microsoft Graph v1.0 at graph.microsoft.com -
// the drive, items addressed as me/drive/root and me/drive/root:/path: (metadata with SHA-1/SHA-256 hashes,
// children with paging, content download through a pre-authenticated address with ranges, simple upload,
// upload sessions with nextExpectedRanges, delete, move/rename and folder creation). Files live as a folder
// tree under onedrive/root.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace CloudStandIn;

/// <summary>
/// Serves Microsoft Graph drive requests for one drive whose items are the files and folders under
/// the settings folder onedrive/root. HandleAsync first routes upload-session and download
/// addresses, which need no token; then it checks for an OAuth token allowing Files.ReadWrite; then
/// it splits the address into a root-relative path and an action, and dispatches on the action and
/// the HTTP method. All file-tree reads and changes happen under the single _sync lock. Handlers
/// that read a JSON body first build their reply inside Reply.Locked and send it afterwards. Upload
/// bytes wait in the sessions folder until Finish moves them to the item's path.
/// </summary>
internal sealed class GraphApi
{
    private const string Base = "https://" + Hosts.Graph;
    private const long SimpleUploadMaximum = 250L * 1024 * 1024;
    private const int DefaultPageSize = 200;
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly OAuthServer _oauth;
    private readonly string _root;
    private readonly string _sessionsFolder;
    private readonly string _driveId;
    private readonly object _sync = new();
    private readonly Dictionary<string, (UploadBuffer Buffer, string Path)> _sessions = new();
    private readonly Dictionary<string, (string Path, DateTimeOffset Expires)> _downloads = new();

    public GraphApi(Settings settings, OAuthServer oauth)
    {
        _oauth = oauth;
        _root = settings.Folder("onedrive/root");
        _sessionsFolder = settings.Folder("sessions");
        var idFile = Path.Combine(settings.Folder("onedrive"), "drive-id");
        if (!File.Exists(idFile))
        {
            File.WriteAllText(idFile, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)));
        }

        _driveId = File.ReadAllText(idFile).Trim();
    }

    public async Task HandleAsync(HttpContext context)
    {
        var target = Reply.RawTarget(context);
        var rawPath = target.Split('?')[0];
        var raw = rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var method = context.Request.Method;

        // Upload sessions and download addresses carry their own credential, as Graph's do.
        if (raw is ["rup", var sessionId])
        {
            await SessionAsync(context, sessionId);
            return;
        }

        if (raw is ["dl", var token])
        {
            await DownloadAsync(context, token);
            return;
        }

        var (grant, problem) = _oauth.Check(context, OAuthServer.Microsoft);
        if (grant is null)
        {
            context.Response.Headers.WWWAuthenticate = "Bearer realm=\"\", authorization_uri=\"https://login.microsoftonline.com/common/oauth2/authorize\"";
            await Error(context, 401, "InvalidAuthenticationToken", problem == "missing" ? "Access token is empty." : "Access token has expired or is not yet valid.");
            return;
        }

        if (!grant.Allows("Files.ReadWrite"))
        {
            await Error(context, 403, "accessDenied", "Access denied: the token does not carry Files.ReadWrite.");
            return;
        }

        if (raw is ["v1.0", "me", "drive"] && method == "GET")
        {
            await Reply.Json(context, 200, GoogleJson.Select(Drive(), Reply.Query(context, "$select")));
            return;
        }

        if (raw.Length < 4 || raw[0] != "v1.0" || raw[1] != "me" || raw[2] != "drive" || !raw[3].StartsWith("root", StringComparison.Ordinal))
        {
            await Error(context, 400, "invalidRequest", "Invalid request.");
            return;
        }

        // root, or root:/a/b: with the path's segments escaped one by one and the colons literal.
        var address = string.Join('/', raw[3..]);
        string relative;
        string rest;
        if (address == "root" || address.StartsWith("root/", StringComparison.Ordinal))
        {
            relative = "";
            rest = address.Length > 4 ? address[5..] : "";
        }
        else if (address.StartsWith("root:/", StringComparison.Ordinal) && address.IndexOf(':', 6) is var close and > 6)
        {
            relative = string.Join('/', address[6..close].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
            rest = address[(close + 1)..].TrimStart('/');
        }
        else
        {
            await Error(context, 400, "invalidRequest", "Invalid request.");
            return;
        }

        await ((rest, method) switch
        {
            ("", "GET") => GetAsync(context, relative),
            ("", "DELETE") => DeleteAsync(context, relative),
            ("", "PATCH") => MoveAsync(context, relative),
            ("children", "GET") => ChildrenAsync(context, relative),
            ("children", "POST") => CreateFolderAsync(context, relative),
            ("content", "GET") => ContentAsync(context, relative),
            ("content", "PUT") => UploadAsync(context, relative),
            ("createUploadSession", "POST") => CreateSessionAsync(context, relative),
            _ => Error(context, 400, "invalidRequest", "Invalid request."),
        });
    }

    private Task GetAsync(HttpContext context, string relative)
    {
        lock (_sync)
        {
            if (!Exists(relative))
            {
                return NotFound(context);
            }

            return Reply.Json(context, 200, GoogleJson.Select(Item(relative), Reply.Query(context, "$select")));
        }
    }

    private Task ChildrenAsync(HttpContext context, string relative)
    {
        var top = DefaultPageSize;
        if (Reply.Query(context, "$top") is { } asked && (!int.TryParse(asked, out top) || top is < 1 or > 999))
        {
            return Error(context, 400, "invalidRequest", "Invalid page size.");
        }

        var skip = 0;
        if (Reply.Query(context, "$skiptoken") is { } token && !int.TryParse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token)), out skip))
        {
            return Error(context, 400, "invalidRequest", "Invalid skip token.");
        }

        JsonObject body;
        lock (_sync)
        {
            if (!Exists(relative))
            {
                return NotFound(context);
            }

            var full = Full(relative);
            var names = Directory.Exists(full)
                ? Directory.EnumerateFileSystemEntries(full).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToList()
                : [];
            var page = names.Skip(skip).Take(top).ToList();
            var select = Reply.Query(context, "$select");
            body = new JsonObject
            {
                ["value"] = new JsonArray(page.Select(name => GoogleJson.Select(Item(Join(relative, name!)), select)).ToArray()),
            };
            if (skip + page.Count < names.Count)
            {
                var query = string.Join('&', Reply.RawTarget(context).Split('?').ElementAtOrDefault(1)?.Split('&').Where(part => !part.StartsWith("$skiptoken=")) ?? []);
                var next = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((skip + page.Count).ToString()));
                body["@odata.nextLink"] = Base + Reply.RawTarget(context).Split('?')[0] + "?" + (query.Length > 0 ? query + "&" : "") + "$skiptoken=" + Uri.EscapeDataString(next);
            }
        }

        return Reply.Json(context, 200, body);
    }

    private Task ContentAsync(HttpContext context, string relative)
    {
        lock (_sync)
        {
            if (!File.Exists(Full(relative)))
            {
                return NotFound(context);
            }

            // Graph answers with a short-lived address that needs no token, as its own downloads do.
            var token = Reply.NewId(32);
            _downloads[token] = (relative, DateTimeOffset.UtcNow.AddHours(1));
            context.Response.StatusCode = 302;
            context.Response.Headers.Location = $"{Base}/dl/{token}";
            return Task.CompletedTask;
        }
    }

    private Task DownloadAsync(HttpContext context, string token)
    {
        string file;
        lock (_sync)
        {
            if (!_downloads.TryGetValue(token, out var download) || download.Expires < DateTimeOffset.UtcNow || !File.Exists(Full(download.Path)))
            {
                return NotFound(context);
            }

            file = Full(download.Path);
        }

        return Reply.FileAsync(context, file, MimeTypeOf(file));
    }

    private async Task UploadAsync(HttpContext context, string relative)
    {
        if (relative.Length == 0 || context.Request.ContentLength > SimpleUploadMaximum)
        {
            await Error(context, relative.Length == 0 ? 400 : 413, "invalidRequest", "A simple upload names a file of at most 250 MB.");
            return;
        }

        var buffer = new UploadBuffer(_sessionsFolder);
        await buffer.AppendAsync(context.Request.Body, 0, context.RequestAborted);
        await Reply.Locked(_sync, () => Finish(context, buffer, relative));
    }

    /// <summary>Puts the received bytes at <paramref name="relative"/>: 201 for a new file, 200 for a replaced one.</summary>
    private Func<Task> Finish(HttpContext context, UploadBuffer buffer, string relative)
    {
        if (Directory.Exists(Full(relative)) || !ParentsCanHold(relative))
        {
            buffer.Discard();
            return () => Error(context, 409, "nameAlreadyExists", "The name is already taken by a folder, or a parent is a file.");
        }

        var created = !File.Exists(Full(relative));
        buffer.MoveTo(Full(relative));
        var item = Item(relative);
        return () => Reply.Json(context, created ? 201 : 200, item);
    }

    private async Task CreateSessionAsync(HttpContext context, string relative)
    {
        var body = await Reply.ReadJsonAsync(context);
        var behavior = body?["item"]?["@microsoft.graph.conflictBehavior"]?.ToString() ?? "replace";
        await Reply.Locked(_sync, () =>
        {
            if (relative.Length == 0 || Directory.Exists(Full(relative)) || (behavior == "fail" && File.Exists(Full(relative))) || !ParentsCanHold(relative))
            {
                return () => Error(context, 409, "nameAlreadyExists", "The specified item name already exists, or a parent is a file.");
            }

            var buffer = new UploadBuffer(_sessionsFolder);
            _sessions[buffer.Id] = (buffer, relative);
            var answer = Progress(buffer);
            answer["uploadUrl"] = $"{Base}/rup/{buffer.Id}";
            return () => Reply.Json(context, 200, answer);
        });
    }

    private async Task SessionAsync(HttpContext context, string sessionId)
    {
        (UploadBuffer Buffer, string Path) session;
        lock (_sync)
        {
            _sessions.TryGetValue(sessionId, out session);
        }

        if (session.Buffer is null || session.Buffer.Expires < DateTimeOffset.UtcNow)
        {
            await Error(context, 404, "itemNotFound", "The upload session was not found.");
            return;
        }

        switch (context.Request.Method)
        {
            case "GET":
                await Reply.Json(context, 200, Progress(session.Buffer));
                return;
            case "DELETE":
                lock (_sync)
                {
                    _sessions.Remove(sessionId);
                }

                session.Buffer.Discard();
                await Reply.Empty(context, 204);
                return;
            case not "PUT":
                await Error(context, 405, "invalidRequest", "Method not allowed.");
                return;
        }

        if (!UploadBuffer.TryParseRange(context.Request.Headers.ContentRange.FirstOrDefault(), out var from, out var to, out var total)
            || from is null || total is null || context.Request.ContentLength != to - from + 1)
        {
            await Error(context, 400, "invalidRequest", "The Content-Range header is missing or malformed.");
            return;
        }

        if ((session.Buffer.Total ??= total) != total)
        {
            await Error(context, 400, "invalidRequest", "The declared file size does not match the size declared before.");
            return;
        }

        // A fragment must start where the session expects the next byte.
        if (from != session.Buffer.Received)
        {
            await Error(context, 416, "invalidRange", $"The fragment starts at {from}, but the session expects byte {session.Buffer.Received}.");
            return;
        }

        await session.Buffer.AppendAsync(context.Request.Body, from.Value, context.RequestAborted);
        if (session.Buffer.Received < total)
        {
            await Reply.Json(context, 202, Progress(session.Buffer));
            return;
        }

        await Reply.Locked(_sync, () =>
        {
            _sessions.Remove(sessionId);
            return Finish(context, session.Buffer, session.Path);
        });
    }

    private Task DeleteAsync(HttpContext context, string relative)
    {
        lock (_sync)
        {
            if (relative.Length == 0)
            {
                return Error(context, 403, "accessDenied", "The root cannot be deleted.");
            }

            // Items are removed from disk at once, and folders go with everything in them, whereas
            // Graph moves deleted items to the recycle bin; this stub has no recycle bin.
            if (Directory.Exists(Full(relative)))
            {
                Directory.Delete(Full(relative), recursive: true);
            }
            else if (File.Exists(Full(relative)))
            {
                File.Delete(Full(relative));
            }
            else
            {
                return NotFound(context);
            }

            return Reply.Empty(context, 204);
        }
    }

    private async Task MoveAsync(HttpContext context, string relative)
    {
        var body = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        await Reply.Locked(_sync, () =>
        {
            var parent = Parent(relative);
            // Only parentReference.path sets the destination folder. A parentReference that gives
            // just an id, as Graph also accepts, keeps the item's current parent, so without a new
            // name the request is refused as a move onto itself.
            if (body["parentReference"]?["path"]?.ToString() is { } parentPath)
            {
                if (parentPath != "/drive/root:" && !parentPath.StartsWith("/drive/root:/", StringComparison.Ordinal))
                {
                    return () => Error(context, 400, "invalidRequest", "The parent reference is not a path in this drive.");
                }

                parent = parentPath.Length > 12 ? parentPath[13..].Trim('/') : "";
            }

            var destination = Join(parent, body["name"]?.ToString() ?? Path.GetFileName(relative));
            if (relative.Length == 0 || !Exists(relative) || !Directory.Exists(Full(parent)))
            {
                return () => NotFound(context);
            }

            if (destination == relative || destination.StartsWith(relative + "/", StringComparison.Ordinal))
            {
                return () => Error(context, 400, "invalidRequest", "An item cannot be moved onto itself or into itself.");
            }

            if (Exists(destination))
            {
                return () => Error(context, 409, "nameAlreadyExists", "The specified item name already exists.");
            }

            if (Directory.Exists(Full(relative)))
            {
                Directory.Move(Full(relative), Full(destination));
            }
            else
            {
                File.Move(Full(relative), Full(destination));
            }

            var item = Item(destination);
            return () => Reply.Json(context, 200, item);
        });
    }

    private async Task CreateFolderAsync(HttpContext context, string relative)
    {
        var body = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        var name = body["name"]?.ToString();
        var behavior = body["@microsoft.graph.conflictBehavior"]?.ToString() ?? "fail";
        if (string.IsNullOrEmpty(name) || name.Contains('/') || body["folder"] is null)
        {
            await Error(context, 400, "invalidRequest", "A folder needs a name and the folder facet.");
            return;
        }

        await Reply.Locked(_sync, () =>
        {
            if (!Directory.Exists(Full(relative)))
            {
                return () => NotFound(context);
            }

            var path = Join(relative, name);
            if (Exists(path))
            {
                if (behavior == "fail")
                {
                    return () => Error(context, 409, "nameAlreadyExists", "The specified item name already exists.");
                }

                if (behavior == "rename")
                {
                    var number = 1;
                    while (Exists(Join(relative, $"{name} {number}")))
                    {
                        number++;
                    }

                    path = Join(relative, $"{name} {number}");
                }
                else if (Directory.Exists(Full(path)))
                {
                    Directory.Delete(Full(path), recursive: true);
                }
                else
                {
                    File.Delete(Full(path));
                }
            }

            Directory.CreateDirectory(Full(path));
            var item = Item(path);
            return () => Reply.Json(context, 201, item);
        });
    }

    // ---- items ------------------------------------------------------------------------------

    private JsonObject Drive() => new()
    {
        ["id"] = _driveId,
        ["driveType"] = "personal",
        ["owner"] = new JsonObject { ["user"] = new JsonObject { ["displayName"] = "Allalin Tests", ["id"] = _driveId } },
        ["quota"] = new JsonObject { ["total"] = 5L << 30, ["state"] = "normal" },
    };

    private JsonObject Item(string relative)
    {
        var full = Full(relative);
        var folder = Directory.Exists(full);
        FileSystemInfo info = folder ? new DirectoryInfo(full) : new FileInfo(full);
        var id = IdOf(relative);
        var item = new JsonObject
        {
            ["id"] = id,
            ["name"] = relative.Length == 0 ? "root" : Path.GetFileName(relative),
            ["createdDateTime"] = Reply.Time(info.CreationTimeUtc),
            ["lastModifiedDateTime"] = Reply.Time(info.LastWriteTimeUtc),
            ["eTag"] = $"\"{{{id}}},{info.LastWriteTimeUtc.Ticks}\"",
            ["cTag"] = $"\"c:{{{id}}},{info.LastWriteTimeUtc.Ticks}\"",
            ["size"] = folder ? Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) : ((FileInfo)info).Length,
        };
        if (relative.Length == 0)
        {
            item["root"] = new JsonObject();
        }
        else
        {
            var parent = Parent(relative);
            item["parentReference"] = new JsonObject
            {
                ["driveId"] = _driveId,
                ["driveType"] = "personal",
                ["id"] = IdOf(parent),
                ["path"] = parent.Length == 0 ? "/drive/root:" : "/drive/root:/" + parent,
            };
        }

        if (folder)
        {
            item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(full).Count() };
        }
        else
        {
            var hashes = FileHashes.Of(full);
            item["file"] = new JsonObject
            {
                ["mimeType"] = MimeTypeOf(full),
                ["hashes"] = new JsonObject { ["sha1Hash"] = hashes.Sha1Hex, ["sha256Hash"] = hashes.Sha256Hex },
            };
        }

        return item;
    }

    /// <summary>
    /// Item ids are the first twelve hex digits of a SHA-1 of the relative path, so a rename or
    /// move gives the item a new id here, whereas Graph keeps a driveItem's id across moves and
    /// renames.
    /// </summary>
    private string IdOf(string relative) => relative.Length == 0
        ? _driveId + "!root"
        : _driveId + "!" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(relative)))[..12];

    private static string MimeTypeOf(string file) => ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";

    private string Full(string relative) => relative.Length == 0 ? _root : Path.Combine(_root, relative);

    private bool Exists(string relative) => Directory.Exists(Full(relative)) || File.Exists(Full(relative));

    /// <summary>Whether every folder above <paramref name="relative"/> is a folder or can be made one; makes them.</summary>
    private bool ParentsCanHold(string relative)
    {
        var parent = Parent(relative);
        var built = "";
        foreach (var segment in parent.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            built = Join(built, segment);
            if (File.Exists(Full(built)))
            {
                return false;
            }
        }

        Directory.CreateDirectory(Full(parent));
        return true;
    }

    private static string Parent(string relative) => relative.LastIndexOf('/') is var slash and >= 0 ? relative[..slash] : "";

    private static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    private static JsonObject Progress(UploadBuffer buffer) => new()
    {
        ["expirationDateTime"] = Reply.Time(buffer.Expires),
        ["nextExpectedRanges"] = new JsonArray($"{buffer.Received}-"),
    };

    private static Task NotFound(HttpContext context) => Error(context, 404, "itemNotFound", "The resource could not be found.");

    private static Task Error(HttpContext context, int status, string code, string message) =>
        Reply.Json(context, status, new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["innerError"] = new JsonObject { ["date"] = Reply.Time(DateTimeOffset.UtcNow), ["request-id"] = Guid.NewGuid().ToString() },
            },
        });
}
