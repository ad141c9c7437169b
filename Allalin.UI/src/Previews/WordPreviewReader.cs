/*
 * Turns a DOCX byte array into a read-only preview: it opens the package without editing rights,
 * walks the main body in document order through a private Reader, and pairs the collected blocks
 * with a page layout taken from the body's section properties. The Reader holds the style lookup,
 * the numbering definitions and per-list counters as shared state, so one Reader must walk the
 * body from the top for list markers to come out in sequence. Paragraphs become headings, list
 * items or plain paragraphs, tables become rows of cell text, and explicit page breaks and
 * page-starting section ends become page-break blocks. The result is an unreadable marker when the
 * body is missing, an empty marker when only breaks and blank paragraphs were found, and is
 * flagged as truncated when the block cap stopped the walk.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Allalin.UI.Previews;

/// <summary>Extracts headings, marked-up text, lists and tables from DOCX.</summary>
internal static class WordPreviewReader
{
    /// <summary>
    /// Upper bound on the blocks read from one document, so that a very large
    /// document cannot grow the preview without limit.
    /// </summary>
    public const int MaximumBlocks = 10_000;

    /// <summary>Reads the body while honouring cancellation after each block.</summary>
    public static FilePreviewRead Read(
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        using MemoryStream stream = new(bytes, writable: false);
        using WordprocessingDocument document =
            WordprocessingDocument.Open(stream, isEditable: false);
        // A package can lack the main part or its body; either case yields UnreadableText rather
        // than an exception.
        MainDocumentPart? main = document.MainDocumentPart;
        Body? body = main?.Document?.Body;
        if (main is null || body is null)
            return FilePreviewRead.None(FilePreviewFormats.UnreadableText);

        // A fresh Reader is made per document because its list counters depend on the order of the
        // walk.
        Reader reader = new(main, cancellationToken);
        // False only when the block cap ended the walk; cancellation throws out of Walk instead of
        // returning.
        bool fullyWalked = reader.Walk(body);
        // All returns true on an empty list, so a body with no blocks also counts as empty; a
        // table, heading or list item, even with blank text, makes the document non-empty.
        if (reader.Blocks.All(block =>
                block.Kind == PreviewBlockKind.PageBreak
             || (block.Kind == PreviewBlockKind.Paragraph &&
                 string.IsNullOrWhiteSpace(block.PlainText))))
        {
            return FilePreviewRead.None(FilePreviewFormats.EmptyText);
        }

        DocumentPageLayout pageLayout = LayoutOf(body, reader.DefaultFontSizeInPoints());
        DocumentPreviewContent content = new(reader.Blocks, pageLayout);
        // The truncation note is passed only when the cap was hit, leaving the content itself
        // intact.
        return FilePreviewRead.Of(content, fullyWalked ? null : FilePreviewFormats.TruncatedText);
    }

    private static DocumentPageLayout LayoutOf(Body body, double defaultFontSize)
    {
        // The body's own sectPr describes the final section and is preferred; otherwise the last
        // nested one, such as a sectPr inside a paragraph's properties, is used.
        SectionProperties? section = body.Elements<SectionProperties>().LastOrDefault()
            ?? body.Descendants<SectionProperties>().LastOrDefault();
        PageSize? size = section?.GetFirstChild<PageSize>();
        PageMargin? margins = section?.GetFirstChild<PageMargin>();

        // Each missing dimension falls back to the A4 value on its own, so a page size without
        // margins still keeps its own width and height.
        DocumentPageLayout fallback = DocumentPageLayout.A4;
        return new DocumentPageLayout(
            Points(size?.Width?.Value) ?? fallback.WidthInPoints,
            Points(size?.Height?.Value) ?? fallback.HeightInPoints,
            Points(margins?.Top?.Value) ?? fallback.TopMarginInPoints,
            Points(margins?.Right?.Value) ?? fallback.RightMarginInPoints,
            Points(margins?.Bottom?.Value) ?? fallback.BottomMarginInPoints,
            Points(margins?.Left?.Value) ?? fallback.LeftMarginInPoints,
            defaultFontSize).Sanitized();
    }

    /// <summary>DOCX section dimensions are expressed in 1/20 points.</summary>
    private static double? Points(long? twips) => twips is null ? null : (double)twips.Value / 20;

    /// <summary>
    /// Holds the per-document lookups and the growing block list; AddParagraph, Marker and
    /// HeadingLevel read and update this state as Walk reaches each element.
    /// </summary>
    private sealed class Reader
    {
        private readonly MainDocumentPart _main;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Style ids are matched ordinally; when ids repeat, the GroupBy keeps the first
        /// definition, so ToDictionary never meets a duplicate key.
        /// </summary>
        private readonly Dictionary<string, Style> _styles;
        private readonly Numbering? _numbering;
        /// <summary>
        /// Maps a list instance and level to the last number issued there; entries for deeper
        /// levels are removed whenever a shallower item of the same list appears.
        /// </summary>
        private readonly Dictionary<(int NumberingId, int Level), int> _counters;

        public Reader(MainDocumentPart main, CancellationToken cancellationToken)
        {
            _main = main;
            _cancellationToken = cancellationToken;
            _styles = main.StyleDefinitionsPart?.Styles?.Elements<Style>()
                .Where(style => style.StyleId?.Value is not null)
                .GroupBy(style => style.StyleId!.Value!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
                ?? new Dictionary<string, Style>(StringComparer.Ordinal);
            // When the document has no numbering part this stays null, LevelFormat then finds no
            // format and every list item gets a bullet.
            _numbering = main.NumberingDefinitionsPart?.Numbering;
            _counters = new Dictionary<(int, int), int>();
            Blocks = new List<PreviewBlock>();
        }

        public List<PreviewBlock> Blocks { get; }

        /// <summary>Walks in document order, descending through transparent content controls.</summary>
        public bool Walk(OpenXmlElement container)
        {
            foreach (OpenXmlElement child in container.ChildElements)
            {
                // Checked once per child, including inside nested content controls, so a long
                // document can be stopped between any two blocks.
                _cancellationToken.ThrowIfCancellationRequested();
                // The cap is tested before each child, but one paragraph can add several blocks
                // for its page breaks, so the list can end a few blocks over MaximumBlocks.
                if (Blocks.Count >= MaximumBlocks)
                    return false;

                switch (child)
                {
                    case Paragraph paragraph:
                        AddParagraph(paragraph);
                        break;
                    case Table table:
                        Blocks.Add(PreviewBlock.Table(Rows(table)));
                        break;
                    // Content controls and custom XML are walked through their content element
                    // when present, else through the element itself; a false from the nested walk
                    // is passed up so the cap stops every enclosing loop too.
                    case SdtBlock or CustomXmlBlock:
                        OpenXmlElement content = child.GetFirstChild<SdtContentBlock>() ?? child;
                        if (!Walk(content))
                            return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// The font size of the default paragraph style, else the document
        /// default, in points; 10 when neither gives a usable size.
        /// </summary>
        public double DefaultFontSizeInPoints()
        {
            // Font sizes are stored in half points, so a value of "24" gives 12 points; the
            // default paragraph style is tried before the document defaults.
            string? halfPoints = _styles.Values.FirstOrDefault(style =>
                style.Type?.Value == StyleValues.Paragraph && style.Default?.Value == true)
                ?.StyleRunProperties?.FontSize?.Val?.Value
                ?? _main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?
                    .RunPropertiesBaseStyle?.FontSize?.Val?.Value;
            // Text that does not parse, zero and negative sizes all fall back to 10 points.
            return double.TryParse(halfPoints, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out double size) && size > 0
                ? size / 2
                : 10;
        }

        private void AddParagraph(Paragraph paragraph)
        {
            ParagraphProperties? properties = paragraph.ParagraphProperties;
            // pageBreakBefore with no val attribute means true, so only an explicit false
            // suppresses the break.
            if (properties?.PageBreakBefore is { } pageBreak &&
                (pageBreak.Val?.Value ?? true))
            {
                Blocks.Add(PreviewBlock.PageBreak);
            }

            PreviewBlock block = BlockFor(paragraph);
            // Page-type breaks were collected as form-feed characters; splitting on them turns one
            // paragraph into parts separated by page-break blocks.
            IReadOnlyList<IReadOnlyList<PreviewSpan>> pageParts = SplitAtPageBreaks(block.Spans);
            for (int index = 0; index < pageParts.Count; index++)
            {
                if (index > 0)
                    Blocks.Add(PreviewBlock.PageBreak);

                // A single part is kept even when empty so blank paragraphs still produce a block;
                // with several parts, empty ones are dropped, so a paragraph holding only a page
                // break yields just one PageBreak block.
                if (pageParts.Count == 1 || pageParts[index].Count > 0)
                {
                    Blocks.Add(block with
                    {
                        Spans = pageParts[index],
                        // A heading marker on the second part would misleadingly
                        // number a paragraph that was not numbered in Word.
                        Marker = index == 0 ? block.Marker :
                            block.Marker is null ? null : string.Empty
                    });
                }
            }

            // A sectPr in paragraph properties ends a section; a missing type is treated like a
            // new page, while continuous and next-column sections add no break.
            if (properties?.SectionProperties is { } section)
            {
                SectionMarkValues? kind = section.GetFirstChild<SectionType>()?.Val?.Value;
                if (kind != SectionMarkValues.Continuous && kind != SectionMarkValues.NextColumn)
                    Blocks.Add(PreviewBlock.PageBreak);
            }
        }

        private static List<IReadOnlyList<PreviewSpan>> SplitAtPageBreaks(
            IReadOnlyList<PreviewSpan> spans)
        {
            List<IReadOnlyList<PreviewSpan>> parts = new();
            List<PreviewSpan> current = new();
            foreach (PreviewSpan span in spans)
            {
                // For example "ab\fcd" gives the pieces "ab" and "cd", and the second piece starts
                // a new part.
                string[] pieces = span.Text.Split('\f');
                for (int index = 0; index < pieces.Length; index++)
                {
                    if (index > 0)
                    {
                        parts.Add(current);
                        current = new List<PreviewSpan>();
                    }

                    PreviewSpans.Append(current, pieces[index], span.Style);
                }
            }
            // The last part is always added, so the result has at least one part even for a
            // paragraph with no spans.
            parts.Add(current);
            return parts;
        }

        private PreviewBlock BlockFor(Paragraph paragraph)
        {
            IReadOnlyList<PreviewSpan> spans = Spans(paragraph);
            string? styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // A heading style takes precedence over numbering, so a numbered heading becomes a
            // Heading block with no list marker.
            if (HeadingLevel(styleId) is { } level)
                return new PreviewBlock(PreviewBlockKind.Heading, spans, level);

            if (NumberingOf(paragraph, styleId) is { } numbering)
            {
                // The numbering level doubles as the block's level, which gives the list item its
                // indentation depth.
                return new PreviewBlock(
                    PreviewBlockKind.ListItem,
                    spans,
                    numbering.Level,
                    Marker(numbering.NumberingId, numbering.Level));
            }
            return new PreviewBlock(PreviewBlockKind.Paragraph, spans, 0);
        }

        /// <summary>
        /// Numbers list items per list instance and level; an item restarts the
        /// counters of all deeper levels of its list. Bullets, absent and
        /// "none" formats yield a bullet marker.
        /// </summary>
        private string Marker(int numberingId, int level)
        {
            // Keys are copied with ToList because a Dictionary cannot be changed while it is
            // enumerated; for a decimal list with items at levels 0, 1, 1, 0, 1 the markers are
            // 1., 1., 2., 2., 1.
            foreach ((int id, int itemLevel) in _counters.Keys
                .Where(key => key.NumberingId == numberingId && key.Level > level)
                .ToList())
            {
                _counters.Remove((id, itemLevel));
            }

            NumberFormatValues? format = LevelFormat(numberingId, level);
            // Bullets still reset deeper counters above but never advance a counter of their own.
            if (format is null || format == NumberFormatValues.Bullet || format == NumberFormatValues.None)
                return "•";

            // Counting always starts at 1 and is kept per list instance, so two instances sharing
            // one abstract definition are numbered separately.
            int count = _counters.TryGetValue((numberingId, level), out int current)
                ? current + 1 : 1;
            _counters[(numberingId, level)] = count;
            if (format == NumberFormatValues.LowerLetter)
                return Letters(count).ToLowerInvariant() + ".";
            if (format == NumberFormatValues.UpperLetter)
                return Letters(count) + ".";
            if (format == NumberFormatValues.LowerRoman)
                return Roman(count).ToLowerInvariant() + ".";
            if (format == NumberFormatValues.UpperRoman)
                return Roman(count) + ".";
            return $"{count}.";
        }

        private NumberFormatValues? LevelFormat(int numberingId, int level)
        {
            // A level override on the list instance wins; otherwise the format is inherited from
            // the abstract definition the instance points to.
            NumberingInstance? instance = _numbering?.Elements<NumberingInstance>()
                .FirstOrDefault(candidate => candidate.NumberID?.Value == numberingId);
            Level? numberingLevel = instance?.Elements<LevelOverride>()
                .FirstOrDefault(candidate => candidate.LevelIndex?.Value == level)?.Level;
            if (numberingLevel?.NumberingFormat?.Val?.Value is { } overridden)
                return overridden;

            int? abstractId = instance?.AbstractNumId?.Val?.Value;
            AbstractNum? template = _numbering?.Elements<AbstractNum>()
                .FirstOrDefault(candidate => candidate.AbstractNumberId?.Value == abstractId);
            Level? inherited = template?.Elements<Level>()
                .FirstOrDefault(candidate => candidate.LevelIndex?.Value == level);
            return inherited?.NumberingFormat?.Val?.Value;
        }

        /// <summary>
        /// Each cell becomes the plain text of its direct paragraphs joined by newlines; span
        /// styles are dropped, and tables nested inside a cell are not read because only Paragraph
        /// children are taken.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<string>> Rows(Table table)
        {
            List<IReadOnlyList<string>> result = new();
            result.AddRange(table.Elements<TableRow>().Select(row =>
            {
                List<string> cells = new();
                cells.AddRange(row.Elements<TableCell>().Select(cell =>
                    string.Join("\n", cell.Elements<Paragraph>().Select(paragraph =>
                        string.Concat(Spans(paragraph).Select(span => span.Text))))));
                return (IReadOnlyList<string>)cells;
            }));
            return result;
        }

        /// <summary>
        /// Collects markup, text and deliberate breaks while preserving local
        /// order inside hyperlinks. Text from deleted revisions is not current
        /// content and is therefore outside the untracked reading view.
        /// </summary>
        private static IReadOnlyList<PreviewSpan> Spans(Paragraph paragraph)
        {
            List<PreviewSpan> spans = new();
            Collect(paragraph, PreviewSpanStyle.None, spans);
            return spans;
        }

        /// <summary>
        /// Recurses through the paragraph tree, turning run content into styled text while every
        /// other composite element is walked through with the style it inherited.
        /// </summary>
        private static void Collect(
            OpenXmlElement container,
            PreviewSpanStyle inherited,
            List<PreviewSpan> spans)
        {
            foreach (OpenXmlElement child in container.ChildElements)
            {
                switch (child)
                {
                    case Run run:
                        // Only direct run formatting is combined with the inherited flags; bold or
                        // italic that comes from a character or paragraph style is not looked up.
                        PreviewSpanStyle style = inherited | StyleOf(run.RunProperties);
                        foreach (OpenXmlElement item in run.ChildElements)
                        {
                            switch (item)
                            {
                                case Text text:
                                    PreviewSpans.Append(spans, text.Text, style);
                                    break;
                                case TabChar:
                                    PreviewSpans.Append(spans, "\t", style);
                                    break;
                                // This case must stay before the general Break case, otherwise
                                // page breaks would be read as line breaks.
                                case Break breaking when breaking.Type?.Value == BreakValues.Page:
                                    PreviewSpans.Append(spans, "\f", style);
                                    break;
                                case Break or CarriageReturn:
                                    PreviewSpans.Append(spans, "\n", style);
                                    break;
                                case NoBreakHyphen:
                                    PreviewSpans.Append(spans, "-", style);
                                    break;
                            }
                        }
                        break;
                    case Hyperlink hyperlink:
                        // Every run inside a hyperlink, including nested ones, carries the Link
                        // flag on top of its own formatting.
                        Collect(hyperlink, inherited | PreviewSpanStyle.Link, spans);
                        break;
                    // Deleted revision text and the paragraph properties are skipped, while
                    // inserted runs and other wrappers fall to the composite case below.
                    case DeletedRun or ParagraphProperties:
                        break;
                    case OpenXmlCompositeElement composite:
                        Collect(composite, inherited, spans);
                        break;
                }
            }
        }

        /// <summary>
        /// <c>w:b</c>, <c>w:i</c>, <c>w:u</c> and <c>w:strike</c> are toggle
        /// properties: an omitted element leaves the inherited value in place,
        /// but an absent <c>val</c> explicitly means true.
        /// </summary>
        private static PreviewSpanStyle StyleOf(RunProperties? properties)
        {
            if (properties is null)
                return PreviewSpanStyle.None;

            PreviewSpanStyle style = PreviewSpanStyle.None;
            if (properties.Bold is { } bold && (bold.Val?.Value ?? true))
                style |= PreviewSpanStyle.Bold;
            if (properties.Italic is { } italic && (italic.Val?.Value ?? true))
                style |= PreviewSpanStyle.Italic;
            // Unlike the other three properties, underline counts only when a val is present and
            // is not none.
            if (properties.Underline?.Val?.Value is { } kind &&
                kind != UnderlineValues.None)
            {
                style |= PreviewSpanStyle.Underline;
            }
            if (properties.Strike is { } strike && (strike.Val?.Value ?? true))
                style |= PreviewSpanStyle.Strikethrough;
            return style;
        }

        private int? HeadingLevel(string? styleId)
        {
            // Follows the basedOn chain for at most 8 steps, which also ends any cycle between
            // styles; an id not found in the styles is parsed itself, so "Heading2" gives 2.
            for (int depth = 0; styleId is not null && depth < 8; depth++)
            {
                if (!_styles.TryGetValue(styleId, out Style? style))
                    return LevelFromName(styleId);
                // The style name is tried before the outline level at every step of the chain.
                if (LevelFromName(style.StyleName?.Val?.Value) is { } named)
                    return named;

                // Stored outline levels are zero-based; Heading 1 is
                // <c>w:outlineLvl="0"</c>. Value 9 means body text.
                if (style.StyleParagraphProperties?.OutlineLevel?.Val?.Value is { } outline &&
                    outline < 9)
                {
                    // Outline 0 gives level 1, and outline 7 or 8 is capped at 6.
                    return Math.Min(outline + 1, 6);
                }
                styleId = style.BasedOn?.Val?.Value;
            }
            return null;
        }

        private static int? LevelFromName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            // Spaces are removed before matching, so "heading 3" gives 3, "Heading 8" is capped to
            // 6 and "Heading 10" gives null.
            string normalized = name.Replace(" ", string.Empty, StringComparison.Ordinal);
            if (normalized.Equals("Title", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (normalized.Equals("Subtitle", StringComparison.OrdinalIgnoreCase))
                return 2;
            if (!normalized.StartsWith("heading", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(normalized.AsSpan("heading".Length), out int level) ||
                level is < 1 or > 9)
            {
                return null;
            }
            return Math.Min(level, 6);
        }

        private (int NumberingId, int Level)? NumberingOf(
            Paragraph paragraph,
            string? styleId)
        {
            // Direct numbering wins; a direct numId of 0 turns numbering off even when the
            // paragraph style defines a list.
            NumberingProperties? direct = paragraph.ParagraphProperties?.NumberingProperties;
            if (direct?.NumberingId?.Val?.Value is { } id)
            {
                if (id == 0)
                    return null;
                return (id, direct?.NumberingLevelReference?.Val?.Value ?? 0);
            }

            // Only the paragraph's own style is checked here, not the styles it is based on; a
            // missing level reference means level 0.
            if (styleId is not null && _styles.TryGetValue(styleId, out Style? style))
            {
                NumberingProperties? inherited =
                    style.StyleParagraphProperties?.NumberingProperties;
                if (inherited?.NumberingId?.Val?.Value is { } inheritedId &&
                    inheritedId > 0)
                {
                    return (inheritedId,
                        inherited.NumberingLevelReference?.Val?.Value ?? 0);
                }
            }
            return null;
        }

        /// <summary>
        /// Counts in base 26 with no zero digit: 1 gives A, 26 gives Z, and 28 gives B from (27 %
        /// 26) then A from 27 / 26 = 1, so "AB".
        /// </summary>
        private static string Letters(int count)
        {
            string result = string.Empty;
            while (count > 0)
            {
                char letter = (char)('A' + ((count - 1) % 26));
                result = letter + result;
                count = (count - 1) / 26;
            }
            return result;
        }

        /// <summary>
        /// Subtracts the largest numeral that fits, repeatedly: 14 gives X, then IV, so "XIV"; zero
        /// or a negative count gives an empty string.
        /// </summary>
        private static string Roman(int count)
        {
            (int Value, string Digits)[] numerals =
            {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
                (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
                (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
            };
            string result = string.Empty;
            foreach ((int value, string digits) in numerals)
            {
                while (count >= value)
                {
                    result += digits;
                    count -= value;
                }
            }
            return result;
        }
    }
}
