using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The user's widths for the file table's columns, together with which optional columns are showing.
/// </summary>
/// <remarks>
/// <para>
/// Every width is in pixels and is clamped to its column's own floor and ceiling.
/// </para>
/// <para>
/// <see cref="FileListColumnWidths.Reset"/> puts a column back to its default. Name's width follows the pane
/// (<see cref="FileListColumnWidths.FitTo"/>) until the user sets it, and hiding a column
/// (<see cref="FileListColumnWidths.ShowsType"/>, <see cref="FileListColumnWidths.ShowsItems"/>) never changes
/// the width it keeps for that column.
/// </para>
/// </remarks>
public sealed class FileListColumnWidths : ObservableObject
{
    /// <summary>What Name wears before the pane has been measured.</summary>
    public const double DefaultNameWidth = 240;
    /// <summary>The narrowest Name may be.</summary>
    public const double MinimumNameWidth = 120;

    /// <summary>The widest Name may be.</summary>
    public const double MaximumNameWidth = 1200;

    /// <summary>The fixed Icon column.</summary>
    public const double IconWidth = 14;

    /// <summary>The fixed Actions column.</summary>
    public const double ActionsWidth = 128;

    /// <summary>The space between adjacent columns in the layout grid.</summary>
    public const double ColumnSpacing = 8;

    /// <summary>How many <see cref="ColumnSpacing"/> gaps the layout counts when fitting Name.</summary>
    public const int SpacedGaps = 7;

    /// <summary>What Size wears by default.</summary>
    public const double DefaultSizeWidth = 72;

    /// <summary>The narrowest Size may be.</summary>
    public const double MinimumSizeWidth = 60;

    /// <summary>The widest Size may be.</summary>
    public const double MaximumSizeWidth = 240;

    /// <summary>What Modified wears by default.</summary>
    public const double DefaultModifiedWidth = 120;

    /// <summary>The narrowest Modified may be.</summary>
    public const double MinimumModifiedWidth = 110;

    /// <summary>The widest Modified may be.</summary>
    public const double MaximumModifiedWidth = 320;

    /// <summary>What Items wears by default.</summary>
    public const double DefaultItemsWidth = 64;

    /// <summary>The narrowest Items may be.</summary>
    public const double MinimumItemsWidth = 60;

    /// <summary>The widest Items may be.</summary>
    public const double MaximumItemsWidth = 240;

    /// <summary>What Type wears by default.</summary>
    public const double DefaultTypeWidth = 80;

    /// <summary>The narrowest Type may be.</summary>
    public const double MinimumTypeWidth = 60;

    /// <summary>The widest Type may be.</summary>
    public const double MaximumTypeWidth = 240;

    /// <summary>
    /// Widths persist while a column is hidden; only the GridLength projections drop to 0, so
    /// showing the column again restores the user's width.
    /// </summary>
    private double _type = DefaultTypeWidth;
    private double _name = DefaultNameWidth;
    private double _size = DefaultSizeWidth;
    private double _modified = DefaultModifiedWidth;
    private double _items = DefaultItemsWidth;
    private bool _namePinned;
    private bool _showsType = true;
    private bool _showsItems = true;
    /// <summary>
    /// NaN means no table width has been measured yet; Reset uses that to decide whether Name can
    /// be refitted or must take its default.
    /// </summary>
    private double _tableWidth = double.NaN;

    /// <summary>
    /// What Name wears. Once the user has set it (this setter, not <see cref="FitTo"/>, is what pins
    /// it) the pane stops resizing it until <see cref="Reset"/>.
    /// </summary>
    public double NameWidth
    {
        get => _name;
        set
        {
            // Pinning comes before the store so that even a value equal to the current width pins
            // Name; FitTo writes _name directly to avoid pinning it.
            _namePinned = true;
            // Notifies NameWidth through CallerMemberName and NameColumn by name, so bindings to
            // either the raw width or the GridLength update.
            Set(ref _name, Clamp(FileListColumn.Name, value), nameof(NameColumn));
        }
    }

    /// <summary>What Size wears; only the user or <see cref="Reset"/> changes it.</summary>
    public double SizeWidth
    {
        get => _size;
        set => Set(ref _size, Clamp(FileListColumn.Size, value), nameof(SizeColumn));
    }

    /// <summary>What Modified wears, likewise.</summary>
    public double ModifiedWidth
    {
        get => _modified;
        set => Set(ref _modified, Clamp(FileListColumn.Modified, value), nameof(ModifiedColumn));
    }

