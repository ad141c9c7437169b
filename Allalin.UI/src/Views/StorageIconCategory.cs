namespace Allalin.UI.Views;

/// <summary>
///     Which artwork a row's type badge uses.
/// </summary>
public enum StorageIconCategory
{
    /// <summary>Nothing more specific fits.</summary>
    GenericFile = 0,
    /// <summary>
    /// GenericFile is zero, the fallback artwork when nothing more specific fits.
    /// </summary>
    Folder,
    Image,
    Document,
    Archive,
    Code,
}
