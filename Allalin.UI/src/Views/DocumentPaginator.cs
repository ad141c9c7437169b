using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Allalin.UI.Previews;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Splits a document into pages that fit their real height at the chosen font size. Each block is
/// measured with genuine Avalonia layout at the page's content width rather than estimated from its
/// length.
///
/// The pass spans several event-loop turns so the window stays responsive, reports finished pages as
/// it goes, and can be cancelled.
/// </summary>
internal static class DocumentPaginator
{
    // A heading should not be the last line of a page: keep room for one body line beneath it.
    public const double HeadingKeepWithNext = 48;

    // A split smaller than this reads as a widow and is not worth the break.
    public const double MinimumSplitSpace = 40;

    private const double Tolerance = 0.5;
    private const int BatchMilliseconds = 30;

    /// <summary>
    /// Measures <paramref name="document"/>'s blocks at <paramref name="bodyFontSize"/>, adding pages as
    /// they fit. <paramref name="host"/> is the panel the blocks are measured in.
    /// </summary>
    public static async Task PaginateAsync(
        PagedDocumentPreviewViewModel document,
        Panel host,
        double bodyFontSize,
        CancellationToken cancellationToken)
    {
        var layout = document.Layout;
        // Every page dimension scales with the font. For example, a 10pt default shown at 15 gives
        // a scale of 1.5, so a 595pt page width becomes 892.5.
        var scale = bodyFontSize / layout.DefaultFontSizeInPoints;
        var width = layout.WidthInPoints * scale;
        var height = layout.HeightInPoints * scale;
        var margins = new Thickness(
            layout.LeftMarginInPoints * scale,
            layout.TopMarginInPoints * scale,
            layout.RightMarginInPoints * scale,
            layout.BottomMarginInPoints * scale);
        var contentHeight = height - margins.Top - margins.Bottom;

        var measure = new Measurer(host, width - margins.Left - margins.Right);

        document.BeginLayout(width, height, margins);
        try
        {
            var pending = new List<DocumentPreviewPage>();
            var page = new List<PreviewBlock>();
            double used = 0;

            // Always resets the used height, even when the page is empty, so a page break or a
            // leading break never produces a blank page.
            void Flush(double extraHeight = 0)
            {
                if (page.Count > 0)
                {
                    pending.Add(new DocumentPreviewPage(page.ToArray(), extraHeight));
                    page.Clear();
                }
                used = 0;
            }

            int next = 0;
            PreviewBlock? carried = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();

            while (carried is not null || next < document.Blocks.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The tail of a split block is carried over and placed first on the next page
                // before any new block is read.
                var block = carried ?? document.Blocks[next++];
                carried = null;

                if (block.Kind == PreviewBlockKind.PageBreak)
                {
                    Flush();
                    continue;
                }

                var blockHeight = measure.Height(block);

                // A heading alone at the foot of a page is worse than the blank space it leaves behind.
                if (block.Kind == PreviewBlockKind.Heading && page.Count > 0 && used + blockHeight + HeadingKeepWithNext > contentHeight + Tolerance)
                {
                    Flush();
                }

                // Tolerance absorbs sub-pixel rounding in measured heights so that a block fitting
                // exactly is not pushed to the next page.
                var room = contentHeight - used;
                if (used + blockHeight <= contentHeight + Tolerance)
                {
                    page.Add(block);
                    used += blockHeight;
                }
                else if (room >= MinimumSplitSpace && Split(measure, block, room) is (var first, var second))
                {
                    page.Add(first);
                    Flush();
                    carried = second;
                }
                else if (page.Count > 0)
                {
                    Flush();
                    carried = block;
                }
                else if (Split(measure, block, contentHeight) is (var head, var tail))
                {
                    page.Add(head);
                    Flush();
                    carried = tail;
                }
                else
                {
                    // Nothing splits (a single unbreakable word): overflow rather than loop forever.
                    page.Add(block);
                    // The overflow amount is recorded with the page so it can be shown taller than
                    // the others.
                    Flush(blockHeight - contentHeight);
                }

                // Hand the thread back once a batch has run, so the first pages appear while the rest
                // are still being measured.
                if (watch.ElapsedMilliseconds >= BatchMilliseconds)
                {
                    document.AddPages(pending);
                    pending.Clear();
                    // Yielding at Background priority lets input and rendering run before
                    // measuring resumes.
                    await Dispatcher.UIThread.InvokeAsync(delegate { }, DispatcherPriority.Background);
                    watch.Restart();
                }
            }

            Flush();
            document.AddPages(pending);
        }
        finally
        {
            document.EndLayout();
        }
    }

