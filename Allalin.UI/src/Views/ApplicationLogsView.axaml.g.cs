namespace Allalin.UI.Views;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
public partial class ApplicationLogsView : 
    global::Avalonia.Controls.UserControl
{
    private static class LogItemTemplates
    {
        public static Control BuildSourceText()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Source"));
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }
        public static Control BuildMessageText()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Message"));
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }
        public static Control BuildLevelText()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Level"));
            return textBlock;
        }
        public static Control BuildTimestampText()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
            return textBlock;
        }
        public static Control BuildItemsPanel()
        {
            return new VirtualizingStackPanel();
        }
    }
}
