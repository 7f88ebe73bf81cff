/*
 * Draws groups of vertical bars, one group per equal-width horizontal slot, above a 14-pixel strip
 * for axis labels. Render scales every bar against the largest value across all groups, sizes bars
 * from the group with the most values, and colors bar index si from SeriesColors, cycling through
 * them. It can also draw vertical grid lines between slots and label only every nth group. A
 * change to any of the five styled properties repaints it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Insights.Charts;
using AColor = Avalonia.Media.Color;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>Avalonia equivalent of the WPF GroupedBarChart — the shared data contract
/// (BarGroup) comes from Lanrera.Windows.Views.Insights.Charts.</summary>
public sealed class GroupedBarChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<BarGroup>?> GroupsProperty =
        AvaloniaProperty.Register<GroupedBarChart, IReadOnlyList<BarGroup>?>(nameof(Groups));

    public static readonly StyledProperty<IReadOnlyList<uint>?> SeriesColorsProperty =
        AvaloniaProperty.Register<GroupedBarChart, IReadOnlyList<uint>?>(nameof(SeriesColors));

    public static readonly StyledProperty<AColor> AxisColorProperty =
        AvaloniaProperty.Register<GroupedBarChart, AColor>(nameof(AxisColor), Colors.Gray);

    /// <summary>
    /// At the default of 0 no grid is drawn; a value n above 0 puts a line at the left edge of
    /// groups n, 2n and so on.
    /// </summary>
    public static readonly StyledProperty<int> GridEveryProperty =
        AvaloniaProperty.Register<GroupedBarChart, int>(nameof(GridEvery), 0);

    /// <summary>
    /// A value of 1 or less labels every group; a value n labels groups 0, n, 2n and so on.
    /// </summary>
    public static readonly StyledProperty<int> LabelEveryProperty =
        AvaloniaProperty.Register<GroupedBarChart, int>(nameof(LabelEvery), 1);

    public IReadOnlyList<BarGroup>? Groups
    {
        get => GetValue(GroupsProperty);
        set => SetValue(GroupsProperty, value);
    }

    public IReadOnlyList<uint>? SeriesColors
    {
        get => GetValue(SeriesColorsProperty);
        set => SetValue(SeriesColorsProperty, value);
    }

    public AColor AxisColor
    {
        get => GetValue(AxisColorProperty);
        set => SetValue(AxisColorProperty, value);
    }

    public int GridEvery
    {
        get => GetValue(GridEveryProperty);
        set => SetValue(GridEveryProperty, value);
    }

    public int LabelEvery
    {
        get => GetValue(LabelEveryProperty);
        set => SetValue(LabelEveryProperty, value);
    }

    private static readonly Typeface GFace = new(AppFonts.Ui);
    /// <summary>
    /// Gray at alpha 38 of 255 gives a faint half-pixel line.
    /// </summary>
    private static readonly ImmutablePen GridPen = new(
        new ImmutableSolidColorBrush(AColor.FromArgb(38, 128, 128, 128)), 0.5);

    static GroupedBarChart()
    {
        AffectsRender<GroupedBarChart>(GroupsProperty, SeriesColorsProperty, AxisColorProperty,
                                       GridEveryProperty, LabelEveryProperty);
    }

    public override void Render(DrawingContext dc)
    {
        var groups = Groups; var colors = SeriesColors;
        // Nothing is drawn unless there is at least one group and one color.
        if (groups is null || groups.Count == 0 || colors is null || colors.Count == 0) return;
        double w = Bounds.Width, h = Bounds.Height;
        if (w <= 0 || h <= 0) return;

        // Starting at 1 keeps the divisor positive and keeps values below 1 from stretching to
        // full height.
        double max = 1;
        foreach (var g in groups) foreach (double v in g.Values) max = Math.Max(max, v);

        // The bottom 14 pixels are kept for labels, and the plot is never shorter than 4.
        double plotH = Math.Max(h - 14, 4);
        int gn = groups.Count;
        double groupW = w / gn;
        int seriesN = 0;
        foreach (var g in groups) seriesN = Math.Max(seriesN, g.Values.Count);
        if (seriesN == 0) return;
        // Takes the slot minus 4 pixels of padding, shares it among the series and subtracts a
        // 1-pixel gap, with a minimum of 2. For example, groupW 50 with 3 series gives 46/3-1 ≈
        // 14.33.
        double barW = Math.Max((groupW - 4) / seriesN - 1, 2);

        var axisBrush = new ImmutableSolidColorBrush(AxisColor);

        if (GridEvery > 0)
        {
            // Starting at GridEvery rather than 0 means no line is drawn on the left edge.
            for (int i = GridEvery; i < gn; i += GridEvery)
                dc.DrawLine(GridPen, new Point(groupW * i, 0), new Point(groupW * i, plotH));
        }

        for (int gi = 0; gi < gn; gi++)
        {
            var group = groups[gi];
            // A group with fewer values is narrower and centered in its slot. For example, 2 bars
            // of 14.33 plus one gap are 29.67 wide, so they start (50-29.67)/2 ≈ 10.17 into the
            // slot.
            double totalBarsW = barW * group.Values.Count + Math.Max(group.Values.Count - 1, 0);
            double x = groupW * gi + (groupW - totalBarsW) / 2;

            for (int si = 0; si < group.Values.Count; si++)
            {
                double v = group.Values[si];
                // Positive values get at least 3 pixels so tiny ones stay visible; zero or
                // negative values give 0 and draw nothing.
                double barH = Math.Max(v / max * plotH, v > 0 ? 3 : 0);
                if (barH > 0)
                {
                    // Colors repeat by series index; with 2 colors, series 2 reuses the first.
                    uint argb = colors[si % colors.Count];
                    // Every bar is drawn at 75% alpha, which replaces the color's own alpha.
                    var brush = new ImmutableSolidColorBrush(Alpha(AvaloniaColorBridge.ToColor(argb), 0.75));
                    dc.DrawRectangle(brush, null, new Rect(x, plotH - barH, barW, barH),
                        2, 2, new BoxShadows());
                }
                x += barW + 1;
            }

            if (!string.IsNullOrEmpty(group.AxisLabel) && (LabelEvery <= 1 || gi % LabelEvery == 0))
            {
                var ft = new FormattedText(group.AxisLabel, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, GFace, 10.5, axisBrush);
                // The label is centered in its slot and vertically centered in the 14-pixel strip.
                dc.DrawText(ft, new Point(groupW * gi + (groupW - ft.Width) / 2, h - 14 + (14 - ft.Height) / 2));
            }
        }
    }

    /// <summary>
    /// The alpha is truncated, so 0.75 gives 191.
    /// </summary>
    private static AColor Alpha(AColor c, double a) =>
        AColor.FromArgb((byte)(a * 255), c.R, c.G, c.B);
}
