using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>One page of paginated preview content together with the paper it is drawn on.</summary>
/// <param name="DisplayWidth">The width, in device independent pixels, the page is shown at once laid out at zoom one, allowing the preview to fit it to the width.</param>
/// <param name="DisplayHeight">The height, in device independent pixels, the page is shown at once laid out at zoom one.</param>
public sealed record DocumentPageCard(int Number, string Label, IReadOnlyList<PreviewBlock> Blocks,
    double PaperWidth, double PaperHeight, Thickness PaperMargins, double DisplayWidth, double DisplayHeight);

/// <summary>
/// A preview whose content is paginated and can be moved through page by page, from the first to the last,
/// and zoomed, shared between the previews that share this page control anatomy.
/// </summary>
public abstract partial class PagedPreviewViewModel : FilePreviewViewModel
{
    /// <summary>
    /// Lowest zoom, matching the first of ZoomSteps.
    /// </summary>
    public const double MinimumZoom = 0.25;

    /// <summary>
    /// Highest zoom, matching the last of ZoomSteps.
    /// </summary>
    public const double MaximumZoom = 4.0;

    /// <summary>
    /// Ascending steps; ZoomIn and ZoomOut rely on this order.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];

    /// <summary>
    /// Margin taken off each side of the available width before a page is sized.
    /// </summary>
    public const double SideMargin = 12;

    protected PagedPreviewViewModel()
    {
    }

    /// <summary>The width, in device independent pixels, the preview is shown in by default, used until a surface reports the width it was given.</summary>
    public const double DefaultAvailableWidth = 560;

    /// <summary>The notice to be made of a page changing, so that the surface can move to it.</summary>
    public event EventHandler<int>? PageRequested;

    /// <summary>The label for the page now shown.</summary>
    public abstract string PageText { get; }

    /// <summary>The first command's accessible name, naming what it moves through.</summary>
    public abstract string FirstPageName { get; }

    /// <summary>The back command's accessible name, naming what it moves through.</summary>
    public abstract string PreviousPageName { get; }

    /// <summary>The forward command's accessible name, naming what it moves through.</summary>
    public abstract string NextPageName { get; }

    /// <summary>The last command's accessible name, naming what it moves through.</summary>
    public abstract string LastPageName { get; }

    /// <summary>The accessible name of the control whose items are the document's pages or the archive's files.</summary>
    public abstract string ItemsName { get; }

