using Allalin.UI.Localization;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A PowerPoint presentation as the cards of its slides, one page per slide.
/// Like a document, a deck's memory is the slides of the page being looked
/// at; the reading surface lives in the body template.
/// </summary>
public sealed class PresentationPreviewViewModel : PagedPreviewViewModel
{
    readonly PresentationPreviewContent _content;

    /// <summary>Width of a slide card in device-independent pixels.</summary>
    public const double CanvasWidth = 640;

    /// <summary>The preview's name, as the list of slides announces it.</summary>
    public static string PresentationPreviewName => Localized.Of("Presentation preview");

    public PresentationPreviewViewModel(PresentationPreviewContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _content = content;
        // Pages are laid once here, since no layout change has yet been raised to trigger
        // OnLayoutChanged.
        Lay();
    }

    /// <summary>Height of a slide card, at the deck's own proportions.</summary>
    public double CanvasHeight =>
        CanvasWidth * _content.SlideHeight / Math.Max(1L, _content.SlideWidth);

    /// <summary>The slide cards the view lays side by side, the visible pages.</summary>
    public IReadOnlyList<SlideCard> Slides => [.. Items.Cast<SlideCard>()];

    /// <summary>
    /// The page number and count come from the paging base, with one page per slide.
    /// </summary>
    public override string PageText => Localized.Format("Slide {0} of {1}", PageNumber, PageCount);

    public override string FirstPageName => Localized.Of("First slide");

    public override string PreviousPageName => Localized.Of("Previous slide");

    public override string NextPageName => Localized.Of("Next slide");

    public override string LastPageName => Localized.Of("Last slide");

    public override string ItemsName => PresentationPreviewName;

    /// <summary>
    /// A new display width invalidates every card's rendered size, so the whole deck is laid again.
    /// </summary>
    protected override void OnLayoutChanged() => Lay();

    void Lay()
    {
        var count = _content.Slides.Count;
        // Zoom as a ratio of the shown width to the card width, so a 960-wide display scales by
        // 1.5 and a 640 by 1.
        var scale = DisplayWidth / CanvasWidth;
        // A scale from the deck's own units to card pixels: a deck 12192000 units wide on the
        // 640-wide card gives about 0.0000525 per unit. The max of one keeps a zero-width deck
        // from dividing by zero.
        var unitsPerEmu = CanvasWidth / Math.Max(1L, _content.SlideWidth);
        // Every slide is rebuilt as a fresh card on each layout change, because the display width
        // and height baked into each card go stale once the zoom moves.
        SetPages(
            [.. _content.Slides.Select(slide => (object)new SlideCard(
                slide.Number, Localized.Format("Slide {0} of {1}", slide.Number, count), slide.Title,
                slide.Elements, CanvasWidth, CanvasHeight, unitsPerEmu, DisplayWidth, CanvasHeight * scale))],
            [.. Enumerable.Range(0, count)]);
    }
}

/// <summary>
/// One slide laid out for its card: the rendered size of every element already
/// worked out, so the view and the canvas do no geometry.
/// </summary>
/// <remarks>
/// A slide renders as vectors, not pixels, so the zoom applies here, where the
/// slide's geometry is known, rather than as a blown-up bitmap.
/// </remarks>
public sealed record SlideCard(
    int Number,
    string Label,
    string? Title,
    IReadOnlyList<SlideElement> Elements,
    double CanvasWidth,
    double CanvasHeight,
    double UnitsPerEmu,
    double DisplayWidth,
    double DisplayHeight);
