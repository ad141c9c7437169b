/*
 * Holds one helper process to start, as FinderSidebarShortcuts builds for sfltool. Arguments and
 * environment are copied at construction, so later changes to the caller's collections do not
 * reach it.
 */
namespace Allalin.UI.Drives;

/// <summary>
/// One helper process to run: a program, its arguments and an environment.
/// </summary>
public sealed class ProcessLaunch
{
    private readonly Dictionary<string, string> _environment;

    public ProcessLaunch(
        string fileName,
        IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(arguments);

        FileName = fileName;
        Arguments = arguments.ToArray();
        // Keys compare ordinally, so names differing only in case stay distinct.
        _environment = environment is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(environment, StringComparer.Ordinal);
    }

    public string FileName { get; }

    public IReadOnlyList<string> Arguments { get; }

    public IReadOnlyCollection<string> EnvironmentKeys => _environment.Keys;

    public bool TryGetEnvironment(string key, out string? value) =>
        _environment.TryGetValue(key, out value);

    /// <summary>
    /// Each call returns a fresh copy, which callers may change freely.
    /// </summary>
    public IReadOnlyDictionary<string, string> TakeEnvironment() =>
        new Dictionary<string, string>(_environment, StringComparer.Ordinal);

    /// <summary>
    /// Only environment names appear, sorted for a stable string; values are left out.
    /// </summary>
    public override string ToString() =>
        $"{FileName} {string.Join(' ', Arguments)} [environment: {string.Join(", ", _environment.Keys.OrderBy(key => key, StringComparer.Ordinal))}]";
}
