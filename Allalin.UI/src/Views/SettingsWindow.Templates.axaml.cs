/*
 * Builds, in code, the Avalonia controls the settings window uses as templates: a rounded card
 * border, the navigation rail panel, text blocks bound to Title, DisplayName, Label or Name, an
 * accent option with a colour swatch, and a horizontal wrap panel. Each factory returns a new,
 * unparented control, so its bindings resolve against whatever DataContext it inherits once placed
 * in an item or container. Theme brushes come through GetResourceObservable, so they resolve when
 * the control joins a tree holding that resource and follow later resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Allalin.UI.Views;

public partial class SettingsWindow : Window
{
    private partial class SettingsTemplates
    {
        public static Border CreateCardBorder()
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(2)
            };
            // Bound rather than assigned once, because a detached border cannot find theme
            // resources until it is attached.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SystemControlForegroundBaseHighBrush"));
            return border;
        }

        public static StackPanel CreateRailPanel()
        {
            var panel = new StackPanel();
            panel.Classes.Add("settingsRail");
            // Template priority sits below local values, so a Spacing set directly on the panel
            // later replaces this 2.
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            panel.Bind(Panel.BackgroundProperty, panel.GetResourceObservable("AllalinSidebarBackgroundBrush"));
            return panel;
        }

        public static TextBlock CreateRailItemText()
        {
            var text = new TextBlock();
            // The path resolves against the inherited DataContext, typically the list item;
            // without a Title property the binding fails and the text stays unset.
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        }

        public static TextBlock CreateDisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        public static TextBlock CreateSelectedDisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        public static StackPanel CreateAccentOption()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            // A radius of 7 is half the 14-unit width and height, so the swatch draws as a circle.
            var swatch = new Border
            {
                Name = "AccentSwatch",
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                VerticalAlignment = VerticalAlignment.Center
            };
            // When HasSwatch is false only the swatch is hidden; the label below still shows the
            // option's name.
            swatch.Bind(Visual.IsVisibleProperty, new Binding("HasSwatch"));
            swatch.BorderThickness = new Thickness(1);
            swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
            var swatchBrush = new SolidColorBrush();
            // The swatch is the source, so "SwatchColor" resolves against the swatch's data
            // context; the brush alone has no DataContext to bind through.
            swatchBrush.Bind(SolidColorBrush.ColorProperty, new Binding("DataContext.SwatchColor") { Source = swatch });
            // Each call makes its own brush, so every option's swatch tracks its own item's
            // colour.
            swatch.Background = swatchBrush;
            panel.Children.Add(swatch);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            label.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(label);

            return panel;
        }

        public static TextBlock CreateLabelText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return text;
        }

        public static TextBlock CreateSelectedLabelText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return text;
        }

        public static TextBlock CreateTrimmedNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Long names end in an ellipsis when the width is limited, unlike the untrimmed Name
            // text blocks below.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static TextBlock CreateNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static TextBlock CreateSelectedNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static WrapPanel CreateWrapPanel()
        {
            var panel = new WrapPanel();
            // Set at Template priority, as with the rail spacing, so a local value can override
            // the orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
