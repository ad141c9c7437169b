using System.IO;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Takes what is there now when things are dragged onto a folder in the browser. Plain files
/// are taken as they are. Each folder is expanded through <see cref="LocalFolderUpload"/> into
/// files that land under that folder's own name.
/// </summary>
internal static class LocalDrop
{
    /// <summary>
    /// The most files one drop will take, across the files dragged and every folder's. Past
    /// this only the fact that there were more is reported, not how many.
    /// </summary>
    internal const int MostFilesInOneDrop = 50_000;

    /// <summary>The plan for everything that is there when the drag leaves.</summary>
    public static LocalDropPlan Plan(
        IReadOnlyList<string> localPaths, CancellationToken cancellationToken = default)
        => Plan(localPaths, MostFilesInOneDrop, cancellationToken);

    /// <summary>
    /// The plan with the per-drop file limit seam. <see cref="MostFilesInOneDrop"/>'s default is
    /// 50,000 files, far too many to create on disk from tests and too slow to read through
    /// them. Production paths rely on the constant.
    /// </summary>
    internal static LocalDropPlan Plan(
        IReadOnlyList<string> localPaths, int mostFiles, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(localPaths);
        ArgumentOutOfRangeException.ThrowIfLessThan(mostFiles, 1);

        var dropped = new List<string>();
        var files = new List<DiscoveredLocalFile>();
        var unreadable = new List<string>();
        var missing = new List<string>();
        // Duplicates are detected on the trimmed path, so "C:\a" and "C:\a\" count as one. Case
        // only matters on Linux.
        var seen = new HashSet<string>(PathComparer);
        var linkedFolders = new List<string>();
        var stopped = false;

        foreach (var path in localPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A blank or repeated path is skipped before the stop check. It neither counts toward
            // the limit nor breaks the loop.
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(Trim(path)))
            {
                continue;
            }

            // The limit is checked for the next new path, so a path seen after the limit never
            // gets walked.
            if (stopped)
            {
                break;
            }

            if (Directory.Exists(path))
            {
                // A folder is always walked, even when the limit is already reached. TakeFolder
                // then asks it for at least one file and sets stopped itself.
                TakeFolder(path, mostFiles, cancellationToken, dropped, files, unreadable, linkedFolders, ref stopped);
                continue;
            }

            if (!File.Exists(path))
            {
                missing.Add(path);
                continue;
            }

            // Reaching the limit on a plain file sets stopped, but only because there was one more
            // file to take. An exact fit does not set it.
            if (files.Count >= mostFiles)
            {
                stopped = true;
                break;
            }

            var name = NameOf(path);
            // A path that trims down to nothing, such as a bare root, has no file name to upload
            // under.
            if (name.Length == 0)
            {
                missing.Add(path);
                continue;
            }

            dropped.Add(name);
            // The file's length is read now. If it cannot be read, the file is listed with size 0
            // rather than left out.
            files.Add(new DiscoveredLocalFile(path, name, LengthOf(path)));
        }

