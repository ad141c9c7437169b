namespace Allalin.UI.Previews;

/// <summary>
/// One positioned element on a slide.
/// </summary>
/// <remarks>
/// It carries either text laid out as <see cref="PreviewBlock"/>s or a picture, but
/// never both: <c>Picture</c> is set for a picture element and the rendering runs are
/// empty, and <c>Picture</c> is null for a text element. Giving every element the same
/// shape lets one renderer draw them all and one layout type describe them all, rather
/// than splitting a slide into a pictures list and a text list that have to be zipped
/// back together when drawing.
/// </remarks>
/// <param name="X">Where the element's left edge is, in English Metric Units.</param>
/// <param name="Y">Where its top edge is, in English Metric Units.</param>
/// <param name="Width">How wide it is, in English Metric Units.</param>
/// <param name="Height">How tall it is, in English Metric Units.</param>
/// <param name="Blocks">Its text, laid out, and empty for a picture element.</param>
/// <param name="Picture">
/// Its picture's encoded bytes, or <see langword="null"/> for a text element.
/// While it is set the picture alone is drawn.
/// </param>
public sealed record SlideElement(
    long X,
    long Y,
    long Width,
    long Height,
    IReadOnlyList<PreviewBlock> Blocks,
    byte[]? Picture = null);
