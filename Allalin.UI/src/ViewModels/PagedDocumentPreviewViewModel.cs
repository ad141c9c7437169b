using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;
using Allalin.UI.Previews;
using Thickness = Avalonia.Thickness;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Runs <see cref="PagedPreviewViewModel"/> over a document's blocks.
///
/// Pages arrive a batch at a time while a preview opens rather than all at once: a layout is
/// begun against a paper size, pages are added as they are produced, and the layout is then ended.
/// </summary>
public sealed partial class PagedDocumentPreviewViewModel : PagedPreviewViewModel
{
    private readonly List<DocumentPreviewPage> _pages = [];

    public PagedDocumentPreviewViewModel(DocumentPreviewContent content)
    {
        ArgumentNullException.ThrowIfNull(content);

        Blocks = content.Blocks;
        // A document without its own layout falls back to A4, and either is sanitized before use.
        Layout = (content.Layout ?? DocumentPageLayout.A4).Sanitized();
    }

    /// <summary>The status shown while the pages are being laid out.</summary>
    public static string LayingOutText => Localized.Of("Laying out pages...");

    /// <summary>The document's blocks, for the card that shows each page.</summary>
    public IReadOnlyList<PreviewBlock> Blocks { get; }

    /// <summary>The page the document will be laid out on.</summary>
    public DocumentPageLayout Layout { get; }

    /// <summary>The width of a page, in points before the preview's zoom is applied.</summary>
    public double PaperWidth { get; private set; }

    /// <summary>The height of a page, in points before the preview's zoom is applied.</summary>
    public double PaperHeight { get; private set; }

    /// <summary>The margins a page keeps clear, in points before the zoom is applied.</summary>
    public Thickness PaperMargins { get; private set; }

    /// <summary>Whether a layout has been begun.</summary>
    public bool HasBeenLaidOut { get; private set; }

    /// <summary>Whether the blocks are still being laid out. Drives the working state.</summary>
    [ObservableProperty]
    public partial bool IsLayingOut { get; private set; }

    public override string PageText =>
        Localized.Format("Page {0} of {1}", PageNumber, PageCount);

    public override string FirstPageName => Localized.Of("First page");

    public override string PreviousPageName => Localized.Of("Previous page");

    public override string NextPageName => Localized.Of("Next page");

    public override string LastPageName => Localized.Of("Last page");

    public override string ItemsName => DocumentPreviewViewModel.DocumentPreviewName;

    /// <summary>
    /// The pages produced so far, in page order and without the card's page number or displayed
    /// size: those are applied only when the pages are shown, so earlier pages never need to be
    /// paginated again.
    /// </summary>
    public IReadOnlyList<DocumentPreviewPage> LaidOutPages => _pages;

    /// <summary>
    /// Resets the preview for a layout that is about to run, against the paper size the document
    /// asks for. This is called once before the first page arrives.
    /// </summary>
    public void BeginLayout(double paperWidth, double paperHeight, Thickness margins)
    {
        PaperWidth = paperWidth;
        PaperHeight = paperHeight;
        PaperMargins = margins;
        HasBeenLaidOut = true;
        IsLayingOut = true;
        StatusText = LayingOutText;
        // Pages from an earlier layout are dropped so a new run starts from page one with the new
        // paper size.
        _pages.Clear();
        // Runs even with no pages yet, so the view is reset to an empty list straight away.
        Lay();
    }

    /// <summary>Adds newly laid out pages and shows them.</summary>
    public void AddPages(IEnumerable<DocumentPreviewPage> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);

        var before = _pages.Count;
        _pages.AddRange(pages);

        // An empty batch leaves the cards as they are, which avoids rebuilding every card for
        // nothing.
        if (_pages.Count != before)
        {
            Lay();
        }
    }

    /// <summary>Ends the working state.</summary>
    public void EndLayout()
    {
        IsLayingOut = false;
        StatusText = null;
    }

    /// <summary>
    /// Called when the base class's layout changes, such as the display width; the cards are
    /// rebuilt so their displayed size follows.
    /// </summary>
    protected override void OnLayoutChanged()
    {
        Lay();
    }

    private void Lay()
    {
        // Until BeginLayout has set a paper width there is nothing to scale against, and dividing
        // by zero would give an infinite scale.
        if (PaperWidth <= 0)
        {
            return;
        }

        // Pages are scaled to fill the display width, for example a 595 point wide page shown at
        // 1190 wide gives a scale of 2, so an 842 point tall page is shown 1684 tall.
        var scale = DisplayWidth / PaperWidth;
        List<object> cards = new(LaidOutPages.Count);

        // Page numbers and the "of" count come from the current list, so every card is rebuilt on
        // each batch to keep the total correct on earlier pages.
        cards.AddRange(LaidOutPages.Select((page, index) => (object)new DocumentPageCard(
            index + 1,
            Localized.Format("Page {0} of {1}", index + 1, LaidOutPages.Count),
            page.Blocks,
            PaperWidth,
            PaperHeight + page.ExtraHeight,
            PaperMargins,
            DisplayWidth,
            (PaperHeight + page.ExtraHeight) * scale)));

        SetPages(cards, [.. Enumerable.Range(0, LaidOutPages.Count)]);
    }
}