        return new LocalDropPlan(dropped, files, unreadable, missing, stopped, linkedFolders);
    }

    /// <summary>
    /// Takes one folder from the drop into the running plan.
    ///
    /// <para>
    /// The folder is walked with only what is left of the per-drop limit, so a drop already near
    /// the limit does not walk the rest of a folder that is about to be thrown away.
    /// </para>
    /// <para>
    /// A folder that cannot be walked at all is reported as unreadable rather than failing the
    /// whole drop.
    /// </para>
    /// </summary>
    private static void TakeFolder(
        string localPath,
        int mostFiles,
        CancellationToken cancellationToken,
        List<string> dropped,
        List<DiscoveredLocalFile> files,
        List<string> unreadable,
        List<string> linkedOut,
        ref bool stopped)
    {
        LocalFolderUploadPlan found;
        try
        {
            // The walk is capped at the room left in this drop. The cap has a floor of 1, because
            // Plan refuses 0, and the loop below turns away that extra file.
            found = LocalFolderUpload.Plan(localPath, Math.Max(1, mostFiles - files.Count), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ignored) when (
            ignored is DirectoryNotFoundException or UnauthorizedAccessException or IOException or ArgumentException)
        {
            // A path that could not be walked at all. Unreadable subfolders below the root are
            // reported by the plan itself rather than thrown.
            unreadable.Add(localPath);
            return;
        }

        // The folder's name counts as dropped even if none of its files fit under the limit.
        dropped.Add(found.FolderName);
        unreadable.AddRange(found.UnreadableFolders);
        linkedOut.AddRange(found.LinkedFoldersSkipped);

        foreach (var file in found.Files)
        {
            if (files.Count >= mostFiles)
            {
                // The per-drop limit, hit between files of this folder, so say so, as for the
                // dragged files themselves.
                stopped = true;
                return;
            }

            // Prefixed with the dragged folder's own name, so two dropped folders with contents
            // in common land in different places instead of one overwriting the other.
            files.Add(new DiscoveredLocalFile(file.LocalPath, Under(found.FolderName, file.RelativePath), file.SizeInBytes));
        }

        // The folder's own walk may have stopped at its reduced cap without this loop noticing, so
        // that is carried into the drop.
        stopped |= found.StoppedAtTheFileLimit;
    }

    private static long LengthOf(string localPath)
    {
        try
        {
            return new FileInfo(localPath).Length;
        }
        catch (IOException)
        {
            // A size that cannot be read is counted as 0. TotalBytes can therefore come out
            // smaller than the real total.
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>The last part of the path, a file name to send it up under.</summary>
    internal static string NameOf(string localPath)
        => Path.GetFileName(Trim(localPath));

    /// <summary>
    /// A forward slash is used on every platform, since this is the name the file is sent up under,
    /// not a local path.
    /// </summary>
    private static string Under(string folderName, string relativePath)
        => folderName + "/" + relativePath;

    /// <summary>The path without surrounding white space and trailing separators, unless that leaves nothing.</summary>
    private static string Trim(string localPath)
    {
        var whole = localPath.Trim();
        var trimmed = whole.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A path made only of separators, "/" for example, is kept whole and not emptied.
        return trimmed.Length == 0 ? whole : trimmed;
    }

    private static StringComparer PathComparer
        => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
}

/// <summary>
/// What a drop onto a folder in the browser will bring across, as planned by
/// <see cref="LocalDrop.Plan(IReadOnlyList{string}, CancellationToken)"/>.
/// </summary>
internal sealed class LocalDropPlan
{
    internal LocalDropPlan(
        IReadOnlyList<string> droppedNames,
        IReadOnlyList<DiscoveredLocalFile> files,
        IReadOnlyList<string> unreadableFolders,
        IReadOnlyList<string> missing,
        bool stoppedAtTheFileLimit,
        IReadOnlyList<string>? linkedFoldersSkipped = null)
    {
        // The argument is optional and defaults to null. An empty list is used instead, so callers
        // never get null back.
        LinkedFoldersSkipped = linkedFoldersSkipped ?? [];
        DroppedNames = droppedNames;
        Files = files;
        UnreadableFolders = unreadableFolders;
        Missing = missing;
        StoppedAtTheFileLimit = stoppedAtTheFileLimit;
    }

    /// <summary>The name of everything that was dropped, for a sentence to name folders it includes.</summary>
    public IReadOnlyList<string> DroppedNames { get; }

    /// <summary>Everything to upload, in the order it was found.</summary>
    public IReadOnlyList<DiscoveredLocalFile> Files { get; }

    /// <summary>Folders whose contents could not be read, dragged folders' or their subfolders' alike.</summary>
    public IReadOnlyList<string> UnreadableFolders { get; }

    /// <summary>What was dropped that could not be read as either a file or a folder.</summary>
    public IReadOnlyList<string> Missing { get; }

    /// <summary>Folders skipped because they point outside the dropped folder rather than below it.</summary>
    public IReadOnlyList<string> LinkedFoldersSkipped { get; }

    /// <summary>Past <see cref="LocalDrop.MostFilesInOneDrop"/>: the count is a floor, not a total.</summary>
    public bool StoppedAtTheFileLimit { get; }

    public bool IsEmpty => Files.Count == 0;

    /// <summary>Everything to upload, in bytes.</summary>
    public long TotalBytes => Files.Sum(@file => @file.SizeInBytes);

    /// <summary>
    /// What the caption names: the item's own name for one, how many for several.
    /// </summary>
    public string DroppedDescription => DroppedNames.Count switch
    {
        0 => "nothing",
        1 => "\"" + DroppedNames[0] + "\"",
        _ => $"{DroppedNames.Count} items",
    };

    public override string ToString()
        => $"LocalDropPlan {{ Dropped = {DroppedNames.Count}, Files = {Files.Count}, " +
           $"UnreadableFolders = {UnreadableFolders.Count}, Missing = {Missing.Count}, " +
           $"StoppedAtTheFileLimit = {StoppedAtTheFileLimit} }}";
}
