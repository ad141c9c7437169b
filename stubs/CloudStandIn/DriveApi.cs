// Part of the cloud stand-in (see Program.cs): the Google Drive API v3 at www.googleapis.com - about, files
// list (with the query language's and-joined name/parents/mimeType/trashed terms, orderBy and paging), create,
// get (metadata and alt=media with ranges), update (rename, trash, addParents/removeParents), and resumable
// uploads. Items live in drive/index.json and their bytes in drive/blobs/.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

internal sealed class DriveApi
{
    public const string FolderMimeType = "application/vnd.google-apps.folder";
    private const string DriveScope = "https://www.googleapis.com/auth/drive";
    private const int DefaultPageSize = 100;
    private static readonly JsonSerializerOptions IndexJson = new() { WriteIndented = true };

    private readonly OAuthServer _oauth;
    private readonly string _indexFile;
    private readonly string _blobs;
    private readonly string _sessionsFolder;
    private readonly object _sync = new();
    private readonly DriveIndex _index;
    private readonly Dictionary<string, DriveSession> _sessions = new();

    public DriveApi(Settings settings, OAuthServer oauth)
    {
        _oauth = oauth;
        var folder = settings.Folder("drive");
        _indexFile = Path.Combine(folder, "index.json");
        _blobs = settings.Folder("drive/blobs");
        _sessionsFolder = settings.Folder("sessions");
        _index = File.Exists(_indexFile)
            ? JsonSerializer.Deserialize<DriveIndex>(File.ReadAllText(_indexFile))!
            : new DriveIndex { RootId = "0A" + Reply.NewId(12) };
    }

    public sealed class DriveIndex
    {
        public string RootId { get; set; } = "";
        public List<DriveItem> Items { get; set; } = [];
    }

    public sealed class DriveItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string MimeType { get; set; } = "";
        public List<string> Parents { get; set; } = [];
        public bool Trashed { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Modified { get; set; }
        public long? Size { get; set; }
        public string? Md5 { get; set; }

        public bool IsFolder => MimeType == FolderMimeType;
    }

    /// <summary>A resumable upload: the new file's name and parents, or the id of the file it replaces.</summary>
    private sealed record DriveSession(UploadBuffer Buffer, string? FileId, string? Name, List<string> Parents, string? MimeType);

    public async Task HandleAsync(HttpContext context)
    {
        var segments = Reply.RawSegments(context);
        var method = context.Request.Method;
        if (segments is ["upload", "drive", "v3", "files", ..] && Reply.Query(context, "upload_id") is { } uploadId)
        {
            // The session address is its own credential, as with Google's own sessions.
            await SessionAsync(context, uploadId);
            return;
        }

        if (segments is not (["drive", "v3", ..] or ["upload", "drive", "v3", "files", ..]))
        {
            await GoogleJson.Error(context, 404, "notFound", "Not Found");
            return;
        }

        var (grant, problem) = _oauth.Check(context, OAuthServer.Google);
        if (grant is null)
        {
            await GoogleJson.Unauthorized(context, problem);
            return;
        }

        if (!grant.Allows(DriveScope))
        {
            await GoogleJson.Error(context, 403, "insufficientPermissions", "Request had insufficient authentication scopes.");
            return;
        }

        switch (segments, method)
        {
            case (["upload", "drive", "v3", "files"], "POST"):
            case (["upload", "drive", "v3", "files", _], "PATCH"):
                await StartSessionAsync(context, segments.Length == 5 ? segments[4] : null);
                break;
            case (["drive", "v3", "about"], "GET"):
                await AboutAsync(context);
                break;
            case (["drive", "v3", "files"], "GET"):
                await ListAsync(context);
                break;
            case (["drive", "v3", "files"], "POST"):
                await CreateAsync(context);
                break;
            case (["drive", "v3", "files", var id], "GET"):
                await GetAsync(context, id);
                break;
            case (["drive", "v3", "files", var id], "PATCH"):
                await UpdateAsync(context, id);
                break;
            default:
                await GoogleJson.Error(context, 404, "notFound", "Not Found");
                break;
        }
    }

