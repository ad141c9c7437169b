using System.Text;

namespace Allalin.UI.Previews;

/// <summary>Text on its own terms: the encoding of the bytes is sniffed (a
/// byte-order mark is obeyed), lines break as the text breaks, and a line running
/// past the per-line bound is cut at the bound.</summary>
internal static class TextPreviewReader
{
    /// <summary>At most this many lines.</summary>
    public const int MaximumLines = 50_000;
    /// <summary>At most this many characters per line.</summary>
    public const int MaximumLineLength = 2_000;

    /// <summary>BOM-less bytes are UTF-8 or Latin-1, never UTF-16 guesses.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private const int BinarySniffBytes = 8192;

    /// <summary><paramref name="cutShort"/> is whether the sample ended inside the
    /// file: a multibyte character severed by the byte bound is trimmed rather than
    /// read as malformed text.</summary>
    public static FilePreviewRead Read(byte[] bytes, bool cutShort)
    {
        var decoded = Decode(bytes, cutShort);
        if (decoded is null)
            return FilePreviewRead.None(FilePreviewFormats.BinaryText);

        var lines = SplitLines(decoded, out var perLineCut);
        return FilePreviewRead.Of(new TextPreviewContent(lines), cutShort || perLineCut ? FilePreviewFormats.TruncatedText : null);
    }

    /// <summary>Text or not: a byte-order mark names its encoding; otherwise valid
    /// UTF-8 wins, Latin-1 is the fallback, and a NUL early in the sample says
    /// "binary" first.</summary>
    public static string? Decode(ReadOnlySpan<byte> bytes, bool cutShort)
    {
        // The BOM checks must come before the NUL check. ASCII text in UTF-16 has a zero byte in
        // every other position.
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            return Utf8OrLatin1(bytes[3..], cutShort);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
            return Encoding.Unicode.GetString(EvenLength(bytes[2..]));
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            return Encoding.BigEndianUnicode.GetString(EvenLength(bytes[2..]));
        // A NUL within the first 8192 bytes marks BOM-less data as binary.
        if (bytes[..Math.Min(bytes.Length, BinarySniffBytes)].Contains((byte)0))
            return null;
        return Utf8OrLatin1(bytes, cutShort);
    }

    private static string? Utf8OrLatin1(ReadOnlySpan<byte> bytes, bool cutShort)
    {
        // Trimming happens only when the sample was cut short. A whole file that ends
        // mid-character is malformed and falls back to Latin-1.
        if (cutShort)
            bytes = bytes[..CompleteUtf8Length(bytes)];
        string text;
        try
        {
            // The strict encoder throws on invalid bytes rather than substituting them, and that
            // throw is what selects Latin-1.
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte: the fallback cannot fail.
            text = Encoding.Latin1.GetString(bytes);
        }
        return LooksBinary(text) ? null : text;
    }

    /// <summary>A sample in which more than one character in ten is a control
    /// character other than tab, line feed, form feed or carriage return.</summary>
    private static bool LooksBinary(string text)
    {
        var sniffed = text.AsSpan(0, Math.Min(text.Length, BinarySniffBytes));
        var controls = 0;
        foreach (var character in sniffed)
        {
            if (character < ' ' && character is not ('\t' or '\n' or '\f' or '\r'))
                controls++;
        }
        // For 8192 characters, 820 controls give 8200 > 8192, which counts as binary. 819 controls
        // give 8190, which does not.
        return controls * 10 > sniffed.Length;
    }

    /// <summary>How much of the sample is whole UTF-8 characters: a character the
    /// sample's last bytes open but do not complete is left out rather than decoded
    /// as malformed.</summary>
    private static int CompleteUtf8Length(ReadOnlySpan<byte> bytes)
    {
        // Steps back over continuation bytes (10xxxxxx), at most four, to find the lead byte of
        // the last character.
        for (var trail = 1; trail <= Math.Min(4, bytes.Length); trail++)
        {
            var lead = bytes[^trail];
            if ((lead & 0b1100_0000) == 0b1000_0000) continue;
            var expected = lead switch
            {
                < 0b1000_0000 => 1,
                < 0b1100_0000 => 0,
                < 0b1110_0000 => 2,
                < 0b1111_0000 => 3,
                _ => 4
            };
            // For example, a sample ending in E2 82 finds its lead at trail 2 but expects 3 bytes,
            // so both bytes are dropped.
            return expected <= trail ? bytes.Length : bytes.Length - trail;
        }
        // An empty sample, or four continuation bytes with no lead, is left whole for the strict
        // decode to judge.
        return bytes.Length;
    }

    private static ReadOnlySpan<byte> EvenLength(ReadOnlySpan<byte> bytes) => bytes[..(bytes.Length & ~1)];

    /// <summary>Lines, as the text breaks them — CR, LF, or a CRLF pair. A
    /// trailing break ends the last line rather than opening a new one. True when
    /// the line budget stopped the split before the end of the text.
    /// Internal for the line arithmetic's tests.</summary>
    internal static IReadOnlyList<string> SplitLines(string text, out bool moreThanShown)
    {
        var lines = new List<string>();
        var start = 0;
        moreThanShown = false;

        // Using <= means empty text still yields one empty line. A break at the very end stops at
        // the check below.
        while (start <= text.Length)
        {
            if (lines.Count == MaximumLines)
            {
                // True only when text remains. Exactly 50,000 lines that end in a break are not
                // reported as more.
                moreThanShown = start < text.Length;
                break;
            }

            var break_ = text.IndexOfAny(['\r', '\n'], start);
            if (break_ < 0)
            {
                if (start >= text.Length && lines.Count > 0)
                    break;   // the final line ended with its line ending
                lines.Add(Capped(text.AsSpan(start)));
                break;
            }

            lines.Add(Capped(text.AsSpan(start, break_ - start)));
            // CRLF counts as one break. For example, "a\r\nb" gives [a, b] and "a\n\n" gives [a,
            // ""].
            start = break_ + (text[break_] == '\r' && break_ + 1 < text.Length && text[break_ + 1] == '\n' ? 2 : 1);
        }

        return lines;
    }

    /// <summary>A line past the per-line bound is cut and marked with an ellipsis.</summary>
    private static string Capped(ReadOnlySpan<char> line) =>
        line.Length <= MaximumLineLength
            ? line.ToString()
            : string.Concat(line[..MaximumLineLength], "…");
}
