using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Allalin.UI.Views;

public partial class HostsView
{
    /// <summary>Lays tag chips out left to right, wrapping onto further lines; both tag lists use it.</summary>
    private static readonly FuncTemplate<Panel?> TagChipsPanel =
        new(() => new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal });

    /// <summary>Compact read-only chips, one per tag.</summary>
    private static readonly FuncDataTemplate<string> CompactTagTemplate = new((tag, _) => CompactReadOnly(tag));

    /// <summary>Read-only chips, one per tag.</summary>
    private static readonly FuncDataTemplate<string> TagTemplate = new((tag, _) => ReadOnly(tag));

    /// <summary>Read-only tag chip, narrower and closer set than <see cref="ReadOnly"/>.</summary>
    private static Border CompactReadOnly(string tag)
    {
        var border = new Border { Classes = { "tagChip", "readOnly" }, Margin = new Avalonia.Thickness(0, 1, 4, 1) };
        // The 100-unit width cap keeps one long tag from widening the compact row; the ellipsis
        // shows it was cut.
        var label = new TextBlock { Text = tag, Classes = { "caption" }, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 100 };
        // The tooltip carries the full text, since trimming can hide most of a long tag.
        ToolTip.SetTip(label, tag);
        border.Child = label;
        return border;
    }

    /// <summary>Read-only tag chip.</summary>
    private static Border ReadOnly(string tag)
    {
        // Tag *text* is user data, not a resource lookup key, so it cannot be localized.
        var border = new Border { Classes = { "tagChip", "readOnly" }, Margin = new Avalonia.Thickness(0, 2, 6, 2) };
        // Same as the compact chip but wider (160) with more margin, so it trims less often.
        var label = new TextBlock { Text = tag, Classes = { "caption" }, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 160 };
        ToolTip.SetTip(label, tag);
        border.Child = label;
        return border;
    }
}
