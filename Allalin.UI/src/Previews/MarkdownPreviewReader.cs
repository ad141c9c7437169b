using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Allalin.UI.Previews;

/// <summary>
/// Renders Markdown as a flowing page, so the document view shows headings, lists and tables
/// rather than the markup they are written in.
/// </summary>
/// <remarks>
/// Markdig's <c>UseSoftlineBreakAsHardlineBreak</c> is deliberately left off: in Markdown a single
/// line break is only a space, and forcing a new line there would show prose as the ragged lines
/// the file happens to be wrapped in. Images are shown as their alt text rather than fetched,
/// since a stray remote URL in a preview is not something the app should decide to do on its own.
/// </remarks>
internal static class MarkdownPreviewReader
{
    public const int MaximumBlocks = 10_000;

    // Pipe tables, the emphasis extras, task lists and bare links; no other extension is enabled.
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras()
        .UseTaskLists()
        .UseAutoLinks()
        .Build();

    public static FilePreviewRead Read(byte[] bytes, bool cutShort, CancellationToken cancellationToken)
    {
        // Null means the bytes did not decode as text.
        var text = TextPreviewReader.Decode(bytes, cutShort);
        if (text is null)
        {
            return FilePreviewRead.None(FilePreviewFormats.BinaryText);
        }

        var blocks = Blocks(text, cancellationToken, out var moreThanShown);
        // Either the input was cut short before parsing or the block cap stopped the walk.
        return FilePreviewRead.Of(new DocumentPreviewContent(blocks), cutShort || moreThanShown ? FilePreviewFormats.TruncatedText : null);
    }

    /// <summary>
    /// The Markdown as page blocks, capped at <see cref="MaximumBlocks"/>.
    /// </summary>
    /// <remarks>
    /// Not every block Markdig parses becomes one: leaf blocks other than headings, paragraphs,
    /// rules, code and HTML, such as link reference definitions, have nothing to show. Code and
    /// HTML blocks show as their literal text.
    /// </remarks>
    internal static IReadOnlyList<PreviewBlock> Blocks(string text, CancellationToken cancellationToken, out bool moreThanShown)
    {
        var document = Markdig.Markdown.Parse(text, Pipeline);
        var blocks = new List<PreviewBlock>();
        // Walk returns false only when the block cap is hit, which means content was left out.
        moreThanShown = !Walk(document, blocks, listLevel: 0, inQuote: false, cancellationToken);
        return blocks;
    }

    /// <returns>Whether the walk reached the end rather than running out of blocks.</returns>
    private static bool Walk(ContainerBlock container, List<PreviewBlock> blocks, int listLevel, bool inQuote, CancellationToken cancellationToken)
    {
        foreach (var block in container)
        {
            if (!WalkBlock(block, blocks, listLevel, inQuote, cancellationToken))
            {
                return false;
            }
        }

        return true;
    }

    private static bool WalkBlock(Block block, List<PreviewBlock> blocks, int listLevel, bool inQuote, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked at every block so nested lists and quotes are capped as well as the top level.
        if (blocks.Count >= MaximumBlocks)
        {
            return false;
        }

        switch (block)
        {
            case HeadingBlock heading:
                // The heading level is carried in the same slot other kinds use for list level.
                blocks.Add(new PreviewBlock(PreviewBlockKind.Heading, Spans(heading.Inline), heading.Level));
                break;
            case ParagraphBlock paragraph:
                // Paragraphs anywhere inside a quote, nested lists included, show as quote text.
                blocks.Add(new PreviewBlock(inQuote ? PreviewBlockKind.Quote : PreviewBlockKind.Paragraph, Spans(paragraph.Inline), listLevel));
                break;
            case ListBlock list:
                return WalkList(list, blocks, listLevel, inQuote, cancellationToken);
            case QuoteBlock quote:
                // Quote contents keep the current list level, so a quote inside a list stays
                // indented.
                return Walk(quote, blocks, listLevel, inQuote: true, cancellationToken);
            case Table table:
                blocks.Add(PreviewBlock.Table(TableRows(table)));
                break;
            case ThematicBreakBlock:
                blocks.Add(new PreviewBlock(PreviewBlockKind.Rule, []));
                break;
            case CodeBlock or HtmlBlock:
                // Trailing newlines are trimmed so the block does not end on a blank line.
                blocks.Add(new PreviewBlock(PreviewBlockKind.Code, [new PreviewSpan(((LeafBlock)block).Lines.ToString().TrimEnd('\n', '\r'), PreviewSpanStyle.Code)], listLevel));
                break;
            case ContainerBlock container:
                // Figures and the like: shown as their contents, which is what they are.
                return Walk(container, blocks, listLevel, inQuote, cancellationToken);
        }

        return true;
    }

