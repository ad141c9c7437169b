using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Reads a connections file: every connection's settings as plain JSON.
///
/// The format is deliberately small and strict. It names Allalin's format and its
/// version before it names anything else, so a file that is not one of ours, or is
/// one from a later Allalin, is refused as such instead of half-read. Settings it does
/// not know are ignored rather than refused; everything Allalin does recognise is
/// validated with the very definitions the Add-connection form uses, so an imported
/// connection can never hold a value the form itself could not have produced.
///
/// Parsing never touches the disk: it turns bytes the caller has already read into a
/// plan.
/// </summary>
public static class ConnectionImportFormat
{
    /// <summary>The largest file Allalin will read, in bytes.</summary>
    /// <remarks>
    ///     The cap exists so that pointing the dialog at the wrong file cannot load
    ///     something enormous into memory.
    /// </remarks>
    public const int MaximumFileBytes = 5 * 1024 * 1024;

    /// <summary>The most connections one file may carry.</summary>
    public const int MaximumConnections = 1000;

    /// <summary>The most characters a root path may be.</summary>
    public const int MaximumRootPathLength = 4096;

    /// <summary>The most characters one setting's value may be.</summary>
    public const int MaximumSettingLength = 4096;

    /// <summary>The most settings one connection may carry.</summary>
    public const int MaximumSettingsPerConnection = 64;

    /// <summary>
    /// Kept only to be skipped at the start of a file, never to be written.
    /// </summary>
    private static ReadOnlySpan<byte> Utf8ByteOrderMark => new byte[] { 0xEF, 0xBB, 0xBF };

    /// <summary>Why an entry was left out: it is not a connection entry.</summary>
    public static string NotAnObjectText => Localized.Of("it is not a connection entry");

    /// <summary>Why an entry was left out: its provider cannot be resolved.</summary>
    public static string UnknownProviderText => Localized.Of("it names no provider Allalin knows");

    /// <summary>As <see cref="NotAnObjectText"/>.</summary>
    public static string NoWorkspaceText => Localized.Of("it has no workspace name");

    /// <summary>As <see cref="NotAnObjectText"/>.</summary>
    public static string UnusableRootPathText => Localized.Of("its root path is not usable");

    /// <summary>As <see cref="NotAnObjectText"/>.</summary>
    public static string UnusableNameText => Localized.Of("its name is not usable");

    /// <summary>As <see cref="NotAnObjectText"/>.</summary>
    public static string RepeatedSettingText => Localized.Of("a setting is listed more than once");

    /// <summary>As <see cref="NotAnObjectText"/>.</summary>
    public static string UnusableSettingText => Localized.Of("one of its settings is not usable");

    /// <summary>Why a provider is never brought in: there is nothing in the file to sign in with.</summary>
    public static string SignsInThroughBrowserText =>
        Localized.Of("it is added by signing in through your browser; add it with Add connection instead");

    /// <summary>Why an entry is left out: there remains nothing to import from it.</summary>
    public static string NothingToImportText => Localized.Of("it has no settings Allalin could import");