    private static Task AboutAsync(HttpContext context)
    {
        if (Reply.Query(context, "fields") is not { Length: > 0 } fields)
        {
            return GoogleJson.Error(context, 400, "required", "The 'fields' parameter is required for this operation.");
        }

        // The user is fixed whatever the token; Google Drive answers with the account the token
        // was granted for.
        var about = new JsonObject
        {
            ["kind"] = "drive#about",
            ["user"] = new JsonObject
            {
                ["kind"] = "drive#user",
                ["displayName"] = "Allalin Tests",
                ["me"] = true,
                ["emailAddress"] = "allalin.tests@example.com",
            },
        };
        return Reply.Json(context, 200, GoogleJson.Select(about, fields));
    }

    private Task ListAsync(HttpContext context)
    {
        Func<DriveItem, bool> filter;
        Comparison<DriveItem> order;
        try
        {
            filter = ParseQuery(Reply.Query(context, "q"));
            order = ParseOrder(Reply.Query(context, "orderBy"));
        }
        catch (FormatException)
        {
            return GoogleJson.Error(context, 400, "invalid", "Invalid Value", "q");
        }

        var pageSize = DefaultPageSize;
        if (Reply.Query(context, "pageSize") is { } size && (!int.TryParse(size, out pageSize) || pageSize is < 1 or > 1000))
        {
            return GoogleJson.Error(context, 400, "invalid", "Invalid Value", "pageSize");
        }

        // A page token says where the previous page ended, for the same query and order only.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Reply.Query(context, "q") + "|" + Reply.Query(context, "orderBy"))))[..12];
        var offset = 0;
        if (Reply.Query(context, "pageToken") is { } token)
        {
            var parts = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split('|');
            if (parts.Length != 2 || parts[1] != fingerprint || !int.TryParse(parts[0], out offset))
            {
                return GoogleJson.Error(context, 400, "invalid", "Invalid Value", "pageToken");
            }
        }

        List<DriveItem> matches;
        lock (_sync)
        {
            matches = _index.Items.Where(filter).ToList();
        }

        matches.Sort(order);
        var page = matches.Skip(offset).Take(pageSize).ToList();
        var body = new JsonObject
        {
            ["kind"] = "drive#fileList",
            ["incompleteSearch"] = false,
            ["files"] = new JsonArray(page.Select(item => (JsonNode)Resource(item)).ToArray()),
        };
        if (offset + page.Count < matches.Count)
        {
            body["nextPageToken"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{offset + page.Count}|{fingerprint}"));
        }

        return Reply.Json(context, 200, GoogleJson.Select(body, Reply.Query(context, "fields") ?? "kind,incompleteSearch,nextPageToken,files(kind,id,name,mimeType)"));
    }

    private async Task CreateAsync(HttpContext context)
    {
        var metadata = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        var mimeType = metadata["mimeType"]?.ToString() ?? "application/octet-stream";
        await Reply.Locked(_sync, () =>
        {
            if (ParentsOf(metadata) is not { } parents)
            {
                return () => GoogleJson.Error(context, 404, "notFound", "File not found: " + metadata["parents"]?.ToJsonString() + ".", "fileId");
            }

            var now = DateTimeOffset.UtcNow;
            var item = new DriveItem
            {
                Id = Reply.NewId(24), Name = metadata["name"]?.ToString() ?? "Untitled", MimeType = mimeType, Parents = parents,
                Created = now, Modified = now,
            };
            if (!item.IsFolder)
            {
                var blob = Path.Combine(_blobs, item.Id);
                File.WriteAllBytes(blob, []);
                item.Size = 0;
                item.Md5 = FileHashes.Of(blob).Md5Hex;
            }

            _index.Items.Add(item);
            Save();
            var resource = Resource(item);
            return () => Reply.Json(context, 200, GoogleJson.Select(resource, Reply.Query(context, "fields") ?? "kind,id,name,mimeType"));
        });
    }

    private Task GetAsync(HttpContext context, string id)
    {
        DriveItem? item;
        lock (_sync)
        {
            item = Find(id);
        }

        if (item is null)
        {
            return GoogleJson.Error(context, 404, "notFound", $"File not found: {id}.", "fileId");
        }

        if (Reply.Query(context, "alt") != "media")
        {
            return Reply.Json(context, 200, GoogleJson.Select(Resource(item), Reply.Query(context, "fields") ?? "kind,id,name,mimeType"));
        }

        // Folders and Docs, Sheets and Slides have no bytes of their own to send.
        if (item.MimeType.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal))
        {
            return GoogleJson.Error(context, 403, "fileNotDownloadable", "Only files with binary content can be downloaded. Use Export with Docs Editors files.", "alt");
        }

        return Reply.FileAsync(context, Path.Combine(_blobs, item.Id), item.MimeType);
    }

