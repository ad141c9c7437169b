namespace Allalin.UI.Previews;

/// <summary>What kind of preview a file gets.</summary>
public enum FilePreviewKind
{
    /// <summary>
    /// None is zero and is kept apart from Unsupported.
    /// </summary>
    None = 0,
    Image,
    Text,
    Markdown,
    Pdf,
    WordDocument,
    LegacyWordDocument,
    Spreadsheet,
    Presentation,
    Unsupported
}
