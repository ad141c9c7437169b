using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// What the file table puts first, and in which direction: one column (<see cref="Column"/>) and one
/// direction, with one header object per sortable column (<see cref="Headers"/>) reading both.
/// </summary>
public sealed class FileListSorting : ObservableObject
{
    /// <summary>Creates the headers; no column is chosen yet and the direction is ascending.</summary>
    public FileListSorting()
    {
        // Each header keeps a reference to this object and reads the column and direction live;
        // Refresh only re-announces them.
        Name = new FileListSortHeader(this, FileListSortColumn.Name, "Name");
        Size = new FileListSortHeader(this, FileListSortColumn.Size, "Size");
        Modified = new FileListSortHeader(this, FileListSortColumn.Modified, "Modified");
        Type = new FileListSortHeader(this, FileListSortColumn.Type, "Type");
        Items = new FileListSortHeader(this, FileListSortColumn.Items, "Items");
    }

    /// <summary>Raised after <see cref="Column"/> or <see cref="Direction"/> has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>The column item lists are sorted by.</summary>
    public FileListSortColumn Column { get; private set; }

    /// <summary>The direction chosen for <see cref="Column"/>.</summary>
    public FileListSortDirection Direction { get; private set; } = FileListSortDirection.Ascending;

    /// <summary>Whether a column has been chosen.</summary>
    public bool IsActive => Column != FileListSortColumn.None;

    /// <summary>The Name header.</summary>
    public FileListSortHeader Name { get; }

    /// <summary>The Size header.</summary>
    public FileListSortHeader Size { get; }

    /// <summary>The Modified header.</summary>
    public FileListSortHeader Modified { get; }

    /// <summary>The Type header.</summary>
    public FileListSortHeader Type { get; }

    /// <summary>The Items header.</summary>
    public FileListSortHeader Items { get; }

    /// <summary>Every header, in column order.</summary>
    public IReadOnlyList<FileListSortHeader> Headers => [Name, Size, Modified, Type, Items];

    /// <summary>Choose <paramref name="column"/> ascending, or make it descending if it already is the ascending choice.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> is <see cref="FileListSortColumn.None"/> or not defined.</exception>
    public void Toggle(FileListSortColumn column)
    {
        // None is the "no column chosen" value, so toggling cannot select it, though SortBy
        // accepts it to clear the choice.
        if (column == FileListSortColumn.None || !Enum.IsDefined(column))
            throw new ArgumentOutOfRangeException(nameof(column), column, "Only a real column can be sorted by.");

        // Only an ascending current column flips to descending; a descending one, or a new column,
        // goes back to ascending.
        FileListSortDirection direction = column == Column && Direction == FileListSortDirection.Ascending
            ? FileListSortDirection.Descending
            : FileListSortDirection.Ascending;
        SortBy(column, direction);
    }

    /// <summary>
    /// Choose <paramref name="column"/> and <paramref name="direction"/> directly.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> or <paramref name="direction"/> is not one of their enum members.</exception>
    public void SortBy(FileListSortColumn column, FileListSortDirection direction)
    {
        if (!Enum.IsDefined(column)) throw new ArgumentOutOfRangeException(nameof(column), column, "No such column.");
        if (!Enum.IsDefined(direction)) throw new ArgumentOutOfRangeException(nameof(direction), direction, "No such direction.");
        // Re-choosing the current state raises nothing, so Changed listeners do not re-sort for no
        // reason.
        if (column == Column && direction == Direction) return;

        // Both are assigned before any notification, so handlers never see a new column with the
        // old direction.
        Column = column;
        Direction = direction;
        OnPropertyChanged(nameof(Column));
        OnPropertyChanged(nameof(Direction));
        OnPropertyChanged(nameof(IsActive));

        // Every header is refreshed, not just the old and new ones, because each header's state
        // depends on the shared column and direction.
        foreach (FileListSortHeader header in Headers)
            header.Refresh();

        // Raised last, after headers reflect the new state, so a re-sort triggered here sees
        // consistent labels.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// <paramref name="left"/> and <paramref name="right"/>'s relative order under the current column and direction.
    /// </summary>
    public int Compare(StorageItemViewModel left, StorageItemViewModel right) => StorageItemOrder.Compare(left, right, Column, Direction);
}

/// <summary>
/// One file-table column header's label, current sort state, accessibility name and tooltip, read from
/// <see cref="FileListSorting"/>.
/// </summary>
public sealed partial class FileListSortHeader : ViewModelBase
{
    /// <summary>
    /// Headers never cache state, so they cannot disagree with the sorting they were built with.
    /// </summary>
    private readonly FileListSorting _sorting;

    internal FileListSortHeader(FileListSorting sorting, FileListSortColumn column, string label)
    {
        _sorting = sorting;
        Column = column;
        Label = label;
    }

    /// <summary>Which column this header sorts by.</summary>
    public FileListSortColumn Column { get; }

    /// <summary>
    /// The header's label.
    /// </summary>
    public string Label { get; }

    /// <summary>Whether this column is the one the list is currently sorted by.</summary>
    public bool IsActive => _sorting.Column == Column;

    /// <summary>Whether this column currently sorts ascending.</summary>
    public bool IsAscending => IsActive && _sorting.Direction == FileListSortDirection.Ascending;

    /// <summary>Whether this column currently sorts descending.</summary>
    public bool IsDescending => IsActive && _sorting.Direction == FileListSortDirection.Descending;

    /// <summary>
    /// The header's accessibility name: its label and whether, and which way, it is sorted.
    /// </summary>
    public string AccessibleName => IsAscending
        ? Localized.Format("{0}, sorted ascending", Label)
        : IsDescending ? Localized.Format("{0}, sorted descending", Label) : Localized.Format("{0}, not sorted", Label);

    /// <summary>The header's tooltip.</summary>
    public string ToolTip => IsAscending
        ? Localized.Format("Sorted by {0}, ascending. Click to sort descending.", Label)
        : Localized.Format("Sort by {0}", Label);

    /// <summary>What a click on this header does: toggles sorting by its column.</summary>
    [RelayCommand]
    private void Sort() => _sorting.Toggle(Column);

    /// <summary>
    /// Called by FileListSorting after a change; the header's getters are computed, so this only
    /// raises notifications.
    /// </summary>
    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsAscending));
        OnPropertyChanged(nameof(IsDescending));
        OnPropertyChanged(nameof(AccessibleName));
        OnPropertyChanged(nameof(ToolTip));
    }
}
