/*
 * Builds three small control trees for the settings window in code: a theme card, a color swatch
 * and a name label, plus a plain horizontal wrap panel. None of them sets a DataContext. Their
 * bindings name properties such as Name, Background, Foreground, Summary, Color and DisplayName,
 * and resolve against whatever data object each control is given. Brushes and icons come from
 * resource observables, so they follow changes to those resources. The methods are static and
 * share no state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Allalin.UI.Services;

namespace Allalin.UI.Views;

public partial class SettingsWindow : Window
{
    private static Control BuildThemeCard()
    {
        // The fixed width keeps a long theme name from widening the card; the title and hint are
        // trimmed with an ellipsis instead.
        var card = new Border { Width = 182 };
        card.Classes.Add("card");
        card.Classes.Add("compact");

        var stack = new StackPanel { Spacing = 8 };
        card.Child = stack;

        // The star column gives the title all the width the Auto column leaves after sizing to the
        // selection mark.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        stack.Children.Add(header);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip repeats the name so a trimmed title can still be read in full.
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        header.Children.Add(title);

        var mark = new Border();
        Grid.SetColumn(mark, 1);
        mark.Classes.Add("selectedMark");
        var check = new LineIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Binding to the resource observable, rather than a one-time lookup, updates the icon when
        // the resource is replaced.
        check.Bind(LineIcon.DataProperty, check.GetResourceObservable("SettingsCheckIcon"));
        mark.Child = check;
        header.Children.Add(mark);

        var preview = new TerminalColorPreview
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            BorderThickness = new Thickness(1),
        };
        preview.Bind(TerminalColorPreview.ChosenBackgroundProperty, new Binding("Background"));
        preview.Bind(TerminalColorPreview.ChosenForegroundProperty, new Binding("Foreground"));
        preview.Bind(Border.BorderBrushProperty, preview.GetResourceObservable("AllalinCardBorderBrush"));
        // The sample text is fixed; only the bound colors vary from one item to the next.
        var sample = new TextBlock { Text = "~ $ ls" };
        sample.Classes.Add("monoSmall");
        preview.Child = sample;
        stack.Children.Add(preview);

        var hint = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        hint.Classes.Add("monoSmall");
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Summary"));
        stack.Children.Add(hint);

        return card;
    }

    private static Panel BuildHorizontalWrapPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static Control BuildColorSwatch()
    {
        // A 24-pixel swatch plus 2 padding and 2 border on each side gives 32 pixels, and a radius
        // of 16 is half of that, so the ring is a circle.
        var ring = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(2),
        };
        ring.Classes.Add("swatchRing");

        var swatch = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
        };
        swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("AllalinCardBorderBrush"));
        swatch.Bind(ToolTip.TipProperty, new Binding("Name"));
        // Background needs an IBrush, so each bound Color is wrapped in a new SolidColorBrush.
        swatch.Bind(Border.BackgroundProperty, new Binding("Color")
        {
            Converter = new FuncValueConverter<Color, IBrush>(color => new SolidColorBrush(color)),
        });
        ring.Child = swatch;

        return ring;
    }

    private static Control BuildNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }
}