    private async Task UpdateAsync(HttpContext context, string id)
    {
        var metadata = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        var add = (Reply.Query(context, "addParents") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var remove = (Reply.Query(context, "removeParents") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        await Reply.Locked(_sync, () =>
        {
            var item = Find(id);
            if (item is null || item.Id == _index.RootId)
            {
                return () => GoogleJson.Error(context, 404, "notFound", $"File not found: {id}.", "fileId");
            }

            var parents = item.Parents.Except(remove.Select(Canonical)).ToList();
            foreach (var added in add.Select(Canonical))
            {
                if (Find(added) is not { IsFolder: true } parent)
                {
                    return () => GoogleJson.Error(context, 404, "notFound", $"File not found: {added}.", "fileId");
                }

                // A folder cannot be put inside itself or anything beneath it.
                if (parent.Id == item.Id || AncestorsOf(parent).Any(ancestor => ancestor.Id == item.Id))
                {
                    return () => GoogleJson.Error(context, 403, "cannotAddParent", "A folder cannot be moved into itself or its own subfolder.");
                }

                if (!parents.Contains(parent.Id))
                {
                    parents.Add(parent.Id);
                }
            }

            if (parents.Count == 0)
            {
                return () => GoogleJson.Error(context, 403, "cannotRemoveParent", "An item must keep a parent.");
            }

            item.Parents = parents;
            if (metadata["name"]?.ToString() is { Length: > 0 } name)
            {
                item.Name = name;
            }

            if (metadata["trashed"] is { } trashed)
            {
                item.Trashed = trashed.GetValue<bool>();
            }

            Save();
            var resource = Resource(item);
            return () => Reply.Json(context, 200, GoogleJson.Select(resource, Reply.Query(context, "fields") ?? "kind,id,name,mimeType"));
        });
    }

    // ---- resumable uploads ------------------------------------------------------------------

    private async Task StartSessionAsync(HttpContext context, string? fileId)
    {
        if (Reply.Query(context, "uploadType") != "resumable")
        {
            await GoogleJson.Error(context, 400, "invalid", "Only resumable uploads are accepted here.", "uploadType");
            return;
        }

        var metadata = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        await Reply.Locked(_sync, () =>
        {
            List<string> parents = [];
            if (fileId is not null)
            {
                if (Find(fileId) is not { IsFolder: false } existing)
                {
                    return () => GoogleJson.Error(context, 404, "notFound", $"File not found: {fileId}.", "fileId");
                }

                fileId = existing.Id;
            }
            else if (ParentsOf(metadata) is { } found)
            {
                parents = found;
            }
            else
            {
                return () => GoogleJson.Error(context, 404, "notFound", "File not found: " + metadata["parents"]?.ToJsonString() + ".", "fileId");
            }

            var mimeType = metadata["mimeType"]?.ToString() ?? context.Request.Headers["X-Upload-Content-Type"].FirstOrDefault();
            var session = new DriveSession(new UploadBuffer(_sessionsFolder), fileId, metadata["name"]?.ToString(), parents, mimeType);
            if (long.TryParse(context.Request.Headers["X-Upload-Content-Length"].FirstOrDefault(), out var total))
            {
                session.Buffer.Total = total;
            }

            _sessions[session.Buffer.Id] = session;
            var target = Reply.RawTarget(context);
            context.Response.Headers.Location = $"https://{Hosts.GoogleApis}{target}{(target.Contains('?') ? "&" : "?")}upload_id={session.Buffer.Id}";
            return () => Reply.Empty(context, 200);
        });
    }

    private async Task SessionAsync(HttpContext context, string uploadId)
    {
        DriveSession? session;
        lock (_sync)
        {
            _sessions.TryGetValue(uploadId, out session);
        }

        if (session is null || session.Buffer.Expires < DateTimeOffset.UtcNow)
        {
            await GoogleJson.Error(context, 404, "notFound", "No upload session is open at this address.");
            return;
        }

        if (context.Request.Method == "DELETE")
        {
            lock (_sync)
            {
                _sessions.Remove(uploadId);
            }

            session.Buffer.Discard();
            // Google answers a cancelled session with 499.
            await Reply.Empty(context, 499);
            return;
        }

        var fields = Reply.Query(context, "fields") ?? "kind,id,name,mimeType";
        if (session.Buffer.Finished is string finishedId)
        {
            DriveItem? done;
            lock (_sync)
            {
                done = Find(finishedId);
            }

            await Reply.Json(context, 200, done is null ? null : GoogleJson.Select(Resource(done), fields));
            return;
        }

        if (context.Request.Method != "PUT")
        {
            await GoogleJson.Error(context, 405, "methodNotAllowed", "Method not allowed.");
            return;
        }

        if (!await ResumableUpload.ReceiveAsync(context, session.Buffer))
        {
            return;
        }

        if (session.Buffer.Total is not { } total || session.Buffer.Received < total)
        {
            ResumableUpload.Incomplete(context, session.Buffer);
            return;
        }

        DriveItem item;
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            if (session.FileId is not null && Find(session.FileId) is { } existing)
            {
                item = existing;
                item.Name = session.Name ?? item.Name;
            }
            else
            {
                item = new DriveItem
                {
                    Id = Reply.NewId(24), Name = session.Name ?? "Untitled", Parents = session.Parents, Created = now,
                };
                _index.Items.Add(item);
            }

            var blob = Path.Combine(_blobs, item.Id);
            session.Buffer.MoveTo(blob);
            item.MimeType = session.MimeType ?? (item.MimeType.Length > 0 ? item.MimeType : "application/octet-stream");
            item.Modified = now;
            item.Size = new FileInfo(blob).Length;
            item.Md5 = FileHashes.Of(blob).Md5Hex;
            session.Buffer.Finished = item.Id;
            Save();
        }

        await Reply.Json(context, 200, GoogleJson.Select(Resource(item), fields));
    }

    // ---- the index ----------------------------------------------------------------------------

    private string Canonical(string id) => id == "root" ? _index.RootId : id;

    private DriveItem? Find(string id)
    {
        id = Canonical(id);
        if (id == _index.RootId)
        {
            return new DriveItem { Id = _index.RootId, Name = "My Drive", MimeType = FolderMimeType };
        }

        return _index.Items.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>The parents a new item names, or the root when it names none; null when one is not a folder here.</summary>
    private List<string>? ParentsOf(JsonObject metadata)
    {
        if (metadata["parents"] is not JsonArray named || named.Count == 0)
        {
            return [_index.RootId];
        }

        var parents = named.Select(node => Canonical(node!.ToString())).ToList();
        return parents.All(id => Find(id) is { IsFolder: true }) ? parents : null;
    }

    private IEnumerable<DriveItem> AncestorsOf(DriveItem item)
    {
        var seen = new HashSet<string>();
        var pending = new Queue<string>(item.Parents);
        while (pending.TryDequeue(out var id))
        {
            if (id == _index.RootId || !seen.Add(id) || _index.Items.FirstOrDefault(candidate => candidate.Id == id) is not { } parent)
            {
                continue;
            }

            yield return parent;
            foreach (var next in parent.Parents)
            {
                pending.Enqueue(next);
            }
        }
    }

    /// <summary>Trashed itself, or inside a trashed folder.</summary>
    private bool IsTrashed(DriveItem item) => item.Trashed || AncestorsOf(item).Any(ancestor => ancestor.Trashed);

    private void Save()
    {
        var temporary = _indexFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_index, IndexJson));
        File.Move(temporary, _indexFile, overwrite: true);
    }

