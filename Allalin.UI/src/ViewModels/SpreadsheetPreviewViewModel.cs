using Allalin.UI.Localization;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>Shows workbook sheets as titled tables with column-letter headers.</summary>
public sealed class SpreadsheetPreviewViewModel : PagedPreviewViewModel
{
    /// <summary>Smallest readable width for empty or narrow columns.</summary>
    public const double MinimumColumnWidth = 48;

    /// <summary>Widest a column may become even when one cell is long.</summary>
    public const double MaximumColumnWidth = 320;

    /// <summary>Approximate average glyph width in the monospace cell font.</summary>
    public const double CharacterWidth = 7.5;

    /// <summary>Horizontal space reserved around cell text for the grid border.</summary>
    public const double CellPadding = 14;

    /// <summary>A workbook sheet is a page; its title is a heading item.</summary>
    public SpreadsheetPreviewViewModel(SpreadsheetPreviewContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Sheets = content.Sheets;
        var items = new List<object>();
        var headingIndexes = new List<int>();

        for (var index = 0; index < Sheets.Count; index++)
        {
            var sheet = Sheets[index];
            // Widths are computed once per sheet, so the header row and every data row share the
            // same column widths.
            var widths = ColumnWidths(sheet);

            // The heading index is recorded before the title is added, so it points at the title
            // item that starts this sheet's page.
            headingIndexes.Add(items.Count);
            items.Add(new SheetTitleItem(
                Localized.Format("Sheet {0} of {1}", index + 1, Sheets.Count),
                sheet.Name));

            // A sheet with no rows or no columns still gets its title and a page, but it shows the
            // notice instead of a header row.
            if (sheet.Rows.Count == 0 || sheet.ColumnCount == 0)
            {
                items.Add(new SheetEmptyItem(EmptySheetText));
                continue;
            }

            // Generated column letters form the table header row. As a normal
            // leading row it scrolls with the data and shares one width model
            // with every row.
            items.Add(new SheetRowItem(
                string.Empty,
                [.. widths.Select((width, column) => new SheetCell(ColumnLetters(column + 1), width))],
                IsHeading: true));
            // Rows shorter than ColumnCount are padded with empty cells, so every row has one cell
            // for each width.
            for (var row = 0; row < sheet.Rows.Count; row++)
            {
                // Row labels are 1-based and formatted in the current culture.
                items.Add(new SheetRowItem(
                    (row + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                    [.. widths.Select((width, column) => new SheetCell(
                        column < sheet.Rows[row].Count ? sheet.Rows[row][column] : string.Empty, width))],
                    IsHeading: false));
            }
        }

        // Each sheet becomes one page that begins at its recorded heading index.
        SetPages(items, headingIndexes);
    }

    /// <summary>
    /// Gets the toolbar, loading status, and error name used by the shared
    /// preview tools.
    /// </summary>
    public static string SpreadsheetPreviewName => Localized.Of("Spreadsheet preview");

    /// <summary>Gets the shared localized description used for an empty sheet.</summary>
    public static string EmptySheetText => Localized.Of(
        "This sheet is empty.");

    /// <summary>Gets the workbook sheets in source order.</summary>
    public IReadOnlyList<SpreadsheetPreviewSheet> Sheets { get; }

    /// <summary>Keep fixed spreadsheet cells independent of document zoom.</summary>
    public override bool SupportsZoom => false;

    /// <summary>Gets the current sheet position shown in the toolbar.</summary>
    public override string PageText => Localized.Format("Sheet {0} of {1}", PageNumber, PageCount);

    /// <summary>Gets the accessible name used for first-item navigation.</summary>
    public override string FirstPageName => Localized.Of("First sheet");

    /// <summary>Gets the accessible name used for previous-item navigation.</summary>
    public override string PreviousPageName => Localized.Of("Previous sheet");

    /// <summary>Gets the accessible name used for next-item navigation.</summary>
    public override string NextPageName => Localized.Of("Next sheet");

    /// <summary>Gets the accessible name used for last-item navigation.</summary>
    public override string LastPageName => Localized.Of("Last sheet");

    /// <summary>Gets the item name used for append status and errors.</summary>
    public override string ItemsName => SpreadsheetPreviewName;

    // Sampling every row would keep huge materialized previews linear. The
    // progressive preview budget makes this bounded estimate acceptable.
    internal static IReadOnlyList<double> ColumnWidths(SpreadsheetPreviewSheet sheet) =>
        [.. Enumerable.Range(0, sheet.ColumnCount).Select(column => Math.Clamp(
            Math.Max(sheet.Rows.Where(row => column < row.Count).SelectMany(row => row[column].Split('\n'))
                .Select(line => line.Length).DefaultIfEmpty().Max(), 2) * CharacterWidth + CellPadding,
            MinimumColumnWidth, MaximumColumnWidth))];

    /// <summary>
    /// Converts a 1-based column number to bijective base-26 letters: 1 is "A", 26 is "Z", 27 is
    /// "AA", 28 is "AB". Subtracting 1 before both the remainder and the division keeps "Z" from
    /// carrying into "A@". Zero or a negative number returns an empty string.
    /// </summary>
    internal static string ColumnLetters(int column)
    {
        var letters = string.Empty;
        while (column > 0)
        {
            // Each pass prepends the lowest letter, so the digits come out least significant first
            // and are built right to left.
            letters = (char)('A' + (column - 1) % 26) + letters;
            column = (column - 1) / 26;
        }

        return letters;
    }
}

/// <summary>A sheet title item scrolls with its matching table content.</summary>
public sealed record SheetTitleItem(string Label, string Name);

/// <summary>Empty sheets occupy a page without being mistaken for one blank row.</summary>
public sealed record SheetEmptyItem(string Text);

/// <summary>One cell carries the estimated width shared by its page.</summary>
public sealed record SheetCell(string Text, double Width);

/// <summary>A row of cells displayed with native UI instead of tab markup.</summary>
public sealed record SheetRowItem(
    string RowLabel,
    IReadOnlyList<SheetCell> Cells,
    bool IsHeading);
