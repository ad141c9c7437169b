namespace Allalin.UI.ViewModels;

using System.Globalization;
using Allalin.UI.Localization;
using Allalin.UI.Previews;

/// <summary>A text file's preview: its lines, numbered.</summary>
public sealed class TextPreviewViewModel : FilePreviewViewModel
{
    public TextPreviewViewModel(TextPreviewContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Numbering starts at 1: the line at index 0 gets LineNumber 1.
        Lines = [.. content.Lines.Select((text, index) => new TextPreviewLine(index + 1, text))];
    }

    public static string TextPreviewName => Localized.Of("Text preview");

    public IReadOnlyList<TextPreviewLine> Lines { get; }
}

/// <summary>One line of a text preview.</summary>
public sealed record TextPreviewLine(int LineNumber, string Text)
{
    /// <summary>
    /// The number is formatted in the current culture, so digits follow the person's locale.
    /// </summary>
    public string LineNumberText => LineNumber.ToString(CultureInfo.CurrentCulture);
}
