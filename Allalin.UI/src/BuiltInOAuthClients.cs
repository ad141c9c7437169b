using System.Reflection;
using System.Text.Json;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// OAuth client registrations the app treats as its own.
/// </summary>
/// <remarks>
/// For each provider the first source with a client identifier wins, in this order: the
/// <c>ALLALIN_OAUTH_{PROVIDER}_CLIENT_ID/CLIENT_SECRET</c> environment variables, this computer's user settings file,
/// <c>oauth-clients.json</c> next to the application, metadata the build placed on this assembly, and the registered
/// apps resource built into Allalin.
/// </remarks>
public sealed class BuiltInOAuthClients
{
    // Ordinal metadata keys have no locale- or case-insensitive surprises outside this exact prefix.
    public const string MetadataPrefix = "Allalin.OAuth.";

    public const string EnvironmentPrefix = "ALLALIN_OAUTH_";

    /// <summary>
    /// The manifest resource holding the registered OAuth apps built into Allalin.
    /// </summary>
    public const string RegisteredAppsResourceName = "Allalin.OAuthApps.json";

    private readonly IReadOnlyDictionary<ProviderType, OAuthClientRegistration> _clients;

    /// <summary>
    /// Convenience overloads pass empty lookups for the sources they leave out.
    /// </summary>
    public BuiltInOAuthClients(Func<string, string?> environment, Func<string, string?> buildMetadata)
        : this(environment, _ => null, buildMetadata, settingsProblem: null)
    {
    }

    public BuiltInOAuthClients(Func<string, string?> environment, Func<string, string?> appSettings,
        Func<string, string?> buildMetadata, string? settingsProblem = null)
        : this(environment, _ => null, appSettings, buildMetadata, settingsProblem)
    {
    }

    public BuiltInOAuthClients(Func<string, string?> environment, Func<string, string?> userSettings,
        Func<string, string?> appSettings, Func<string, string?> buildMetadata, string? settingsProblem = null)
        : this(environment, userSettings, appSettings, buildMetadata, _ => null, settingsProblem)
    {
    }

    /// <param name="environment">Lookup for environment variable values.</param>
    /// <param name="userSettings">Lookup for values from this computer's user settings file.</param>
    /// <param name="appSettings">Lookup for values from the settings file next to the application.</param>
    /// <param name="buildMetadata">Lookup for values the build placed on this assembly following the <c>Allalin.OAuth.</c> prefix.</param>
    /// <param name="registeredApps">Lookup for values from the registered apps built into Allalin.</param>
    /// <param name="settingsProblem">A note about a client settings source that could not be read, to be reported where
    /// people report problems opening providers.</param>
    public BuiltInOAuthClients(Func<string, string?> environment, Func<string, string?> userSettings,
        Func<string, string?> appSettings, Func<string, string?> buildMetadata, Func<string, string?> registeredApps,
        string? settingsProblem = null)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(userSettings);
        ArgumentNullException.ThrowIfNull(appSettings);
        ArgumentNullException.ThrowIfNull(buildMetadata);
        ArgumentNullException.ThrowIfNull(registeredApps);
        SettingsProblem = settingsProblem;