    /// <summary>
    ///     Turns the bytes of a file into a plan, or says why the file could not be read.
    /// </summary>
    /// <exception cref="ConnectionImportRejectedException">
    ///     The whole file is unusable: it is too large, is not one of our files, names a
    ///     later Allalin's version of the format, or holds more connections than one
    ///     file may.
    /// </exception>
    public static ConnectionImportPlan Parse(ReadOnlySpan<byte> content)
    {
        if (content.Length > MaximumFileBytes)
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.TooLarge);
        }

        // A file that an editor saved with a UTF-8 byte order mark still parses. Only one leading
        // mark is removed.
        if (content.StartsWith(Utf8ByteOrderMark))
        {
            content = content[Utf8ByteOrderMark.Length..];
        }

        JsonDocument document;
        try
        {
            // Comments and trailing commas make a file that is not one of ours. MaxDepth 16 stops
            // deeply nested input before it becomes a document, well past the depth a connections
            // file uses.
            var reader = new Utf8JsonReader(
                content,
                new JsonReaderOptions
                {
                    CommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false,
                    MaxDepth = 16
                });
            document = JsonDocument.ParseValue(ref reader);

            // After the root value only whitespace may follow. A second value or stray bytes mean
            // the file is not a single document. With multiple values not allowed, stray bytes
            // usually surface as the JsonException below.
            if (reader.Read())
            {
                document.Dispose();
                throw new ConnectionImportRejectedException(ConnectionImportProblem.NotAConnectionsFile);
            }
        }
        catch (JsonException)
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.NotAConnectionsFile);
        }

        // Read copies out every string it keeps, so nothing in the returned plan still points into
        // the document once it is disposed here.
        using (document)
        {
            return Read(document.RootElement);
        }
    }

    private static ConnectionImportPlan Read(JsonElement root)
    {
        // The format is checked before the version. A file that is not ours is then reported as
        // such, not as an unusable version. A repeated "format" counts as missing.
        if (root.ValueKind != JsonValueKind.Object || !TryGetSingle(root, "format", out var formatElement) ||
            formatElement.ValueKind != JsonValueKind.String ||
            !string.Equals(formatElement.GetString(), "allalin.connections", StringComparison.Ordinal))
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.NotAConnectionsFile);
        }

        // The version must be a whole number that fits an int and is at least 1. 1.5, "1", 0 and
        // -1 all give UnsupportedVersion.
        if (!TryGetSingle(root, "version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) || version < 1)
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.UnsupportedVersion);
        }

        // Only version 1 is read. A file declaring 2 is refused as NewerVersion and carries the 2
        // so the message can name it.
        if (version > 1)
        {
            throw new ConnectionImportRejectedException(
                ConnectionImportProblem.NewerVersion, version);
        }

        if (!TryGetSingle(root, "connections", out var connections) ||
            connections.ValueKind != JsonValueKind.Array)
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.Damaged);
        }

        // The count is checked before any entry is read, so a file over the limit costs no
        // per-entry work.
        if (connections.GetArrayLength() > MaximumConnections)
        {
            throw new ConnectionImportRejectedException(ConnectionImportProblem.TooManyConnections);
        }

        var ready = new List<ExportedConnection>();
        var skipped = new List<ConnectionImportSkip>();
        var ignoredSettingCount = 0;
        // Every array element is counted, skipped or not, starting from one. The third element is
        // position 3 even if the first two were refused.
        var position = 0;

        foreach (var entry in connections.EnumerateArray())
        {
            position++;
            // The ignored count accumulates across every entry. It includes settings passed over
            // in an entry that is later skipped for another reason.
            var problem = ReadEntry(entry, out var connection, ref ignoredSettingCount);
            if (problem != null)
            {
                skipped.Add(new ConnectionImportSkip(position, problem));
                continue;
            }

            // ReadEntry always sets the connection when it returns no problem.
            ready.Add(connection!);
        }

        return new ConnectionImportPlan(ready, skipped, ignoredSettingCount);
    }

    /// <summary>Reads one entry, which either becomes a connection or says why it must not.</summary>
    private static string? ReadEntry(JsonElement entry, out ExportedConnection? connection, ref int ignored)
    {
        connection = null;

        // A property repeated on the entry refuses it outright. Each TryGetProperty below then
        // reads the only value there is. Settings nested inside are checked separately, further
        // down.
        if (entry.ValueKind != JsonValueKind.Object || HasRepeatedProperty(entry))
        {
            return NotAnObjectText;
        }

        // The provider must match a member name exactly, including case. Both a missing provider
        // and an unknown one give the same reason.
        if (!TryGetString(entry, "provider", out var providerName) ||
            !TryParseProvider(providerName, out var providerType) ||
            ConnectionFieldCatalog.TryFormFor(providerType) is not { } form)
        {
            return UnknownProviderText;
        }

        // Checked before anything else about the entry, so a browser-only provider is always
        // reported with that reason even if its other fields are also unusable.
        if (form.SignsInThroughBrowser)
        {
            return SignsInThroughBrowserText;
        }

        // Blank or whitespace-only workspaces get their own sentence. Anything else is judged by
        // the same rule the form uses.
        if (!TryGetString(entry, "workspace", out var workspaceName) || string.IsNullOrWhiteSpace(workspaceName))
        {
            return NoWorkspaceText;
        }

        var problem = WorkspaceName.Validate(workspaceName);
        if (problem != null)
        {
            return problem;
        }

        string? name = null;
        // An absent or null name means no name. Any other non-string kind is refused.
        if (entry.TryGetProperty("name", out var nameElement) && nameElement.ValueKind != JsonValueKind.Null)
        {
            // Control characters are looked for before trimming. "Work\n" is refused, not quietly
            // trimmed to "Work".
            if (nameElement.ValueKind != JsonValueKind.String ||
                ContainsControlCharacters(nameElement.GetString()!))
            {
                return UnusableNameText;
            }

            // A name of only spaces normalises to null and passes validation, so the entry arrives
            // with no name.
            name = ConnectionName.Normalize(nameElement.GetString()!);
            var nameProblem = ConnectionName.Validate(name);
            if (nameProblem != null)
            {
                return nameProblem;
            }
        }

        // An absent or null root path becomes the empty string, not null.
        var rootPath = string.Empty;
        if (entry.TryGetProperty("rootPath", out var rootElement) && rootElement.ValueKind != JsonValueKind.Null)
        {
            if (rootElement.ValueKind != JsonValueKind.String)
            {
                return UnusableRootPathText;
            }

            // Here the checks run on the normalised path, so the length limit counts what is kept,
            // not what was written.
            rootPath = form.RootPathField.Normalize(rootElement.GetString()!);
            if (rootPath.Length > MaximumRootPathLength || ContainsControlCharacters(rootPath) ||
                form.RootPathField.Validate(rootPath) != null)
            {
                return UnusableRootPathText;
            }
        }

        var mountAsDrive = false;
        if (entry.TryGetProperty("mountAsDrive", out var mountElement))
        {
            // A missing or null property is the ordinary case, while one of the wrong kind is
            // a file nothing here recognises, so it is refused rather than guessed at. Only
            // true asks for a drive, and only where the provider can be mounted.
            if (mountElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null))
            {
                return UnusableSettingText;
            }

            mountAsDrive = mountElement.ValueKind == JsonValueKind.True &&
                           Core.Connection.CanMountAsDrive(providerType);
        }

        // Keys are matched ordinally, so "Region" and "region" are different settings.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        if (entry.TryGetProperty("settings", out var settingsElement) && settingsElement.ValueKind != JsonValueKind.Null)
        {
            if (settingsElement.ValueKind != JsonValueKind.Object)
            {
                return UnusableSettingText;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var count = 0;
            foreach (var setting in settingsElement.EnumerateObject())
            {
                // Every property counts toward the limit, including ones later ignored. 65 unknown
                // settings refuse the entry.
                if (++count > MaximumSettingsPerConnection)
                {
                    return UnusableSettingText;
                }

                // Repeats inside "settings" are not seen by the entry-level check above, so they
                // are caught here.
                if (!seen.Add(setting.Name))
                {
                    return RepeatedSettingText;
                }

                var field = form.Find(setting.Name);
                // The kind of an ignored setting is never checked. A number under an unknown key
                // is counted, not refused.
                if (field == null || !ConnectionExportFormat.MayBeExported(field))
                {
                    // Settings this form does not know, or may not carry, are counted and
                    // passed over rather than refused.
                    ignored++;
                    continue;
                }

                if (setting.Value.ValueKind != JsonValueKind.String)
                {
                    return UnusableSettingText;
                }

                // Emptiness is judged after the field's own normalisation, so whatever that
                // reduces to nothing is treated as unanswered.
                var value = field.Normalize(setting.Value.GetString()!);
                if (value.Length == 0)
                {
                    // An empty value is exactly what an unanswered optional field is, so it is a
                    // gap the form can fill like any other, never a setting that was given: two
                    // ways of writing the same thing must not compare as two different connections.
                    continue;
                }

                // Length and control characters are judged on the normalised value.
                if (value.Length > MaximumSettingLength || ContainsControlCharacters(value))
                {
                    return UnusableSettingText;
                }

                var settingProblem = field.Validate(value);
                if (settingProblem != null)
                {
                    return settingProblem;
                }

                settings[field.Key] = value;
            }
        }

        // What the form itself sets out with when a field is left empty fills the gaps this
        // file leaves. A field only an owner could fill in is left to require that, exactly
        // as if that owner were looking at the form.
        var stillMissing = FillInDefaults(form, settings);
        // The missing field's own sentence is used when it has one. If it accepts an empty value,
        // the general reason is given instead.
        if (stillMissing != null)
        {
            return stillMissing.Validate(string.Empty) ?? UnusableSettingText;
        }

        // A connection with nothing in it is not what importing one wanted: it must arrive
        // holding something to read.
        if (settings.Count == 0)
        {
            return NothingToImportText;
        }

        connection = new ExportedConnection(
            name, WorkspaceName.Normalize(workspaceName), providerType, rootPath, mountAsDrive, settings);
        return null;
    }

    /// <summary>
    ///     Sets out a connection's missing required settings exactly as the Add-connection form
    ///     does: with the setting the form starts from, whenever that is one. Returns the first
    ///     required setting that still has no value, which is the one only its owner can supply.
    /// </summary>
    internal static ConnectionFieldDefinition? FillInDefaults(
        ConnectionProviderForm form, IDictionary<string, string> settings)
    {
        // Fields are visited in form order. A controlling field's default set earlier in this loop
        // decides whether later fields count as shown. The first missing field in that order is
        // the one reported.
        foreach (var field in form.Fields)
        {
            // Hidden, optional, non-exportable, OAuth-client and already-given fields are never
            // filled or reported.
            if (!field.IsRequired || !ConnectionExportFormat.MayBeExported(field) ||
                form.IsOAuthClientField(field) || settings.ContainsKey(field.Key) ||
                !IsShown(form, field, (IReadOnlyDictionary<string, string>)settings))
            {
                continue;
            }

            // Only a non-empty default the field itself accepts is filled in; anything else
            // is left for the owner to answer.
            if (field.DefaultValue.Length > 0 && field.Validate(field.DefaultValue) == null)
            {
                settings[field.Key] = field.DefaultValue;
                continue;
            }

            return field;
        }

        return null;
    }

    /// <summary>
    ///     Whether a field is on screen in the form, so that one the form would have hidden
    ///     is not asked to have a value. A controlling setting the file does not carry is
    ///     judged by its catalogued default.
    /// </summary>
    private static bool IsShown(
        ConnectionProviderForm form,
        ConnectionFieldDefinition field,
        IReadOnlyDictionary<string, string> settings)
    {
        // A field with no controlling key is always shown.
        if (field.VisibleWhenKey == null)
        {
            return true;
        }

        // The file's own value for the controlling setting wins over the catalogue default,
        // including one filled in by FillInDefaults.
        var value = settings.TryGetValue(field.VisibleWhenKey, out var chosen)
            ? chosen
            : form.Find(field.VisibleWhenKey)?.DefaultValue;

        return string.Equals(value, field.VisibleWhenValue, StringComparison.Ordinal);
    }

    private static bool TryParseProvider(string name, out ProviderType provider)
    {
        // Parsed by name rather than by value so a new provider is recognised without
        // this table needing to know about it, while an arbitrary number never is.
        provider = default;

        foreach (var value in Enum.GetValues<ProviderType>())
        {
            if (!string.Equals(value.ToString(), name, StringComparison.Ordinal))
            {
                continue;
            }

            provider = value;
            return true;
        }

        return false;
    }

    private static bool TryGetSingle(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        var found = 0;

        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.Ordinal))
            {
                continue;
            }

            value = property.Value;
            found++;
        }

        // More than one property with the same name could be read one way by one reader
        // and another way by another, so it is refused rather than silently taking either.
        return found == 1;
    }

    private static bool TryGetString(JsonElement element, string name, out string value)
    {
        value = string.Empty;
        return element.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String &&
               (value = e.GetString()!) != null!;
    }

    private static bool HasRepeatedProperty(JsonElement element)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return element.EnumerateObject().Any(property => !seen.Add(property.Name));
    }

    /// <summary>
    /// char.IsControl covers tab, newline, carriage return and DEL as well as other control ranges.
    /// A value holding a tab is refused.
    /// </summary>
    private static bool ContainsControlCharacters(string value) => value.Any(char.IsControl);
}

