using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;
using Allalin.UI.Views;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Represents a single file or folder in the storage browser.
/// </summary>
public sealed partial class StorageItemViewModel : ViewModelBase
{
    /// <summary>
    /// Shown in place of a size that is not known — a folder that has not yet
    /// been measured, or a file whose provider does not report one.
    /// </summary>
    public const string NoSizeText = "";

    /// <summary>
    /// Shown in place of a timestamp that is not known — a folder that has not
    /// yet been measured, or a provider that does not report one.
    /// </summary>
    public const string NoTimestampText = "";

    /// <summary>
    /// Shown in place of a count that is not known — a folder that has not yet
    /// been measured. A count is never falsified to zero: an empty folder
    /// reports one.
    /// </summary>
    public const string NoCountText = "";

    /// <summary>
    /// Marks a folder measurement that stopped early. See
    /// <see cref="FolderDetails.IsPartial"/> for the cases that can truncate
    /// it.
    /// </summary>
    internal const string AtLeastSuffix = "+";

    /// <summary>
    /// How a timestamp is rendered: a fixed shape rather than the platform
    /// default.
    /// </summary>
    internal const string TimestampFormat = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// The unit an exact byte count is reported in. It is spelled out, so it
    /// never collides with a magnitude unit from <see cref="SizeUnits"/>.
    /// </summary>
    internal const string BytesUnit = "bytes";

    /// <summary>
    /// Below the Kilobyte the displayed size is already the exact byte count,
    /// so there is nothing to approximate.
    /// </summary>
    internal const long SmallestApproximatedSize = 1024;

    private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB", "PB" };

    private string? _displaySize;
    private string? _displayLastModifiedAt;
    private FolderDetails? _folderDetails;
    private readonly IStorageItemActions? _actions;

    public static string FolderTypeText => Localized.Of("Folder");

    public static string FileTypeText => Localized.Of("File");

    public StorageItemViewModel(StorageItem item, IStorageItemActions? actions = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        _actions = actions;
    }

    public StorageItem Item { get; private set; }

    public string Path => Item.Path;
    public string Name => Item.Name;
    public StorageItemKind Kind => Item.Kind;
    public long? SizeInBytes => Item.SizeInBytes;
    public DateTimeOffset? LastModifiedAt => Item.LastModifiedAt;

    public bool IsFolder => Item.Kind == StorageItemKind.Folder;

    /// <summary>
    /// What was learned about a folder beyond what listing it reports — its
    /// total size and item count. <see langword="null"/> for a file, and for a
    /// folder that has not been measured yet.
    /// </summary>
    public FolderDetails? FolderDetails => _folderDetails;

    /// <summary>
    /// <see langword="true"/> once <see cref="FolderDetails"/> is known.
    /// </summary>
    public bool HasFolderDetails => _folderDetails is not null;

    /// <summary>
    /// The size as shown in the list. A folder shows its measured total, or
    /// nothing until it has been measured; a file shows its reported size, or
    /// nothing where the provider reports none. Unknown is blank rather than
    /// zero, which would read as empty.
    /// </summary>
    public string DisplaySize =>
        IsFolder
            ? FolderSizeText
            : _displaySize ??= FormatSize(Item.SizeInBytes);

    /// <summary>
    /// Blank, for the same reason as <see cref="DisplaySize"/>. For a folder
    /// it is the newest modification found inside it.
    /// </summary>
    public string DisplayLastModifiedAt =>
        IsFolder
            ? FormatTimestamp(_folderDetails?.NewestModifiedAt)
            : _displayLastModifiedAt ??= FormatTimestamp(Item.LastModifiedAt);

    /// <summary>
    /// For a file with an extension, the extension is surfaced in the type;
    /// otherwise the plain "File" or "Folder".
    /// </summary>
    public string TypeText
    {
        get
        {
            if (IsFolder)
            {
                return FolderTypeText;
            }

            // Only the extension is upper-cased, with the invariant culture, and then placed into
            // the localized "{0} file" text.
            var extension = StorageIcons.ExtensionOf(Name);
            return extension is null
                ? FileTypeText
                : Localized.Format("{0} file", extension.ToUpperInvariant());
        }
    }

    /// <summary>
    /// How many items a folder holds. Blank for a file, and for a folder that
    /// has not been measured yet — which is not the same as an empty folder.
    /// </summary>
    public string DisplayItemCount =>
        IsFolder && _folderDetails is not null ? _folderDetails.ItemCountText : NoCountText;

