using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private StackPanel BuildConnectionPickerPanel(INameScope nameScope)
    {
        var root = new StackPanel
        {
            Spacing = 1
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(10, 8, 10, 4)
        };
        root.Children.Add(header);

        var workspaceIcon = new PathIcon
        {
            Data = StorageIconGeometry.WorkspaceFolder,
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource observable keeps the icon brush in step when the theme's resources change,
        // where a one-time lookup would keep the old brush.
        workspaceIcon.Bind(
            TemplatedControl.ForegroundProperty,
            workspaceIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        header.Children.Add(workspaceIcon);

        var workspaceHeader = new TextBlock
        {
            Name = "ConnectionPickerWorkspaceHeader",
            MaxWidth = 260,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Registering in the caller's name scope lets code find this header by name even though it
        // is built in code rather than loaded from XAML.
        nameScope.Register("ConnectionPickerWorkspaceHeader", workspaceHeader);
        workspaceHeader.Classes.Add("label");
        workspaceHeader.Classes.Add("muted");
        workspaceHeader.Bind(TextBlock.TextProperty, new Binding("WorkspaceHeader"));
        // The tooltip binds the same WorkspaceHeader path as the text, so the full name stays
        // readable when MaxWidth 260 trims the visible text with an ellipsis.
        workspaceHeader.Bind(ToolTip.TipProperty, new Binding("WorkspaceHeader"));
        header.Children.Add(workspaceHeader);

        // Each ConnectionPickerEntry is turned into its own control by
        // BuildConnectionPickerEntryTemplate; items of another type do not match this template.
        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ConnectionPickerEntry>(
                (entry, scope) => BuildConnectionPickerEntryTemplate(entry, scope))
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConnectionPickerEntries"));
        root.Children.Add(entries);

        return root;
    }
}
