namespace Allalin.UI;

/// <summary>
/// What <see cref="LocalFolderUpload.Plan(string, CancellationToken)"/> found in a folder on this computer: its
/// name and every file to send, with what it had to leave out.
/// </summary>
internal sealed class LocalFolderUploadPlan
{
    internal LocalFolderUploadPlan(
        string folderName,
        IReadOnlyList<DiscoveredLocalFile> files,
        IReadOnlyList<string> unreadableFolders,
        bool stoppedAtTheFileLimit,
        IReadOnlyList<string> linkedFoldersSkipped)
    {
        FolderName = folderName;
        Files = files;
        UnreadableFolders = unreadableFolders;
        StoppedAtTheFileLimit = stoppedAtTheFileLimit;
        LinkedFoldersSkipped = linkedFoldersSkipped;
    }

    /// <summary>The folder's own name, the folder the files are sent up under.</summary>
    public string FolderName { get; }

    /// <summary>Every file to upload, shallow folders first.</summary>
    public IReadOnlyList<DiscoveredLocalFile> Files { get; }

    /// <summary>Folders below it whose contents could not be read.</summary>
    public IReadOnlyList<string> UnreadableFolders { get; }

    /// <summary>The walk stopped at the file limit with files still waiting.</summary>
    public bool StoppedAtTheFileLimit { get; }

    /// <summary>Linked folders leading outside it, which were not followed.</summary>
    public IReadOnlyList<string> LinkedFoldersSkipped { get; }

    /// <summary>No file at all was found.</summary>
    public bool IsEmpty => Files.Count == 0;
}
