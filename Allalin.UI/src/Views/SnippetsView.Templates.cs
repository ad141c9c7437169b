using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SnippetsView
{
    /// <summary>The page has no markup: <see cref="Populate"/> builds it.</summary>
    private void InitializeComponent() => Populate(null!, this);

    /// <summary>The card grid <see cref="Populate"/> registers.</summary>
    private ItemsControl SnippetGrid => this.FindControl<ItemsControl>("SnippetGrid")!;

    /// <summary>The panel a card's tags wrap in.</summary>
    private static Panel BuildTagsPanel() => new WrapPanel { ItemSpacing = 6, LineSpacing = 4 };

    /// <summary>One of a card's tags, its DataContext the tag itself.</summary>
    private static Control BuildTagChip()
    {
        var text = new TextBlock { Classes = { "caption" } };
        text.Bind(TextBlock.TextProperty, new Binding());
        return new Border { Classes = { "chip" }, Child = text };
    }

    /// <summary>The panels and chips the page's lists are drawn with.</summary>
    private static class ListTemplates
    {
        /// <summary>The category chips' panel.</summary>
        public static Panel BuildCategoryChipsPanel(IServiceProvider _) => new WrapPanel { ItemSpacing = 0, LineSpacing = 0 };

        /// <summary>A category chip.</summary>
        public static Control BuildCategoryChip(IServiceProvider _) => FilterChip("SelectCategoryCommand");

        /// <summary>A sort choice.</summary>
        public static Control BuildSortChoice(IServiceProvider _)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(SnippetSortChoice.Label)));
            return text;
        }

        /// <summary>The tag filters' panel.</summary>
        public static Panel BuildTagFiltersPanel(IServiceProvider _) => new WrapPanel { ItemSpacing = 0, LineSpacing = 0 };

        /// <summary>A tag filter.</summary>
        public static Control BuildTagFilter(IServiceProvider _) => FilterChip("ToggleTagCommand");

        /// <summary>The list layout's panel.</summary>
        public static Panel BuildListPanel(IServiceProvider _) => new StackPanel { Spacing = 8 };

        /// <summary>The grid layout's panel, whose columns follow its width.</summary>
        public static Panel BuildGridPanel(IServiceProvider _) => new CardGrid { Columns = 1, VerticalAlignment = VerticalAlignment.Top };

        /// <summary>A chip that selects its filter through the page's <paramref name="command"/>.</summary>
        private static Button FilterChip(string command)
        {
            var chip = new Button { Classes = { "filterChip" } };
            chip.BindClass("selected", new Binding("IsSelected"), null!);
            chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
            chip.Bind(Button.CommandProperty, ViewModelBinding(command));
            chip.Bind(Button.CommandParameterProperty, new Binding());
            chip.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            return chip;
        }
    }
}