    /// <summary>
    /// The exact figures behind an approximated size, for a tooltip —
    /// <c>null</c> where the displayed size is already exact and a tooltip
    /// would only restate it.
    /// </summary>
    public string? SizeTooltip
    {
        get
        {
            if (!IsFolder)
            {
                // A file's exact size appears only at or above 1024 bytes. Below that, DisplaySize
                // is already exact.
                return SizeIsApproximated(Item.SizeInBytes)
                    ? FormatExactSize(Item.SizeInBytes)
                    : null;
            }

            if (_folderDetails is null)
            {
                return null;
            }

            // An empty folder's tooltip shows only its count. Adding "0 bytes" would restate the 0
            // B already shown.
            return _folderDetails.IsEmpty
                ? _folderDetails.CountText
                : $"{_folderDetails.CountText}, {FormatExactSize(_folderDetails.TotalBytes)}";
        }
    }

    /// <summary>
    /// <see cref="NoSizeText"/> until the folder has been measured. An empty
    /// folder reports a real size — 0 B — so unknown and empty are not
    /// rendered alike. The "+" marks a total that could not be carried in full,
    /// so it is never shown as if it were exact.
    /// </summary>
    private string FolderSizeText =>
        _folderDetails is null
            ? NoSizeText
            : FormatSize(_folderDetails.TotalBytes) + (_folderDetails.IsPartial ? AtLeastSuffix : "");

    /// <summary>
    /// Records a folder's measurement. Ignored for a file, and for details
    /// equal to those already held.
    /// </summary>
    internal void Describe(FolderDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        // Details equal to those already held raise no notifications, so a repeated measurement
        // does not make bound rows redraw.
        if (!IsFolder || _folderDetails == details)
        {
            return;
        }

        // The field must be set before the notifications below. Every derived property, including
        // AccessibleName, reads it when the view re-queries.
        _folderDetails = details;
        OnPropertyChanged(nameof(FolderDetails));
        OnPropertyChanged(nameof(HasFolderDetails));
        OnPropertyChanged(nameof(DisplaySize));
        OnPropertyChanged(nameof(DisplayLastModifiedAt));
        OnPropertyChanged(nameof(DisplayItemCount));
        OnPropertyChanged(nameof(SizeTooltip));
        OnPropertyChanged(nameof(AccessibleName));
    }