    private static JsonObject Resource(DriveItem item)
    {
        var resource = new JsonObject
        {
            ["kind"] = "drive#file",
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["mimeType"] = item.MimeType,
            ["parents"] = new JsonArray(item.Parents.Select(parent => (JsonNode)parent).ToArray()),
            ["trashed"] = item.Trashed,
            ["createdTime"] = Reply.Time(item.Created),
            ["modifiedTime"] = Reply.Time(item.Modified),
        };
        if (!item.MimeType.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal))
        {
            resource["size"] = (item.Size ?? 0).ToString();
            resource["md5Checksum"] = item.Md5;
        }

        return resource;
    }

    // ---- the query language -------------------------------------------------------------------

    /// <summary>
    /// The terms of a <c>q</c> joined by <c>and</c>: <c>'id' in parents</c>, <c>name = | != | contains 'x'</c>,
    /// <c>mimeType = | != 'x'</c> and <c>trashed = | != true|false</c>. Anything else is a FormatException.
    /// </summary>
    private Func<DriveItem, bool> ParseQuery(string? query)
    {
        var tests = new List<Func<DriveItem, bool>>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return _ => true;
        }

        var tokens = Tokenize(query);
        var at = 0;
        string Next() => at < tokens.Count ? tokens[at++] : throw new FormatException();
        while (true)
        {
            var first = Next();
            if (first.StartsWith('\''))
            {
                var parent = Canonical(first[1..]);
                if (Next() != "in" || Next() != "parents")
                {
                    throw new FormatException();
                }

                tests.Add(item => item.Parents.Contains(parent));
            }
            else
            {
                var op = Next();
                var value = Next();
                Func<DriveItem, string> field = first switch
                {
                    "name" => item => item.Name,
                    "mimeType" => item => item.MimeType,
                    "trashed" => item => IsTrashed(item) ? "true" : "false",
                    _ => throw new FormatException(),
                };
                var literal = first == "trashed"
                    ? value is "true" or "false" ? value : throw new FormatException()
                    : value.StartsWith('\'') ? value[1..] : throw new FormatException();
                // Here contains finds the text anywhere in the name, ignoring case, where Drive
                // matches only a prefix of the name; mimeType contains, which Drive accepts, is
                // refused here.
                tests.Add(op switch
                {
                    "=" => item => field(item) == literal,
                    "!=" => item => field(item) != literal,
                    "contains" when first == "name" => item => field(item).Contains(literal, StringComparison.OrdinalIgnoreCase),
                    _ => throw new FormatException(),
                });
            }

            if (at == tokens.Count)
            {
                return item => item.Id != _index.RootId && tests.All(test => test(item));
            }

            if (Next() != "and")
            {
                throw new FormatException();
            }
        }
    }

    /// <summary>Words, operators, and strings (marked by a leading quote, with \' and \\ undone).</summary>
    private static List<string> Tokenize(string query)
    {
        var tokens = new List<string>();
        var at = 0;
        while (at < query.Length)
        {
            var c = query[at];
            if (char.IsWhiteSpace(c))
            {
                at++;
            }
            else if (c == '\'')
            {
                var text = new System.Text.StringBuilder("'");
                at++;
                while (true)
                {
                    if (at >= query.Length)
                    {
                        throw new FormatException();
                    }

                    if (query[at] == '\\' && at + 1 < query.Length)
                    {
                        text.Append(query[at + 1]);
                        at += 2;
                    }
                    else if (query[at] == '\'')
                    {
                        at++;
                        break;
                    }
                    else
                    {
                        text.Append(query[at++]);
                    }
                }

                tokens.Add(text.ToString());
            }
            else if (c is '=' or '!' or '<' or '>')
            {
                var length = at + 1 < query.Length && query[at + 1] == '=' ? 2 : 1;
                tokens.Add(query.Substring(at, length));
                at += length;
            }
            else if (char.IsLetter(c))
            {
                var start = at;
                while (at < query.Length && (char.IsLetterOrDigit(query[at]) || query[at] == '_'))
                {
                    at++;
                }

                tokens.Add(query[start..at]);
            }
            else
            {
                throw new FormatException();
            }
        }

        return tokens;
    }

    /// <summary>An <c>orderBy</c> of <c>folder</c>, <c>name</c>, <c>modifiedTime</c> and <c>createdTime</c> keys, each optionally <c>desc</c>.</summary>
    private static Comparison<DriveItem> ParseOrder(string? orderBy)
    {
        // Drive also sorts by keys such as starred, recency or name_natural; here any key but
        // these four is refused.
        var keys = new List<Comparison<DriveItem>>();
        foreach (var part in (orderBy ?? "name").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var descending = words.Length == 2 && words[1] == "desc";
            if (words.Length > 2 || (words.Length == 2 && !descending))
            {
                throw new FormatException();
            }

            Comparison<DriveItem> key = words[0] switch
            {
                "folder" => (a, b) => b.IsFolder.CompareTo(a.IsFolder),
                "name" => (a, b) => string.CompareOrdinal(a.Name, b.Name),
                "modifiedTime" => (a, b) => a.Modified.CompareTo(b.Modified),
                "createdTime" => (a, b) => a.Created.CompareTo(b.Created),
                _ => throw new FormatException(),
            };
            keys.Add(descending ? (a, b) => key(b, a) : key);
        }

        return (a, b) =>
        {
            foreach (var key in keys)
            {
                var compared = key(a, b);
                if (compared != 0)
                {
                    return compared;
                }
            }

            return string.CompareOrdinal(a.Id, b.Id);
        };
    }
}

