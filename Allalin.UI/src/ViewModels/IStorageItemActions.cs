using Allalin.Core;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The commands offered on a file or folder in the explorer views: their context menus and the
/// file view's right-hand panel. This is a seam over the provider verbs so the view model can be
/// tested without a provider, and so the same commands serve both explorer views.
/// </summary>
public interface IStorageItemActions
{
    /// <summary>Whether the command applies to this item at all.</summary>
    bool CanActOn(StorageItemViewModel item);

    /// <summary>Copies the item into the workspace's download folder.</summary>
    Task DownloadAsync(StorageItemViewModel item);

    /// <summary>Renames the item to the name the user asks for.</summary>
    Task RenameAsync(StorageItemViewModel item);

    /// <summary>Deletes the item.</summary>
    Task DeleteAsync(StorageItemViewModel item);

    /// <summary>Moves the item into the folder the user asks for.</summary>
    Task MoveAsync(StorageItemViewModel item);

    /// <summary>Whether <see cref="UploadIntoAsync"/> applies: only a folder can receive a file.</summary>
    bool CanUploadInto(StorageItemViewModel item);

    /// <summary>Uploads the file the user picks into the folder.</summary>
    Task UploadIntoAsync(StorageItemViewModel item);

    /// <summary>Gives the item's provider path to the operating system's clipboard.</summary>
    Task CopyPathAsync(StorageItemViewModel item);

    /// <summary>Shows what the provider knows about the item.</summary>
    Task ShowPropertiesAsync(StorageItemViewModel item);

    /// <summary>
    /// Whether <see cref="CreateFolderBesideAsync"/> applies. False for fixtures that predate the
    /// command.
    /// </summary>
    bool CanCreateFolderBeside(StorageItemViewModel item) => false;

    /// <summary>
    /// Creates a folder next to the item.
    /// </summary>
    Task CreateFolderBesideAsync(StorageItemViewModel item) => Task.CompletedTask;

    /// <summary>
    /// Whether <see cref="ShareLinkAsync"/> applies. False for fixtures that predate the command.
    /// </summary>
    bool CanShareLink(StorageItemViewModel item) => false;

    /// <summary>
    /// Gives a shareable URL for the item to the operating system's clipboard.
    /// </summary>
    Task ShareLinkAsync(StorageItemViewModel item) => Task.CompletedTask;

    /// <summary>Whether <see cref="ShowVersionsAsync"/> applies.</summary>
    bool CanShowVersions(StorageItemViewModel item) => false;

    /// <summary>Lists the item's earlier versions and offers to restore one.</summary>
    Task ShowVersionsAsync(StorageItemViewModel item) => Task.CompletedTask;
}
