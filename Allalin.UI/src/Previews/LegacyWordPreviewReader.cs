using System.Buffers.Binary;
using System.Text;
using OpenMcdf;

namespace Allalin.UI.Previews;

/// <summary>
/// Reads the main text out of a legacy Word 97-2003 (<c>.doc</c>) file without Microsoft Word or
/// any other renderer.
/// </summary>
/// <remarks>
/// Structured storage gives the document's two streams: <c>WordDocument</c> holds the File
/// Information Block (FIB), and <c>0Table</c>/<c>1Table</c> holds the table that carries the
/// piece table. The FIB says where the CLX record lives inside the table stream; the piece table
/// is a list of character ranges in the main-text part that are stored either as UTF-16 or
/// compressed as one byte per character in Windows-1252. The main text is everything before
/// footnotes, headers, comments and the rest, so later parts are ignored rather than shown under
/// the wrong heading. Formatting is not read.
/// </remarks>
internal static class LegacyWordPreviewReader
{
    /// <summary>
    /// <c>wIdent</c> at the start of a Word binary File Information Block.
    /// </summary>
    private const ushort WordSignature = 0xA5EC;

    /// <summary>
    /// The FIB base is 32 bytes; the csw count that follows it is read at this offset.
    /// </summary>
    private const int FibBaseLength = 32;
    /// <summary>
    /// Index of the fcClx/lcbClx pair among the FibRgFcLcb pairs; the pair count must exceed it for
    /// the pair to exist.
    /// </summary>
    private const int ClxPairIndex = 33;
    /// <summary>
    /// Index of ccpText among the FibRgLw Int32 values, so it is read at byte 3 * 4 of that array.
    /// </summary>
    private const int TextLengthIndex = 3;

    /// <summary>The page-break character the piece table uses.</summary>
    internal const string PageBreakMarker = "\f";

    /// <summary>
    /// Paragraphs beyond this are dropped and the preview is marked truncated rather than complete.
    /// </summary>
    public const int MaximumParagraphs = 10_000;

    public static FilePreviewRead Read(byte[] bytes, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        var word = ReadAll(root, "WordDocument");
        // Two bytes past the base are needed because csw is read right after it.
        if (word.Length < FibBaseLength + 2 || BinaryPrimitives.ReadUInt16LittleEndian(word) != WordSignature)
        {
            throw new InvalidDataException("The WordDocument stream does not start with a Word File Information Block.");
        }

        // FIB flags word: bit 0x0100 marks an encrypted document, bit 0x0200 selects which table
        // stream holds the piece table.
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(10));
        if ((flags & 0x0100) != 0)
        {
            throw new PreviewUnreadableException(FilePreviewFormats.PasswordProtectedText);
        }

        // Reading the wrong table stream would hand the CLX offsets to unrelated data.
        var table = ReadAll(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");
        var text = MainText(word, table);
        var blocks = new List<PreviewBlock>();
        var complete = true;
        foreach (var paragraph in Paragraphs(text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before adding, so at most MaximumParagraphs blocks are kept and one more
            // paragraph is enough to mark the read incomplete.
            if (blocks.Count >= MaximumParagraphs)
            {
                complete = false;
                break;
            }

            blocks.Add(paragraph == PageBreakMarker ? PreviewBlock.PageBreak : PreviewBlock.Paragraph(paragraph));
        }

        // A run of blank lines is no content to show.
        if (blocks.All(block => string.IsNullOrWhiteSpace(block.PlainText)))
        {
            return FilePreviewRead.None(FilePreviewFormats.EmptyText);
        }

        var content = new DocumentPreviewContent(blocks, DocumentPageLayout.A4 with
        {
            DefaultFontSizeInPoints = 12
        });
        return FilePreviewRead.Of(content, complete ? FilePreviewFormats.PlainTextOnlyText : FilePreviewFormats.TruncatedText);
    }

    private static byte[] ReadAll(RootStorage root, string name)
    {
        using var stream = root.OpenStream(name);
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>The whole main-text part, in document order, as Unicode text.</summary>
    private static string MainText(byte[] word, byte[] table)
    {
        // The FIB: a 32-byte base, then csw and FibRgW, then cslw and FibRgLw, then the
        // FibRgFcLcb pairs.
        var offset = FibBaseLength;
        var csw = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(offset));
        // Each FibRgW entry is 2 bytes; skipping csw of them plus the count itself lands on cslw.
        offset += 2 + csw * 2;
        var cslw = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(offset));
        var lengths = offset + 2;
        // lengths points at FibRgLw, so this reads the entry at TextLengthIndex, the main-text
        // character count.
        var ccpText = (int)BinaryPrimitives.ReadUInt32LittleEndian(word.AsSpan(lengths + 3 * 4));
        // FibRgLw entries are 4 bytes each, so this lands on the FibRgFcLcb pair count.
        offset += 2 + cslw * 4;

        if (BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(offset)) <= ClxPairIndex)
        {
            throw new InvalidDataException("The File Information Block names no piece table.");
        }

