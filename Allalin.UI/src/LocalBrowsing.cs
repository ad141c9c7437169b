namespace Allalin.UI;

using System.IO;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

/// <summary>
/// Opens the side of a connection that shows a folder on this computer, starting at the folder
/// saved with the connection, read from the database.
/// </summary>
public sealed class LocalBrowsing
{
    private readonly ConnectionRepository _connections;
    private readonly ILogger<LocalBrowsing> _logger;
    private readonly Func<string> _homeFolder;

    public LocalBrowsing(
        ConnectionRepository connections,
        ILogger<LocalBrowsing> logger,
        Func<string>? homeFolder = null
    )
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _logger = logger;
        // The home folder can be supplied so tests control it; by default it is read from the
        // environment on every open.
        _homeFolder = homeFolder ?? HomeFolder;
    }

    public static string LocalLabelSuffix => Localized.Of(" (this computer)");

    public static string ConnectionGoneText =>
        Localized.Of(
            "That connection is no longer on this computer, so there is nothing to show beside it."
        );

    public static string NoLocalFolderText =>
        Localized.Of(
            "Allalin could not find a folder on this computer to show, so only the remote side is shown."
        );

    /// The user's own folder, read each time it is asked for.
    public static string HomeFolder()
    {
        // DoNotVerify returns the path even if the folder does not exist; OpenAsync checks
        // existence itself.
        return Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolderOption.DoNotVerify
        );
    }

    /// <summary>
    /// The folder a side over this connection opens at: the folder saved with the connection, or
    /// the user's own where that is blank.
    /// </summary>
    public static string RootFolderFor(Connection stored) => RootFolderFor(stored, HomeFolder());

    private static string RootFolderFor(Connection stored, string homeFolder)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // A saved folder of only whitespace counts as blank and falls back to the home folder.
        return stored.LocalFolderPath is { } path && !string.IsNullOrWhiteSpace(path)
            ? path.Trim()
            : homeFolder;
    }

    /// <summary>
    /// The root a side browsing on this computer is held to, and where below it the side opens:
    /// the user's own folder where the start folder is at or under it, otherwise the drive the
    /// start folder is on.
    /// </summary>
    /// <remarks>
    /// The path is relative to the root, with '/' as its separator, and empty where the start
    /// folder is the root itself.
    /// </remarks>
    public static (string Root, string Path) BrowsingRootFor(string startFolder) =>
        BrowsingRootFor(startFolder, HomeFolder(), LocalPathRules.Current);

    internal static (string Root, string Path) BrowsingRootFor(
        string startFolder,
        string homeFolder,
        LocalPathRules rules
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(startFolder);

        // Normalised and stripped of a trailing separator so comparisons with home and
        // GetRelativePath see the same form.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(startFolder.Trim()));

        var home =
            string.IsNullOrWhiteSpace(homeFolder)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(homeFolder.Trim()));

        var comparison = rules.IgnoresCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        string root;

        // A start folder outside home is held to its drive, e.g. "D:\work\a" gives root "D:\" and
        // path "work/a"; a start inside home, "C:\Users\me\docs", gives root home and path "docs".
        if (home is null || !IsAtOrUnder(folder, home, comparison))
        {
            var drive = Path.GetPathRoot(folder);
            // Where no drive root can be found, the folder itself becomes the root and the path is
            // empty.
            root = drive is { Length: > 0 } ? drive : folder;
        }
        else
        {
            root = home;
        }

        // GetRelativePath returns "." when folder equals root, mapped below to the empty path.
        var relative = Path.GetRelativePath(root, folder);

        return (
            root,
            relative == "."
                ? string.Empty
                : relative.Replace(Path.DirectorySeparatorChar, '/').Trim('/')
        );
    }

    private static bool IsAtOrUnder(string path, string folder, StringComparison comparison) =>
        string.Equals(path, folder, comparison)
        || path.StartsWith(
            Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
            comparison
        );

    /// <summary>
    /// A folder's path below a root, both written with '/'.
    /// </summary>
    public static string FolderBelowRoot(string rootPath, string folderPath)
    {
        var root = Trim(rootPath);
        var folder = Trim(folderPath);

        if (root.Length == 0 || folder.Length == 0)
        {
            // With no root, or an empty folder, the trimmed folder is returned as it is.
            return folder;
        }

        if (string.Equals(folder, root, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        /* A folder outside the root is returned whole. */
        return folder.StartsWith(root + "/", StringComparison.Ordinal)
            ? folder[(root.Length + 1)..]
            : folder;
    }

    /// <summary>
    /// The remote connection's identity as a local side: its remote root dropped, marked local,
    /// and opening at <paramref name="localRootFolder"/> where one is given.
    /// </summary>
    public static ActiveConnection LocalSideOf(
        ActiveConnection remote,
        string? localRootFolder = null
    )
    {
        ArgumentNullException.ThrowIfNull(remote);

        // The remote root is cleared so nothing remote is carried into the local side; a blank
        // local folder becomes null.
        return remote with
        {
            RootPath = string.Empty,
            IsLocal = true,
            LocalRootFolder = string.IsNullOrWhiteSpace(localRootFolder)
                ? null
                : localRootFolder.Trim(),
        };
    }

    /// <remarks>
    /// Reads the side's connection from <see cref="ConnectionRepository.FindConnectionAsync"/>,
    /// so the folder saved with it is the one stored now.
    /// </remarks>
    public async Task<LocalSide> OpenAsync(
        ActiveConnection remote,
        string? remoteFolderPath = null,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(remote);

        // The lookup is run on the thread pool so the caller's thread is not held by the database
        // read.
        var stored = await Task.Run(
                () => _connections.FindConnectionAsync(remote.ConnectionId, cancellationToken),
                cancellationToken
            );

        if (stored is null)
        {
            /* The connection has been removed, so there is nothing to open a side for. */
            return LocalSide.Refused(ConnectionGoneText);
        }

        var homeFolder = _homeFolder();
        var rootFolder = RootFolderFor(stored, homeFolder);

        // Checked before building the root because a saved folder may have been removed since it
        // was stored.
        if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
        {
            _logger.LogWarning(
                "Connection {ConnectionId} has no folder on this computer to be shown beside it; {Root} is not there",
                remote.ConnectionId,
                rootFolder
            );

            return LocalSide.Refused(NoLocalFolderText);
        }

        var (root, atOpenedFolder) = BrowsingRootFor(rootFolder, homeFolder, LocalPathRules.Current);

        /* Where the remote side is below its root is added to where the local side opens, so
         * the two sides start in step. */
        var remoteTail = FolderBelowRoot(remote.RootPath, remoteFolderPath);
        // Joins the two tails without a doubled or dangling '/', e.g. "docs" and "2024/q1" give
        // "docs/2024/q1", and either empty gives the other.
        var atOpenedFolderTail =
            atOpenedFolder.Length == 0 ? remoteTail
            : remoteTail.Length == 0 ? atOpenedFolder
            : atOpenedFolder + "/" + remoteTail;

        return LocalSide.Opened(LocalSideOf(remote, root), root, atOpenedFolderTail);
    }

    private static string Trim(string path) => (path ?? string.Empty).Trim().Trim('/');
}
