using System.Text;

namespace Allalin.UI.Drives;

/// <summary>
/// Makes a mounted drive openable from the file manager the person already uses.
/// </summary>
/// <remarks>
/// A shortcut is a convenience, never the source of truth: the mount records are.
/// Everything here is written so it cannot clobber what is already in the list,
/// only adding or removing an entry that points at the drive.
/// </remarks>
public abstract class DriveShortcuts
{
    /// <summary>Adds a pinned shortcut for a mounted drive.</summary>
    public abstract Task ShowAsync(
        DriveMountRecord record,
        string label,
        CancellationToken cancellationToken);

    /// <summary>Removes the shortcut, leaving everything else as it was.</summary>
    public abstract Task HideAsync(DriveMountRecord record, CancellationToken cancellationToken);

    /// <summary>
    /// Returns null on any platform other than Windows, macOS, Linux or FreeBSD, so callers must
    /// treat shortcuts as optional.
    /// </summary>
    public static DriveShortcuts? ForThisPlatform(ProcessLauncher? launcher = null)
    {
        // Read up front but used only by the Linux and FreeBSD branch, as the fallback base for
        // the XDG directories.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            return new WindowsExplorerShortcuts(new RegistryShellNamespace(), WindowsShell.NotifyChanged);
        }

        if (OperatingSystem.IsMacOS())
        {
            return new FinderSidebarShortcuts(launcher ?? SystemProcessLauncher.Instance);
        }

        if (OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD())
        {
            return LinuxFileManagerShortcuts.ForUser(home, Environment.GetEnvironmentVariable);
        }

        return null;
    }

    /// <summary>
    /// A <c>file://</c> URL for the path, percent-encoding every byte that would
    /// otherwise be unsafe in one.
    /// </summary>
    /// <remarks>
    /// The path is encoded as UTF-8. The unreserved characters, '/' and ':' are
    /// the only ones passed through.
    /// </remarks>
    internal static string FileUri(string path)
    {
        // Forward slashes are needed so that '/' survives the keep list below; backslashes would
        // otherwise be percent-encoded.
        var normalized = Path.GetFullPath(path).Replace('\\', '/');

        var builder = new StringBuilder("file://");
        // Windows paths gain a leading '/' before the drive letter.
        if (!normalized.StartsWith('/'))
        {
            builder.Append('/');
        }

        // Encoding byte by byte means a non-ASCII character becomes several escapes, so 'é' (C3 A9
        // in UTF-8) is written as "%C3%A9".
        foreach (var b in Encoding.UTF8.GetBytes(normalized))
        {
            var c = (char)b;
            // The b < 128 test keeps UTF-8 continuation bytes from being read as Latin-1 letters
            // through the char cast.
            var keep = b < 128 &&
                       (char.IsAsciiLetterOrDigit(c) ||
                        c is '-' or '.' or '/' or '_' or '~' or ':');
            if (keep)
            {
                builder.Append(c);
            }
            else
            {
                // Escapes are always two uppercase hex digits, so a space becomes "%20".
                builder.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The ordinary path a file URI refers to, or <c>null</c> when it is not one.
    /// </summary>
    /// <remarks>
    /// A trailing separator is dropped so the result compares equal whether or not
    /// the writer of the list added one.
    /// </remarks>
    internal static string? PathOfFileUri(string uri)
    {
        if (!uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // Everything after the scheme, which is either "/path" or "host/path".
            var remainder = uri["file://".Length..];

            // An empty host is followed by the path directly ('file:///tmp');
            // a host is followed by a '/', so the path still starts with one.
            var path = Uri.UnescapeDataString(
                remainder.StartsWith('/') ? remainder : remainder[remainder.IndexOf('/')..]);

            // Trimming a lone "/" would leave an empty string, so the root is kept as it is.
            return path.Length > 1 ? path.TrimEnd('/') : path;
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException)
        {
            // A host with no following '/' makes the slice throw, and that is treated the same as
            // a URI that is not a file one.
            return null;
        }
    }

    /// <summary>
    /// The label, with the control characters every list format we write to would
    /// mistreat taken out. A blank label is given a name rather than stored empty.
    /// </summary>
    internal static string CleanLabel(string? label)
    {
        // Control characters become spaces rather than being removed, so words on either side stay
        // apart before the trim.
        var cleaned = new string((label ?? string.Empty)
            .Select(character => char.IsControl(character) ? ' ' : character)
            .ToArray())
            .Trim();

        return cleaned.Length > 0 ? cleaned : "Allalin drive";
    }

    /// <summary>
    /// Writes the whole file in one rename, so a reader never sees it half-written.
    /// </summary>
    internal static void WriteAtomically(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temporary file sits beside the target so the move stays within one directory and
        // acts as a rename.
        var temporary = path + ".allalin-new";
        File.WriteAllText(temporary, content, new UTF8Encoding(false));
        // Overwrite replaces the previous file in one step; without it the move fails once the
        // file exists.
        File.Move(temporary, path, overwrite: true);
    }
}
