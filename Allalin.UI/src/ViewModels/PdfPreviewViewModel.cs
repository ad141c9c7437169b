using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>Previews a PDF page by page. Each page is laid out as a slot sized to the display width.</summary>
public sealed class PdfPreviewViewModel : PagedPreviewViewModel
{
    /// <summary>Pdfium reports page sizes in points; Avalonia lays out in pixels.</summary>
    private const double PixelsPerPoint = 96d / 72d;

    private readonly PdfPreviewDocument _document;
    private readonly ILogger _logger;
    private readonly double _widestPage;

    public PdfPreviewViewModel(PdfPreviewDocument document, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(logger);

        _document = document;
        _logger = logger;
        // Every slot is scaled against the widest page, so that page fills the display width and
        // narrower pages keep their relative size. Max throws if the document has no pages.
        _widestPage = document.PageSizes.Max(static size => size.WidthInPoints);
        Lay();
    }

    /// <summary>The preview's name for screen readers.</summary>
    public static string PdfPreviewName => Localized.Of("PDF preview");

    /// <summary>Names a page that Pdfium could not draw.</summary>
    public static string PageNotDrawnText => Localized.Of("Allalin could not draw this page.");

    public override string PageText => Localized.Format("Page {0} of {1}", PageNumber, PageCount);

    public override string FirstPageName => Localized.Of("First page");

    public override string PreviousPageName => Localized.Of("Previous page");

    public override string NextPageName => Localized.Of("Next page");

    public override string LastPageName => Localized.Of("Last page");

    public override string ItemsName => PdfPreviewName;

    public IReadOnlyList<PdfPageSlot> Pages
    {
        get
        {
            var pages = new List<PdfPageSlot>();
            // A fresh copy is made on each read, so callers never hold the live item list.
            pages.AddRange(Items.Cast<PdfPageSlot>());
            return pages.AsReadOnly();
        }
    }

    /// <summary>Whether the document can still be drawn.</summary>
    internal bool IsDocumentOpen => !_document.IsDisposed;

    protected override void OnLayoutChanged() => Lay();

    private void Lay()
    {
        // Old slots are released before new ones replace them, which cancels their draws and drops
        // their pixels.
        foreach (var page in Items.OfType<PdfPageSlot>())
            page.Release();

        var pageScale = DisplayWidth / _widestPage;
        var sizes = _document.PageSizes;
        var pages = new PdfPageSlot[sizes.Count];
        var totals = new int[sizes.Count];
        for (var index = 0; index < sizes.Count; index++)
        {
            pages[index] = new PdfPageSlot(this, index, Localized.Format("Page {0} of {1}", index + 1, sizes.Count),
                                           sizes[index].WidthInPoints * pageScale, sizes[index].HeightInPoints * pageScale);
            // Each entry here is just the page's own index.
            totals[index] = index;
        }

        SetPages(pages, totals);
    }

    /// <summary>Draws a page at a size that fits its slot. Each slot's request is the only one outstanding.</summary>
    internal async Task<byte[]?> RenderAsync(PdfPageSlot slot, double renderScaling, CancellationToken cancellationToken)
    {
        if (_document.IsDisposed)
            return null;

        var size = slot.Width;
        // Scale is the slot width over the page's own width in pixels, raised for high-density
        // screens but never below 1. A 612-point page is 816 pixels, so in a 408-pixel slot at
        // scaling 2 it draws at 0.5 × 2 = 1.
        var scale = size / (_document.PageSizes[slot.Index].WidthInPoints * PixelsPerPoint) * Math.Max(1, renderScaling);
        try
        {
            var rendered = await _document.RenderPageAsync(slot.Index, scale, cancellationToken);
            return rendered.Png;
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            return null;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "PDF preview could not render page {Page}", slot.Index + 1);
            // The exception is rethrown so the slot can show PageNotDrawnText.
            throw;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Draws in flight are cancelled before the document is disposed.
            foreach (var page in Items.OfType<PdfPageSlot>())
                page.Release();
            _document.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>One page of a PDF in the preview. It is drawn when the page scrolls into view.</summary>
public sealed class PdfPageSlot : ObservableObject
{
    private readonly PdfPreviewViewModel _owner;
    private CancellationTokenSource? _rendering;
    private Task? _pending;
    private byte[]? _image;
    private string? _failure;

    internal PdfPageSlot(PdfPreviewViewModel owner, int index, string label, double width, double height)
    {
        _owner = owner;
        Index = index;
        Label = label;
        Width = width;
        Height = height;
    }

    /// <summary>The page, from 0.</summary>
    public int Index { get; }

    /// <summary>The page, from 1, as people count.</summary>
    public int Number => Index + 1;

    /// <summary>What a screen reader says the page is.</summary>
    public string Label { get; }

    /// <summary>The width the page is drawn at.</summary>
    public double Width { get; }

    /// <summary>The height the page is drawn at.</summary>
    public double Height { get; }

    /// <summary>Speaks for a page that has not been drawn yet.</summary>
    public string DrawingText => Localized.Format("Drawing page {0}...", Number);

    /// <summary>The page as a PNG, or null before it has been drawn.</summary>
    public byte[]? Image { get => _image; private set => SetProperty(ref _image, value); }

    /// <summary>What stopped the page from being drawn, or null.</summary>
    public string? Failure { get => _failure; private set => SetProperty(ref _failure, value); }

    /// <summary>Whether a draw is in flight.</summary>
    public bool IsRendering => _rendering != null;

    /// <summary>Draws the page once the view has measured how much to draw.</summary>
    public Task EnsureRenderedAsync(double renderScaling)
    {
        if (Image != null)
            return Task.CompletedTask;
        // Callers that arrive while a draw is in flight share the same task instead of starting a
        // second draw.
        if (_pending != null)
            return _pending;

        var task = RenderAsync(renderScaling);
        // A task that finished synchronously is not kept as pending. Its finally block has already
        // run, so storing it would leave a stale _pending.
        if (!task.IsCompleted)
            _pending = task;

        return task;
    }

    private async Task RenderAsync(double renderScaling)
    {
        var rendering = new CancellationTokenSource();
        _rendering = rendering;
        try
        {
            var image = await _owner.RenderAsync(this, renderScaling, rendering.Token);
            // A Release or a newer draw replaces _rendering, so a result from an older request is
            // dropped rather than shown in a slot that has moved on.
            if (ReferenceEquals(_rendering, rendering) && image != null)
            {
                Image = image;
                Failure = null;
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_rendering, rendering))
                Failure = PdfPreviewViewModel.PageNotDrawnText;
        }
        finally
        {
            // Only the request that is still current clears the shared state. A stale one must not
            // wipe out _pending for a newer draw.
            if (ReferenceEquals(_rendering, rendering))
            {
                _rendering = null;
                _pending = null;
            }
            // The source is disposed here, by its own task, even after Release has let go of it.
            // That is why Release can meet an already disposed source.
            rendering.Dispose();
        }
    }

    /// <summary>Forgets the drawn pixels and any draw in flight, for when the width or page count changes.</summary>
    public void Release()
    {
        var rendering = _rendering;
        _rendering = null;
        _pending = null;
        try
        {
            rendering?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The active task still owns and releases it.
        }

        Image = null;
    }
}
