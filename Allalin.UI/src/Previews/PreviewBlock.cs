namespace Allalin.UI.Previews;

/// <summary>One block of a rendered page.</summary>
public sealed record PreviewBlock(
    PreviewBlockKind Kind,
    IReadOnlyList<PreviewSpan> Spans,
    int Level = 0,
    string? Marker = null,
    IReadOnlyList<IReadOnlyList<string>>? Rows = null)
{
    /// <summary>A forced page turn.</summary>
    public static PreviewBlock PageBreak { get; } =
        new(PreviewBlockKind.PageBreak, Array.Empty<PreviewSpan>());

    /// <summary>A paragraph of one unstyled run.</summary>
    public static PreviewBlock Paragraph(string text) =>
        new(PreviewBlockKind.Paragraph, new[] { new PreviewSpan(text) });

    /// <summary>A table of rows of cell text.</summary>
    public static PreviewBlock Table(IReadOnlyList<IReadOnlyList<string>> rows) =>
        new(PreviewBlockKind.Table, Array.Empty<PreviewSpan>(), Rows: rows);

    /// <summary>
    /// Tables and page breaks have no runs, so their plain text is empty. A table's cell text is
    /// held in Rows.
    /// </summary>
    public string PlainText => string.Concat(Spans.Select(span => span.Text));
}