/// <summary>What Google's JSON APIs share: their error body, and the <c>fields</c> selection of a reply.</summary>
internal static class GoogleJson
{
    public static Task Error(HttpContext context, int code, string reason, string message, string? location = null)
    {
        var error = new JsonObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message };
        if (location is not null)
        {
            error["locationType"] = "parameter";
            error["location"] = location;
        }

        return Reply.Json(context, code, new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["errors"] = new JsonArray(error) },
        });
    }

    public static Task Unauthorized(HttpContext context, string problem)
    {
        context.Response.Headers.WWWAuthenticate = "Bearer realm=\"https://accounts.google.com/\", error=\"invalid_token\"";
        var message = problem == "missing"
            ? "Request is missing required authentication credential. Expected OAuth 2 access token."
            : "Request had invalid authentication credentials. Expected OAuth 2 access token.";
        return Error(context, 401, "authError", message);
    }

    /// <summary>The parts of <paramref name="node"/> a <c>fields</c> value such as <c>nextPageToken,files(id,name)</c> names.</summary>
    public static JsonNode? Select(JsonNode? node, string? fields)
    {
        if (node is null || string.IsNullOrWhiteSpace(fields) || fields.Trim() == "*")
        {
            return node;
        }

        return Apply(node, Parse(fields));
    }

    private static Dictionary<string, Dictionary<string, object?>?> Parse(string fields)
    {
        var selection = new Dictionary<string, Dictionary<string, object?>?>();
        var depth = 0;
        var start = 0;
        for (var at = 0; at <= fields.Length; at++)
        {
            var c = at < fields.Length ? fields[at] : ',';
            depth += c == '(' ? 1 : c == ')' ? -1 : 0;
            if (c != ',' || depth != 0)
            {
                continue;
            }

            var part = fields[start..at].Trim();
            start = at + 1;
            var open = part.IndexOf('(');
            var slash = part.IndexOf('/');
            if (open > 0 && part.EndsWith(')'))
            {
                selection[part[..open]] = Parse(part[(open + 1)..^1]).ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
            }
            else if (slash > 0)
            {
                selection[part[..slash]] = Parse(part[(slash + 1)..]).ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
            }
            else if (part.Length > 0)
            {
                selection[part] = null;
            }
        }

        return selection;
    }

    private static JsonNode? Apply(JsonNode? node, IReadOnlyDictionary<string, Dictionary<string, object?>?> selection)
    {
        switch (node)
        {
            case JsonArray array:
                return new JsonArray(array.Select(element => Apply(element, selection)).ToArray());
            case JsonObject source:
                var chosen = new JsonObject();
                foreach (var (name, value) in source)
                {
                    if (selection.TryGetValue(name, out var nested))
                    {
                        chosen[name] = nested is null ? value?.DeepClone() : Apply(value, nested.ToDictionary(pair => pair.Key, pair => (Dictionary<string, object?>?)pair.Value));
                    }
                }

                return chosen;
            default:
                return node?.DeepClone();
        }
    }
}

