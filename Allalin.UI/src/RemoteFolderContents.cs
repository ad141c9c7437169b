namespace Allalin.UI;

/// <summary>Everything a <see cref="RemoteFolderWalk"/> found under one folder.</summary>
/// <param name="FolderPath">The folder that was read.</param>
/// <param name="Name">Its name.</param>
/// <param name="Files">Every file of the subtree.</param>
/// <param name="Folders">Every folder of the subtree, a parent before the folders within it.</param>
/// <param name="StoppedAtTheItemLimit">The walk stopped at its ceiling, so it did not see everything.</param>
public sealed record RemoteFolderContents(
    string FolderPath,
    string Name,
    IReadOnlyList<RemoteFile> Files,
    IReadOnlyList<string> Folders,
    bool StoppedAtTheItemLimit)
{
    /// <summary>Nothing at all was found, and the walk saw everything.</summary>
    public bool IsEmpty => Files.Count == 0 && Folders.Count == 0 && !StoppedAtTheItemLimit;

    /// <summary>The folder's size, counts and newest change, as far as the walk saw.</summary>
    public FolderDetails ToDetails() => new(
        Files.Sum(file => file.SizeInBytes ?? 0),
        Files.Count,
        Folders.Count,
        Files.Max(file => file.LastModifiedAt),
        StoppedAtTheItemLimit);
}
