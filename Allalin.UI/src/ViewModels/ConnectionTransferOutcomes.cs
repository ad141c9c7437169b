namespace Allalin.UI.ViewModels;

/// <summary>How exporting connections ended.</summary>
public enum ConnectionExportOutcome
{
    /// <summary>
    /// None is zero: no export has been tried yet.
    /// </summary>
    None = 0,
    Exported,
    Cancelled,
    NothingToExport,
    Failed
}

/// <summary>How importing connections ended.</summary>
public enum ConnectionImportOutcome
{
    /// <summary>
    /// None is zero: no import has been tried yet.
    /// </summary>
    None = 0,
    Imported,
    NothingNew,
    Cancelled,
    Refused,
    Failed
}
