namespace Allalin.UI;

using Allalin.Core;

/// <summary>
/// What the edit form hands back for a saved connection: its root path, name, drive choice, tags and the
/// non-secret settings it shows. A setting left out is one the form cleared.
/// </summary>
public sealed class ConnectionEdits
{
    private readonly Dictionary<string, string> _settings;

    private ConnectionEdits(string rootPath, Dictionary<string, string> settings, string name, bool mountAsDrive, IReadOnlyList<string> tags)
    {
        RootPath = rootPath;
        _settings = settings;
        Name = name;
        MountAsDrive = mountAsDrive;
        Tags = tags;
    }

    /// <summary>The settings and tags are copied, so later changes to the caller's collections do not reach the edit.</summary>
    public static ConnectionEdits Create(string rootPath, IReadOnlyDictionary<string, string> settings, string? name = null, bool mountAsDrive = false, IEnumerable<string>? tags = null)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        ArgumentNullException.ThrowIfNull(settings);

        return new ConnectionEdits(rootPath, new Dictionary<string, string>(settings, StringComparer.Ordinal), ConnectionName.Normalize(name) ?? string.Empty, mountAsDrive, ConnectionTags.Normalize(tags ?? []));
    }

    public string RootPath { get; }

    /// <summary>The connection's name, "" when it has none.</summary>
    public string Name { get; }

    public bool MountAsDrive { get; }

    public IReadOnlyList<string> Tags { get; }

    public bool TryGetValue(string key, out string? value) => _settings.TryGetValue(key, out value);

    /// <summary>Only the keys are listed, never the values.</summary>
    public override string ToString() =>
        $"ConnectionEdits {{ RootPath = {RootPath}, Name = {Name}, MountAsDrive = {MountAsDrive}, " +
        $"Settings = [{string.Join(", ", _settings.Keys.OrderBy(key => key, StringComparer.Ordinal))}] }}";
}
