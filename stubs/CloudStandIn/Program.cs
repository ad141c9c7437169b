// Stands in for the cloud services Allalin talks to and that no machine here can reach: the Google Drive v3,
// Microsoft Graph (OneDrive), Dropbox v2 and Google Cloud Storage JSON APIs, the Google, Microsoft and Dropbox
// OAuth authorize and token endpoints, and the update check's release document at downloads.product.example.
// It answers under the real host names over HTTPS on this machine: start.sh maps those names to it in
// /etc/hosts and has the system trust the certificate authority this program makes in its data folder.
// Files are kept in that folder; every answer is worked out from what is stored there.
using System.Net;
using System.Text.Json.Nodes;
using CloudStandIn;
using Microsoft.AspNetCore.Http.Features;

var settings = Settings.FromEnvironment();
Directory.CreateDirectory(settings.DataDirectory);
var certificate = Certificates.ServerCertificate(settings.DataDirectory, Hosts.All);
// Upload sessions live only as long as the program, so bytes left over from an earlier run are dropped.
foreach (var leftover in Directory.EnumerateFiles(settings.Folder("sessions"), "*.part"))
{
    File.Delete(leftover);
}

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    kestrel.Listen(IPAddress.Parse(settings.Address), settings.Port, listen => listen.UseHttps(certificate));
});
// Google's client libraries send their JSON gzipped.
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();

var oauth = new OAuthServer(settings);
var drive = new DriveApi(settings, oauth);
var graph = new GraphApi(settings, oauth);
var dropbox = new DropboxApi(settings, oauth);
var gcs = new GcsApi(settings, oauth);
var downloads = new ReleaseSite(settings);

app.Run(async context =>
{
    var host = context.Request.Host.Host.ToLowerInvariant();
    var path = context.Request.Path.Value ?? "/";
    try
    {
        if (path.StartsWith("/storage/v1/") || path.StartsWith("/upload/storage/v1/") || path.StartsWith("/download/storage/v1/"))
        {
            await gcs.HandleAsync(context);
        }
        else
        {
            await (host switch
            {
                Hosts.GoogleAccounts or Hosts.GoogleToken or Hosts.DropboxWeb or Hosts.MicrosoftLogin => oauth.HandleAsync(context),
                Hosts.GoogleApis => drive.HandleAsync(context),
                Hosts.GoogleStorage => gcs.HandleAsync(context),
                Hosts.Graph => graph.HandleAsync(context),
                Hosts.DropboxApi when path.StartsWith("/oauth2/") => oauth.HandleAsync(context),
                Hosts.DropboxApi or Hosts.DropboxContent => dropbox.HandleAsync(context),
                Hosts.Downloads => downloads.HandleAsync(context),
                _ => Reply.Text(context, 404, "No service answers for " + host + "."),
            });
        }
    }
    catch (BadHttpRequestException bad)
    {
        await Reply.Text(context, bad.StatusCode, bad.Message);
    }
    catch (Exception exception) when (!context.Response.HasStarted)
    {
        Console.WriteLine(exception);
        await Reply.Text(context, 500, "The stand-in failed: " + exception.Message);
    }
    finally
    {
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {context.Request.Method} {host}{Reply.RawTarget(context)} -> {context.Response.StatusCode}");
    }
});

Console.WriteLine($"Cloud stand-in listening on https://{settings.Address}:{settings.Port}/, data in {settings.DataDirectory}");
app.Run();

