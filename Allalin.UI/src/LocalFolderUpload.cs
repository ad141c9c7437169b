using System.IO;

namespace Allalin.UI;

/// <summary>
/// Lays out a folder on this computer, and everything under it, for upload: which files go in
/// which folder.
/// </summary>
internal static class LocalFolderUpload
{
    /// <summary>
    /// By default, the most files one upload will take. Shared with a folder <em>dragged onto</em>
    /// a browser, which walks with the same seam (<see cref="LocalDrop"/>).
    /// </summary>
    internal const int MostFilesInOneUpload = 50_000;

    /// <summary>Walks <paramref name="localFolderPath"/> with the production
    /// <see cref="MostFilesInOneUpload"/> limit.</summary>
    public static LocalFolderUploadPlan Plan(
        string localFolderPath, CancellationToken cancellationToken = default)
        => Plan(localFolderPath, MostFilesInOneUpload, cancellationToken);

    /// <summary>
    /// Walks <paramref name="localFolderPath"/>. <see cref="MostFilesInOneUpload"/>'s default is
    /// 50,000 files, far too many to create on disk from tests and too slow to read through
    /// them. Production paths rely on the constant.
    /// </summary>
    internal static LocalFolderUploadPlan Plan(
        string localFolderPath, int mostFiles, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localFolderPath);
        ArgumentOutOfRangeException.ThrowIfLessThan(mostFiles, 1);

        // The root is trimmed first so that "C:\photos\" gets the name "photos" and not an empty
        // one.
        var root = new DirectoryInfo(TrimTrailingSeparators(localFolderPath));
        if (!root.Exists)
        {
            throw new DirectoryNotFoundException("There is no folder at \"" + localFolderPath + "\" to upload.");
        }

        var files = new List<DiscoveredLocalFile>();
        var unreadable = new List<string>();
        var seen = new HashSet<string>(PathComparer);
        var pending = new Queue<(DirectoryInfo Folder, string Relative)>();
        var linkedFolders = new List<string>();
        var stoppedAtTheFileLimit = false;

        var rootReal = RealPathOf(root);
        // The root is marked as seen before the walk, so nothing reached below it by its real path
        // gets queued a second time.
        seen.Add(rootReal);
        pending.Enqueue((root, string.Empty));

        // The walk goes level by level with a queue. Files in shallow folders are taken before
        // deeper ones when the limit cuts the walk short.
        while (pending.Count > 0 && !stoppedAtTheFileLimit)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (folder, relative) = pending.Dequeue();

            if (!TryRead(folder, out var filesHere, out var foldersHere))
            {
                // A subfolder can be removed between the parent being listed and this turn, or
                // be locked against this user. Neither has anything to do with the selection as
                // a whole, so it is reported and the walk carries on.
                unreadable.Add(folder.FullName);
                continue;
            }

            foreach (var file in filesHere)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Stopping is only flagged when another file is actually waiting. A folder holding
                // exactly mostFiles files does not set it.
                if (files.Count >= mostFiles)
                {
                    stoppedAtTheFileLimit = true;
                    break;
                }

                files.Add(new DiscoveredLocalFile(file.FullName, Under(relative, file.Name), LengthOf(file)));
            }

            // Once the limit is hit, the remaining subfolders are not queued.
            if (stoppedAtTheFileLimit)
            {
                break;
            }

            foreach (var subfolder in foldersHere)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var subfolderReal = RealPathOf(subfolder);

                // A linked folder is not followed: it could loop on a cycle or quietly
                // duplicate a folder the walk reaches again by its own name.
                if (subfolder.LinkTarget is not null)
                {
                    // A link that points inside the root is left out quietly, because the walk
                    // reaches that folder by its own path anyway.
                    if (!IsWithin(subfolderReal, rootReal))
                    {
                        // Left out, but said so, since whatever it points to outside the root
                        // does not come across.
                        linkedFolders.Add(subfolder.FullName);
                    }

                    continue;
                }

                // Folders are compared by their real path, so one that can be reached two ways is
                // walked only once.
                if (seen.Add(subfolderReal))
                {
                    pending.Enqueue((subfolder, Under(relative, subfolder.Name)));
                }
            }
        }

        return new LocalFolderUploadPlan(root.Name, files, unreadable, stoppedAtTheFileLimit, linkedFolders);
    }

    /// <summary>
    /// The root's own name, the folder the upload is sent up under.
    /// </summary>
    internal static string NameOf(string localFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localFolderPath);
        return new DirectoryInfo(TrimTrailingSeparators(localFolderPath)).Name;
    }

    /// <summary>One folder's contents, or <see langword="false"/> when it could not be read.</summary>
    private static bool TryRead(
        DirectoryInfo folder, out List<FileInfo> files, out List<DirectoryInfo> folders)
    {
        files = [];
        folders = [];
        try
        {
            // Materialised here, not left lazy: a folder that cannot be read part way through
            // should drop this folder, not the walk as a whole.
            files.AddRange(folder.EnumerateFiles());
            folders.AddRange(folder.EnumerateDirectories());
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static long LengthOf(FileInfo file)
    {
        try
        {
            return file.Length;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static string RealPathOf(DirectoryInfo folder)
    {
        try
        {
            // A link that cannot be resolved falls back to the path as written, so the walk still
            // goes on.
            return folder.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? folder.FullName;
        }
        catch (IOException)
        {
            return folder.FullName;
        }
        catch (UnauthorizedAccessException)
        {
            return folder.FullName;
        }
    }

    private static bool IsWithin(string path, string root)
    {
        // The root itself counts as within. Anything else has to start with the root followed
        // by a separator, so "/rootx" is not taken to be within "/root".
        var directoryRoot = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Case only matters on Linux, as in PathComparer. On macOS, where file systems can be
        // case-sensitive, two folders differing only in case would be treated as one.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(path, root, comparison) || path.StartsWith(directoryRoot, comparison);
    }

    /// <summary>
    /// The root's files have no folder prefix, and names below it are joined with "/" on every
    /// platform.
    /// </summary>
    private static string Under(string relativeFolder, string name)
        => relativeFolder.Length == 0 ? name : relativeFolder + "/" + name;

    private static string TrimTrailingSeparators(string path)
    {
        var whole = path.Trim();
        var trimmed = whole.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // "/" has nothing before the separator, and TrimEnd would take the whole path down
        // to nothing; "C:\" would become "C:", which means a different folder. A root is kept whole.
        var pathRoot = Path.GetPathRoot(whole);
        return pathRoot is not null && trimmed.Length < pathRoot.Length ? pathRoot : trimmed;
    }

    private static StringComparer PathComparer
        => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
}
