using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.Previews;

namespace Allalin.UI.Views;

/// <summary>Renders one <see cref="PreviewBlock"/> as native Avalonia controls.</summary>
/// <remarks>
/// Every block carries its text in plain inline runs or as plain control
/// properties, never as markup.
/// </remarks>
public sealed class PreviewBlockPresenter : Decorator
{
    /// <summary>The most table rows the preview draws; laying out an unbounded grid
    /// can hang the window.</summary>
    public const int MaximumTableRows = 500;

    /// <summary>The most table columns the preview draws, for the same reason.</summary>
    public const int MaximumTableColumns = 32;

    /// <summary>The indent one <see cref="PreviewBlock.Level"/> step adds.</summary>
    public const double IndentPerLevel = 18;

    /// <summary>
    /// The block to render. Changing it rebuilds the presenter's child.
    /// </summary>
    public static readonly StyledProperty<PreviewBlock?> BlockProperty =
        AvaloniaProperty.Register<PreviewBlockPresenter, PreviewBlock?>(nameof(Block));

    /// <summary>
    /// Rebuilds the whole child on each change of Block; setting it to null or to a page break
    /// leaves no child at all.
    /// </summary>
    static PreviewBlockPresenter()
        => BlockProperty.Changed.AddClassHandler<PreviewBlockPresenter>((presenter, _) =>
            presenter.Child = Build(presenter.Block));

    /// <summary>The block to render.</summary>
    public PreviewBlock? Block
    {
        get => GetValue(BlockProperty);
        set => SetValue(BlockProperty, value);
    }

    /// <summary>Builds the control one block renders as.</summary>
    internal static Control? Build(PreviewBlock? block) => block?.Kind switch
    {
        PreviewBlockKind.Heading => Text(block.Spans, $"h{(block.Level is 1 ? 1 : block.Level is 2 ? 2 : 3)}",
            new Thickness(0, block.Level <= 2 ? 10 : 6, 0, 2)),
        PreviewBlockKind.ListItem => ListItem(block),
        PreviewBlockKind.Quote => Quote(block),
        PreviewBlockKind.Code => Code(block),
        PreviewBlockKind.Table => Table(block.Rows ?? Array.Empty<IReadOnlyList<string>>()),
        PreviewBlockKind.Rule => Rule(),
        PreviewBlockKind.PageBreak => null,
        null => null,
        _ => Text(block.Spans, "body", new Thickness(block.Level * IndentPerLevel, 2, 0, 4)),
    };

