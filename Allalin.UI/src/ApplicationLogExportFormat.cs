namespace Allalin.UI;

/// <summary>The file formats the application log can be exported as.</summary>
public enum ApplicationLogExportFormat
{
    /// <summary>
    /// Csv is zero, so a format left unset exports as CSV.
    /// </summary>
    Csv = 0,
    Json
}
