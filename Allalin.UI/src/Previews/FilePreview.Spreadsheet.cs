using System.Collections.Generic;

namespace Allalin.UI.Previews;

/// <summary>One sheet of spreadsheet content: its name, rectangular rows and column count.</summary>
public sealed record SpreadsheetPreviewSheet(string Name, IReadOnlyList<IReadOnlyList<string>> Rows,
    int ColumnCount);

/// <summary>
/// Holds the sheets in order. The delimited-file reader always produces exactly one sheet, named
/// after the file.
/// </summary>
public sealed record SpreadsheetPreviewContent(IReadOnlyList<SpreadsheetPreviewSheet> Sheets)
    : FilePreviewContent;
