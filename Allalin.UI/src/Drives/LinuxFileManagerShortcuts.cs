/*
 * Keeps a mount point listed in KDE's places file and out of the GTK bookmarks file. Both
 * ShowAsync and HideAsync first strip any GTK line that resolves to the mount. ShowAsync then acts
 * only if the KDE file already exists, swapping every top-level bookmark for the mount for one
 * fresh entry. HideAsync only removes, and writes only when something matched. Entries are matched
 * by decoded, trailing-slash-trimmed paths, so percent-encoding or a final '/' does not hide them.
 */
using System.Xml.Linq;

namespace Allalin.UI.Drives;

/// <summary>
/// Pins the drive to KDE's user places, where that file exists, and clears any
/// GTK bookmark left for the mount.
/// </summary>
public sealed class LinuxFileManagerShortcuts : DriveShortcuts
{
    private const string FreedesktopBookmarkNamespace = "http://www.freedesktop.org/standards/desktop-bookmarks";

    public LinuxFileManagerShortcuts(string gtkBookmarksPath, string kdePlacesPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gtkBookmarksPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(kdePlacesPath);

        GtkBookmarksPath = gtkBookmarksPath;
        KdePlacesPath = kdePlacesPath;
    }

    public string GtkBookmarksPath { get; }

    public string KdePlacesPath { get; }

    /// <summary>
    /// A variable that is unset or blank falls back to its usual location. With neither set and
    /// home "/home/a", the paths are "/home/a/.config/gtk-3.0/bookmarks" and
    /// "/home/a/.local/share/user-places.xbel".
    /// </summary>
    public static LinuxFileManagerShortcuts ForUser(string home, Func<string, string?> environment)
    {
        var configuration = environment("XDG_CONFIG_HOME");
        var data = environment("XDG_DATA_HOME");

        return new LinuxFileManagerShortcuts(
            Path.Combine(string.IsNullOrWhiteSpace(configuration) ? Path.Combine(home, ".config") : configuration, "gtk-3.0", "bookmarks"),
            Path.Combine(string.IsNullOrWhiteSpace(data) ? Path.Combine(home, ".local", "share") : data, "user-places.xbel"));
    }

    public override Task ShowAsync(DriveMountRecord record, string label, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        var uri = FileUri(record.MountPoint);
        var name = CleanLabel(label);

        // Showing never writes a GTK line; it only clears one that points at this mount.
        RemoveGtkBookmark(record.MountPoint);

        // Only a system that already has a places file gets one written.
        if (File.Exists(KdePlacesPath))
        {
            // Whitespace is kept on load and formatting is off on save, so untouched entries keep
            // their layout. ToString omits the XML declaration, so it is prepended, and a null
            // declaration concatenates as empty.
            var document = XDocument.Load(KdePlacesPath, LoadOptions.PreserveWhitespace);
            var root = document.Root
                ?? throw new InvalidDataException("The KDE places file has no root element.");

            // Removing first means showing the same drive again replaces its entry rather than
            // duplicating it.
            RemoveKdeBookmarksFor(root, record.MountPoint);
            root.Add(KdeBookmark(uri, name, record.ConnectionId));

            WriteAtomically(
                KdePlacesPath,
                document.Declaration + document.ToString(SaveOptions.DisableFormatting));
        }

        return Task.CompletedTask;
    }

    public override Task HideAsync(DriveMountRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        RemoveGtkBookmark(record.MountPoint);

        if (File.Exists(KdePlacesPath))
        {
            var document = XDocument.Load(KdePlacesPath, LoadOptions.PreserveWhitespace);
            var root = document.Root;
            // A file with no root is left alone here rather than throwing.
            if (root is not null && RemoveKdeBookmarksFor(root, record.MountPoint))
            {
                WriteAtomically(
                    KdePlacesPath,
                    document.Declaration + document.ToString(SaveOptions.DisableFormatting));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the lines for this mount are dropped; every other entry goes back
    /// out as the file manager wrote it.
    /// </summary>
    private void RemoveGtkBookmark(string mountPoint)
    {
        if (!File.Exists(GtkBookmarksPath))
        {
            return;
        }

        var lines = ReadLines(GtkBookmarksPath);
        // ReadLines has already dropped blank lines, so a smaller count means some line matched.
        // Only then is the file rewritten, with '\n' endings.
        var kept = lines.Where(line => !IsBookmarkFor(line, mountPoint)).ToList();
        if (kept.Count != lines.Count)
        {
            WriteAtomically(GtkBookmarksPath, kept.Count == 0
                ? string.Empty
                : string.Join('\n', kept) + '\n');
        }
    }

    private static List<string> ReadLines(string path) =>
        File.Exists(path)
            ? File.ReadAllLines(path).Where(line => line.Length > 0).ToList()
            : [];

    private static bool IsBookmarkFor(string line, string mountPoint)
    {
        var uri = line.Split(' ', 2)[0];
        return string.Equals(
            PathOfFileUri(uri),
            Normalized(mountPoint),
            StringComparison.Ordinal);
    }

    private static string Normalized(string path)
    {
        var value = Path.GetFullPath(path).Replace('\\', '/');
        // The length guard keeps "/" from trimming to an empty string, as PathOfFileUri does.
        return value.Length > 1 ? value.TrimEnd('/') : value;
    }

    /// <summary>
    /// A KDE entry for a drive is recognised by the location it points at rather
    /// than by its ID.
    /// </summary>
    private static bool RemoveKdeBookmarksFor(XElement root, string mountPoint)
    {
        // Only direct bookmark children of the root are searched. A missing href becomes an empty
        // string, which PathOfFileUri rejects. ToList collects the matches before any element is
        // removed.
        var removed = root.Elements("bookmark")
            .Where(bookmark => string.Equals(
                PathOfFileUri((string?)bookmark.Attribute("href") ?? string.Empty),
                Normalized(mountPoint),
                StringComparison.Ordinal))
            .ToList();

        foreach (var bookmark in removed)
        {
            bookmark.Remove();
        }

        return removed.Count > 0;
    }

    /// <summary>
    /// Only the icon element carries the freedesktop namespace; the ID holds the connection GUID as
    /// 32 hex digits.
    /// </summary>
    private static XElement KdeBookmark(string uri, string label, Guid connectionId)
    {
        XNamespace ns = FreedesktopBookmarkNamespace;

        return new XElement("bookmark",
            new XAttribute("href", uri),
            new XElement("title", label),
            new XElement("info",
                new XElement("metadata",
                    new XAttribute("owner", "http://freedesktop.org"),
                    new XElement(ns + "icon", new XAttribute("name", "folder-cloud"))),
                new XElement("metadata",
                    new XAttribute("owner", "http://www.kde.org"),
                    new XElement("ID", $"allalin-drive-{connectionId:N}"),
                    new XElement("isSystemItem", "false"))));
    }
}
