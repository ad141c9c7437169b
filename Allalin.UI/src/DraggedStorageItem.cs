namespace Allalin.UI;

/// <summary>
/// What one dragged row carries: the path it names in its own provider, its name, and
/// whether that path is a folder, so deciding what to offer for a drop does not ask
/// the provider again.
/// </summary>
public sealed record DraggedStorageItem(string Path, string Name, bool IsFolder);
