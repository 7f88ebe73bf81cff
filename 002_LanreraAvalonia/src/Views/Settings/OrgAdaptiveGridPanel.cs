/*
 * Lays out the visible children in equal-width columns, fitting as many columns as the minimum
 * column width and spacing allow and wrapping the rest into rows. Columns works out the column
 * count and width, and both measure and arrange call it so the two passes agree. Measure adds up
 * the tallest child in each row plus the row spacing. Arrange places children left to right,
 * centring each one vertically in its row.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Settings;

public class OrgAdaptiveGridPanel : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<OrgAdaptiveGridPanel, double>(nameof(MinColumnWidth), 150);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<OrgAdaptiveGridPanel, double>(nameof(ColumnSpacing), 8);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<OrgAdaptiveGridPanel, double>(nameof(RowSpacing), 8);

    static OrgAdaptiveGridPanel()
    {
        // Changing any of these properties runs measure again, so the grid reflows.
        AffectsMeasure<OrgAdaptiveGridPanel>(MinColumnWidthProperty, ColumnSpacingProperty, RowSpacingProperty);
    }

    public double MinColumnWidth { get => GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    public double ColumnSpacing { get => GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
    public double RowSpacing { get => GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    private (int Count, double Width) Columns(double width)
    {
        var gap = ColumnSpacing;
        // With unbounded, zero or negative width, the grid uses a single column at the minimum
        // width.
        if (double.IsInfinity(width) || width <= 0)
            return (1, MinColumnWidth);
        // Example: width 470, gap 8, minimum 150 gives floor(478 / 158) = 3 columns, each (470 -
        // 16) / 3 ≈ 151.33 wide. Math.Max keeps at least one column when the width is below the
        // minimum.
        var count = Math.Max(1, (int)Math.Floor((width + gap) / (MinColumnWidth + gap)));
        return (count, (width - ((count - 1) * gap)) / count);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (count, childWidth) = Columns(availableSize.Width);
        double height = 0, rowHeight = 0;
        int index = 0, rows = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;
            // Width is fixed to the column and height is unbounded, so each child reports its
            // natural height.
            child.Measure(new Size(childWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++index % count == 0)
            {
                height += rowHeight;
                rowHeight = 0;
                rows++;
            }
        }
        // Counts a last row that was only partly filled.
        if (index % count != 0)
        {
            height += rowHeight;
            rows++;
        }
        if (rows > 1)
            height += (rows - 1) * RowSpacing;
        // An unbounded width reports the width the columns actually take up.
        var width = double.IsInfinity(availableSize.Width)
            ? (count * childWidth) + ((count - 1) * ColumnSpacing)
            : availableSize.Width;
        // With no visible children the panel takes up no space.
        return new Size(index == 0 ? 0 : width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (count, childWidth) = Columns(finalSize.Width);
        var visible = new List<Control>();
        foreach (var child in Children)
            if (child.IsVisible)
                visible.Add(child);
        double y = 0;
        for (int row = 0; row * count < visible.Count; row++)
        {
            double rowHeight = 0;
            for (int col = 0; col < count && (row * count) + col < visible.Count; col++)
                rowHeight = Math.Max(rowHeight, visible[(row * count) + col].DesiredSize.Height);
            for (int col = 0; col < count && (row * count) + col < visible.Count; col++)
            {
                var child = visible[(row * count) + col];
                // Children are never stretched wider than they want to be, and never wider than
                // their column.
                var width = Math.Min(childWidth, child.DesiredSize.Width);
                var height = child.DesiredSize.Height;
                child.Arrange(new Rect(col * (childWidth + ColumnSpacing), y + ((rowHeight - height) / 2), width, height));
            }
            y += rowHeight + RowSpacing;
        }
        return finalSize;
    }
}
