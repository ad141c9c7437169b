using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ContentView : UserControl
{
    /// <summary>
    /// Resolves the payload's entries under the local source root into
    /// storage items. Returns an empty list for a non-local source, a
    /// missing root, or no storage provider. Entries that can't be
    /// resolved are skipped.
    /// </summary>
    private async Task<IReadOnlyList<IStorageItem>> ResolveLocalStorageItemsAsync(StorageItemDragPayload payload)
    {
        var root = payload.Source?.LocalRootFolder;
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // The source and root are read before the locality check, so a null source falls through
        // here as not local.
        if (payload.Source?.IsLocal != true || string.IsNullOrWhiteSpace(root) || storageProvider is null)
            return Array.Empty<IStorageItem>();

        // Sized for the case where every entry resolves.
        var files = new List<IStorageItem>(payload.Items.Count);
        foreach (var dragged in payload.Items)
        {
            try
            {
                // ResolveUnder keeps each dragged path inside the source root; if it throws, the
                // catch below drops just that entry and the rest still resolve.
                var local = LocalFileSystemProvider.ResolveUnder(root, dragged.Path);
                // The folder flag picks the lookup, so an entry whose flag disagrees with what is
                // on disk comes back null and is left out.
                IStorageItem? item = dragged.IsFolder
                    ? await storageProvider.TryGetFolderFromPathAsync(local)
                    : await storageProvider.TryGetFileFromPathAsync(local);
                if (item is not null)
                    files.Add(item);
            }
            catch (Exception)
            {
                // Entries that can't be resolved are skipped.
            }
        }
        return files;
    }
}
