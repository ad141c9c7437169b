/*
 * Lays out the visible children either as a row of columns or as a vertical stack, and picks the
 * mode during measure from the available width. Measure stores that choice in IsStacked and
 * arrange reads it, so arrange depends on a measure pass having run first. FitsSideBySide and
 * ColumnWidths use the same arithmetic: subtract the fixed widths and the spacing, then split the
 * rest equally. Hidden children are skipped in both passes and take no spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Allalin.UI.Views;

/// <summary>
/// A layout panel that adapts its content to the available width: side by side when
/// every column can still claim its minimum width, stacked vertically when they can't.
///
/// Children may carry an attached <see cref="ColumnWidthProperty"/> that gives them a
/// fixed width; the width that remains is shared equally by the children without one.
/// </summary>
public sealed class AdaptiveColumns : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(MinColumnWidth), 260);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(ColumnSpacing), 16);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(RowSpacing), 16);

    /// <summary>
    /// NaN, the default, marks a child without a fixed width; any other value is used as that
    /// child's width.
    /// </summary>
    public static readonly AttachedProperty<double> ColumnWidthProperty =
        AvaloniaProperty.RegisterAttached<AdaptiveColumns, Control, double>("ColumnWidth", double.NaN);

    /// <summary>
    /// A change to the minimum width or a spacing re-measures the panel, and a change to a child's
    /// ColumnWidth re-measures its parent.
    /// </summary>
    static AdaptiveColumns()
    {
        AffectsMeasure<AdaptiveColumns>(MinColumnWidthProperty, ColumnSpacingProperty, RowSpacingProperty);
        AffectsParentMeasure<AdaptiveColumns>(ColumnWidthProperty);
    }

    public double MinColumnWidth
    {
        get => GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    /// <summary>True when the children are currently laid out top to bottom.</summary>
    public bool IsStacked { get; private set; }

    public static double GetColumnWidth(Control control) => control.GetValue(ColumnWidthProperty);
    public static void SetColumnWidth(Control control, double value) => control.SetValue(ColumnWidthProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Shown();
        if (shown.Count == 0)
            return default;

        IsStacked = !FitsSideBySide(availableSize.Width, shown);
        if (IsStacked)
        {
            var width = 0d;
            var height = RowSpacing * (shown.Count - 1);
            foreach (var child in shown)
            {
                // Infinite height lets each child report its natural height; the stack's height is
                // the sum of those heights plus one RowSpacing between each pair.
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        var widths = ColumnWidths(availableSize.Width, shown);
        var maxHeight = 0d;
        for (var index = 0; index < shown.Count; index++)
        {
            shown[index].Measure(new Size(widths[index], availableSize.Height));
            maxHeight = Math.Max(maxHeight, shown[index].DesiredSize.Height);
            // A column given infinite width contributes its desired width instead, so the returned
            // total stays finite.
            widths[index] = double.IsInfinity(widths[index]) ? shown[index].DesiredSize.Width : widths[index];
        }
        return new Size(widths.Sum() + ColumnSpacing * (shown.Count - 1), maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var shown = Shown();
        // Uses the IsStacked value from the last measure pass rather than testing the width again.
        if (IsStacked)
        {
            var top = 0d;
            foreach (var child in shown)
            {
                child.Arrange(new Rect(0, top, finalSize.Width, child.DesiredSize.Height));
                top += child.DesiredSize.Height + RowSpacing;
            }
            return finalSize;
        }

        // Widths are recomputed from the final width, which can differ from the measured one, so
        // the columns fill the space the parent actually grants.
        var widths = ColumnWidths(finalSize.Width, shown);
        var left = 0d;
        for (var index = 0; index < shown.Count; index++)
        {
            shown[index].Arrange(new Rect(left, 0, widths[index], finalSize.Height));
            left += widths[index] + ColumnSpacing;
        }
        return finalSize;
    }

    private List<Control> Shown() => Children.Where(static child => child.IsVisible).ToList();

    private bool FitsSideBySide(double width, IReadOnlyList<Control> shown)
    {
        // An unbounded width or a single child always counts as fitting, so a lone child is never
        // stacked.
        if (double.IsInfinity(width) || shown.Count == 1)
            return true;

        var unweighted = shown.Count(static child => double.IsNaN(GetColumnWidth(child)));
        // Example: at width 800 with three children, one of them fixed at 200, and spacing 16,
        // remaining is 800 - 200 - 32 = 568, so the other two get 284 each, which meets the
        // default minimum of 260; at width 700 they would get 234 each and the panel stacks.
        var remaining = width - FixedWidth(shown) - ColumnSpacing * (shown.Count - 1);
        return unweighted == 0 ? remaining >= 0 : remaining / unweighted >= MinColumnWidth;
    }

    private double[] ColumnWidths(double width, IReadOnlyList<Control> shown)
    {
        var unweighted = shown.Count(static child => double.IsNaN(GetColumnWidth(child)));
        // The share is clamped at zero, so unweighted columns get zero width rather than a
        // negative one when the fixed widths take up all the space; it is infinite when the width
        // is unbounded or no child uses it.
        var share = unweighted == 0 || double.IsInfinity(width)
            ? double.PositiveInfinity
            : Math.Max(0, (width - FixedWidth(shown) - ColumnSpacing * (shown.Count - 1)) / unweighted);
        return shown.Select(child =>
        {
            var weight = GetColumnWidth(child);
            return double.IsNaN(weight) ? share : weight;
        }).ToArray();
    }

    private static double FixedWidth(IEnumerable<Control> shown)
        => shown.Select(GetColumnWidth).Where(static width => !double.IsNaN(width)).Sum();
}
