/*
 * Flows visible children side by side on one line, measuring each at unlimited width and, if the
 * line overflows, squeezing only the widest child. ArrangeOverride places children at their
 * desired widths, offset by Align and placed vertically by Baseline, so hidden children take
 * neither space nor spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>같은 줄에 흐르는 카드 인라인 흐름.</summary>
public sealed class CardLinePanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<CardLinePanel, double>(nameof(Spacing), 8);

    /// <summary>true면 아래쪽에 붙이고, false면 수직 가운데.</summary>
    public static readonly StyledProperty<bool> BaselineProperty =
        AvaloniaProperty.Register<CardLinePanel, bool>(nameof(Baseline));

    public static readonly StyledProperty<CardAlign> AlignProperty =
        AvaloniaProperty.Register<CardLinePanel, CardAlign>(nameof(Align));

    static CardLinePanel()
    {
        AffectsMeasure<CardLinePanel>(SpacingProperty, BaselineProperty, AlignProperty);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public bool Baseline
    {
        get => GetValue(BaselineProperty);
        set => SetValue(BaselineProperty, value);
    }

    public CardAlign Align
    {
        get => GetValue(AlignProperty);
        set => SetValue(AlignProperty, value);
    }

    /// <summary>
    /// Invisible children are left out of measure, arrange and the spacing count.
    /// </summary>
    private IEnumerable<Control> Shown => Children.Where(c => c.IsVisible);

    protected override Size MeasureOverride(Size available)
    {
        List<Control> shown = Shown.ToList();
        if (shown.Count == 0)
        {
            return default;
        }

        foreach (Control c in shown)
        {
            c.Measure(new Size(double.PositiveInfinity, available.Height));
        }

        double gaps = Spacing * (shown.Count - 1);
        double total = shown.Sum(c => c.DesiredSize.Width) + gaps;
        // Example: available 200, Spacing 8, widths 60, 150 and 30 give total 256, so the 150-wide
        // child is re-measured at 200 − (256 − 150) = 94. If it cannot shrink that far, its
        // desired width, and so total, stays larger.
        if (!double.IsInfinity(available.Width) && total > available.Width && shown.Count > 0)
        {
            Control widest = shown.OrderByDescending(c => c.DesiredSize.Width).First();
            double overflow = total - widest.DesiredSize.Width;
            widest.Measure(new Size(Math.Max(available.Width - overflow, 0), available.Height));
            total = shown.Sum(c => c.DesiredSize.Width) + gaps;
        }

        // Height is the tallest desired height, taken after any re-measure.
        return new Size(total, shown.Max(c => c.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        List<Control> shown = Shown.ToList();
        if (shown.Count == 0)
        {
            return final;
        }

        double total = shown.Sum(c => c.DesiredSize.Width) + Spacing * (shown.Count - 1);
        // Center and End offsets are clamped at 0, so a line wider than the final width starts at
        // the left edge instead of a negative x.
        double x = Align switch
        {
            CardAlign.Center => Math.Max((final.Width - total) / 2, 0),
            CardAlign.End => Math.Max(final.Width - total, 0),
            _ => 0,
        };

        double height = final.Height;
        foreach (Control c in shown)
        {
            double w = c.DesiredSize.Width;
            double h = c.DesiredSize.Height;
            // Baseline puts each child's bottom on the panel's bottom; otherwise children are
            // centred vertically.
            double y = Baseline ? height - h : (height - h) / 2;
            c.Arrange(new Rect(x, y, w, h));
            x += w + Spacing;
        }

        return final;
    }
}
