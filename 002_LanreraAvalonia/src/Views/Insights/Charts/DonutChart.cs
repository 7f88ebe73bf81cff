/*
 * Draws a ring chart. Render sums the non-negative slice values, gives each slice its share of 360
 * degrees starting at the top and going clockwise, and has RingSegment build each filled outline
 * between the inner and outer radius. A change to Slices or ThicknessRatio repaints it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>Avalonia equivalent of the WPF DonutChart — paints proportional ring slices
/// clockwise from the top. The shared data contract (DonutSlice) comes from
/// Lanrera.Windows.Views.Insights.Charts.</summary>
public sealed class DonutChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<DonutSlice>?> SlicesProperty =
        AvaloniaProperty.Register<DonutChart, IReadOnlyList<DonutSlice>?>(nameof(Slices));

    /// <summary>
    /// The default of 0.32 makes the ring's width 32% of the outer radius; Render clamps the ratio
    /// to 0.1 through 0.9.
    /// </summary>
    public static readonly StyledProperty<double> ThicknessRatioProperty =
        AvaloniaProperty.Register<DonutChart, double>(nameof(ThicknessRatio), 0.32);

    public IReadOnlyList<DonutSlice>? Slices
    {
        get => GetValue(SlicesProperty);
        set => SetValue(SlicesProperty, value);
    }

    public double ThicknessRatio
    {
        get => GetValue(ThicknessRatioProperty);
        set => SetValue(ThicknessRatioProperty, value);
    }

    static DonutChart()
    {
        // A change to either property invalidates the visual, so Render runs again.
        AffectsRender<DonutChart>(SlicesProperty, ThicknessRatioProperty);
    }

    public override void Render(DrawingContext dc)
    {
        var slices = Slices;
        if (slices is null || slices.Count == 0) return;
        double w = Bounds.Width, h = Bounds.Height;
        if (w <= 0 || h <= 0) return;

        double total = 0;
        // Negative values count as zero here and in each slice's fraction, so they get no arc.
        foreach (var s in slices) total += Math.Max(s.Value, 0);
        if (total <= 0) return;

        // The outer radius fits the smaller side. For example, 200x120 bounds give an outer radius
        // of 60 and, with ratio 0.32, an inner radius of 60*0.68=40.8.
        double outer = Math.Min(w, h) / 2;
        double inner = outer * (1 - Math.Min(Math.Max(ThicknessRatio, 0.1), 0.9));
        var c = new Point(w / 2, h / 2);
        // Screen y grows downward, so -90 degrees points straight up and rising angles turn
        // clockwise.
        double angle = -90;

        foreach (var s in slices)
        {
            double frac = Math.Max(s.Value, 0) / total;
            if (frac <= 0) continue;
            double sweep = frac * 360.0;
            double end = angle + sweep;

            var brush = AvaloniaColorBridge.ToBrush(s.Color);
            var seg = RingSegment(c, inner, outer, angle, end);
            dc.DrawGeometry(brush, null, seg);

            // Each slice starts where the previous one ended.
            angle = end;
        }
    }

    private static Geometry RingSegment(Point c, double rIn, double rOut, double a0, double a1)
    {
        Point P(double r, double aDeg)
        {
            double rad = aDeg * Math.PI / 180.0;
            return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
        }

        // ArcTo needs the large-arc flag for sweeps over 180 degrees, or it would take the short
        // way between the endpoints.
        bool large = (a1 - a0) > 180;
        // One arc cannot start and end at the same point, so a full ring uses two arcs per radius,
        // 180 then 179.99 degrees.
        if ((a1 - a0) >= 359.99)
        {
            var whole = new StreamGeometry();
            using (var ctx = whole.Open())
            {
                ctx.BeginFigure(P(rOut, a0), true);
                ctx.ArcTo(P(rOut, a0 + 180), new Size(rOut, rOut), 0, true, SweepDirection.Clockwise);
                ctx.ArcTo(P(rOut, a0 + 359.99), new Size(rOut, rOut), 0, true, SweepDirection.Clockwise);
                ctx.LineTo(P(rIn, a0 + 359.99), true);
                ctx.ArcTo(P(rIn, a0 + 180), new Size(rIn, rIn), 0, true, SweepDirection.CounterClockwise);
                ctx.ArcTo(P(rIn, a0), new Size(rIn, rIn), 0, true, SweepDirection.CounterClockwise);
                ctx.EndFigure(true);
            }
            return whole;
        }

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The outline runs clockwise along the outer edge, straight inward, then back
            // counterclockwise along the inner edge; EndFigure closes the second radial edge.
            ctx.BeginFigure(P(rOut, a0), true);
            ctx.ArcTo(P(rOut, a1), new Size(rOut, rOut), 0, large, SweepDirection.Clockwise);
            ctx.LineTo(P(rIn, a1), true);
            ctx.ArcTo(P(rIn, a0), new Size(rIn, rIn), 0, large, SweepDirection.CounterClockwise);
            ctx.EndFigure(true);
        }
        return geo;
    }
}
