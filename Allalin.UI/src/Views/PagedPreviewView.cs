using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// A paged preview: its pages, slides or sheets one under another, with buttons to move between them and
/// to zoom. A document is laid out into pages here, where its blocks can be measured with real layout.
/// </summary>
public sealed class PagedPreviewView : UserControl
{
    /// <summary>The body text size a document is laid out at.</summary>
    internal const double BodyFontSize = 14;

    private readonly ListBox _items;
    private readonly Panel _measureHost;
    private PagedPreviewViewModel? _preview;
    /// <summary>
    /// Cancels the pending layout of the current document. It is replaced on every DataContext
    /// change.
    /// </summary>
    private CancellationTokenSource? _layout;

    public PagedPreviewView()
    {
        var pages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        pages.Children.Add(CommandButton("⏮", "FirstPageCommand", "FirstPageName"));
        pages.Children.Add(CommandButton("◀", "PreviousPageCommand", "PreviousPageName"));
        pages.Children.Add(Bound(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "PageText"));
        pages.Children.Add(CommandButton("▶", "NextPageCommand", "NextPageName"));
        pages.Children.Add(CommandButton("⏭", "LastPageCommand", "LastPageName"));

        var zoom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        zoom.Children.Add(CommandButton("−", "ZoomOutCommand", "ZoomOutName"));
        zoom.Children.Add(Bound(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "ZoomText"));
        zoom.Children.Add(CommandButton("+", "ZoomInCommand", "ZoomInName"));
        zoom.Children.Add(Bound(CommandButton("↔", "FitToWidthCommand", "FitToWidthName"), IsVisibleProperty, "SupportsZoom"));
        Bound(zoom, IsVisibleProperty, "SupportsZoom");

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(zoom, Dock.Right);
        toolbar.Children.Add(zoom);
        toolbar.Children.Add(pages);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("caption");
        Bound(status, TextBlock.TextProperty, "StatusText");
        Bound(status, IsVisibleProperty, "HasStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        _items = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<object>((item, _) => Build(item), supportsRecycling: false),
        };
        Bound(_items, ItemsControl.ItemsSourceProperty, "Items");
        Bound(_items, AutomationProperties.NameProperty, "ItemsName");
        // Passes the list width to the view model so page display sizes can follow the visible
        // width.
        _items.SizeChanged += (_, _) => _preview?.SetAvailableWidth(_items.Bounds.Width);
        // The ListBox's inner ScrollViewer raises ScrollChanged, and it bubbles up to this
        // handler.
        _items.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => ReportVisibleItem());

        // Blocks are measured in here: attached to the tree so styles and fonts apply, never seen.
        _measureHost = new Panel { Opacity = 0, IsHitTestVisible = false, ClipToBounds = true, Height = 0 };

