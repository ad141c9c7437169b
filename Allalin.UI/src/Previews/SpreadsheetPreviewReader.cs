using ExcelDataReader;
using ExcelDataReader.Exceptions;

namespace Allalin.UI.Previews;

/// <summary>Spreadsheets through ExcelDataReader. Hidden worksheets are skipped,
/// and rows, columns and sheets past their bounds are cut with a notice.</summary>
internal static class SpreadsheetPreviewReader
{
    /// <summary>At most this many rows per sheet.</summary>
    public const int MaximumRows = 2000;
    /// <summary>At most this many columns per row; a wider row is cut.</summary>
    public const int MaximumColumns = 64;
    /// <summary>At most this many worksheets.</summary>
    public const int MaximumSheets = 32;

    /// <summary>
    /// Reads every sheet in the workbook's own order and checks for cancellation once per row. A
    /// password-protected workbook is reported as PreviewUnreadableException.
    /// </summary>
    public static FilePreviewRead Read(byte[] bytes, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream(bytes, false);
        IExcelDataReader reader;
        try
        {
            reader = ExcelReaderFactory.CreateReader(stream);
        }
        catch (InvalidPasswordException exception)
        {
            // The password notice travels as the exception's note, and the library's exception is
            // kept as the inner exception.
            throw new PreviewUnreadableException(FilePreviewFormats.PasswordProtectedText, exception);
        }

        using (reader)
        {
            var sheets = new List<SpreadsheetPreviewSheet>();
            var truncated = false;

            // The reader already stands on the first sheet, so the loop tests NextResult only
            // after a sheet has been read.
            do
            {
                // A user-hidden sheet is not the user's to see in an explorer either.
                if (string.Equals(reader.VisibleState, "hidden", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(reader.VisibleState, "veryhidden", StringComparison.OrdinalIgnoreCase))
                {
                    // In a do-while loop, continue jumps to the NextResult condition, so a hidden
                    // sheet still moves the reader on.
                    continue;
                }
                // Hidden sheets never count toward the sheet bound. The notice is raised only when
                // a 33rd visible sheet actually exists.
                if (sheets.Count == MaximumSheets)
                {
                    truncated = true;
                    break;
                }

                var rows = new List<string[]>();
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The bound is tested after Read succeeds, so a sheet with exactly 2000 rows
                    // is not marked as truncated.
                    if (rows.Count == MaximumRows)
                    {
                        truncated = true;
                        break;
                    }
                    var columns = Math.Min(reader.FieldCount, MaximumColumns);
                    // A row wider than 64 columns counts as truncated only if a cell past column
                    // 64 holds a value.
                    truncated |= reader.FieldCount > MaximumColumns && RowHasValuesBeyond(reader, MaximumColumns);
                    var row = new string[columns];
                    for (var column = 0; column < columns; column++)
                        row[column] = Format(reader.GetValue(column));
                    rows.Add(row);
                }
                // A sheet with no name is listed under an empty name.
                sheets.Add(DelimitedPreviewReader.Sheet(reader.Name ?? string.Empty, rows));
            }
            while (reader.NextResult());

            // A workbook whose sheets are all hidden reads as empty. A cut sheet count also shows
            // the row-and-column notice.
            return sheets.Count == 0
                ? FilePreviewRead.None(FilePreviewFormats.EmptyText)
                : FilePreviewRead.Of(new SpreadsheetPreviewContent(sheets),
                    truncated ? FilePreviewFormats.SheetsTruncatedText(MaximumRows, MaximumColumns) : null);
        }
    }

    /// <summary>Truncation is declared only when a cut cell carries a value — a
    /// sparse row's empty stretch is no truncation to declare.</summary>
    private static bool RowHasValuesBeyond(IExcelDataReader reader, int columns) =>
        Enumerable.Range(columns, reader.FieldCount - columns)
                  .Any(column => reader.GetValue(column) is not null);

    /// <summary>A cell as the explorer writes it: numbers, dates and times in the
    /// user's culture, booleans as the workbook writes them (<c>TRUE</c>/<c>FALSE</c>),
    /// anything else as its text.</summary>
    internal static string Format(object? value) => value switch
    {
        null                  => string.Empty,
        string text           => text,
        bool flag             => flag ? "TRUE" : "FALSE",
        DateTime date         => date.TimeOfDay == TimeSpan.Zero
                                     ? date.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
                                     : date.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
        TimeSpan span         => span.ToString("c", System.Globalization.CultureInfo.CurrentCulture),
        double number         => number.ToString("G15", System.Globalization.CultureInfo.CurrentCulture),
        IFormattable sized    => sized.ToString(null, System.Globalization.CultureInfo.CurrentCulture),
        _                     => value.ToString() ?? string.Empty
    };
}
