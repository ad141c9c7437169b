namespace Allalin.UI.Previews;

/// <summary>One text run of a rendered page.</summary>
public sealed record PreviewSpan(string Text, PreviewSpanStyle Style = PreviewSpanStyle.None);

public static class PreviewSpans
{
    /// <summary>Extends the previous run when it carries the same style instead
    /// of opening a new one.</summary>
    public static void Append(List<PreviewSpan> spans, string text, PreviewSpanStyle style)
    {
        ArgumentNullException.ThrowIfNull(spans);
        // Null or empty text adds nothing, so no empty run is ever created.
        if (string.IsNullOrEmpty(text)) return;
        // Runs are immutable records, so the last run is replaced with a joined copy.
        if (spans.Count > 0 && spans[^1].Style == style)
            spans[^1] = spans[^1] with { Text = spans[^1].Text + text };
        else
            spans.Add(new PreviewSpan(text, style));
    }
}
