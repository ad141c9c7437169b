using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Allalin.UI.Previews;

/// <summary>A quoted-record walker rather than a naive <c>Split(',')</c>, so an embedded newline inside
/// quotes stays in its cell and a quoted value holding a separator doesn't split.</summary>
internal static class DelimitedPreviewReader
{
    private const int MaxRows = 2000;
    private const int MaxColumns = 64;

    public static FilePreviewRead Read(byte[] bytes, string name, bool cutShort, CancellationToken cancellationToken)
    {
        var text = TextPreviewReader.Decode(bytes, cutShort);
        if (text is null) return FilePreviewRead.None(FilePreviewFormats.BinaryText);

        // A file named .tsv is always read as tab-separated, whatever its first line holds; every
        // other name goes through the guess.
        var separator = name.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase) ? '\t' : GuessSeparator(text);
        var rows = Parse(text, separator, cutShort, cancellationToken, out var cut);
        var sheet = Sheet(Path.GetFileNameWithoutExtension(name), rows);
        // When the bytes were already cut short before decoding, the note is shown even if parsing
        // hit no cap itself.
        return FilePreviewRead.Of(new SpreadsheetPreviewContent(new[] { sheet }), cut || cutShort
            ? FilePreviewFormats.SheetsTruncatedText(MaxRows, MaxColumns) : null);
    }

    /// <summary>Rectangular, with trailing blank rows trimmed.</summary>
    internal static SpreadsheetPreviewSheet Sheet(string name, List<string[]> rows)
    {
        // Trailing blank rows add nothing to a preview.
        while (rows.Count > 0 && rows[rows.Count - 1].All(string.IsNullOrEmpty))
        {
            rows.RemoveAt(rows.Count - 1);
        }

        // The width is the furthest non-empty cell over all rows, so trailing empty cells don't
        // widen the sheet. For rows ["a","",""] and ["b","c"] the width is 2.
        var columns = rows.Count == 0 ? 0 : rows.Max(row => Array.FindLastIndex(row, cell => !string.IsNullOrEmpty(cell)) + 1);
        // Rows of exactly that width are reused as they are. Resize pads shorter rows with empty
        // strings and drops cells past the width from longer ones.
        var grid = rows.Select(row => row.Length == columns ? row : Resize(row, columns)).ToArray();
        return new SpreadsheetPreviewSheet(name, grid, columns);
    }

    private static string[] Resize(string[] row, int columns)
    {
        var wider = new string[columns];
        for (var i = 0; i < columns; i++) wider[i] = i < row.Length ? row[i] : string.Empty;
        return wider;
    }

    /// <summary>Counts the candidate separators outside quotes in the first line and picks the most frequent;
    /// a line holding none of them falls back to a comma.</summary>
    internal static char GuessSeparator(string text)
    {
        // Only the first 4096 characters are scanned, so a first line longer than that is judged
        // on its opening part.
        var window = text.AsSpan(0, Math.Min(text.Length, 4096));
        var eof = window.IndexOfAny('\r', '\n');
        if (eof >= 0) window = window[..eof];

        var candidates = new[] { ',', ';', '\t', '|' };
        var counts = new int[candidates.Length];
        var inQuotes = false;
        foreach (var c in window)
        {
            // A doubled quote toggles twice and leaves the state unchanged, so escaped quotes
            // don't throw the count off.
            if (c == '"') inQuotes = !inQuotes;
            else if (!inQuotes)
            {
                var index = Array.IndexOf(candidates, c);
                if (index >= 0) counts[index]++;
            }
        }

        // On a tie the earlier candidate wins, in the order comma, semicolon, tab, pipe.
        var best = Array.IndexOf(counts, counts.Max());
        return counts[best] == 0 ? ',' : candidates[best];
    }

    internal static List<string[]> Parse(string text, char separator, bool cutShort,
        CancellationToken cancellationToken, out bool cut)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var overflowed = false;

        // Cells past the column cap are dropped; a non-empty one marks the read as cut.
        void EndField()
        {
            if (row.Count < MaxColumns) row.Add(field.ToString());
            else if (field.Length > 0) overflowed = true;
            field.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, separators and line breaks are kept as cell text.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else quoted = false;
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == separator) EndField();
            else if (c is '\n' or '\r')
            {
                // A CRLF pair is consumed as one break, so it doesn't yield an empty row. A lone
                // CR or LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndField();
                rows.Add(row.ToArray());
                row = new List<string>();

                // Cancellation is checked once every 256 rows rather than on each character.
                if (rows.Count % 256 == 0) cancellationToken.ThrowIfCancellationRequested();
                if (rows.Count != MaxRows) continue;

                // At the row cap, any text left over means the preview is cut.
                cut = overflowed || i < text.Length - 1;
                return rows;
            }
            else field.Append(c);
        }

        // When the bytes were cut short, the final unterminated row may be partial, so it is
        // dropped.
        if (!cutShort)
        {
            // A trailing newline isn't an empty record at the end of the file.
            if (field.Length > 0 || row.Count > 0)
            {
                EndField();
                rows.Add(row.ToArray());
            }
        }

        cut = overflowed;
        return rows;
    }
}