    /// <summary>What Items wears, likewise, whether or not it is showing.</summary>
    public double ItemsWidth
    {
        get => _items;
        set => Set(ref _items, Clamp(FileListColumn.Items, value), nameof(ItemsColumn));
    }

    /// <summary>What Type wears, likewise, whether or not it is showing.</summary>
    public double TypeWidth
    {
        get => _type;
        set => Set(ref _type, Clamp(FileListColumn.Type, value), nameof(TypeColumn));
    }

    /// <summary>
    /// <see langword="true"/> until the user has set Name's width; <see cref="Reset"/> on Name makes it
    /// follow the pane again.
    /// </summary>
    public bool NameFollowsThePane => !_namePinned;

    /// <summary>
    /// Whether the Type column is showing, whatever <see cref="TypeWidth"/> wears. <see cref="FitTo"/>
    /// turns this off when not even <see cref="MinimumNameWidth"/> would fit beside it.
    /// </summary>
    public bool ShowsType
    {
        get => _showsType;
        // Raises ShowsType and TypeColumn, because the GridLength flips between the kept width and
        // 0.
        private set => SetShown(ref _showsType, value, nameof(TypeColumn));
    }

    /// <summary>Whether the Items column is showing; the first thing <see cref="FitTo"/> gives way on a narrow pane.</summary>
    public bool ShowsItems
    {
        get => _showsItems;
        private set => SetShown(ref _showsItems, value, nameof(ItemsColumn));
    }

    /// <summary>Actions' width, fixed.</summary>
    public GridLength ActionsColumn => new(ActionsWidth);

    /// <summary>Type's width while it shows, <c>0</c> while it does not.</summary>
    public GridLength TypeColumn => new(_showsType ? _type : 0);

    /// <summary>Name's width.</summary>
    public GridLength NameColumn => new(_name);

    /// <summary>Size's width.</summary>
    public GridLength SizeColumn => new(_size);

    /// <summary>Modified's width.</summary>
    public GridLength ModifiedColumn => new(_modified);

    /// <summary>Items' width while it shows, <c>0</c> while it does not.</summary>
    public GridLength ItemsColumn => new(_showsItems ? _items : 0);

    /// <summary>
    /// The width <paramref name="column"/> wears.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is not one of <see cref="FileListColumn"/>'s members.</exception>
    public double WidthOf(FileListColumn column) => column switch
    {
        FileListColumn.Name => NameWidth,
        FileListColumn.Size => SizeWidth,
        FileListColumn.Modified => ModifiedWidth,
        FileListColumn.Items => ItemsWidth,
        FileListColumn.Type => TypeWidth,
        _ => throw new ArgumentOutOfRangeException(nameof(column), column, "No such column."),
    };

    /// <summary>
    /// Take <paramref name="column"/> to <paramref name="width"/>, clamped to that column's own floor and
    /// ceiling but never to the pane's width.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is not one of <see cref="FileListColumn"/>'s members.</exception>
    public void Resize(FileListColumn column, double width)
    {
        // Going through the property setters keeps clamping, pinning for Name and change
        // notifications in one place.
        switch (column)
        {
            case FileListColumn.Name: NameWidth = width; break;
            case FileListColumn.Size: SizeWidth = width; break;
            case FileListColumn.Modified: ModifiedWidth = width; break;
            case FileListColumn.Items: ItemsWidth = width; break;
            case FileListColumn.Type: TypeWidth = width; break;
            default: throw new ArgumentOutOfRangeException(nameof(column), column, "No such column.");
        }
    }

    /// <summary>
    /// Put <paramref name="column"/> back to <see cref="DefaultOf"/>; Name instead follows the pane again and
    /// is refitted to the last measured table width, if there is one.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is not one of <see cref="FileListColumn"/>'s members.</exception>
    public void Reset(FileListColumn column)
    {
        // With a measured width, Name is refitted rather than set to its default; going through
        // Resize would pin it again.
        if (column == FileListColumn.Name && double.IsFinite(_tableWidth))
        {
            // Unpinned first, or FitTo would leave Name untouched.
            _namePinned = false;
            FitTo(_tableWidth);
            return;
        }

        // For Name this pins it through the setter, so the unpin below has to follow.
        Resize(column, DefaultOf(column));

        // Before the pane has been measured, Name still goes back to following it.
        if (column == FileListColumn.Name) _namePinned = false;
    }

