using System;

namespace Allalin.UI.Previews;

/// <summary>What kind of run a preview block is.</summary>
public enum PreviewBlockKind
{
    /// <summary>
    /// Paragraph is zero, the kind a block has unless set.
    /// </summary>
    Paragraph = 0,
    Heading,
    ListItem,
    Code,
    Quote,
    Table,
    Rule,
    PageBreak
}

/// <summary>How a span of preview text is styled; the styles combine.</summary>
[Flags]
public enum PreviewSpanStyle
{
    /// <summary>
    /// Each style is its own bit, so styles combine with bitwise OR.
    /// </summary>
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikethrough = 8,
    Code = 16,
    Link = 32
}