    /// <summary>How many pages the content has.</summary>
    public int PageCount => PageStarts.Count;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand), nameof(FirstPageCommand), nameof(LastPageCommand))]
    public partial int PageNumber { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageCount), nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand), nameof(FirstPageCommand), nameof(LastPageCommand))]
    public partial IReadOnlyList<int> PageStarts { get; protected set; } = [];

    /// <summary>A status line about the resource itself, such as its size.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? StatusText { get; protected set; }

    /// <summary>The resources the control presents: a document's pages or an archive's files.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<object> Items { get; protected set; } = [];

    /// <summary>The width the preview is allowed, in device independent pixels, so a page can fit it. Zero until the width is reported, in which case a default width is assumed.</summary>
    public double AvailableWidth { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    [NotifyCanExecuteChangedFor(nameof(ZoomInCommand), nameof(ZoomOutCommand), nameof(FitToWidthCommand))]
    public partial double Zoom { get; private set; } = 1;

    public static string ZoomInName => Localized.Of("Zoom in");

    public static string ZoomOutName => Localized.Of("Zoom out");

    public static string FitToWidthName => Localized.Of("Fit to width");

    /// <summary>Whether the bar offers zoom at all.</summary>
    public virtual bool SupportsZoom => true;

    /// <summary>Whether there is a status line to show with the page text.</summary>
    public bool HasStatus => !string.IsNullOrEmpty(StatusText);

    /// <summary>The zoom as a percentage, for the label beside the controls.</summary>
    public string ZoomText => Zoom.ToString("P0", CultureInfo.CurrentCulture);

    /// <summary>The width, in device independent pixels, a page should be laid out at so that it fits the preview, with the line margins a document page has.</summary>
    protected double DisplayWidth => Math.Max(80, ((AvailableWidth > 0 ? AvailableWidth : DefaultAvailableWidth) - SideMargin * 2) * Zoom);

    /// <summary>Moves to the first page.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void FirstPage() => GoToPage(1);

    /// <summary>Moves to the page before the one shown.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousPage() => GoToPage(PageNumber - 1);

    /// <summary>Moves to the page after the one shown.</summary>
    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void NextPage() => GoToPage(PageNumber + 1);

    /// <summary>Moves to the last page.</summary>
    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void LastPage() => GoToPage(PageCount);
    /// <summary>
    /// Page one or zero, the empty case, leaves no earlier page to go to.
    /// </summary>
    private bool CanGoBack => PageNumber > 1;

    private bool CanGoForward => PageNumber < PageCount;

    [RelayCommand(CanExecute = nameof(CanZoomIn))]
    private void ZoomIn()
    {
        // The 1e-3 tolerance keeps a zoom that equals a step up to rounding from counting as below
        // it, so zooming in from 1 gives 1.25 rather than 1 again.
        var next = Array.Find(ZoomSteps, step => step > Zoom + 1e-3);
        // Array.Find returns the default 0 when no step lies above the zoom, so zero stands for
        // "already at or past the top step" and the zoom is held at the maximum.
        Zoom = next == 0 ? MaximumZoom : next;
    }

    [RelayCommand(CanExecute = nameof(CanZoomOut))]
    private void ZoomOut()
    {
        var next = Array.FindLast(ZoomSteps, step => step < Zoom - 1e-3);
        // Array.FindLast returns 0 when no step lies below the zoom, which happens only at or
        // under the smallest step, so the zoom is held at the minimum.
        Zoom = next == 0 ? MinimumZoom : next;
    }

    /// <summary>
    /// Zoom one is the fit, since DisplayWidth already scales the available width less margins to
    /// the page; for example 560 less 24 gives 536 at zoom one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFit))]
    private void FitToWidth() => Zoom = 1;

    /// <summary>
    /// The tolerance stops a zoom within rounding of the maximum from offering one more step.
    /// </summary>
    private bool CanZoomIn => SupportsZoom && Zoom < MaximumZoom - 1e-3;

    private bool CanZoomOut => SupportsZoom && Zoom > MinimumZoom + 1e-3;

    /// <summary>
    /// Offered only when the zoom is away from one by more than rounding.
    /// </summary>
    private bool CanFit => SupportsZoom && Math.Abs(Zoom - 1) > 1e-3;

    /// <summary>Moves the viewer to the page and raises the notice so the surface can show it.</summary>
    public void GoToPage(int pageNumber)
    {
        // Without pages there is no start to report, and clamping to a range of one to zero would
        // throw.
        if (PageCount == 0) return;
        PageNumber = Math.Clamp(pageNumber, 1, PageCount);
        // The notice carries the index of the item the page begins at, not the page number; for
        // example page 3 with starts [0, 4, 9] reports 9.
        PageRequested?.Invoke(this, PageStarts[PageNumber - 1]);
    }

    /// <summary>Reports the item at the top of the viewer, making the page it belongs to the one now shown.</summary>
    public void ReportVisibleItem(int itemIndex)
    {
        if (PageCount == 0 || itemIndex < 0) return;
        // Walks back from the last page to the first whose start is at or before the item, which
        // relies on PageStarts rising. An item before the first start still maps to page one,
        // since the loop stops at one.
        var page = PageStarts.Count;
        while (page > 1 && PageStarts[page - 1] > itemIndex) page--;
        PageNumber = page;
    }

    /// <summary>
    /// Reports the viewer being scrolled as far down as it can go, so the page shown is the last rather than
    /// one short of it.
    /// </summary>
    public void ReportScrolledToEnd()
    {
        // The top item can stay on the last page but one when the last page is shorter than the
        // viewer, so reaching the end sets the last page directly.
        if (PageCount > 0) PageNumber = PageCount;
    }

    /// <summary>Sets the width the preview is allowed, raising the notice that the layout changed since pages are sized to fit it.</summary>
    public void SetAvailableWidth(double availableWidth)
    {
        // Changes under half a pixel are ignored so small layout jitter does not relay out every
        // page; non-positive widths are ignored so the default width stays in use.
        if (availableWidth <= 0 || Math.Abs(availableWidth - AvailableWidth) < 0.5) return;
        AvailableWidth = availableWidth;
        OnLayoutChanged();
    }

    /// <summary>The index of the item a page begins at, to be scrolled to.</summary>
    public int ItemIndexOfPage(int pageNumber) => PageCount == 0 ? -1 : PageStarts[Math.Clamp(pageNumber, 1, PageCount) - 1];

    /// <summary>Sets the resources the control presents, with the index (starting from zero) of the item each page begins at.</summary>
    protected void SetPages(IReadOnlyList<object> items, IReadOnlyList<int> pageStarts)
    {
        Items = items;
        PageStarts = pageStarts;
        // A page number kept from before is clamped into the new range, so a shorter page list
        // never leaves it past the end. An empty list sets it to zero, the only time it falls
        // below one.
        PageNumber = PageCount == 0 ? 0 : Math.Clamp(PageNumber, 1, PageCount);
    }

    /// <summary>The notice made of a change to anything a page is drawn at.</summary>
    protected virtual void OnLayoutChanged()
    {
    }

    /// <summary>
    /// Zoom feeds DisplayWidth, so any zoom change is passed on as a layout change.
    /// </summary>
    partial void OnZoomChanged(double value) => OnLayoutChanged();
}
