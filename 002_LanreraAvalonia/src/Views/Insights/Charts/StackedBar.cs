/*
 * Draws one bar of coloured segments, left to right. Render first adds up the positive segment
 * values and counts them. It then gives each one a width equal to its share of the larger of Total
 * and that sum, with Gap between neighbours. Segments of zero or less are skipped and take no gap.
 * A change to any of the four properties redraws the bar.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>One horizontal bar split into coloured segments, left to right, each as wide as its
/// share of <see cref="Total"/> (or of the segment sum when no total is given).</summary>
public sealed class StackedBar : Control
{
    public static readonly StyledProperty<IReadOnlyList<ChartSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<StackedBar, IReadOnlyList<ChartSegment>?>(nameof(Segments));

    public static readonly StyledProperty<double?> TotalProperty =
        AvaloniaProperty.Register<StackedBar, double?>(nameof(Total));

    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<StackedBar, double>(nameof(Gap), 2);

    public static readonly StyledProperty<double> CornerProperty =
        AvaloniaProperty.Register<StackedBar, double>(nameof(Corner), 3);

    static StackedBar()
    {
        AffectsRender<StackedBar>(SegmentsProperty, TotalProperty, GapProperty, CornerProperty);
    }

    public IReadOnlyList<ChartSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public double? Total
    {
        get => GetValue(TotalProperty);
        set => SetValue(TotalProperty, value);
    }

    public double Gap
    {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public double Corner
    {
        get => GetValue(CornerProperty);
        set => SetValue(CornerProperty, value);
    }

    public override void Render(DrawingContext dc)
    {
        var segments = Segments;
        double w = Bounds.Width, h = Bounds.Height;
        if (segments is null || segments.Count == 0 || w <= 0 || h <= 0) return;

        double sum = 0;
        int shown = 0;
        foreach (var s in segments)
        {
            if (s.Value <= 0) continue;
            sum += s.Value;
            shown++;
        }
        // A Total below the sum is raised to the sum, so the segments never overflow; a larger
        // Total leaves empty room on the right. For example, values 30 and 10 with Total 80 give
        // total 80.
        double total = Math.Max(Total ?? sum, sum);
        if (total <= 0) return;

        // A negative Gap counts as no gap.
        double gap = Math.Max(Gap, 0);
        // Gaps sit only between shown segments, so there are shown minus one of them; shown is at
        // least one here because total is positive. Width 100, gap 2 and two segments leave room
        // 98.
        double room = Math.Max(w - gap * (shown - 1), 0);
        double x = 0;
        foreach (var s in segments)
        {
            if (s.Value <= 0) continue;
            // Continuing the example: 98*30/80 is 36.75 and 98*10/80 is 12.25, and the second
            // segment starts at x 38.75.
            double width = room * s.Value / total;
            if (width > 0)
                dc.DrawRectangle(AvaloniaColorBridge.ToBrush(s.Color), null, new Rect(x, 0, width, h), Corner, Corner);
            x += width + gap;
        }
    }
}
