using Avalonia.Input;

namespace Allalin.UI.Views;

/// <summary>
/// Data format for dragging storage-item rows. The payload rides an in-process format, so the drag
/// and the drop live in the same process and the payload never reaches the OS clipboard.
/// </summary>
internal static class StorageItemDragFormat
{
    // Identifier of the in-process data format.
    internal const string Identifier = "allalin/storage-items";

    /// <summary>
    /// Drag source and drop target must both use this one format; the payload travels as the object
    /// itself, not as serialized text.
    /// </summary>
    internal static DataFormat<StorageItemDragPayload> Items { get; } =
        DataFormat.CreateInProcessFormat<StorageItemDragPayload>(Identifier);
}