        var body = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Top);
        // Docked at the bottom with zero height, so the measuring panel takes no space from the
        // list.
        DockPanel.SetDock(_measureHost, Dock.Bottom);
        body.Children.Add(toolbar);
        body.Children.Add(status);
        body.Children.Add(_measureHost);
        // Added last, so the DockPanel gives the list all the remaining space.
        body.Children.Add(_items);
        Content = body;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_preview is not null)
        {
            // Unsubscribes so the old preview can no longer scroll this list.
            _preview.PageRequested -= OnPageRequested;
        }

        // Stops the previous document's layout, so it does not keep measuring into the shared
        // panel while the new one starts.
        _layout?.Cancel();
        _layout = null;
        _preview = DataContext as PagedPreviewViewModel;
        if (_preview is null)
        {
            return;
        }

        _preview.PageRequested += OnPageRequested;
        // A document is laid out only once. A preview that has already been paginated is shown as
        // it is.
        if (_preview is PagedDocumentPreviewViewModel { HasBeenLaidOut: false } document)
        {
            // Captured in a local, so the posted callback keeps this token even if _layout is
            // later replaced.
            var layout = _layout = new CancellationTokenSource();
            // Laid out once the view is in the tree, so the measuring panel has styles and fonts.
            Dispatcher.UIThread.Post(() => _ = LayOutAsync(document, layout.Token), DispatcherPriority.Loaded);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Only a DataContext change schedules layout again, so re-attaching the view does not
        // restart a layout cancelled here.
        _layout?.Cancel();
    }

    private async Task LayOutAsync(PagedDocumentPreviewViewModel document, CancellationToken cancellationToken)
    {
        try
        {
            await DocumentPaginator.PaginateAsync(document, _measureHost, BodyFontSize, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The preview was closed or replaced while its pages were still being laid out.
        }
    }

    private void OnPageRequested(object? sender, int itemIndex) => _items.ScrollIntoView(itemIndex);

    /// <summary>Tells the preview which page is at the top of the list, so the page count follows scrolling.</summary>
    private void ReportVisibleItem()
    {
        if (_preview is null || _items.Scroll is not ScrollViewer scroller)
        {
            return;
        }

        // Within 1 pixel of the bottom counts as the end, because the last pages may never reach
        // the top. Example: offset 900 plus viewport 600 is 1500, and extent 1500.5 minus 1 is
        // 1499.5, so this is the end.
        if (scroller.Offset.Y + scroller.Viewport.Height >= scroller.Extent.Height - 1)
        {
            _preview.ReportScrolledToEnd();
            return;
        }

        // Takes the highest realized container whose bottom edge is below the list's top. Example:
        // top -50 with height 40 ends at -10 and is skipped. Top -50 with height 80 ends at 30 and
        // is chosen.
        var top = _items.GetRealizedContainers()
            .Select(container => (Container: container, Top: container.TranslatePoint(default, _items)?.Y))
            .Where(found => found.Top is not null && found.Top + found.Container.Bounds.Height > 0)
            .OrderBy(found => found.Top)
            .Select(found => found.Container)
            .FirstOrDefault();
        // Null when no container is realized or none is visible. The reported page is then left as
        // it was.
        if (top is not null)
        {
            _preview.ReportVisibleItem(_items.IndexFromContainer(top));
        }
    }

    /// <summary>
    /// Unknown item types fall back to their text, and a null item gives an empty TextBlock.
    /// </summary>
    private static Control Build(object? item) => item switch
    {
        DocumentPageCard card => PageOf(card),
        PdfPageSlot => new PdfPageView(),
        SlideCard => new SlideCanvas(),
        SheetTitleItem title => Heading(title.Label + ": " + title.Name),
        SheetEmptyItem empty => new TextBlock { Text = empty.Text, TextWrapping = TextWrapping.Wrap },
        SheetRowItem row => RowOf(row),
        _ => new TextBlock { Text = item?.ToString() },
    };

    /// <summary>One page: paper of the document's size, scaled to the width it is shown at.</summary>
    private static Control PageOf(DocumentPageCard card)
    {
        var content = new StackPanel();
        foreach (var block in card.Blocks)
        {
            content.Children.Add(new PreviewBlockPresenter { Block = block });
        }

        var paper = new Border
        {
            Width = card.PaperWidth,
            Height = card.PaperHeight,
            Padding = card.PaperMargins,
            Child = content,
        };
        // A dynamic resource, so the paper colour follows theme changes.
        paper[!Border.BackgroundProperty] = new DynamicResourceExtension("SystemControlBackgroundAltHighBrush");

        var page = new Border
        {
            Width = card.DisplayWidth,
            Height = card.DisplayHeight,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = paper },
        };
        page[!Border.BorderBrushProperty] = new DynamicResourceExtension("SystemControlForegroundBaseLowBrush");
        AutomationProperties.SetName(page, card.Label);
        return page;
    }

    private static Control RowOf(SheetRowItem row)
    {
        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        // The row label column uses the minimum column width so the labels line up on every row.
        cells.Children.Add(new TextBlock { Text = row.RowLabel, Width = SpreadsheetPreviewViewModel.MinimumColumnWidth, Classes = { "caption" } });
        foreach (var cell in row.Cells)
        {
            cells.Children.Add(new TextBlock
            {
                Text = cell.Text,
                Width = cell.Width,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = row.IsHeading ? FontWeight.SemiBold : FontWeight.Normal,
            });
        }

        return cells;
    }

    private static TextBlock Heading(string text)
    {
        var heading = new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 4) };
        heading.Classes.Add("h3");
        return heading;
    }

    private static Button CommandButton(string glyph, string command, string name)
    {
        var button = new Button { Content = glyph };
        Bound(button, Button.CommandProperty, command);
        Bound(button, AutomationProperties.NameProperty, name);
        Bound(button, ToolTip.TipProperty, name);
        return button;
    }

    /// <summary>
    /// Returns the control so the call can be nested inline when adding children.
    /// </summary>
    private static T Bound<T>(T control, AvaloniaProperty property, string path) where T : Control
    {
        control.Bind(property, new Binding(path));
        return control;
    }
}