        var clx = offset + 2;
        // Each pair is 8 bytes, so pair 33 starts at 33 * 8 = 264: its fc is the CLX offset in the
        // table stream and the lcb after it is the length.
        var pointer = (int)BinaryPrimitives.ReadUInt32LittleEndian(word.AsSpan(clx + 264));
        var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(word.AsSpan(clx + 4 + 264));
        var record = table.AsSpan(pointer, length);

        // The CLX: zero or more property records, then the record holding the piece table.
        while (record.Length > 0 && record[0] == 0x01)
        {
            // A property record is its type byte, a 2-byte size and that many bytes, so 3 plus the
            // size skips it whole.
            record = record[(3 + BinaryPrimitives.ReadUInt16LittleEndian(record[1..]))..];
        }

        if (record.Length < 5 || record[0] != 0x02)
        {
            throw new InvalidDataException("The piece table is missing.");
        }

        // The piece-table record is a type byte and a 4-byte length, so the data starts at offset
        // 5.
        var pieceTable = record.Slice(5, (int)BinaryPrimitives.ReadUInt32LittleEndian(record[1..]));

        // The piece table: the piece boundaries as Int32 values, then an 8-byte descriptor per piece.
        var pieces = (pieceTable.Length - 4) / 12;
        var windows1252 = Encoding.GetEncoding(1252);
        // The capacity is clamped so a bad ccpText cannot ask for more than the stream could hold,
        // nor a negative size.
        var text = new StringBuilder(Math.Clamp(ccpText, 0, word.Length));
        for (var index = 0; index < pieces && text.Length < ccpText; index++)
        {
            // The second-highest bit of a descriptor's FC marks compressed text: one byte per
            // character in Windows-1252 starting at half the encoded value, otherwise UTF-16.
            var start = (int)BinaryPrimitives.ReadUInt32LittleEndian(pieceTable[(index * 4)..]);
            var end = (int)BinaryPrimitives.ReadUInt32LittleEndian(pieceTable[((index + 1) * 4)..]);
            var descriptor = pieceTable[((pieces + 1) * 4 + index * 8)..];
            var encoded = BinaryPrimitives.ReadUInt32LittleEndian(descriptor[2..]);
            // Pieces past ccpText hold later parts such as footnotes; the count is cut so only
            // main text is taken.
            var count = Math.Min(end - start, ccpText - text.Length);

            if ((encoded & 0x4000_0000) != 0)
            {
                // The compressed flag is masked off and the rest halved: an FC of 0x4000_0800
                // gives byte offset 0x400.
                text.Append(windows1252.GetString(word, (int)(encoded & 0x3FFF_FFFF) / 2, count));
            }
            else
            {
                // Uncompressed pieces take two bytes per character.
                text.Append(Encoding.Unicode.GetString(word, (int)encoded, count * 2));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Turns the main text into paragraphs from its control characters, dropping field codes.
    /// </summary>
    internal static IEnumerable<string> Paragraphs(string text)
    {
        var paragraph = new StringBuilder();
        // Fields nest, so each open field pushes whether its separator has been seen yet; while
        // the top is false the code is being skipped.
        var fields = new Stack<bool>();
        var previous = '\0';
        foreach (var character in text)
        {
            // A field is its code, a separator and its result; only the result is text.
            switch (character)
            {
                case '\x13':
                    fields.Push(false);
                    continue;
                case '\x14':
                    // An unmatched separator or end mark is ignored rather than throwing on a
                    // malformed stream.
                    if (fields.Count > 0)
                    {
                        fields.Pop();
                        fields.Push(true);
                    }

                    continue;
                case '\x15':
                    if (fields.Count > 0)
                    {
                        fields.Pop();
                    }

                    continue;
            }

            if (fields.Count > 0 && !fields.Peek())
            {
                continue;
            }

            // The previous character is tracked only for shown text, so a cell mark followed by a
            // hidden field code still counts as two in a row.
            var previousCharacter = previous;
            previous = character;
            switch (character)
            {
                case '\b':
                    break;
                case '\t':
                    paragraph.Append('\t');
                    break;
                case '\n':
                    break;
                case '\r':
                    // Empty paragraphs are kept as blank lines.
                    yield return paragraph.ToString();
                    paragraph.Clear();
                    break;
                case '\f':
                    // Text before a page break ends as its own paragraph.
                    if (paragraph.Length > 0)
                    {
                        yield return paragraph.ToString();
                        paragraph.Clear();
                    }

                    yield return PageBreakMarker;
                    break;
                case '\a':
                    // A cell mark separates cells; a second one in a row ends the table row.
                    if (previousCharacter == '\a')
                    {
                        // Each cell mark appended a tab, so the trailing one from the last cell is
                        // trimmed off the row.
                        yield return paragraph.ToString().TrimEnd('\t');
                        paragraph.Clear();
                    }
                    else
                    {
                        paragraph.Append('\t');
                    }

                    break;
                case '\v':
                    paragraph.Append('\n');
                    break;
                case '\x1e':
                    paragraph.Append('-');
                    break;
                default:
                    // Other control characters are dropped.
                    if (character >= ' ')
                    {
                        paragraph.Append(character);
                    }

                    break;
            }
        }

        // Text after the last paragraph mark would otherwise be lost.
        if (paragraph.Length > 0)
        {
            yield return paragraph.ToString();
        }
    }
}