    /// <summary>
    /// Fit the columns into <paramref name="tableWidth"/>: Items is hidden when Name would fall below
    /// <see cref="MinimumNameWidth"/> with it, Type too when Name still would without Items, and, unless the
    /// user has set it, Name takes whatever room is left.
    /// </summary>
    public void FitTo(double tableWidth)
    {
        // Zero, negative or non-finite measurements are ignored and keep the last good table width
        // and visibility.
        if (!double.IsFinite(tableWidth) || tableWidth <= 0) return;

        _tableWidth = tableWidth;

        // Items gives way first. With the defaults, 14 + 128 + 56 + 72 + 120 + 80 + 64 = 534 px
        // goes to other columns, so Items shows from a 654 px table (654 − 534 = 120).
        bool showsItems = RoomForName(tableWidth, true, true) >= MinimumNameWidth;
        // Type is dropped only when Items is already hidden and Name still falls short. With
        // defaults, Type stays down to a 590 px table (590 − 470 = 120).
        bool showsType = showsItems || RoomForName(tableWidth, true, false) >= MinimumNameWidth;

        // Visibility is recomputed on every fit, so widening the pane brings hidden columns back.
        ShowsItems = showsItems;
        ShowsType = showsType;

        // Floored to whole pixels, then clamped, so on a very narrow pane Name stays at 120 and
        // the table overflows. Written directly so fitting never pins Name, and both Name
        // properties are notified.
        if (!_namePinned) Set(ref _name, Clamp(FileListColumn.Name, Math.Floor(RoomForName(tableWidth, showsType, showsItems))), nameof(NameColumn), nameof(NameWidth));
    }

    // The table's width less the fixed columns, the gaps between columns and every other showing column.
    private double RoomForName(double tableWidth, bool showsType, bool showsItems)
        => tableWidth - IconWidth - ActionsWidth - (SpacedGaps * ColumnSpacing)
         - _size - _modified
         - (showsType ? _type : 0) - (showsItems ? _items : 0);

    /// <summary>The width <paramref name="column"/> wears before the user or <see cref="FitTo"/> has changed it.</summary>
    public static double DefaultOf(FileListColumn column) => column switch
    {
        FileListColumn.Name => DefaultNameWidth,
        FileListColumn.Size => DefaultSizeWidth,
        FileListColumn.Modified => DefaultModifiedWidth,
        FileListColumn.Items => DefaultItemsWidth,
        FileListColumn.Type => DefaultTypeWidth,
        _ => throw new ArgumentOutOfRangeException(nameof(column), column, "No such column."),
    };

    /// <summary>
    /// <paramref name="width"/>, clamped between <paramref name="column"/>'s own floor and ceiling; a width
    /// that is not finite gives the column's default.
    /// </summary>
    public static double Clamp(FileListColumn column, double width)
    {
        (var minimum, var maximum) = column switch
        {
            FileListColumn.Name => (MinimumNameWidth, MaximumNameWidth),
            FileListColumn.Size => (MinimumSizeWidth, MaximumSizeWidth),
            FileListColumn.Modified => (MinimumModifiedWidth, MaximumModifiedWidth),
            FileListColumn.Items => (MinimumItemsWidth, MaximumItemsWidth),
            FileListColumn.Type => (MinimumTypeWidth, MaximumTypeWidth),
            _ => throw new ArgumentOutOfRangeException(nameof(column), column, "No such column."),
        };

        // NaN or infinity counts as "not measured".
        return double.IsFinite(width) ? Math.Clamp(width, minimum, maximum) : DefaultOf(column);
    }

    /// <summary>
    /// Notifies nothing when the value is unchanged, so repeated fits at the same width raise no
    /// events.
    /// </summary>
    private void SetShown(ref bool field, bool value, string columnProperty, [System.Runtime.CompilerServices.CallerMemberName] string property = "")
    {
        if (field == value) return;
        field = value;
        OnPropertyChanged(property);
        OnPropertyChanged(columnProperty);
    }

    private void Set(ref double field, double value, string columnProperty, [System.Runtime.CompilerServices.CallerMemberName] string property = "")
    {
        // Equals rather than == so a NaN value compares equal to a NaN field.
        if (field.Equals(value)) return;
        field = value;
        OnPropertyChanged(property);
        OnPropertyChanged(columnProperty);
    }
}
