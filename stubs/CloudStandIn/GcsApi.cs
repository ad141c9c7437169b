// Part of the cloud stand-in (see Program.cs): the Google Cloud Storage JSON API v1 at storage.googleapis.com, as
// the Google.Cloud.Storage.V1 client calls it - bucket get, objects list (prefix, delimiter, offsets, paging),
// get (metadata, and alt=media with ranges and x-goog-hash), patch, delete, rewriteTo/copyTo, and resumable
// uploads - with generation preconditions. Each bucket named by CLOUD_STANDIN_GCS_BUCKETS is a folder under gcs/
// with an index.json of its objects and their bytes in blobs/.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

internal sealed class GcsApi
{
    private const int DefaultPageSize = 1000;
    private static readonly JsonSerializerOptions IndexJson = new() { WriteIndented = true };
    private static long _lastGeneration;

    private readonly OAuthServer _oauth;
    private readonly string _sessionsFolder;
    private readonly object _sync = new();
    private readonly Dictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GcsSession> _sessions = new();

    public GcsApi(Settings settings, OAuthServer oauth)
    {
        _oauth = oauth;
        _sessionsFolder = settings.Folder("sessions");
        var root = settings.Folder("gcs");
        foreach (var name in settings.Buckets)
        {
            Directory.CreateDirectory(Path.Combine(root, name, "blobs"));
        }

        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            var bucket = new Bucket(folder);
            _buckets[bucket.Name] = bucket;
        }
    }

    public sealed class StoredObject
    {
        public string Name { get; set; } = "";
        public long Generation { get; set; }
        public long Metageneration { get; set; } = 1;
        public string ContentType { get; set; } = "application/octet-stream";
        public long Size { get; set; }
        public string Md5 { get; set; } = "";
        public string Crc32C { get; set; } = "";
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Updated { get; set; }
        public Dictionary<string, string>? Metadata { get; set; }
    }

    private sealed class Bucket
    {
        private readonly string _indexFile;

        public Bucket(string folder)
        {
            Name = Path.GetFileName(folder);
            Blobs = Path.Combine(folder, "blobs");
            Directory.CreateDirectory(Blobs);
            _indexFile = Path.Combine(folder, "index.json");
            Created = Directory.GetCreationTimeUtc(folder);
            Objects = File.Exists(_indexFile)
                ? new SortedDictionary<string, StoredObject>(JsonSerializer.Deserialize<List<StoredObject>>(File.ReadAllText(_indexFile))!.ToDictionary(item => item.Name), StringComparer.Ordinal)
                : new SortedDictionary<string, StoredObject>(StringComparer.Ordinal);
        }

        public string Name { get; }
        public string Blobs { get; }
        public DateTimeOffset Created { get; }
        public SortedDictionary<string, StoredObject> Objects { get; }

        public string BlobOf(StoredObject stored) => Path.Combine(Blobs, stored.Generation.ToString());

        public void Save()
        {
            var temporary = _indexFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Objects.Values.ToList(), IndexJson));
            File.Move(temporary, _indexFile, overwrite: true);
        }
    }

    /// <summary>A resumable upload to a bucket, with the new object's metadata and the preconditions to hold at the end.</summary>
    private sealed record GcsSession(UploadBuffer Buffer, Bucket Bucket, string Name, string ContentType, Dictionary<string, string>? Metadata, IQueryCollection Conditions);

    public async Task HandleAsync(HttpContext context)
    {
        var segments = Reply.RawSegments(context);
        var api = segments switch
        {
            ["storage", "v1", .. var rest] => rest,
            ["upload", "storage", "v1", .. var rest] => rest,
            ["download", "storage", "v1", .. var rest] => rest,
            _ => null,
        };
        var method = context.Request.Method;
        if (api is null)
        {
            await GoogleJson.Error(context, 404, "notFound", "Not Found");
            return;
        }

        if (segments[0] == "upload" && Reply.Query(context, "upload_id") is { } uploadId)
        {
            // The session address is its own credential.
            await SessionAsync(context, uploadId);
            return;
        }

        var (grant, problem) = _oauth.Check(context, OAuthServer.Google);
        if (grant is null)
        {
            await GoogleJson.Unauthorized(context, problem);
            return;
        }

        if (!grant.Allows("https://www.googleapis.com/auth/devstorage") && !grant.Allows("https://www.googleapis.com/auth/cloud-platform")
            && !grant.Allows("https://storage.googleapis.com"))
        {
            await GoogleJson.Error(context, 403, "insufficientPermissions", "Provided scope(s) are not authorized.");
            return;
        }

        if (api is not ["b", var bucketName, ..])
        {
            await GoogleJson.Error(context, 404, "notFound", "Not Found");
            return;
        }

        Bucket? bucket;
        lock (_sync)
        {
            _buckets.TryGetValue(bucketName, out bucket);
        }

        if (bucket is null)
        {
            await GoogleJson.Error(context, 404, "notFound", "The specified bucket does not exist.");
            return;
        }

        var operation = Array.FindIndex(api, segment => segment is "rewriteTo" or "copyTo");
        await ((api, method) switch
        {
            (["b", _], "GET") => Reply.Json(context, 200, GoogleJson.Select(BucketResource(bucket), Reply.Query(context, "fields"))),
            (["b", _, "o"], "GET") => ListAsync(context, bucket),
            (["b", _, "o"], "POST") when segments[0] == "upload" => StartSessionAsync(context, bucket),
            (["b", _, "o", _, ..], "POST") when operation > 3 && api.Length == operation + 5 && api[operation + 1] == "b" && api[operation + 3] == "o"
                => CopyAsync(context, bucket, string.Join('/', api[3..operation]), api[operation + 2], api[operation + 4], api[operation] == "rewriteTo"),
            (["b", _, "o", _, ..], "GET") => GetAsync(context, bucket, string.Join('/', api[3..])),
            (["b", _, "o", _, ..], "DELETE") => DeleteAsync(context, bucket, string.Join('/', api[3..])),
            (["b", _, "o", _, ..], "PATCH") => PatchAsync(context, bucket, string.Join('/', api[3..])),
            _ => GoogleJson.Error(context, 404, "notFound", "Not Found"),
        });
    }

    private Task ListAsync(HttpContext context, Bucket bucket)
    {
        // Only prefix, delimiter, startOffset, endOffset, includeTrailingDelimiter, maxResults and
        // pageToken are read here. Other list parameters, such as versions and matchGlob, are
        // ignored, so every matching live object is listed. Cloud Storage would apply them to
        // filter the listing.
        var prefix = Reply.Query(context, "prefix") ?? "";
        var delimiter = Reply.Query(context, "delimiter") ?? "";
        var startOffset = Reply.Query(context, "startOffset");
        var endOffset = Reply.Query(context, "endOffset");
        var trailing = Reply.Query(context, "includeTrailingDelimiter") == "true";
        var pageSize = DefaultPageSize;
        if (Reply.Query(context, "maxResults") is { } asked && (!int.TryParse(asked, out pageSize) || pageSize < 1))
        {
            return GoogleJson.Error(context, 400, "invalid", "Invalid Value", "maxResults");
        }

        pageSize = Math.Min(pageSize, DefaultPageSize);
        string? after = null;
        if (Reply.Query(context, "pageToken") is { } token)
        {
            try
            {
                after = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            }
            catch (FormatException)
            {
                return GoogleJson.Error(context, 400, "invalid", "Invalid Value", "pageToken");
            }
        }

        // Entries in name order: each object, or the prefix that a delimiter after the listed prefix folds it into.
        var entries = new List<(string Key, StoredObject? Object)>();
        lock (_sync)
        {
            foreach (var stored in bucket.Objects.Values)
            {
                if (!stored.Name.StartsWith(prefix, StringComparison.Ordinal)
                    || (startOffset is not null && string.CompareOrdinal(stored.Name, startOffset) < 0)
                    || (endOffset is not null && string.CompareOrdinal(stored.Name, endOffset) >= 0))
                {
                    continue;
                }

                var cut = delimiter.Length == 0 ? -1 : stored.Name.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                if (cut < 0)
                {
                    entries.Add((stored.Name, stored));
                    continue;
                }

                var folded = stored.Name[..(cut + delimiter.Length)];
                if (entries.Count == 0 || entries[^1].Key != folded || entries[^1].Object is not null)
                {
                    entries.Add((folded, null));
                }

                if (trailing && folded == stored.Name)
                {
                    entries.Add((stored.Name, stored));
                }
            }
        }

        var remaining = entries.Where(entry => after is null || string.CompareOrdinal(entry.Key, after) > 0).ToList();
        var page = remaining.Take(pageSize).ToList();
        var body = new JsonObject { ["kind"] = "storage#objects" };
        var prefixes = page.Where(entry => entry.Object is null).Select(entry => (JsonNode)entry.Key).ToArray();
        var items = page.Where(entry => entry.Object is not null).Select(entry => (JsonNode)Resource(bucket, entry.Object!)).ToArray();
        if (prefixes.Length > 0)
        {
            body["prefixes"] = new JsonArray(prefixes);
        }

        if (items.Length > 0)
        {
            body["items"] = new JsonArray(items);
        }

        if (remaining.Count > page.Count)
        {
            body["nextPageToken"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(page[^1].Key));
        }

        return Reply.Json(context, 200, GoogleJson.Select(body, Reply.Query(context, "fields")));
    }

    private Task GetAsync(HttpContext context, Bucket bucket, string name)
    {
        StoredObject? stored;
        lock (_sync)
        {
            // Only the live generation of an object can be found. Naming any other generation
            // gives 404 here. Cloud Storage can still return noncurrent generations that a
            // versioned bucket keeps.
            stored = Find(bucket, name, Reply.Query(context, "generation"));
        }

        if (stored is null)
        {
            return NoSuchObject(context, bucket, name);
        }

        if (Failed(context.Request.Query, stored) is { } failed)
        {
            return failed(context);
        }

        if (Reply.Query(context, "alt") != "media")
        {
            return Reply.Json(context, 200, GoogleJson.Select(Resource(bucket, stored), Reply.Query(context, "fields")));
        }

        var headers = context.Response.Headers;
        // As Cloud Storage does, the whole object's hashes go with a whole download only.
        if (context.Request.Headers.Range.Count == 0)
        {
            headers["x-goog-hash"] = $"crc32c={stored.Crc32C},md5={stored.Md5}";
        }

        headers["x-goog-generation"] = stored.Generation.ToString();
        headers["x-goog-metageneration"] = stored.Metageneration.ToString();
        headers["x-goog-stored-content-length"] = stored.Size.ToString();
        headers["x-goog-stored-content-encoding"] = "identity";
        headers.ETag = $"\"{stored.Md5}\"";
        return Reply.FileAsync(context, bucket.BlobOf(stored), stored.ContentType);
    }

    private Task DeleteAsync(HttpContext context, Bucket bucket, string name) => Reply.Locked(_sync, () =>
    {
        if (Find(bucket, name, Reply.Query(context, "generation")) is not { } stored)
        {
            return () => NoSuchObject(context, bucket, name);
        }

        if (Failed(context.Request.Query, stored) is { } failed)
        {
            return () => failed(context);
        }

        bucket.Objects.Remove(name);
        File.Delete(bucket.BlobOf(stored));
        bucket.Save();
        return () => Reply.Empty(context, 204);
    });

    private async Task PatchAsync(HttpContext context, Bucket bucket, string name)
    {
        var body = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        await Reply.Locked(_sync, () =>
        {
            if (Find(bucket, name, Reply.Query(context, "generation")) is not { } stored)
            {
                return () => NoSuchObject(context, bucket, name);
            }

            if (Failed(context.Request.Query, stored) is { } failed)
            {
                return () => failed(context);
            }

            // Only contentType and metadata are applied from the patch body, and other writable
            // fields are dropped. Cloud Storage also patches fields such as cacheControl and
            // contentDisposition. A patch always raises the metageneration by one, even when the
            // body changes nothing.
            if (body["contentType"]?.ToString() is { } contentType)
            {
                stored.ContentType = contentType;
            }

            if (body["metadata"] is JsonObject metadata)
            {
                stored.Metadata ??= new Dictionary<string, string>();
                foreach (var (key, value) in metadata)
                {
                    if (value is null)
                    {
                        stored.Metadata.Remove(key);
                    }
                    else
                    {
                        stored.Metadata[key] = value.ToString();
                    }
                }
            }

            stored.Metageneration++;
            stored.Updated = DateTimeOffset.UtcNow;
            bucket.Save();
            var resource = Resource(bucket, stored);
            return () => Reply.Json(context, 200, GoogleJson.Select(resource, Reply.Query(context, "fields")));
        });
    }

    /// <summary>rewriteTo (answering with a finished rewrite) or copyTo (answering with the new object).</summary>
    private async Task CopyAsync(HttpContext context, Bucket bucket, string name, string targetBucketName, string targetName, bool rewrite)
    {
        var body = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        await Reply.Locked(_sync, () =>
        {
            if (!_buckets.TryGetValue(targetBucketName, out var target))
            {
                return () => GoogleJson.Error(context, 404, "notFound", "The specified bucket does not exist.");
            }

            if (Find(bucket, name, Reply.Query(context, "sourceGeneration")) is not { } source)
            {
                return () => NoSuchObject(context, bucket, name);
            }

            var sourceConditions = context.Request.Query
                .Where(pair => pair.Key.StartsWith("ifSource", StringComparison.Ordinal))
                .ToDictionary(pair => "if" + pair.Key[8..], pair => pair.Value);
            if (Failed(new QueryCollection(sourceConditions), source) is { } sourceFailed)
            {
                return () => sourceFailed(context);
            }

            target.Objects.TryGetValue(targetName, out var existing);
            if (Failed(context.Request.Query, existing) is { } failed)
            {
                return () => failed(context);
            }

            // The whole object is copied in one call, and a rewrite always answers done=true with
            // no rewriteToken. Cloud Storage may answer a large or cross-location rewrite with
            // done=false, and the client then has to call again with the token it was given.
            var now = DateTimeOffset.UtcNow;
            var copy = new StoredObject
            {
                Name = targetName, Generation = NextGeneration(), ContentType = body["contentType"]?.ToString() ?? source.ContentType,
                Size = source.Size, Md5 = source.Md5, Crc32C = source.Crc32C, Created = now, Updated = now,
                Metadata = body["metadata"] is JsonObject metadata
                    ? metadata.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? "")
                    : source.Metadata is null ? null : new Dictionary<string, string>(source.Metadata),
            };
            File.Copy(bucket.BlobOf(source), target.BlobOf(copy));
            // Replace deletes the old blob at the target name. A copy onto its own source name
            // therefore still works, because File.Copy has already written the new generation's
            // blob before the old one goes.
            Replace(target, existing, copy);
            var resource = Resource(target, copy);
            var answer = rewrite
                ? new JsonObject
                {
                    ["kind"] = "storage#rewriteResponse", ["totalBytesRewritten"] = copy.Size.ToString(),
                    ["objectSize"] = copy.Size.ToString(), ["done"] = true, ["resource"] = resource,
                }
                : resource;
            return () => Reply.Json(context, 200, answer);
        });
    }

    // ---- resumable uploads ------------------------------------------------------------------

    private async Task StartSessionAsync(HttpContext context, Bucket bucket)
    {
        // Only resumable uploads are accepted here, so uploadType=media or multipart is answered
        // with 400. Cloud Storage also takes these as single-request uploads.
        if (Reply.Query(context, "uploadType") != "resumable")
        {
            await GoogleJson.Error(context, 400, "invalid", "Only resumable uploads are accepted here.", "uploadType");
            return;
        }

        var metadata = await Reply.ReadJsonAsync(context) as JsonObject ?? [];
        var name = Reply.Query(context, "name") ?? metadata["name"]?.ToString();
        if (string.IsNullOrEmpty(name))
        {
            await GoogleJson.Error(context, 400, "required", "Required");
            return;
        }

        var contentType = metadata["contentType"]?.ToString() ?? context.Request.Headers["X-Upload-Content-Type"].FirstOrDefault() ?? "application/octet-stream";
        var session = new GcsSession(new UploadBuffer(_sessionsFolder), bucket, name, contentType,
            (metadata["metadata"] as JsonObject)?.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? ""),
            new QueryCollection(context.Request.Query.ToDictionary(pair => pair.Key, pair => pair.Value)));
        if (long.TryParse(context.Request.Headers["X-Upload-Content-Length"].FirstOrDefault(), out var total))
        {
            session.Buffer.Total = total;
        }

        lock (_sync)
        {
            _sessions[session.Buffer.Id] = session;
        }

        var target = Reply.RawTarget(context);
        context.Response.Headers.Location = $"https://{Hosts.GoogleStorage}{target}{(target.Contains('?') ? "&" : "?")}upload_id={session.Buffer.Id}";
        context.Response.StatusCode = 200;
    }

    private async Task SessionAsync(HttpContext context, string uploadId)
    {
        GcsSession? session;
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
            // Cloud Storage answers a cancelled session with 499.
            await Reply.Empty(context, 499);
            return;
        }

        if (session.Buffer.Finished is JsonNode finished)
        {
            await Reply.Json(context, 200, finished.DeepClone());
            return;
        }

        if (context.Request.Method is not ("PUT" or "POST"))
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

        await Reply.Locked(_sync, () =>
        {
            var bucket = session.Bucket;
            bucket.Objects.TryGetValue(session.Name, out var existing);
            if (Failed(session.Conditions, existing) is { } failed)
            {
                _sessions.Remove(uploadId);
                session.Buffer.Discard();
                return () => failed(context);
            }

            var now = DateTimeOffset.UtcNow;
            var stored = new StoredObject
            {
                Name = session.Name, Generation = NextGeneration(), ContentType = session.ContentType, Size = session.Buffer.Received,
                Created = now, Updated = now, Metadata = session.Metadata,
            };
            session.Buffer.MoveTo(bucket.BlobOf(stored));
            var hashes = FileHashes.Of(bucket.BlobOf(stored));
            stored.Md5 = hashes.Md5Base64;
            stored.Crc32C = hashes.Crc32CBase64;
            Replace(bucket, existing, stored);
            var resource = Resource(bucket, stored);
            session.Buffer.Finished = resource;
            return () => Reply.Json(context, 200, resource.DeepClone());
        });
    }

    // ---- objects ------------------------------------------------------------------------------

    private static StoredObject? Find(Bucket bucket, string name, string? generation) =>
        bucket.Objects.TryGetValue(name, out var stored) && (generation is null || generation == stored.Generation.ToString()) ? stored : null;

    /// <summary>Puts <paramref name="stored"/> in the bucket; the bucket keeps no old generations, so the one it replaces goes.</summary>
    private static void Replace(Bucket bucket, StoredObject? existing, StoredObject stored)
    {
        if (existing is not null)
        {
            File.Delete(bucket.BlobOf(existing));
        }

        bucket.Objects[stored.Name] = stored;
        bucket.Save();
    }

    private static long NextGeneration()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
        long last, next;
        do
        {
            last = Interlocked.Read(ref _lastGeneration);
            next = Math.Max(now, last + 1);
        }
        while (Interlocked.CompareExchange(ref _lastGeneration, next, last) != last);

        return next;
    }

    /// <summary>
    /// The 412 answer when a generation or metageneration precondition does not hold for <paramref name="stored"/>
    /// (null: no live object, whose generation counts as 0); otherwise null.
    /// </summary>
    private static Func<HttpContext, Task>? Failed(IQueryCollection query, StoredObject? stored)
    {
        bool Holds(string name, long? actual, bool equal) =>
            !query.TryGetValue(name, out var wanted) || (long.TryParse(wanted, out var value) && (actual ?? 0) == value) == equal;

        return Holds("ifGenerationMatch", stored?.Generation, true) && Holds("ifGenerationNotMatch", stored?.Generation, false)
            && Holds("ifMetagenerationMatch", stored?.Metageneration, true) && Holds("ifMetagenerationNotMatch", stored?.Metageneration, false)
            ? null
            : context => GoogleJson.Error(context, 412, "conditionNotMet", "At least one of the pre-conditions you specified did not hold.");
    }

    private static Task NoSuchObject(HttpContext context, Bucket bucket, string name) =>
        GoogleJson.Error(context, 404, "notFound", $"No such object: {bucket.Name}/{name}");

    /// <summary>
    /// All bucket fields except the name and creation time are fixed values here: project number,
    /// location, metageneration, etag and storage class. Cloud Storage returns the bucket's own
    /// settings for each of these.
    /// </summary>
    private static JsonObject BucketResource(Bucket bucket) => new()
    {
        ["kind"] = "storage#bucket",
        ["id"] = bucket.Name,
        ["selfLink"] = $"https://www.googleapis.com/storage/v1/b/{bucket.Name}",
        ["projectNumber"] = "100000000001",
        ["name"] = bucket.Name,
        ["timeCreated"] = Reply.Time(bucket.Created),
        ["updated"] = Reply.Time(bucket.Created),
        ["metageneration"] = "1",
        ["location"] = "EUROPE-WEST6",
        ["locationType"] = "region",
        ["storageClass"] = "STANDARD",
        ["etag"] = "CAE=",
    };

    private static JsonObject Resource(Bucket bucket, StoredObject stored)
    {
        var escaped = Uri.EscapeDataString(stored.Name);
        var resource = new JsonObject
        {
            ["kind"] = "storage#object",
            ["id"] = $"{bucket.Name}/{stored.Name}/{stored.Generation}",
            ["selfLink"] = $"https://www.googleapis.com/storage/v1/b/{bucket.Name}/o/{escaped}",
            ["mediaLink"] = $"https://{Hosts.GoogleStorage}/download/storage/v1/b/{bucket.Name}/o/{escaped}?generation={stored.Generation}&alt=media",
            ["name"] = stored.Name,
            ["bucket"] = bucket.Name,
            ["generation"] = stored.Generation.ToString(),
            ["metageneration"] = stored.Metageneration.ToString(),
            ["contentType"] = stored.ContentType,
            ["storageClass"] = "STANDARD",
            ["size"] = stored.Size.ToString(),
            ["md5Hash"] = stored.Md5,
            ["crc32c"] = stored.Crc32C,
            ["etag"] = Convert.ToBase64String(BitConverter.GetBytes(stored.Generation + stored.Metageneration)).TrimEnd('='),
            ["timeCreated"] = Reply.Time(stored.Created),
            ["updated"] = Reply.Time(stored.Updated),
            ["timeStorageClassUpdated"] = Reply.Time(stored.Created),
        };
        if (stored.Metadata is { Count: > 0 } metadata)
        {
            resource["metadata"] = new JsonObject(metadata.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));
        }

        return resource;
    }
}
