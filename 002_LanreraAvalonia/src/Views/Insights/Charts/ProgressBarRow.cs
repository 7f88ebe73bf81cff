/*
 * Draws a faint rounded track across the whole control, then a solid rounded fill from the left
 * that is Ratio times the width. A change to either property redraws the bar.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>A rounded track filled from the left to <see cref="Ratio"/> (0–1) in <see cref="FillColor"/>;
/// the track is the same colour, faint.</summary>
public sealed class ProgressBarRow : Control
{
    public static readonly StyledProperty<double> RatioProperty =
        AvaloniaProperty.Register<ProgressBarRow, double>(nameof(Ratio));

    public static readonly StyledProperty<Color> FillColorProperty =
        AvaloniaProperty.Register<ProgressBarRow, Color>(nameof(FillColor), Colors.Gray);

    static ProgressBarRow()
    {
        AffectsRender<ProgressBarRow>(RatioProperty, FillColorProperty);
    }

    public double Ratio
    {
        get => GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    public Color FillColor
    {
        get => GetValue(FillColorProperty);
        set => SetValue(FillColorProperty, value);
    }

    public override void Render(DrawingContext dc)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w <= 0 || h <= 0) return;
        // Half the height as radius makes both ends fully round.
        double radius = h / 2;
        var color = FillColor;
        dc.DrawRectangle(new SolidColorBrush(color, 0.15), null, new Rect(0, 0, w, h), radius, radius);
        // Ratio is clamped, so 1.4 fills the whole track and a negative value draws no fill. For
        // example, width 200 and Ratio 0.25 give a 50-wide fill.
        double fill = w * Math.Clamp(Ratio, 0, 1);
        if (fill > 0)
            dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, fill, h), radius, radius);
    }
}
