/*
 * Builds, in code, the visual tree for one settings row that offers an action: a border around a
 * two-column grid, with title, subtitle and description stacked on the left and a button on the
 * right. Every shown value and the button's command are bound by property name, so the row
 * displays whatever object becomes its data context.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Security;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace Allalin.UI.Views;

public partial class SettingsWindow : Window
{
    private partial class RowTemplates
    {
        public static object BuildActionRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(18.0, 12.0, 18.0, 12.0),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0)
            };
            // Bound through a resource observable, so the brush follows the resource if it changes
            // rather than being read once.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AllalinCardBorderBrush"));

            // The star column gives the text all width the button leaves; the Auto column sizes to
            // the button's content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12.0
            };
            grid.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
            border.Child = grid;

            var textPanel = new StackPanel
            {
                Spacing = 2.0
            };
            grid.Children.Add(textPanel);

            // Long titles are cut with an ellipsis, so the same title is also bound as tooltip to
            // keep the full text reachable.
            var titleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleText.Classes.Add("mono");
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(ToolTip.TipProperty, new Binding("Title"));
            textPanel.Children.Add(titleText);

            var subtitleText = new SelectableTextBlock();
            subtitleText.Classes.Add("monoSmall");
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            textPanel.Children.Add(subtitleText);

            var descriptionText = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            descriptionText.Classes.Add("monoSmall");
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            textPanel.Children.Add(descriptionText);

            var actionButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the Auto column; the text panel stays in default column 0.
            Grid.SetColumn(actionButton, 1);
            actionButton.Classes.Add("outlined");
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            actionButton.Bind(Button.CommandProperty, new Binding("ActionCommand"));
            actionButton.Bind(AutomationProperties.NameProperty, new Binding("ActionAutomationName"));
            grid.Children.Add(actionButton);

            // The border is returned as the row's root.
            return border;
        }
    }
}