/// <summary>One connection that could not be brought in, and why.</summary>
/// <param name="Position">
///     Which entry it was, counting the file's connections from one, so that the paragraph
///     naming the skipped ones can say which they were.
/// </param>
/// <param name="Reason">
///     What is wrong with it, already in the sentence that is said to the user.
/// </param>
public sealed record ConnectionImportSkip(int Position, string Reason);

/// <summary>
///     What reading a connections file found - the connections it will bring into
///     Allalin, and the ones it will not, with what stands in the way of each.
/// </summary>
/// <remarks>
///     A connection that cannot be brought in is left out rather than refusing the whole
///     file: it may carry a provider that needs the browser, or a value the form refuses,
///     and the connections it holds beside it are as entitled to arrive.
/// </remarks>
public sealed record ConnectionImportPlan(
    IReadOnlyList<ExportedConnection> Connections,
    IReadOnlyList<ConnectionImportSkip> Skipped,
    int IgnoredSettingCount)
{
    /// <summary>A plan with nothing in it.</summary>
    public static ConnectionImportPlan Empty { get; } = new(
        [], [], 0);

    /// <summary>Every entry the file carried, of those Allalin could read at all.</summary>
    public int EntryCount => Connections.Count + Skipped.Count;

    /// <inheritdoc />
    public override string ToString() =>
        $"ConnectionImportPlan {{ Connections = {Connections.Count}, Skipped = {Skipped.Count}, IgnoredSettings = {IgnoredSettingCount} }}";
}

