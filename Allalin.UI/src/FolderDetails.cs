using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// What a walk of a folder learned beyond what listing it says: how much it holds, how many items,
/// and its newest change.
/// </summary>
/// <param name="TotalBytes">The size of every file found, added up.</param>
/// <param name="FileCount">How many files were found.</param>
/// <param name="FolderCount">How many folders were found within it.</param>
/// <param name="NewestModifiedAt">The newest change among the files found, when any stated one.</param>
/// <param name="IsPartial">The walk stopped before it had seen everything, so the figures are a floor.</param>
public sealed record FolderDetails(long TotalBytes, int FileCount, int FolderCount, DateTimeOffset? NewestModifiedAt, bool IsPartial)
{
    /// <summary>Files and folders together.</summary>
    public int ItemCount => FileCount + FolderCount;

    public bool IsEmpty => ItemCount == 0;

    /// <summary>The count as a list column shows it, with "+" when the walk stopped early.</summary>
    public string ItemCountText => ItemCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + (IsPartial ? "+" : "");

    /// <summary>What the folder holds, e.g. "3 files, 1 folder".</summary>
    public string CountText
    {
        get
        {
            var files = FileCount == 1 ? Localized.Of("1 file") : Localized.Format("{0} files", FileCount);
            var folders = FolderCount == 1 ? Localized.Of("1 folder") : Localized.Format("{0} folders", FolderCount);
            var text = $"{files}, {folders}";
            return IsPartial ? Localized.Format("At least {0}", text) : text;
        }
    }
}
