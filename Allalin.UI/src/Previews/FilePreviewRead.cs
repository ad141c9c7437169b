namespace Allalin.UI.Previews;

/// <summary>
/// What a preview worker hands back to the UI thread: the content, and the note that
/// makes explaining a truncated or unsupported preview visible.
/// </summary>
/// <param name="Content">
/// What to draw, or <see langword="null"/> when there is nothing to draw and
/// <paramref name="Note"/> says why.
/// </param>
/// <param name="Note">What the preview cost, or its failure; <see langword="null"/> for a clean read.</param>
public sealed record FilePreviewRead(FilePreviewContent? Content, string? Note)
{
    /// <summary>A read of <paramref name="content"/>, with an optional note.</summary>
    public static FilePreviewRead Of(FilePreviewContent content, string? note = null) => new(content, note);

    /// <summary>Nothing to draw, and why.</summary>
    public static FilePreviewRead None(string note) => new(null, note);
}