        Dictionary<ProviderType, OAuthClientRegistration> results = [];
        List<string> problems = [];
        if (settingsProblem is not null)
            problems.Add(settingsProblem);
        // Providers are tried in the fixed order of Providers, which also sets the order of
        // Problems and Missing.
        foreach (ProviderType provider in Providers)
        {
            // Each source is asked for the identifier and secret as a pair, and the first source
            // with a non-blank identifier wins. Its secret, which may be null, is kept as it is
            // and is never taken from a later source. A secret without an identifier lets the next
            // source be tried.
            OAuthClientRegistration? client =
                Read(environment, EnvironmentNameFor(provider, "CLIENT_ID"), EnvironmentNameFor(provider, "CLIENT_SECRET"))
                ?? Read(userSettings, MetadataNameFor(provider, "ClientId"), MetadataNameFor(provider, "ClientSecret"))
                ?? Read(appSettings, MetadataNameFor(provider, "ClientId"), MetadataNameFor(provider, "ClientSecret"))
                ?? Read(buildMetadata, MetadataNameFor(provider, "ClientId"), MetadataNameFor(provider, "ClientSecret"))
                ?? Read(registeredApps, MetadataNameFor(provider, "ClientId"), MetadataNameFor(provider, "ClientSecret"));
            if (client is null)
                continue;
            // A registration that breaks the provider's rules is reported and dropped. Later
            // sources are not consulted for that provider.
            string? problem = OAuthClientRules.ProblemWith(provider, client);
            if (problem is not null)
                problems.Add(problem + " It was not used.");
            else
                results[provider] = client;
        }
        _clients = results;
        Problems = problems;
    }

    /// <summary>
    /// This is a snapshot copy of the configured providers.
    /// </summary>
    public IReadOnlyCollection<ProviderType> Configured => [.. _clients.Keys];

    /// <summary>
    /// When a client settings source exists but could not be used, a note about why, for reporting where people
    /// report problems.
    /// </summary>
    public string? SettingsProblem { get; }

    /// <summary>
    /// Every problem found, including registrations that were not used.
    /// </summary>
    public IReadOnlyList<string> Problems { get; }

    public static IReadOnlyList<ProviderType> Providers { get; } = [ProviderType.GoogleDrive, ProviderType.Dropbox, ProviderType.OneDrive];

    /// <summary>
    /// No source supplies anything, so Configured is empty and every provider is Missing.
    /// </summary>
    public static BuiltInOAuthClients None { get; } =
        new(environment: _ => null, buildMetadata: _ => null);

    public static BuiltInOAuthClients FromThisBuild() =>
        FromThisBuild(
            typeof(BuiltInOAuthClients).Assembly,
            Path.Combine(AppContext.BaseDirectory, SettingsFileName),
            UserSettingsPath());

    /// <summary>
    /// Where this computer's user keeps their own client settings file.
    /// </summary>
    public static string UserSettingsPath() => AppDataPaths.GetOAuthClientsPath();

    /// <summary>
    /// Only the build metadata and the embedded resource are read. Both settings files are skipped.
    /// </summary>
    internal static BuiltInOAuthClients FromThisBuild(Assembly assembly) => FromThisBuild(assembly, null, null);

    internal static BuiltInOAuthClients FromThisBuild(Assembly assembly, string? settingsPath, string? userSettingsPath = null)
    {
        // When the build put the same key on the assembly more than once, the last attribute wins.
        // Keys outside the exact, case-sensitive prefix are ignored.
        Dictionary<string, string> metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.StartsWith(MetadataPrefix, StringComparison.Ordinal))
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value!, StringComparer.Ordinal);

        string? problem = null;
        Dictionary<string, string> settings = settingsPath is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ReadSettingsFile(settingsPath, out problem);

        string? userProblem = null;
        // When the user settings path resolves to the same file as the application settings file,
        // that file is read only once. This keeps its values, and any problem with it, from being
        // counted twice.
        Dictionary<string, string> userSettings =
            userSettingsPath is null || (settingsPath is not null && SamePath(settingsPath, userSettingsPath))
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : ReadSettingsFile(userSettingsPath, out userProblem);

        Dictionary<string, string> registered = ReadRegisteredApps(assembly, out string? registeredProblem);

        // Problems are joined in this order: user file, application file, built-in resource. The
        // user file's note gets a prefix because both files report under the same file name.
        IEnumerable<string> problems = new[]
            {
                userProblem is null ? null : "This computer's " + userProblem,
                problem,
                registeredProblem
            }
            .Where(text => text is not null)!;

        return new BuiltInOAuthClients(
            key => Environment.GetEnvironmentVariable(key),
            userSettings.GetValueOrDefault,
            settings.GetValueOrDefault,
            metadata.GetValueOrDefault,
            registered.GetValueOrDefault,
            problems.Any() ? string.Join(" ", problems) : null);
    }

    /// <summary>
    /// Allalin's own <c>oauth-clients.json</c> client registration file name.
    /// </summary>
    public const string SettingsFileName = "oauth-clients.json";

    /// <summary>
    /// The largest settings file read, so a damaged or hostile file cannot exhaust memory.
    /// </summary>
    public const int MaximumSettingsFileBytes = 64 * 1024;

    /// <summary>
    /// Reads the registered OAuth apps built into Allalin as a manifest resource.
    /// </summary>
    internal static Dictionary<string, string> ReadRegisteredApps(Assembly assembly, out string? problem)
    {
        problem = null;
        try
        {
            using Stream? stream = assembly.GetManifestResourceStream(RegisteredAppsResourceName);
            // A build without the resource simply has no registered apps, which is not reported as
            // a problem.
            if (stream is null)
                return new Dictionary<string, string>(StringComparer.Ordinal);
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            return Parse(buffer.ToArray(), "The registered OAuth apps built into Allalin", out problem);
        }
        catch (IOException exception)
        {
            problem = $"The registered OAuth apps built into Allalin could not be read ({exception.GetType().Name}).";
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Reads a Allalin client settings file.
    /// </summary>
    /// <remarks>
    /// The shape repeats the environment-variable groups: one object per provider, for example
    /// <c>{"Box":{"ClientId":"..."}}</c> or
    /// <c>{"GoogleDrive":{"ClientId":"...","ClientSecret":"..."}}</c>.
    /// </remarks>
    internal static Dictionary<string, string> ReadSettingsFile(string path, out string? problem)
    {
        Dictionary<string, string> results = new(StringComparer.Ordinal);
        problem = null;
        try
        {
            FileInfo file = new(path);
            // A missing file is not a problem. It simply contributes nothing and adds no note.
            if (!file.Exists)
                return results;
            // The size is checked before reading, so a file over 64 KiB (65536 bytes) is never
            // loaded into memory.
            if (file.Length > MaximumSettingsFileBytes)
            {
                problem = $"{SettingsFileName} is larger than {MaximumSettingsFileBytes} bytes, so it was not read.";
                return results;
            }
            // On platforms other than Windows, a file that its group or other accounts can write
            // to is refused even when its contents are valid. Windows permissions are not checked
            // here.
            if (!OperatingSystem.IsWindows() &&
                (file.UnixFileMode & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) is not UnixFileMode.None)
            {
                // A file other accounts on this computer can change is not where an application's client
                // registration belongs.
                problem =
                    $"{SettingsFileName} can be changed by other accounts on this computer, so it was not used.";
                return results;
            }
            return Parse(File.ReadAllBytes(path), SettingsFileName, out problem);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any values gathered before the failure are thrown away, so an unreadable file is
            // treated like an absent one.
            results.Clear();
            problem = $"{SettingsFileName} could not be read ({exception.GetType().Name}), so it was not used.";
        }

        return results;
    }

    private static Dictionary<string, string> Parse(ReadOnlyMemory<byte> bytes, string what, out string? problem)
    {
        Dictionary<string, string> results = new(StringComparer.Ordinal);
        problem = null;
        // A UTF-8 byte order mark is removed before parsing, so files saved with one by common
        // editors still parse.
        ReadOnlySpan<byte> utf8Bom = [0xEF, 0xBB, 0xBF];
        if (bytes.Span.StartsWith(utf8Bom))
            bytes = bytes[3..];
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Skip
            });
            JsonElement root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                problem = $"{what} is not a JSON object, so it was not used.";
                return results;
            }
            foreach (ProviderType provider in Providers)
            {
                // Provider names and the ClientId and ClientSecret names match in any case, so
                // "box" and "Box" both count. When a name appears twice, the first match is used.
                if (!TryGetPropertyIgnoringCase(document.RootElement, provider.ToString(), out JsonElement value) ||
                    value.ValueKind is not JsonValueKind.Object)
                    continue;

                foreach (string part in new[] { "ClientId", "ClientSecret" })
                {
                    // Blank or non-string values are left out, so a later source can still supply
                    // them. Kept values are trimmed.
                    if (TryGetPropertyIgnoringCase(value, part, out JsonElement element) &&
                        element.ValueKind is JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(element.GetString()))
                        results[MetadataNameFor(provider, part)] = element.GetString()!.Trim();
                }
            }
        }
        catch (JsonException exception)
        {
            // A file that fails to parse gives nothing at all, never a part of its values, so the
            // next source in the chain is used instead.
            results.Clear();
            problem = $"{what} could not be read ({exception.GetType().Name}), so it was not used.";
        }

        return results;
    }

    private static bool SamePath(string first, string second)
    {
        try
        {
            // Full paths are compared case-sensitively only on Linux and ignoring case elsewhere.
            // A path that cannot be resolved counts as different.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool TryGetPropertyIgnoringCase(JsonElement element, string name, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// For example, GoogleDrive and "CLIENT_ID" give ALLALIN_OAUTH_GOOGLEDRIVE_CLIENT_ID.
    /// </summary>
    public static string EnvironmentNameFor(ProviderType providerType, string part) =>
        $"{EnvironmentPrefix}{providerType.ToString().ToUpperInvariant()}_{part}";

    /// <summary>
    /// For example, GoogleDrive and "ClientId" give Allalin.OAuth.GoogleDrive.ClientId. This key is
    /// shared by the settings files, the build metadata and the resource.
    /// </summary>
    public static string MetadataNameFor(ProviderType providerType, string part) =>
        $"{MetadataPrefix}{providerType}.{part}";

    public OAuthClientRegistration? For(ProviderType providerType) =>
        _clients.TryGetValue(providerType, out OAuthClientRegistration? client) ? client : null;

    public bool Has(ProviderType providerType) => _clients.ContainsKey(providerType);

    /// <summary>
    /// True when <paramref name="clientId"/> is one of Allalin's own clients for the provider.
    /// </summary>
    public bool IsBuiltInClient(ProviderType providerType, string? clientId) =>
        For(providerType) is { } client && string.Equals(client.ClientId, clientId?.Trim(), StringComparison.Ordinal);

    public IReadOnlyCollection<ProviderType> Missing =>
        Providers.Where(provider => !_clients.ContainsKey(provider)).ToArray();

    private static OAuthClientRegistration? Read(Func<string, string?> source, string idName, string secretName)
    {
        string? id = source(idName);
        if (string.IsNullOrWhiteSpace(id))
            return null;
        return new OAuthClientRegistration(id, source(secretName));
    }

    public override string ToString() =>
        _clients.Count is 0
            ? "No built-in OAuth clients"
            : "Built-in OAuth clients for " + string.Join(", ", _clients.Keys);
}