/// <summary>Why a connections file is refused as a whole, rather than part-way through.</summary>
public enum ConnectionImportProblem
{
    /// <summary>Larger than <see cref="ConnectionImportFormat.MaximumFileBytes"/>.</summary>
    TooLarge,

    /// <summary>
    ///     Not a connections file at all, or not JSON.
    /// </summary>
    NotAConnectionsFile,

    /// <summary>Missing a usable version.</summary>
    UnsupportedVersion,

    /// <summary>Written by a Allalin newer than this one.</summary>
    NewerVersion,

    /// <summary>Missing the list of connections.</summary>
    Damaged,

    /// <summary>More connections than one file may carry.</summary>
    TooManyConnections
}

/// <summary>
///     Thrown by <see cref="ConnectionImportFormat.Parse"/> when a file cannot be read at
///     all. Carries a kind rather than a sentence because the sentence belongs to the
///     shell, in its own language.
/// </summary>
public sealed class ConnectionImportRejectedException : Exception
{
    /// <param name="problem">What was wrong with the file.</param>
    /// <param name="version">The version it declared, when the cause is that it is a later one.</param>
    public ConnectionImportRejectedException(ConnectionImportProblem problem, int? version = null)
        : base($"The file was refused for import: {problem}.")
    {
        Problem = problem;
        Version = version;
    }