namespace CloudStandIn
{
    /// <summary>The stand-in's own settings, read from its environment.</summary>
    internal sealed record Settings(string DataDirectory, string Address, int Port, TimeSpan TokenLifetime, string? ReleaseVersion, IReadOnlyList<string> Buckets)
    {
        public static Settings FromEnvironment()
        {
            string? Read(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
            return new Settings(
                Path.GetFullPath(Read("CLOUD_STANDIN_DATA") ?? "/var/lib/allalin-cloud-standin"),
                Read("CLOUD_STANDIN_ADDRESS") ?? "127.0.0.1",
                int.Parse(Read("CLOUD_STANDIN_PORT") ?? "443"),
                TimeSpan.FromSeconds(int.Parse(Read("CLOUD_STANDIN_TOKEN_SECONDS") ?? "3600")),
                Read("CLOUD_STANDIN_RELEASE_VERSION"),
                (Read("CLOUD_STANDIN_GCS_BUCKETS") ?? "allalin-tests").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        public string Folder(string name)
        {
            var folder = Path.Combine(DataDirectory, name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The host names this program answers under.</summary>
    internal static class Hosts
    {
        public const string GoogleAccounts = "accounts.google.com";
        public const string GoogleToken = "oauth2.googleapis.com";
        public const string GoogleApis = "www.googleapis.com";
        public const string GoogleStorage = "storage.googleapis.com";
        public const string DropboxWeb = "www.dropbox.com";
        public const string DropboxApi = "api.dropboxapi.com";
        public const string DropboxContent = "content.dropboxapi.com";
        public const string Graph = "graph.microsoft.com";
        public const string MicrosoftLogin = "login.microsoftonline.com";
        public const string Downloads = "downloads.product.example";

        public static readonly string[] All =
            [GoogleAccounts, GoogleToken, GoogleApis, GoogleStorage, DropboxWeb, DropboxApi, DropboxContent, Graph, MicrosoftLogin, Downloads];
    }

    /// <summary>Writing answers, and reading what a request carries.</summary>
    internal static class Reply
    {
        public static Task Json(HttpContext context, int status, JsonNode? body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=UTF-8";
            return context.Response.WriteAsync(body?.ToJsonString() ?? "null");
        }

        public static Task Text(HttpContext context, int status, string text)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            return context.Response.WriteAsync(text);
        }

        public static Task Empty(HttpContext context, int status)
        {
            context.Response.StatusCode = status;
            return Task.CompletedTask;
        }

        /// <summary>Runs <paramref name="work"/> under <paramref name="sync"/>, then writes the answer it chose.</summary>
        public static Task Locked(object sync, Func<Func<Task>> work)
        {
            Func<Task> reply;
            lock (sync)
            {
                reply = work();
            }

            return reply();
        }

        /// <summary>The request target exactly as sent, still percent-encoded.</summary>
        public static string RawTarget(HttpContext context) =>
            context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? context.Request.Path + context.Request.QueryString;

        /// <summary>The path's segments, each decoded on its own, so an escaped '/' stays inside its segment.</summary>
        public static string[] RawSegments(HttpContext context)
        {
            var target = RawTarget(context);
            var query = target.IndexOf('?');
            var rawPath = query < 0 ? target : target[..query];
            return rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        public static string? Query(HttpContext context, string name) =>
            context.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;

        public static async Task<JsonNode?> ReadJsonAsync(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            var text = await reader.ReadToEndAsync(context.RequestAborted);
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        /// <summary>The bearer token of the request, if it carries one.</summary>
        public static string? Bearer(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        }

        public static string Time(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        public static string NewId(int bytes = 16) =>
            Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Sends a stored file whole, or the part a <c>Range: bytes=a-[b]</c> header asks for (206), or 416 when
        /// the range starts past its end.
        /// </summary>
        public static async Task FileAsync(HttpContext context, string file, string contentType)
        {
            var length = new FileInfo(file).Length;
            long from = 0, to = length - 1;
            var partial = false;
            var range = context.Request.Headers.Range.ToString();
            if (range.StartsWith("bytes=", StringComparison.Ordinal) && !range.Contains(','))
            {
                var spec = range[6..];
                var dash = spec.IndexOf('-');
                if (dash > 0 && long.TryParse(spec[..dash], out var start))
                {
                    if (start >= length)
                    {
                        context.Response.StatusCode = 416;
                        context.Response.Headers.ContentRange = $"bytes */{length}";
                        return;
                    }

                    from = start;
                    if (dash + 1 < spec.Length && long.TryParse(spec[(dash + 1)..], out var end) && end < length - 1)
                    {
                        to = end;
                    }

                    partial = true;
                }
                else if (dash == 0 && long.TryParse(spec[1..], out var suffix) && suffix > 0)
                {
                    from = Math.Max(0, length - suffix);
                    partial = true;
                }
            }

            context.Response.StatusCode = partial ? 206 : 200;
            context.Response.ContentType = contentType;
            context.Response.ContentLength = length == 0 ? 0 : to - from + 1;
            context.Response.Headers.AcceptRanges = "bytes";
            if (partial)
            {
                context.Response.Headers.ContentRange = $"bytes {from}-{to}/{length}";
            }

            if (length == 0)
            {
                return;
            }

            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Position = from;
            var buffer = new byte[81920];
            var left = to - from + 1;
            while (left > 0)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), context.RequestAborted);
                if (read == 0)
                {
                    break;
                }

                await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                left -= read;
            }
        }
    }

    /// <summary>The release site at downloads.product.example: the files of its folder, as a web server would serve them.</summary>
    internal sealed class ReleaseSite
    {
        private readonly string _root;

        public ReleaseSite(Settings settings)
        {
            _root = settings.Folder("downloads");
            Directory.CreateDirectory(Path.Combine(_root, "releases"));
            var latest = Path.Combine(_root, "releases", "latest.json");
            // The release on offer is the stand-in's setting; without one there is no release document.
            if (settings.ReleaseVersion is { } version)
            {
                File.WriteAllText(latest, new JsonObject { ["version"] = version }.ToJsonString());
            }
            else
            {
                File.Delete(latest);
            }

            var index = Path.Combine(_root, "index.html");
            if (!File.Exists(index))
            {
                File.WriteAllText(index, "<!doctype html><title>Downloads</title><p>Downloads of the latest release.</p>");
            }
        }

        public Task HandleAsync(HttpContext context)
        {
            if (context.Request.Method is not ("GET" or "HEAD"))
            {
                return Reply.Text(context, 405, "Method not allowed.");
            }

            var relative = string.Join('/', Reply.RawSegments(context));
            var file = Path.GetFullPath(Path.Combine(_root, relative.Length == 0 ? "index.html" : relative));
            if (Directory.Exists(file))
            {
                file = Path.Combine(file, "index.html");
            }

            if (!file.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                return Reply.Text(context, 404, "Not found.");
            }

            var type = file.EndsWith(".json") ? "application/json" : file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
            return Reply.FileAsync(context, file, type);
        }
    }
}