    /// <summary>
    /// Replaces the underlying item with a newer listing of the same path and
    /// kind. Returns <see langword="false"/> where the item is a different one
    /// or unchanged.
    /// </summary>
    internal bool Refresh(StorageItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Path is compared ordinally, so two paths that differ only in case count as different
        // items and are refused.
        if (item.Kind != Item.Kind
            || !string.Equals(item.Path, Item.Path, StringComparison.Ordinal)
            || item == Item)
        {
            return false;
        }

        Item = item;
        // The cached file texts are cleared here so the next read formats them from the new item.
        // Without this, DisplaySize and DisplayLastModifiedAt would keep showing the old listing.
        _displaySize = null;
        _displayLastModifiedAt = null;
        // Kind and Path are not raised because the guard above keeps both unchanged. Folder-only
        // properties are left alone, since a folder's details come from Describe, not from the
        // listing.
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(SizeInBytes));
        OnPropertyChanged(nameof(LastModifiedAt));
        OnPropertyChanged(nameof(DisplaySize));
        OnPropertyChanged(nameof(DisplayLastModifiedAt));
        OnPropertyChanged(nameof(SizeTooltip));
        OnPropertyChanged(nameof(AccessibleName));
        return true;
    }

    /// <summary>
    /// The row as a screen reader announces it.
    /// </summary>
    public string AccessibleName
    {
        get
        {
            if (!IsFolder)
            {
                return AccessibleNames.Join(new string?[]
                {
                    Name,
                    AccessibleNames.FileKind,
                    DisplaySize,
                    AccessibleNames.Modified(DisplayLastModifiedAt),
                });
            }

            return AccessibleNames.Join(new string?[]
            {
                Name,
                AccessibleNames.FolderKind,
                _folderDetails is null
                    ? null
                    : AccessibleNames.AtLeast(FormatSize(_folderDetails.TotalBytes), _folderDetails.IsPartial),
                AccessibleNames.Modified(DisplayLastModifiedAt),
                _folderDetails?.CountText,
            });
        }
    }

    public string DownloadActionName => AccessibleNames.Action(AccessibleNames.DownloadVerb, Name);

    public string UploadIntoActionName => AccessibleNames.Action(AccessibleNames.UploadIntoVerb, Name);

    public string RenameActionName => AccessibleNames.Action(AccessibleNames.RenameVerb, Name);

    public string MoveActionName => AccessibleNames.Action(AccessibleNames.MoveVerb, Name);

    public string DeleteActionName => AccessibleNames.Action(AccessibleNames.DeleteVerb, Name);

    /// <summary>
    /// With no actions supplied, every command is disabled rather than failing. The command bodies
    /// below also return a completed task in that case.
    /// </summary>
    public bool CanAct => _actions?.CanActOn(this) ?? false;

    public bool CanUploadInto => _actions?.CanUploadInto(this) ?? false;

    /// <summary>
    /// Renders a size with one decimal in the largest fitting unit, or as the
    /// bare byte count below the Kilobyte. Blank for an unknown or negative
    /// size.
    /// </summary>
    internal static string FormatSize(long? sizeInBytes)
    {
        if (sizeInBytes is null or < 0)
        {
            return NoSizeText;
        }

        // Converting to double can lose precision for very large counts, but only the rounded
        // figure reads it. The tooltip formats the original long.
        var size = (double)sizeInBytes.Value;
        var i = 0;
        // Each step divides by 1024 and stops at the last unit, so a size beyond the petabyte
        // stays in PB with a number above 1024. For example, 1536 bytes takes one step and becomes
        // 1.5 KB, and 5,242,880 bytes takes two steps and becomes 5.0 MB.
        while (size >= 1024 && i < SizeUnits.Length - 1)
        {
            size /= 1024;
            i++;
        }

        // With no division the exact long is printed, so 1023 shows as "1023 B". The double is
        // only used for values of 1024 and up, where one decimal is shown.
        return i == 0
            ? $"{sizeInBytes.Value} {SizeUnits[0]}"
            : $"{size:0.0} {SizeUnits[i]}";
    }

    /// <summary>
    /// Whether a reported size is shown rounded, so that the exact figure is
    /// worth a tooltip: at or above the Kilobyte.
    /// </summary>
    internal static bool SizeIsApproximated(long? sizeInBytes)
        => sizeInBytes >= SmallestApproximatedSize;

    /// <summary>
    /// The exact byte count behind a rounded size, grouped, with the unit
    /// spelled out. Blank for an unknown or negative size.
    /// </summary>
    internal static string FormatExactSize(long? sizeInBytes)
        => sizeInBytes is >= 0
            ? $"{sizeInBytes.Value:N0} {BytesUnit}"
            : NoSizeText;

    /// <summary>
    /// Blank for an unknown timestamp; otherwise shown in local time.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset? timestamp)
        => timestamp is { } value
            ? value.ToLocalTime().ToString(TimestampFormat)
            : NoTimestampText;

    /// <summary>
    /// CanExecute reads these properties when queried. A change in what the actions allow is not
    /// raised from this class.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task DownloadAsync() => _actions?.DownloadAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task RenameAsync() => _actions?.RenameAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task DeleteAsync() => _actions?.DeleteAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task MoveAsync() => _actions?.MoveAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanUploadInto))]
    private Task UploadIntoAsync() => _actions?.UploadIntoAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task CopyPathAsync() => _actions?.CopyPathAsync(this) ?? Task.CompletedTask;

    public bool CanCreateFolderBeside =>
        _actions?.CanCreateFolderBeside(this) ?? false;

    [RelayCommand(CanExecute = nameof(CanCreateFolderBeside))]
    private Task NewFolderAsync() => _actions?.CreateFolderBesideAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// <see langword="false"/> where no actions back the row, or they do not
    /// offer a sharing link for it.
    /// </summary>
    public bool CanShareLink => _actions?.CanShareLink(this) ?? false;

    [RelayCommand(CanExecute = nameof(CanShareLink))]
    private Task ShareLinkAsync() => _actions?.ShareLinkAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// <see langword="false"/> where no actions back the row, or they do not
    /// offer versions for it.
    /// </summary>
    public bool CanShowVersions => _actions?.CanShowVersions(this) ?? false;

    [RelayCommand(CanExecute = nameof(CanShowVersions))]
    private Task VersionsAsync() => _actions?.ShowVersionsAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task PropertiesAsync() => _actions?.ShowPropertiesAsync(this) ?? Task.CompletedTask;
}
