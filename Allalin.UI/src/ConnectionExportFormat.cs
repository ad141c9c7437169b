using System;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Allalin.UI;

/// <summary>
/// What the "export connections to a file" feature writes, and the rule it follows about what must never reach that file.
/// It carries no Avalonia and no vault, on purpose: which settings are withheld and which are written is decided here,
/// where it can be read and tested without opening a window.
/// </summary>
public static class ConnectionExportFormat
{
    /// <summary>The value written as the document's <c>format</c>.</summary>
    public const string FormatName = "allalin.connections";

    /// <summary>
    /// The only document shape this writer produces.
    /// </summary>
    public const int Version = 1;

    /// <summary>Without the dot.</summary>
    public const string FileExtension = "json";

    public const string MimeType = "application/json";

    /// <summary>
    /// Settings that are never written, whatever else is true of them.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> WithheldKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "AccessKey",
        "PrivateKeyPath",
        "ServiceAccountKeyPath",
    };

    /// <summary>
    /// What else is refused, because it names something a vault holds. The match ignores case, so <c>KeyFile</c> matches
    /// <c>key</c> the same way <c>PrivateKeyPath</c> does.
    /// </summary>
    private static readonly string[] WithheldKeyWords =
        ["password", "passphrase", "secret", "token", "credential", "key", "connectionstring"];

    /// <summary>
    /// The file name to suggest in the save dialog: the date, because two exports from different days must not fight over
    /// one name, and a name that says what the file is rather than that it is "export".
    /// </summary>
    public static string SuggestedFileName(System.DateTimeOffset now) =>
        $"allalin-connections-{now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.{FileExtension}";

    /// <summary>
    /// Whether a setting with this declaration belongs in the file.
    /// </summary>
    public static bool MayBeExported(ConnectionFieldDefinition field)
    {
        ArgumentNullException.ThrowIfNull(field);

        return !field.IsSecret && field.BelongsInTheCredentialBag && MayBeExported(field.Key);
    }

    /// <summary>
    /// The key-level veto: the fixed list of withheld entries, then the generic "it names something a vault holds" guard
    /// over everything a provider declares, which is what keeps a <c>SessionToken</c> out without this file having to know
    /// its name first.
    /// </summary>
    public static bool MayBeExported(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || WithheldKeys.Contains(key))
        {
            return false;
        }

        return !WithheldKeyWords.Any(word => key.Contains(word, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Serializes <paramref name="connections"/>, written by hand rather than by <see cref="JsonSerializer.Serialize{T}(T, System.Text.Json.JsonSerializerOptions?)"/>.
    /// </summary>
    /// <remarks>
    /// The document is written key by key into a <see cref="Utf8JsonWriter" /> rather than by a reflection serializer over
    /// the model, so nothing reaches the file that is not named here.
    /// </remarks>
    public static byte[] Serialize(System.Collections.Generic.IReadOnlyList<ExportedConnection> connections,
        System.DateTimeOffset exportedAt)
    {
        ArgumentNullException.ThrowIfNull(connections);

        using var stream = new System.IO.MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteString("format", FormatName);
            json.WriteNumber("version", Version);
            json.WriteString("exportedAt", exportedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            json.WriteString("note", "Passwords, keys, access key IDs, key file paths and other credentials are not included. Enter them again after importing.");
            json.WriteStartArray("connections");
            foreach (var connection in connections)
            {
                json.WriteStartObject();
                if (string.IsNullOrWhiteSpace(connection.Name))
                {
                    json.WriteNull("name");
                }
                else
                {
                    json.WriteString("name", connection.Name);
                }

                json.WriteString("workspace", connection.Workspace);
                json.WriteString("provider", connection.Provider.ToString());
                json.WriteString("rootPath", connection.RootPath);
                json.WriteBoolean("mountAsDrive", connection.MountAsDrive);
                json.WriteStartObject("settings");

                // Sorted by key, ordinally, so the same connection always reads the same way.
                foreach (var pair in connection.Settings.OrderBy(static pair => pair.Key, System.StringComparer.Ordinal))
                {
                    if (!MayBeExported(pair.Key))
                    {
                        // Not even logged: the path a key file is kept at is precisely as revealing as the key.
                        continue;
                    }

                    json.WriteString(pair.Key, pair.Value);
                }

                json.WriteEndObject();
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        // A final newline, as a text file is expected to end in one.
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }
}