    /// <summary>A block of wrapping text, one styled run per span.</summary>
    private static SelectableTextBlock Text(IReadOnlyList<PreviewSpan> spans, string typeClass, Thickness margin)
    {
        var block = new SelectableTextBlock { Margin = margin, TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        block.Classes.Add(typeClass);
        foreach (PreviewSpan span in spans)
        {
            block.Inlines.Add(Inline(span));
        }
        return block;
    }

    /// <summary>One styled run. The fonts resolve through the app resources, so a
    /// light and a dark theme both keep them readable; no literal colour is used.</summary>
    private static Inline Inline(PreviewSpan span)
    {
        var run = new Run(span.Text);
        if (span.Style.HasFlag(PreviewSpanStyle.Code))
        {
            run.Bind(TextElement.FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TypeFontFamilyMono"));
            run.Bind(TextElement.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
        }
        if (span.Style.HasFlag(PreviewSpanStyle.Link))
        {
            run.Bind(TextElement.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundAccentBrush"));
        }

        var decorations = new TextDecorationCollection();
        // A link is always underlined as well as accented, so it stays visible if the accent brush
        // is close to the text colour.
        if (span.Style.HasFlag(PreviewSpanStyle.Underline) || span.Style.HasFlag(PreviewSpanStyle.Link))
        {
            decorations.AddRange(TextDecorations.Underline);
        }
        if (span.Style.HasFlag(PreviewSpanStyle.Strikethrough))
        {
            decorations.AddRange(TextDecorations.Strikethrough);
        }
        // Decorations are assigned only when there is at least one, so an undecorated run keeps
        // any decorations it inherits.
        if (decorations.Count > 0)
        {
            run.TextDecorations = decorations;
        }

        // Italic wraps the run before Bold wraps that, so a bold italic span nests as Bold
        // containing Italic containing the run.
        Inline result = run;
        if (span.Style.HasFlag(PreviewSpanStyle.Italic))
        {
            result = new Italic { Inlines = { result } };
        }
        if (span.Style.HasFlag(PreviewSpanStyle.Bold))
        {
            result = new Bold { Inlines = { result } };
        }
        return result;
    }

    /// <summary>A list item: its marker and its text, on one row.</summary>
    private static Control ListItem(PreviewBlock block)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Margin = new Thickness(block.Level * IndentPerLevel, 1, 0, 1),
        };
        // A block with no marker gets a bullet; MinWidth keeps short markers aligned with wider
        // ones such as numbers.
        var marker = new TextBlock { Text = block.Marker ?? "•", MinWidth = 14 };
        marker.Classes.Add("body");
        // The body's own margin is zero because the grid already carries the indent.
        SelectableTextBlock body = Text(block.Spans, "body", default);
        Grid.SetColumn(body, 1);
        grid.Children.Add(marker);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>A block quote: its text behind a rule and a muted foreground.</summary>
    private static Control Quote(PreviewBlock block)
    {
        var container = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 2, 0, 2),
            Margin = new Thickness(block.Level * IndentPerLevel, 2, 0, 4),
            Child = Text(block.Spans, "body", default),
        };
        container.Bind(Border.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));
        // The muted foreground is set on the border and reaches the quoted text through
        // inheritance, so the text block itself carries no colour.
        container.Bind(TextElement.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
        return container;
    }

    /// <summary>A fenced block: monospaced, on a contrasting panel, never re-indented.</summary>
    private static Control Code(PreviewBlock block)
    {
        // The code block takes PlainText, not spans, so inline styles inside a fenced block are
        // never shown.
        var text = new SelectableTextBlock { Text = block.PlainText, TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("mono");
        var container = new Border
        {
            Padding = new Thickness(8, 6),
            Margin = new Thickness(block.Level * IndentPerLevel, 2, 0, 6),
            CornerRadius = new CornerRadius(4),
            Child = text,
        };
        container.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
        return container;
    }

    /// <summary>A grid of text cells, first row shaded as the header.</summary>
    private static Control Table(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Rows past MaximumTableRows are dropped before any layout work, so a huge table costs no
        // more than 500 rows of cells.
        var bounded = rows.Take(MaximumTableRows).ToList();
        // Width is the widest kept row, held between 1 and MaximumTableColumns; an empty table
        // still gets one column, and cells past column 32 are not drawn.
        var columns = Math.Clamp(bounded.Count == 0 ? 1 : bounded.Max(row => row.Count), 1, MaximumTableColumns);
        var grid = new Grid();
        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = 48 });
        }
        for (var row = 0; row < bounded.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var column = 0; column < columns; column++)
            {
                // Each cell draws only its right and bottom edges; the frame supplies the top and
                // left, so no edge is ever drawn twice.
                var cell = new Border
                {
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(6, 3),
                    Child = new SelectableTextBlock
                    {
                        Text = column < bounded[row].Count ? bounded[row][column] : string.Empty,
                        TextWrapping = TextWrapping.Wrap,
                    },
                };
                cell.Bind(Border.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));
                // Only the first row gets the shaded background, whatever its content, so a table
                // with one row shows only a header.
                if (row == 0)
                {
                    cell.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
                }
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }
        var frame = new Border
        {
            BorderThickness = new Thickness(1, 1, 0, 0),
            Margin = new Thickness(0, 4, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid,
        };
        frame.Bind(Border.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));
        return frame;
    }

    /// <summary>A horizontal rule: a one-pixel divider the full width.</summary>
    private static Control Rule()
    {
        var rule = new Border { Height = 1, Margin = new Thickness(0, 8) };
        rule.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlForegroundBaseLowBrush"));
        return rule;
    }
}
