namespace Allalin.UI.Previews;

/// <summary>
/// A presentation's slides, each laid out as its own page.
/// </summary>
/// <remarks>
/// Every slide is a page of its own rather than the whole deck being one long page,
/// because a deck's slides are the thing that gives it its shape and a wall of them is
/// not how anyone reads one. The slides share one size, which every slide is drawn into.
/// </remarks>
/// <param name="Slides">The slides, in order.</param>
/// <param name="SlideWidth">The width every slide is drawn at, in English Metric Units.</param>
/// <param name="SlideHeight">The height every slide is drawn at, in English Metric Units.</param>
public sealed record PresentationPreviewContent(
    IReadOnlyList<PresentationPreviewSlide> Slides,
    long SlideWidth,
    long SlideHeight) : FilePreviewContent;
