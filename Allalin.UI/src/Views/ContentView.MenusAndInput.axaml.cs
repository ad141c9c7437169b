using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;
using Localized = Allalin.UI.Localization.Localized;

namespace Allalin.UI.Views;

public partial class ContentView : UserControl
{
    // A pane fits whatever width its window gives it (small windows shrink the lists, the panel
    // and — once nothing more yields — the whole window): cap the panel so the file table is never
    // squeezed below its minimum, and keep the table's floor inside the space that is really there.
    private void KeepRowsAndPanelInsideThePane()
    {
        var available = BrowseArea.Bounds.Width;
        if (available <= 0)
        {
            return; // not laid out yet — the fixed numbers already hold at this size
        }

        var rows = BrowseArea.ColumnDefinitions[0];
        var panel = BrowseArea.ColumnDefinitions[2];

        // The open-properties toggle lives on the view-model, not on this control, so the
        // cast can be null in isolated previews.
        if (FileList?.IsPropertiesOpen != true)
        {
            // With the panel closed the rows get the whole width, but their floor still may not
            // exceed it, or a small window would be pushed wider.
            rows.MinWidth = Math.Min(MinimumRowsWidth, available);

            return;
        }

        // Clamped at zero so a pane narrower than the gap yields zero widths rather than negative
        // ones.
        var paneWidth = Math.Max(0, available - 6); // the 6px gap between rows and panel
        var space = Math.Max(0, paneWidth - MinimumRowsWidth); // what the panel may take from the rows' floor

        // Example: with 900 available, 894 is left after the gap; if the rows' floor is 500, the
        // panel may take 394 and its minimum is the smaller of its own floor and the larger of 394
        // and 447, so a narrow pane splits roughly in half instead of starving the panel.
        panel.MinWidth = Math.Min(MinimumPropertiesPanelWidth, Math.Max(space, paneWidth / 2));
        // The maximum is never allowed below the minimum just set, since a column whose maximum is
        // smaller than its minimum would leave the layout with no valid width.
        panel.MaxWidth = Math.Max(panel.MinWidth, Math.Min(MaximumPropertiesPanelWidth, space));
        // Whatever the panel's minimum takes comes off the rows' floor, so the two floors plus the
        // gap never ask for more than the pane actually has.
        rows.MinWidth = Math.Min(MinimumRowsWidth, paneWidth - panel.MinWidth);
    }

    private FileListViewModel? FileList => (DataContext as ContentViewModel)?.FileList;

    // Loose-ended until the files have actually been moved; a test waits on it.
    internal Task DropsInFlight => _drops;

