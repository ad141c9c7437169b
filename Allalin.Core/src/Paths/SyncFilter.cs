namespace Allalin.Core.Paths;

/// <summary>
/// Decides whether one relative path participates in a sync. Evaluated against the path of
/// every entry as the tree is walked, so it must be cheap — and it is: the glob strings are
/// parsed once, into the matchers below.
/// </summary>
public sealed class SyncFilter
{
    private readonly SyncGlob[] _exclude;
    private readonly SyncGlob[] _include;

    private SyncFilter(SyncFilterSettings settings, SyncGlob[] exclude, SyncGlob[] include)
    {
        Settings = settings;
        _exclude = exclude;
        _include = include;
    }

    public SyncFilterSettings Settings { get; }

    public static SyncFilter For(SyncFilterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // AlwaysExcluded is added regardless of any setting. Built-in and user patterns are
        // appended after it, and all patterns are parsed once here, not per path.
        var exclude = AlwaysExcluded
            .Concat(settings.UseBuiltInExclusions ? BuiltInExclusions : [])
            .Concat(settings.Exclude)
            .Select(SyncGlob.Parse)
            .ToArray();

        // Include patterns only ever restrict files; ExcludesFolder never consults them.
        var include = settings.Include.Select(SyncGlob.Parse).ToArray();
        return new SyncFilter(settings, exclude, include);
    }

    /// <summary>
    /// Entries that are leftovers this application wrote itself. Not a filter someone chose —
    /// a partial or "new copy" file is never correct to sync — so no setting can bring them back.
    /// </summary>
    public static IReadOnlyList<string> AlwaysExcluded { get; } =
    [
        "*.allalin-partial",
        "*.allalin-new",
        "*.allalin-new.*",
        "*.allalin-copy",
    ];

    /// <summary>
    /// What operating systems and desktop tools litter a tree with, which nobody asked to be
    /// replicated across machines.
    /// </summary>
    public static IReadOnlyList<string> BuiltInExclusions { get; } =
    [
        ".DS_Store", "._*", ".AppleDouble/", ".Spotlight-V100/", ".Trashes/", ".fseventsd/",
        ".TemporaryItems/", ".DocumentRevisions-V100/",
        "Thumbs.db", "ehthumbs.db", "desktop.ini", "$RECYCLE.BIN/", "System Volume Information/", ".Trash-*/",
        ".directory", ".nfs*", ".fuse_hidden*",
        "node_modules/", "__pycache__/",
        "*~", "*.swp", "*.swo", ".#*", "#*#", "~$*", ".~lock.*#",
    ];

    /// <summary>
    /// Built once, from the default settings, when the type is first used.
    /// </summary>
    public static SyncFilter Default { get; } = For(SyncFilterSettings.Default);

    public bool ExcludesFolder(string relativePath) => IsExcluded(Split(relativePath), isFolder: true);

    public bool ExcludesFile(string relativePath)
    {
        var segments = Split(relativePath);
        // An empty path, or one that is only slashes, is never excluded.
        if (segments.Length == 0) return false;
        if (IsExcluded(segments, isFolder: false)) return true;
        // An empty include list means every file not excluded is synced. Otherwise the file or one
        // of its folders must match an include pattern.
        return _include.Length != 0 && !AnyPrefixMatches(_include, segments, isFolder: false);
    }

    private bool IsExcluded(string[] segments, bool isFolder) =>
        segments.Length != 0 && AnyPrefixMatches(_exclude, segments, isFolder);

    private static bool AnyPrefixMatches(SyncGlob[] globs, string[] segments, bool isFolder)
    {
        // Each leading part of the path is tested, so an excluded folder excludes everything
        // beneath it. For example, "a/node_modules/x.js" matches "node_modules/" at length 2.
        for (var length = 1; length <= segments.Length; length++)
        {
            var ancestor = new ArraySegment<string>(segments, 0, length);
            // Every shorter prefix names a folder; only the full path takes the caller's kind.
            var ancestorIsFolder = length < segments.Length || isFolder;

            foreach (var glob in globs)
            {
                if (glob.Matches(ancestor, ancestorIsFolder)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Leading, trailing and doubled slashes are dropped: "/a//b/" gives ["a", "b"].
    /// </summary>
    private static string[] Split(string relativePath) =>
        (relativePath ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
}
