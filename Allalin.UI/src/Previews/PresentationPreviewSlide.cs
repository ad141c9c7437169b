namespace Allalin.UI.Previews;

/// <summary>
/// One slide: its elements in the order they are drawn, so a picture can sit behind
/// the text in front of it.
/// </summary>
/// <param name="Number">The slide's place in the deck.</param>
/// <param name="Title">The slide's own title, or <see langword="null"/> if the deck names its slides no further.</param>
/// <param name="Elements">The slide's elements, drawn in order.</param>
public sealed record PresentationPreviewSlide(
    int Number,
    string? Title,
    IReadOnlyList<SlideElement> Elements);
