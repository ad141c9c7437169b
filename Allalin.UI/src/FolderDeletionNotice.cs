namespace Allalin.UI;

/// <summary>
/// The words that say what deleting a folder will remove - the count and what is
/// inside it said plainly, since deletion here is recursive: everything stored under
/// the folder, including any folders inside it, goes. Shared by the prompts so the
/// notice cannot drift between them.
/// </summary>
public static class FolderDeletionNotice
{
    /// <summary>Text of the confirming button, naming what it does.</summary>
    public static string ConfirmLabel => Localization.Localized.Of("Delete folder");

    /// <summary>
    /// The question asked about deleting the folder itself - its name and how many files
    /// deleting it removes. Including nested ones, since deletion is recursive.
    /// </summary>
    public static string QuestionFor(string folderName, int fileCount)
    {
        // A blank name would produce a question naming nothing, so it is refused outright rather
        // than rendered.
        ArgumentException.ThrowIfNullOrWhiteSpace(folderName);
        // Zero is allowed and reads "the 0 files in it", since an empty folder still has a
        // question to be asked.
        ArgumentOutOfRangeException.ThrowIfNegative(fileCount);

        // One takes the singular; every other count, zero included, takes the plural.
        return fileCount == 1
            ? $"Delete \"{folderName}\" and the 1 file in it?"
            : $"Delete \"{folderName}\" and the {fileCount} files in it?";
    }

    /// <summary>
    /// The detail stating what deleting the folder removes - where it is, the count and
    /// what is inside it said plainly, since deletion is recursive and cannot be undone.
    /// </summary>
    public static string DetailFor(string folderPath, int fileCount, bool moreThanCounted)
    {
        // An empty or whitespace path is valid and means the root, so only null is refused.
        ArgumentNullException.ThrowIfNull(folderPath);
        ArgumentOutOfRangeException.ThrowIfNegative(fileCount);

        string where = string.IsNullOrWhiteSpace(folderPath)
            ? "this connection's root"
            : folderPath;

        string files = fileCount == 1 ? "1 file" : $"{fileCount} files";
        // The caveat sits before the last sentence, so "This cannot be undone." always ends the
        // detail.
        string caveat = moreThanCounted
            ? " That folder holds more than Allalin counted, so deleting it may " +
              "take more than one go."
            : string.Empty;

        return $"Everything under {where} is removed from the remote storage - {files}, " +
               $"including everything in any folder inside it.{caveat} This cannot be undone.";
    }
}