    /// <summary>
    /// Splits a block so its first part occupies at most <paramref name="room"/> device-independent
    /// points, or returns null when it cannot be split or no first part fits.
    /// </summary>
    internal static (PreviewBlock First, PreviewBlock Second)? Split(Measurer measure, PreviewBlock block, double room)
    {
        switch (block.Kind)
        {
            // A table with a single row cannot be split; at least one row must stay in each part.
            case PreviewBlockKind.Table when block.Rows is { Count: > 1 } rows:
            {
                // Binary search for the largest row prefix that still fits, since each probe costs
                // a real layout measure.
                var count = Largest(1, rows.Count - 1, count => measure.Height(block with
                {
                    Rows = rows.Take(count).ToList()
                }) <= room + Tolerance);
                // Zero means not even the first row fits within the room given.
                if (count == 0)
                {
                    return null;
                }
                return (
                    block with { Rows = rows.Take(count).ToList() },
                    block with { Rows = rows.Skip(count).ToList() });
            }
            case PreviewBlockKind.Paragraph or PreviewBlockKind.ListItem or PreviewBlockKind.Code or PreviewBlockKind.Quote:
            {
                var cuts = Cuts(block.PlainText, atLines: block.Kind == PreviewBlockKind.Code);
                if (cuts.Count == 0)
                {
                    return null;
                }
                // The probe measures text up to each cut's End, leaving out the whitespace between
                // End and Resume.
                var count = Largest(1, cuts.Count, count => measure.Height(Slice(block, 0, cuts[count - 1].End)) <= room + Tolerance);
                if (count == 0)
                {
                    return null;
                }
                var (end, resume) = cuts[count - 1];
                var tail = Slice(block, resume, block.PlainText.Length);
                // A list's number or bullet belongs to its first block only.
                if (block.Kind == PreviewBlockKind.ListItem)
                {
                    tail = tail with { Marker = string.Empty };
                }
                return (Slice(block, 0, end), tail);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the largest value in [low, high] for which fits is true, or 0 when none is. This
    /// assumes fits is monotonic: once it turns false it stays false.
    /// </summary>
    private static int Largest(int low, int high, Func<int, bool> fits)
    {
        int best = 0;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (fits(middle))
            {
                best = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        return best;
    }

    /// <summary>
    /// Candidate split points as (end of the first part, start of the second), at word boundaries — or at
    /// line boundaries for code, where every line is content.
    /// </summary>
    internal static List<(int End, int Resume)> Cuts(string text, bool atLines)
    {
        var cuts = new List<(int End, int Resume)>();
        for (int i = 1; i < text.Length; i++)
        {
            // For prose, a cut sits at the first whitespace after a word, so runs of spaces give
            // one cut, not several.
            var boundary = atLines ? text[i] == '\n' : char.IsWhiteSpace(text[i]) && !char.IsWhiteSpace(text[i - 1]);
            if (!boundary)
            {
                continue;
            }
            // Code resumes just past the line break so indentation and blank lines are kept.
            int resume = atLines ? i + 1 : i;
            while (!atLines && resume < text.Length && char.IsWhiteSpace(text[resume]))
            {
                resume++;
            }
            // A cut followed only by whitespace would leave an empty second part, so it is
            // dropped.
            if (resume < text.Length)
            {
                cuts.Add((i, resume));
            }
        }
        return cuts;
    }

    internal static PreviewBlock Slice(PreviewBlock block, int start, int end)
    {
        var spans = new List<PreviewSpan>();
        int offset = 0;
        foreach (var span in block.Spans)
        {
            // Spans are laid end to end in PlainText order, so offset maps the [start, end) range
            // onto each span; spans outside the range are skipped.
            int from = Math.Max(start, offset);
            int to = Math.Min(end, offset + span.Text.Length);
            if (from < to)
            {
                PreviewSpans.Append(spans, span.Text[(from - offset)..(to - offset)], span.Style);
            }
            offset += span.Text.Length;
        }
        return block with { Spans = spans };
    }

    /// <summary>Measures blocks by laying out their real controls at a fixed width.</summary>
    internal sealed class Measurer
    {
        private readonly Panel host;

        public Measurer(Panel host, double width)
        {
            this.host = host;
            Width = width;
        }

        public double Width { get; }

        /// <summary>The block's measured height at <see cref="Width"/>, or 0 when it has no control.</summary>
        public double Height(PreviewBlock block)
        {
            var control = PreviewBlockPresenter.Build(block);
            if (control is null)
            {
                return 0;
            }
            // The control must be attached to a live panel so that styles and fonts apply during
            // measuring; it is always removed afterwards.
            host.Children.Add(control);
            try
            {
                // Width is fixed and height unbounded, so DesiredSize.Height is the block's
                // natural wrapped height.
                control.Measure(new Size(Width, double.PositiveInfinity));
                return control.DesiredSize.Height;
            }
            finally
            {
                host.Children.Remove(control);
            }
        }
    }
}