    private static bool WalkList(ListBlock list, List<PreviewBlock> blocks, int listLevel, bool inQuote, CancellationToken cancellationToken)
    {
        // An ordered list can start at any number; if the start does not parse, numbering begins
        // at 1.
        var number = list.IsOrdered && int.TryParse(list.OrderedStart, System.Globalization.CultureInfo.InvariantCulture, out var first)
            ? first
            : 1;
        foreach (var item in list)
        {
            // Only list items take a number, so anything else does not advance the count.
            if (item is not ListItemBlock listItem)
            {
                continue;
            }

            // The number advances for every item, even one whose marker ends up a checkbox.
            var marker = list.IsOrdered ? $"{number++}{list.OrderedDelimiter}" : "•";
            var first2 = true;
            foreach (var block in listItem)
            {
                // List items bypass WalkBlock for their first paragraph, so the cap is checked
                // here too.
                if (blocks.Count >= MaximumBlocks)
                {
                    return false;
                }

                // The item's first paragraph carries the marker; every later block is indented
                // one level deeper.
                if (first2 && block is ParagraphBlock paragraph)
                {
                    var task = paragraph.Inline?.FirstChild as TaskList;
                    var spans = Spans(paragraph.Inline);

                    // The checkbox stands in for the marker, so the space after it goes too.
                    if (task is not null && spans.Count > 0)
                    {
                        // Only the first span is trimmed; the list is rebuilt with it and the rest
                        // unchanged.
                        spans = [spans[0] with { Text = spans[0].Text.TrimStart() }, .. spans.Skip(1)];
                    }

                    blocks.Add(new PreviewBlock(PreviewBlockKind.ListItem, spans, listLevel, task?.Checked == true ? "☑" : task is not null ? "☐" : marker));
                    first2 = false;
                    continue;
                }

                first2 = false;
                if (!WalkBlock(block, blocks, listLevel + 1, inQuote, cancellationToken))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static IReadOnlyList<IReadOnlyList<string>> TableRows(Table table)
    {
        var rows = new List<IReadOnlyList<string>>();
        rows.AddRange(table.OfType<TableRow>()
            .Select(row => (IReadOnlyList<string>)row.OfType<TableCell>()
                .Select(cell => string.Join(" ", cell.OfType<ParagraphBlock>()
                    .Select(paragraph => string.Concat(Spans(paragraph.Inline).Select(span => span.Text)))))
                .ToList()));
        return rows;
    }

    internal static IReadOnlyList<PreviewSpan> Spans(ContainerInline? inlines)
    {
        var spans = new List<PreviewSpan>();
        if (inlines is not null)
        {
            Collect(inlines, PreviewSpanStyle.None, spans);
        }

        return spans;
    }

    private static void Collect(ContainerInline container, PreviewSpanStyle style, List<PreviewSpan> spans)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case TaskList:
                    // The box itself; the list item shows it as its marker.
                    break;
                case LiteralInline literal:
                    PreviewSpans.Append(spans, literal.Content.ToString(), style);
                    break;
                case CodeInline code:
                    PreviewSpans.Append(spans, code.Content, style | PreviewSpanStyle.Code);
                    break;
                case LineBreakInline lineBreak:
                    // A soft break is a space, as in rendered Markdown; only a hard break starts a
                    // new line.
                    PreviewSpans.Append(spans, lineBreak.IsHard ? "\n" : " ", style);
                    break;
                case HtmlEntityInline entity:
                    PreviewSpans.Append(spans, entity.Transcoded.ToString(), style);
                    break;
                case HtmlInline html:
                    // Inline HTML is shown as its literal tag in code style rather than
                    // interpreted.
                    PreviewSpans.Append(spans, html.Tag, style | PreviewSpanStyle.Code);
                    break;
                case AutolinkInline autolink:
                    PreviewSpans.Append(spans, autolink.Url, style | PreviewSpanStyle.Link);
                    break;
                case LinkInline { IsImage: true } image:
                    // Nothing is fetched: a stray remote URL in a preview is a decision the app
                    // should not take on a note's say-so. The alt text stands where it would have.
                    var alternative = string.Concat(Spans(image).Select(span => span.Text));
                    PreviewSpans.Append(spans, string.IsNullOrWhiteSpace(alternative) ? "[image]" : $"[{alternative}]", style | PreviewSpanStyle.Italic);
                    break;
                case LinkInline link:
                    // Only the link's words are shown, styled as a link.
                    Collect(link, style | PreviewSpanStyle.Link, spans);
                    break;
                case EmphasisInline emphasis:
                    Collect(emphasis, style | EmphasisStyle(emphasis), spans);
                    break;
                // Kept after the specific container cases, since those are containers too and a
                // matching case earlier wins.
                case ContainerInline container2:
                    Collect(container2, style, spans);
                    break;
            }
        }
    }

    // Any tilde emphasis reads as struck through; otherwise two delimiters are bold, one italic.
    private static PreviewSpanStyle EmphasisStyle(EmphasisInline emphasis) =>
        emphasis.DelimiterChar == '~'
            ? PreviewSpanStyle.Strikethrough
            : emphasis.DelimiterCount >= 2 ? PreviewSpanStyle.Bold : PreviewSpanStyle.Italic;
}