/// <summary>The byte-range protocol Google Drive and Cloud Storage share for resumable sessions.</summary>
internal static class ResumableUpload
{
    /// <summary>
    /// Takes in one PUT of a session: a chunk with <c>Content-Range: bytes a-b/total|*</c>, a status query or
    /// close with <c>bytes */total</c>, or a whole body with no range. False when the request was refused
    /// (the answer is already written).
    /// </summary>
    public static async Task<bool> ReceiveAsync(HttpContext context, UploadBuffer buffer)
    {
        var header = context.Request.Headers.ContentRange.FirstOrDefault();
        long? from, to, total;
        if (header is null)
        {
            var length = context.Request.ContentLength ?? 0;
            (from, to, total) = length == 0 ? ((long?)null, (long?)null, (long?)buffer.Received) : (0L, length - 1, length);
        }
        else if (!UploadBuffer.TryParseRange(header, out from, out to, out total))
        {
            await GoogleJson.Error(context, 400, "invalid", "Failed to parse Content-Range header.");
            return false;
        }

        if (from is { } first && context.Request.ContentLength is { } sent && sent != to!.Value - first + 1)
        {
            await GoogleJson.Error(context, 400, "invalid", "The Content-Range does not match the length of the body.");
            return false;
        }

        if (total is { } whole)
        {
            if (buffer.Total is { } declared && declared != whole)
            {
                await GoogleJson.Error(context, 400, "invalid", $"The upload's length was declared as {declared} bytes, not {whole}.");
                return false;
            }

            buffer.Total = whole;
        }

        if (from is { } start && !await buffer.AppendAsync(context.Request.Body, start, context.RequestAborted))
        {
            await GoogleJson.Error(context, 400, "invalid",
                $"Invalid request. According to the Content-Range header, the upload offset is {start} byte(s), which exceeds already uploaded size of {buffer.Received} byte(s).");
            return false;
        }

        if (buffer.Total is { } expected && buffer.Received > expected)
        {
            await GoogleJson.Error(context, 400, "invalid", $"The upload holds more than the {expected} bytes declared.");
            return false;
        }

        return true;
    }

    /// <summary>308 with the bytes held so far, and no Location, so the client sends what is missing.</summary>
    public static void Incomplete(HttpContext context, UploadBuffer buffer)
    {
        context.Response.StatusCode = 308;
        if (buffer.Received > 0)
        {
            context.Response.Headers["Range"] = $"bytes=0-{buffer.Received - 1}";
        }
    }
}
