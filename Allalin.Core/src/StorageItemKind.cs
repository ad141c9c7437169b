namespace Allalin.Core;

/// <summary>Whether a <see cref="StorageItem"/> is a file or a folder.</summary>
public enum StorageItemKind
{
    /// <summary>
    /// Unknown is the zero default, so an unset kind is neither a file nor a folder.
    /// </summary>
    Unknown,
    File,
    Folder,
}
