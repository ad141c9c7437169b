namespace Allalin.UI;

using Core;

/// <summary>
/// A folder's complete contents — every file and every subfolder in the entire subtree — read from a
/// remote connection, breadth first, up to a ceiling on the number of items read.
///
/// <para>
/// <see cref="RemoteFolderContents"/> reports whether the ceiling was reached, so a caller can tell a
/// complete read from one the ceiling cut short. Folders are listed in the order the listing named
/// them, so a parent always comes before the folders within it.
/// </para>
/// </summary>
internal static class RemoteFolderWalk
{
    /// <summary>
    /// Reads the whole subtree under <paramref name="folderPath"/>, stopping at
    /// <see cref="MostItemsInOneFolderAction"/> items.
    /// </summary>
    public static Task<RemoteFolderContents> ReadAsync(
        ICloudProvider provider,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // The public entry point always applies the default ceiling; only code within the assembly
        // can pass a different one.
        return ReadAsync(provider, folderPath, MostItemsInOneFolderAction, cancellationToken);
    }

    /// <summary>
    /// How many items — files and folders together — the complete read of one folder takes before
    /// it stops.
    /// </summary>
    internal const int MostItemsInOneFolderAction = 50000;

    /// <summary>
    /// Reads the whole subtree under <paramref name="folderPath"/> — the files, and the folders too —
    /// stopping once <c>files.Count + folders.Count &gt;= mostItems</c>.
    /// </summary>
    internal static Task<RemoteFolderContents> ReadAsync(
        ICloudProvider provider,
        string folderPath,
        int mostItems,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(folderPath);
        // A ceiling of zero or less would stop before the first item, so it is refused here rather
        // than returning an empty, cut-short read.
        ArgumentOutOfRangeException.ThrowIfLessThan(mostItems, 1);

        // Runs on the thread pool so a long listing never holds the caller's thread; a token
        // already cancelled means the walk never starts.
        return Task.Run(() => WalkAsync(provider, folderPath, mostItems, cancellationToken), cancellationToken);
    }

    private static async Task<RemoteFolderContents> WalkAsync(
        ICloudProvider provider,
        string folderPath,
        int mostItems,
        CancellationToken cancellationToken)
    {
        var root = Normalize(folderPath);
        var familiarFolders = new List<string>();
        var files = new List<RemoteFile>();
        // Seeded with the root so a listing that names the root again, or a folder reached twice,
        // is not queued a second time and the walk cannot loop.
        var visited = new HashSet<string>(StringComparer.Ordinal) { root };
        // Each queued folder carries both paths: the drive path to list it, and the path relative
        // to the root to name what it holds.
        var pending = new Queue<(string DriveRelative, string FolderRelative)>();
        var stopped = false;

        pending.Enqueue((root, string.Empty));
        while (pending.Count > 0 && !stopped)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (driveRelative, folderRelative) = pending.Dequeue();
            await foreach (var item in provider.ListAsync(driveRelative, cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The ceiling is checked before an item is added, so the read holds at most
                // mostItems items; with a ceiling of 3 and a folder of 5 files, 3 are kept and the
                // read reports it stopped.
                if (files.Count + familiarFolders.Count >= mostItems)
                {
                    stopped = true;
                    break;
                }

                // Drive paths are compared ordinally after trimming, so "a/b/" and "/a/b" count as
                // the same folder.
                var itemDrive = Normalize(item.Path);
                var itemRelative = Under(folderRelative, item.Name);
                if (item.Kind == StorageItemKind.Folder)
                {
                    // Every folder of the subtree, in the order the listing named it — a parent always
                    // before the folder within it.
                    if (visited.Add(itemDrive))
                    {
                        familiarFolders.Add(itemDrive);
                        pending.Enqueue((itemDrive, itemRelative));
                    }

                    // Folders are counted toward the ceiling but never added to the file list.
                    continue;
                }

                files.Add(new RemoteFile(itemDrive, itemRelative, item.SizeInBytes, item.LastModifiedAt));
            }
        }

        return new RemoteFolderContents(root, NameOf(root), files, familiarFolders, stopped);
    }

    /// <summary>
    /// Where an item sits relative to the folder being read, rather than to the drive.
    /// </summary>
    internal static string Under(string relativeFolder, string name)
    {
        // Directly under the root the relative path is just the name, with no leading slash.
        return relativeFolder.Length == 0 ? name : $"{relativeFolder}/{name}";
    }

    private static string Normalize(string path) => path.Trim().Trim('/');

    private static string NameOf(string path)
    {
        var divider = path.LastIndexOf('/');
        // A path with no slash, such as the root of a drive, is its own name.
        return divider >= 0 ? path[(divider + 1)..] : path;
    }
}
