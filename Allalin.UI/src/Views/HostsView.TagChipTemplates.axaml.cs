/*
 * Builds in code the visual trees for a list of tags: a horizontally wrapping items panel, and one
 * read-only chip per item whose text and tooltip both bind to the item itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Allalin.UI.Views;

public partial class HostsView : UserControl
{
    private partial class TagChipTemplates
    {
        /// <summary>
        /// Items panel: a horizontally wrapping panel.
        /// </summary>
        public static object BuildTagsPanel(IServiceProvider services)
        {
            var panel = new WrapPanel();
            // Setting orientation at template priority, not as a local value, lets a locally set
            // value on the panel still override it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Read-only tag chip showing the bound item, trimmed, with the
        /// full text as its tooltip.
        /// </summary>
        public static object BuildTagChip(IServiceProvider services)
        {
            var chip = new Border();
            chip.Classes.Add("tagChip");
            chip.Classes.Add("readOnly");
            chip.Margin = new Thickness(0, 0, 6, 4);

            var label = new TextBlock();
            chip.Child = label;
            label.Classes.Add("caption");
            // A path-less Binding binds to the DataContext, which is the tag item itself.
            label.Bind(TextBlock.TextProperty, new Binding());
            label.MaxWidth = 160;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip binds to the same untrimmed value, so it shows the full tag when the
            // text is cut off.
            label.Bind(ToolTip.TipProperty, new Binding());

            return chip;
        }
    }
}