    /// <summary>What was wrong with the file.</summary>
    public ConnectionImportProblem Problem { get; }

    /// <summary>The version it declared, when that is why it was refused.</summary>
    public int? Version { get; }
}

/// <summary>
///     Reading a chosen connections file into the bytes the parser reads, without ever
///     holding more than it may.
/// </summary>
public static class ConnectionImportReading
{
    /// <summary>Reads a stream, refusing to read past <paramref name="maximumBytes"/>.</summary>
    public static async Task<byte[]> ReadBoundedAsync(
        Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);

        using var buffer = new MemoryStream();
        // 81920 bytes stays under the 85,000-byte large object heap threshold.
        var chunk = new byte[81920];

        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                return buffer.ToArray();
            }

            // Checked before writing, so the buffer never holds more than maximumBytes. A stream
            // of exactly maximumBytes is accepted; one byte more is refused on the read that
            // brings it.
            if (buffer.Length + read > maximumBytes)
            {
                throw new ConnectionImportRejectedException(ConnectionImportProblem.TooLarge);
            }

            buffer.Write(chunk, 0, read);
        }
    }
}

/// <summary>
///     The dialog a platform uses to let the person choose the file to bring in, or nothing.
/// </summary>
/// <remarks>
///     Asking for what to bring in outright, rather than exposing the chosen file to the
///     view, is what keeps the view platform-free.
/// </remarks>
public abstract class ConnectionImportPrompts
{
    /// <summary>The file to bring in, or none when nothing was chosen.</summary>
    public abstract Task<ConnectionImportSource?> AskWhichFileToImportAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
///     The file that was chosen, as the bytes it holds and the name a person would
///     recognise it by, without the view ever learning where it lives.
/// </summary>
public abstract class ConnectionImportSource
{
    /// <summary>The name, without any folder part, which is its displayed name.</summary>
    public abstract string DisplayName { get; }

    /// <summary>Reads its bytes, refusing to read more than <paramref name="maximumBytes"/>.</summary>
    /// <exception cref="ConnectionImportRejectedException">It is larger.</exception>
    public abstract Task<byte[]> ReadAsync(
        int maximumBytes, CancellationToken cancellationToken = default);
}
