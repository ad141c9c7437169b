/*
 * Renders one slide card as a bordered control. When the data context becomes a SlideCard, it
 * sizes itself to the card's display size and builds a canvas at the card's own coordinate size.
 * That canvas is wrapped in a uniform Viewbox, which scales it to fit. Each element is placed at
 * its X and Y times UnitsPerEmu and drawn either as a stretched image or as a padded stack of
 * presented blocks. The built canvas is exposed as Surface.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// One slide/slice, absolutely positioned at its theme coordinates. The whole canvas sits in a
/// <see cref="Viewbox"/> that scales it to fit the pane, so a 1920×1080 slide always renders its
/// geometry exactly — the parser never deals in pixels.
/// </summary>
public sealed class SlideCanvas : Border
{
    public SlideCanvas()
    {
        BorderThickness = new Thickness(1);
        this[!BorderBrushProperty] = new DynamicResourceExtension("SystemControlForegroundBaseLowBrush");
    }

    internal Canvas? Surface { get; private set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other context, including null, drops the old canvas so that no stale slide stays
        // visible.
        if (DataContext is not SlideCard card)
        {
            Child = null;
            Surface = null;
            return;
        }

        Width = card.DisplayWidth;
        Height = card.DisplayHeight;
        AutomationProperties.SetName(this, card.Title is null ? card.Label : $"{card.Label}: {card.Title}");
        Surface = Build(card);
        Child = new Viewbox { Stretch = Stretch.Uniform, Child = Surface };
    }

    private static Canvas Build(SlideCard card)
    {
        // Clipping stops elements that overrun the card's canvas size from drawing outside it.
        var canvas = new Canvas { Width = card.CanvasWidth, Height = card.CanvasHeight, ClipToBounds = true };
        canvas[!Panel.BackgroundProperty] = new DynamicResourceExtension("SystemControlBackgroundAltHighBrush");
        foreach (var element in card.Elements)
        {
            // For example, Width 100 with UnitsPerEmu 2 gives 200, and a zero or negative product
            // is raised to 1.
            var width = Math.Max(1, element.Width * card.UnitsPerEmu);
            Control rendered;
            if (element.Picture is { } picture)
            {
                // Media scales into the canvas rather than sizing it, so the page keeps its shape.
                rendered = new Image
                {
                    Source = PreviewImageConverter.Instance.Convert(picture, typeof(IImage), null,
                        System.Globalization.CultureInfo.CurrentCulture) as IImage,
                    Stretch = Stretch.Fill,
                    Width = width,
                    Height = Math.Max(1, element.Height * card.UnitsPerEmu),
                };
            }
            else
            {
                var content = new StackPanel { Width = width, Margin = new Thickness(0) };
                foreach (var block in element.Blocks)
                {
                    var built = PreviewBlockPresenter.Build(block);
                    // Blocks for which the presenter returns null are skipped.
                    if (built is not null) content.Children.Add(built);
                }

                rendered = new Border
                {
                    Padding = new Thickness(6, 3),
                    Width = width,
                    Child = content,
                };
                // Takes off the 6-pixel padding on each side, so a width of 200 leaves 188 for the
                // content.
                content.Width = Math.Max(1, width - 12);
            }

            // Position uses the same scale as size, so X 10 at UnitsPerEmu 2 sits 20 units from
            // the left.
            Canvas.SetLeft(rendered, element.X * card.UnitsPerEmu);
            Canvas.SetTop(rendered, element.Y * card.UnitsPerEmu);
            canvas.Children.Add(rendered);
        }

        return canvas;
    }
}