    // Clicking (or right-clicking) a row makes that tab's contents the ones commands act on.
    private void OnPanePointerPressed(object? sender, PointerPressedEventArgs args) => (DataContext as ContentViewModel)?.Activate();

    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs args)
    {
        // Avalonia reuses a container for a different row as the list scrolls and filters, so the
        // menu must read whichever row is on display rather than the one it was created for.
        if (args.Container is ListBoxItem container && container.ContextMenu is null)
        {
            // The menu is built once per container and then kept; its bindings follow the
            // container's current row, so a reused container needs no new menu.
            container.ContextMenu = CreateRowMenu(Shortcuts ?? FileShortcuts.ForThisPlatform());
        }

        // The item range tells virtualization which rows are on display, so thumbnails
        // only load for rows the user can actually see instead of the whole folder.
        (DataContext as ContentViewModel)?.FileList.NotifyItemRealized(args.Index);
    }

    // The row menu: one command per row (the file list decides which files can have it), and
    // the only way to move a file for anyone who cannot pick one up — the keyboard, and every
    // screen reader there is.
    internal static ContextMenu CreateRowMenu(FileShortcuts shortcuts)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);

        var menu = new ContextMenu { Name = RowMenuName };

        // New folder joins the row menu so right-clicking in a folder offers the
        // same command the list menu does.
        menu.ItemsSource = new object[]
        {
            MenuItemFor(DownloadMenuItemName, "Download...", "DownloadCommand", shortcuts, ShortcutCommand.Download, StorageIconGeometry.DownloadAction),
            new Separator(),
            MenuItemFor(RenameMenuItemName, "Rename...", "RenameCommand", shortcuts, ShortcutCommand.Rename, StorageIconGeometry.RenameAction),
            MenuItemFor(MoveMenuItemName, "Move...", "MoveCommand", shortcuts, ShortcutCommand.Unknown, StorageIconGeometry.MoveAction),
            MenuItemFor(CopyPathMenuItemName, "Copy path", "CopyPathCommand", shortcuts, ShortcutCommand.CopyPath, icon: null),
            ShareLinkMenuItem(shortcuts),
            VersionHistoryMenuItem(shortcuts),
            new Separator(),
            MenuItemFor(NewFolderMenuItemName, NewFolderMenuHeader, "NewFolderCommand", shortcuts, ShortcutCommand.NewFolder, StorageIconGeometry.WorkspaceFolder),
            new Separator(),
            MenuItemFor(DeleteMenuItemName, "Delete...", "DeleteCommand", shortcuts, ShortcutCommand.Delete, StorageIconGeometry.DeleteAction),
            new Separator(),
            MenuItemFor(PropertiesMenuItemName, "Properties", "PropertiesCommand", shortcuts, ShortcutCommand.Properties, icon: null),
        };

        return menu;
    }

    // The menu for the list's empty space offers only a new folder, bound through the pane's file list.
    internal static ContextMenu CreateListMenu(FileShortcuts shortcuts)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);

        return new ContextMenu
        {
            Name = ListMenuName,
            ItemsSource = new object[]
            {
                MenuItemFor(NewFolderMenuItemName, NewFolderMenuHeader, "FileList.NewFolderCommand", shortcuts, ShortcutCommand.NewFolder, StorageIconGeometry.WorkspaceFolder),
            },
        };
    }

    internal static string NewFolderMenuHeader => Localized.Of("New folder...");
    internal static string ShareLinkMenuHeader => Localized.Of("Share link...");

    private static MenuItem ShareLinkMenuItem(FileShortcuts shortcuts)
    {
        var item = MenuItemFor(ShareLinkMenuItemName, ShareLinkMenuHeader, "ShareLinkCommand", shortcuts, ShortcutCommand.Unknown, icon: null);
        // The item hides through its row's binding rather than being left out, because one menu is
        // built for every row.
        item[!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("CanShareLink");
        return item;
    }

    // The other provider action, shown only where the row supports it.
    internal static string VersionHistoryMenuHeader => Localized.Of("Version history...");

    private static MenuItem VersionHistoryMenuItem(FileShortcuts shortcuts)
    {
        var item = MenuItemFor(VersionHistoryMenuItemName, VersionHistoryMenuHeader, "VersionsCommand", shortcuts, ShortcutCommand.Unknown, icon: null);
        item[!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("CanShowVersions");
        return item;
    }

    private static MenuItem MenuItemFor(string name, string header, string command, FileShortcuts shortcuts,
        ShortcutCommand gesture, Avalonia.Media.Geometry? icon)
    {
        var item = new MenuItem
        {
            Name = name,
            Header = header,
            InputGesture = shortcuts.GesturesFor(gesture).FirstOrDefault(),
        };

        item[!MenuItem.CommandProperty] = new Avalonia.Data.Binding(command);

        if (icon is not null)
        {
            item.Icon = new PathIcon { Data = icon, Width = 14, Height = 14 };
        }

        return item;
    }

    private bool OpenRowMenu(StorageItemViewModel? row)
    {
        // A row scrolled out of view has no container and so no menu; false tells the caller the
        // key was not used.
        if (row is null || FileRows.ContainerFromItem(row) is not ListBoxItem container || container.ContextMenu is not { } menu)
        {
            return false;
        }

        menu.Open(container);

        return true;
    }

    // The same effects decide both the badge and whether the drop is accepted.
    private void OnDragOver(object? sender, DragEventArgs args)
    {
        args.DragEffects = EffectsFor(args);
        args.Handled = true;

        // The badge shows only while the drop would be accepted, so the badge and acceptance never
        // disagree.
        ShowDropTarget(args.DragEffects is DragDropEffects.None ? null : DescribeTarget(args));
    }

    // The badge comes off when the drag leaves the pane.
    private void OnDragLeave(object? sender, DragEventArgs args)
    {
        ShowDropTarget(null);
        args.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs args)
    {
        ShowDropTarget(null);
        // The drag-out that started this move reads this flag when its own drag finishes, so it
        // must be set before anything below can return.
        _dropLandedInside = true; // a move onto another Allalin tab is not the drag-out below

        args.Handled = true;
        var list = FileList;
        // The effects are worked out again here rather than trusted from the last drag-over,
        // because the list or the folder under the pointer may have changed in the meantime.
        var effects = list is null ? DragDropEffects.None : EffectsFor(args);

        if (list is null || effects is DragDropEffects.None)
        {
            args.DragEffects = DragDropEffects.None;
            return;
        }

        var target = FolderUnder(args);
        var allalinItems = args.DataTransfer.TryGetValue(StorageItemDragFormat.Items);

        if (allalinItems is not null)
        {
            // Marked before the move starts; the source pane checks this after its drag ends and
            // would otherwise hand the same items out a second time.
            allalinItems.MarkTakenByAllalin(); // so the drag that started it does not also hand it out
            args.DragEffects = effects;
            // The task is kept rather than awaited so the drop handler returns at once while the
            // move continues.
            _drops = list.DropStorageItemsAsync(allalinItems, target);
            return;
        }

        var paths = LocalPathsIn(args.DataTransfer);

        if (paths.Count is 0)
        {
            // A drop that has no usable local path reports no effect, so the source does not treat
            // the files as taken.
            args.DragEffects = DragDropEffects.None; // not files, or a host that offers no local path
            return;
        }

        // Files from outside are always copied in, whatever effect the drag offered, so the source
        // keeps its originals.
        args.DragEffects = DragDropEffects.Copy;
        _drops = list.DropLocalItemsAsync(paths, target);
    }

    // Double-clicking a row activates it, unless the click landed on one of the row's own buttons.
    private void OnRowsDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (WasTakenByARowAction(args.Source as Visual))
        {
            return;
        }

        Activate(RowUnder(args.Source as Visual), args);
    }

    // The menu key opens the selected row's menu; Properties and Open act on the selection.
    private void OnRowsKeyDown(object? sender, KeyEventArgs args)
    {
        // The menu key only counts as handled when a menu actually opened, so it can still reach
        // other handlers otherwise.
        if (IsMenuKey(args) && FileRows.SelectedItem is StorageItemViewModel row)
        {
            if (OpenRowMenu(row))
            {
                args.Handled = true;
            }

            return;
        }

        if (Shortcuts?.CommandFor(args) is ShortcutCommand.Properties && FileList is { } list)
        {
            ActOnTheOneSelectedRow(list, list.ShowPropertiesAsync, "show the properties of", args);
            return;
        }

        if (Shortcuts?.CommandFor(args) is not ShortcutCommand.Open)
        {
            return;
        }

        Open(FileRows.SelectedItem as StorageItemViewModel, args);
    }

    // Shortcuts that reach the pane act on its list, except while a text field is being typed in.
    private void OnPaneKeyDown(object? sender, KeyEventArgs args)
    {
        // A key already handled below, such as by the row list, is not acted on a second time
        // here.
        if (DataContext is not ContentViewModel content || content.FileList is not { } list || args.Handled || IsTextEntry(args.Source as Visual))
        {
            return;
        }

        // Escape closes the properties panel before anything else.
        if (args.Key is Key.Escape && args.KeyModifiers is KeyModifiers.None && list.IsPropertiesOpen)
        {
            args.Handled = true;
            list.CloseProperties();

            return;
        }

        switch (content.Shortcuts.CommandFor(args))
        {
            case ShortcutCommand.Download: ActOnTheOneSelectedRow(list, list.DownloadAsync, "download", args); break;
            case ShortcutCommand.Rename: ActOnTheOneSelectedRow(list, list.RenameAsync, "rename", args); break;
            case ShortcutCommand.Delete: ActOnTheOneSelectedRow(list, list.DeleteAsync, "delete", args); break;
            case ShortcutCommand.CopyPath: ActOnTheOneSelectedRow(list, list.CopyPathAsync, "copy the path of", args); break;
            case ShortcutCommand.Properties: ActOnTheOneSelectedRow(list, list.ShowPropertiesAsync, "show the properties of", args); break;
            case ShortcutCommand.Copy: Run(list.CopyAsync(SelectedRows()), args); break;
            case ShortcutCommand.Cut: Run(list.CutAsync(SelectedRows()), args); break;
            // Guarded commands that cannot run fall through unhandled, leaving the key free for
            // other handlers.
            case ShortcutCommand.Paste when list.CanPaste: Run(list.PasteAsync(), args); break;
            case ShortcutCommand.NewFolder when list.NewFolderCommand.CanExecute(null):
                args.Handled = true;
                list.NewFolderCommand.Execute(null);
                break;
            case ShortcutCommand.Refresh when list.RefreshCommand.CanExecute(null):
                args.Handled = true;
                list.RefreshCommand.Execute(null);
                break;
            case ShortcutCommand.GoUp when list.CanGoUp: Run(list.GoUpAsync(), args); break;
        }
    }

    // One row's worth of work: with several rows selected none is acted on and the list
    // reports it once, rather than the same dialog appearing for every row.
    private void ActOnTheOneSelectedRow(FileListViewModel list,
        Func<StorageItemViewModel, Task> act, string verb, KeyEventArgs args)
    {
        var rows = SelectedRows();
        // With nothing selected the key is left unhandled.
        if (rows.Count is 0)
        {
            return;
        }

        args.Handled = true;

        if (rows.Count > 1)
        {
            // Several rows act on none; the list reports the count once.
            list.ReportOneRowAtATime(verb, rows.Count);
        }
        else if (list.CanActOn(rows[0]))
        {
            // The task is kept so a test can wait for the work to finish.
            _drops = act(rows[0]);
        }
    }

    // The context-menu key, or Shift+F10, opens the selected row's menu.
    private static bool IsMenuKey(KeyEventArgs args) =>
        args.Key is Key.Apps || args.Key is Key.F10 && args.KeyModifiers is KeyModifiers.Shift;

    // Where the command modifier is Meta (macOS), a control-click opens the row's menu;
    // elsewhere control-click stays the additive selection toggle.
    private bool IsMacContextClick(PointerPressedEventArgs args)
    {
        // The modifier must be exactly Control; Control combined with other keys is not treated as
        // a context click.
        if (Shortcuts?.CommandModifiers is not KeyModifiers.Meta || args.KeyModifiers is not KeyModifiers.Control)
        {
            return false;
        }

        return args.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !WasTakenByARowAction(args.Source as Visual);
    }

    // Marks the key handled and keeps the work that was started.
    private void Run(Task work, KeyEventArgs args)
    {
        args.Handled = true;
        _drops = work;
    }

    // The selected rows, or the single selected item when there is no multiple selection.
    private IReadOnlyList<StorageItemViewModel> SelectedRows()
    {
        // Rows that are not file items are skipped, and a missing selection collection counts as
        // empty.
        StorageItemViewModel[] selected = FileRows.SelectedItems?.OfType<StorageItemViewModel>().ToArray() ?? [];

        if (selected.Length > 0)
        {
            return selected;
        }

        // Falls back to the single selected item when the multiple selection holds none.
        return FileRows.SelectedItem is StorageItemViewModel one ? [one] : [];
    }

    private FileShortcuts? Shortcuts => (DataContext as ContentViewModel)?.Shortcuts;

    // Plain letters are shortcuts; inside a text field they are literal text, so a key that
    // reached one must not also reach the app-wide handler listening at the window.
    private static bool IsTextEntry(Visual? source) => source?.GetSelfAndVisualAncestors().OfType<TextBox>().Any() == true;

    private void Open(StorageItemViewModel? row, RoutedEventArgs args)
    {
        if (row is null || FileList is not { } list || !list.CanOpen(row))
        {
            return;
        }

        args.Handled = true;
        // Unlike the other actions, this task is not kept.
        list.OpenAsync(row);
    }

    private void Activate(StorageItemViewModel? row, RoutedEventArgs args)
    {
        if (row is null || FileList is not { } list || !list.CanActivate(row))
        {
            return;
        }

        args.Handled = true;
        _drops = list.ActivateAsync(row);
    }

    // A left press on a row arms a drag; a control-click on macOS opens the row's menu instead.
    private void OnRowsPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (IsMacContextClick(args) && OpenRowMenu(RowUnder(args.Source as Visual)))
        {
            args.Handled = true;
            return;
        }

        if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (WasTakenByARowAction(args.Source as Visual))
        {
            return;
        }

        // The press is stored because the drag has to start from the original pointer press, which
        // arrives earlier than the move that passes the threshold.
        _pressed = args;
        _pressedRow = RowUnder(args.Source as Visual);
    }

    private void OnRowsPointerReleased(object? sender, PointerReleasedEventArgs args) => ForgetPress();

    private void OnRowsPointerMoved(object? sender, PointerEventArgs args)
    {
        // While a drag is running, further moves are ignored so the same drag never starts twice.
        if (_dragging || _pressed is null || _pressedRow is null)
        {
            return;
        }

        var travelled = args.GetPosition(this) - _pressed.GetPosition(this);

        // A move of fewer than 4 pixels in both directions counts as part of a click rather than a
        // drag.
        if (Math.Abs(travelled.X) < 4 && Math.Abs(travelled.Y) < 4)
        {
            return;
        }

        // The press is copied before it is forgotten, because forgetting it clears the field.
        var pressed = _pressed;
        var rows = RowsToDrag(_pressedRow!);
        // The press is cleared before the drag begins so that moves during the drag cannot start
        // another one.
        ForgetPress();

        if (rows.Count > 0)
        {
            _drops = DragOutAsync(pressed, rows);
        }
    }

    // Runs until the drop is over; a drop outside the app hands the rows to the list.
    private async Task DragOutAsync(PointerPressedEventArgs pressed, IReadOnlyList<StorageItemViewModel> rows)
    {
        FileListViewModel? list = FileList;
        var payload = list?.DragPayloadFor(rows);

        if (list is null || payload is null)
        {
            return; // nothing to drag, so the drag simply never starts
        }

        // Set only after the early return above, so a drag that never starts never blocks a later
        // one.
        _dragging = true;
        // Cleared here; a drop onto this app's own panes sets it again before the drag returns.
        _dropLandedInside = false;

        try
        {
            var item = new Avalonia.Input.DataTransferItem();
            item.Set(StorageItemDragFormat.Items, payload);
            // A plain-text copy of the paths, one per line, goes along for targets that only take
            // text.
            item.SetText(string.Join(Environment.NewLine, payload.Items.Select(dragged => dragged.Path)));

            var data = new Avalonia.Input.DataTransfer();
            data.Add(item);

            // So dropping the selection on the desktop hands over the files themselves.
            foreach (var file in await ResolveLocalStorageItemsAsync(payload))
            {
                data.Add(Avalonia.Input.DataTransferItem.CreateFile(file));
            }

            var effects = await Avalonia.Input.DragDrop.DoDragDropAsync(
                pressed, data, DragDropEffects.Copy | DragDropEffects.Move);

            // A drop that landed outside the app and took something, and was not taken by
            // another Allalin list, goes to the list unless the source host is local.
            if (!_dropLandedInside && !payload.WasTakenByAllalin && effects is not DragDropEffects.None)
            {
                // When the source host is local, the files handed over already are the originals,
                // so nothing more needs to be passed out.
                if (payload.Source?.IsLocal != true)
                {
                    await list.DragOutAsync(rows);
                }
            }
        }
        catch (Exception)
        {
            // A failed drag must not take the app down with it.
        }
        finally
        {
            // Cleared in every case, failure included, so that a later press can drag again.
            _dragging = false;
            // A drag that ends without a leave event would otherwise leave the badge showing.
            ShowDropTarget(null);
        }
    }

    // The selection when the pointer went down on one of it (dragging what is selected), otherwise
    // the row alone — which also re-targets a selection the press would otherwise collapse on release.
    private IReadOnlyList<StorageItemViewModel> RowsToDrag(StorageItemViewModel pressed)
    {
        StorageItemViewModel[] selected = FileRows.SelectedItems?.OfType<StorageItemViewModel>().ToArray() ?? [];

        // A row outside the selection is dragged alone, even while other rows stay selected.
        return selected.Contains(pressed) ? selected : [pressed];
    }

    // A move where the list can take the dragged rows, otherwise a copy or transfer; files from
    // outside are copied in when the list accepts drops.
    private DragDropEffects EffectsFor(DragEventArgs args)
    {
        FileListViewModel? list = FileList;

        if (list is null)
        {
            return DragDropEffects.None;
        }

        if (args.DataTransfer.TryGetValue(StorageItemDragFormat.Items) is { } items)
        {
            // The folder under the pointer decides whether a move is possible, so the same items
            // can be a move over one row and a copy over another.
            if (list.CanMoveDroppedItems(items, FolderUnder(args)))
            {
                return DragDropEffects.Move;
            }

            return list.CanCopyDroppedItems(items) || list.CanTransferDroppedItems(items)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        // Outside files are accepted only when the transfer carries files and the list takes
        // drops.
        return list.CanAcceptDrop && args.DataTransfer.Contains(Avalonia.Input.DataFormat.File)
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    // What a drop would write into: the folder the pointer is over when that folder can take
    // it, otherwise the list's own current location or host root.
    private string DescribeTarget(DragEventArgs args)
    {
        FileListViewModel? list = FileList;
        // Falls back to the current path, then the connection's root path, then an empty string,
        // so a badge is always given some text.
        return list is null ? null! :
            FolderUnder(args) ?? list.CurrentPath ?? list.Connection?.RootPath ?? string.Empty;
    }

    private string? FolderUnder(DragEventArgs args) =>
        RowUnder(args.Source as Visual) is { IsFolder: true } row && FileList?.CanDropOnto(row) == true
            ? row.Path
            : null;

    private void ShowDropTarget(string? folder)
    {
        DropOverlay.IsVisible = folder is not null;

        if (folder is not null)
        {
            DropTargetName.Text = FileListViewModel.DropTargetText(folder);
        }
    }

    private void ForgetPress()
    {
        _pressed = null;
        _pressedRow = null;
    }

    // A row's own buttons handle themselves; starting a drag from them as well would both drag
    // and toggle, or steal the pointer from the click.
    private static bool WasTakenByARowAction(Visual? source) => source?.GetSelfAndVisualAncestors().OfType<Button>().Any() == true;

    private static StorageItemViewModel? RowUnder(Visual? source) =>
        source?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is ListBoxItem row
            ? row.DataContext as StorageItemViewModel
            : null;

    private static IReadOnlyList<string> LocalPathsIn(Avalonia.Input.IDataTransfer data)
    {
        // Entries with no local path, or a blank one, are dropped; a transfer that has no files at
        // all gives an empty list.
        var paths = data.TryGetFiles()?
            .Select(file => file.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .OfType<string>().ToList();

        return paths ?? [];
    }
}
