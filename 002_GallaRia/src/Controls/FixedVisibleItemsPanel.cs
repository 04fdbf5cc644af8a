/*
 * Lays children out in a single horizontal row and gives each the same width, computed from
 * ViewportWidth, VisibleItemCount and ItemGap rather than from the children's desired sizes.
 * Measure and arrange share one width calculation, so a child's slot does not depend on which
 * siblings are currently realized. MinimumItemWidth sets a floor, and when it applies the row
 * grows wider than the viewport.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaRia.Controls;

/// <summary>
/// Arranges children with a deterministically calculated item width. Horizontal virtualization
/// changes desired content width; deriving widths from the viewport prevents handoff jumps.
/// </summary>
public sealed class FixedVisibleItemsPanel : Panel
{
    /// <summary>
    /// A zero or negative width leaves only MinimumItemWidth in effect.
    /// </summary>
    public static readonly DependencyProperty ViewportWidthProperty =
        DependencyProperty.Register(
            nameof(ViewportWidth),
            typeof(double),
            typeof(FixedVisibleItemsPanel),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Values below 1 are treated as 1.
    /// </summary>
    public static readonly DependencyProperty VisibleItemCountProperty =
        DependencyProperty.Register(
            nameof(VisibleItemCount),
            typeof(int),
            typeof(FixedVisibleItemsPanel),
            new FrameworkPropertyMetadata(5,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty ItemGapProperty =
        DependencyProperty.Register(
            nameof(ItemGap),
            typeof(double),
            typeof(FixedVisibleItemsPanel),
            new FrameworkPropertyMetadata(16d,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty MinimumItemWidthProperty =
        DependencyProperty.Register(
            nameof(MinimumItemWidth),
            typeof(double),
            typeof(FixedVisibleItemsPanel),
            new FrameworkPropertyMetadata(210d,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsArrange));

    public double ViewportWidth
    {
        get => (double)GetValue(ViewportWidthProperty);
        set => SetValue(ViewportWidthProperty, value);
    }

    public int VisibleItemCount
    {
        get => (int)GetValue(VisibleItemCountProperty);
        set => SetValue(VisibleItemCountProperty, value);
    }

    public double ItemGap
    {
        get => (double)GetValue(ItemGapProperty);
        set => SetValue(ItemGapProperty, value);
    }

    public double MinimumItemWidth
    {
        get => (double)GetValue(MinimumItemWidthProperty);
        set => SetValue(MinimumItemWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double itemWidth = CalculateItemWidth();
        // Children get the panel's height when it is finite and unlimited height otherwise; the
        // tallest child sets the desired height.
        double availableHeight = double.IsInfinity(availableSize.Height)
            ? double.PositiveInfinity
            : Math.Max(0, availableSize.Height);
        double desiredHeight = 0;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(itemWidth, availableHeight));
            desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
        }

        // Example: three children at 227.2 px with a 16 px gap desire 3 * 227.2 + 2 * 16 = 713.6
        // px; with no children the panel still asks for the viewport width.
        double width = InternalChildren.Count == 0
            ? Math.Max(0, ViewportWidth)
            : InternalChildren.Count * itemWidth
              + Math.Max(0, InternalChildren.Count - 1) * Math.Max(0, ItemGap);

        return new Size(width, desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double itemWidth = CalculateItemWidth();
        double gap = Math.Max(0, ItemGap);
        double x = 0;

        foreach (UIElement child in InternalChildren)
        {
            // Each child is stretched to the full final height and placed one item width plus one
            // gap after the previous child.
            child.Arrange(new Rect(x, 0, itemWidth, finalSize.Height));
            x += itemWidth + gap;
        }

        // Subtracting the gap drops the trailing one, and the outer Math.Max covers an empty panel
        // where x stays 0; the reported width is never less than the width offered.
        return new Size(Math.Max(finalSize.Width, Math.Max(0, x - gap)), finalSize.Height);
    }

    /// <summary>
    /// Example: a 1200 px viewport with five items and a 16 px gap gives (1200 - 64) / 5 = 227.2;
    /// at 900 px the result of 167.2 is raised to the 210 minimum. The floor itself is never below
    /// 1.
    /// </summary>
    internal static double CalculateItemWidth(
        double viewportWidth, int visibleItemCount, double itemGap, double minimumItemWidth)
    {
        int itemCount = Math.Max(1, visibleItemCount);
        double gap = Math.Max(0, itemGap);
        double width = (Math.Max(0, viewportWidth) - gap * (itemCount - 1)) / itemCount;
        return Math.Max(Math.Max(1, minimumItemWidth), width);
    }

    private double CalculateItemWidth() =>
        CalculateItemWidth(ViewportWidth, VisibleItemCount, ItemGap, MinimumItemWidth);
}
