/*
 * Lays children out in one row of columns whose widths come from the matching Widths entry: NaN
 * sizes a column to its content, 0 makes it share the leftover width, and any other value is used
 * as given. MeasureOverride stores every column width in _slots, and ArrangeOverride places
 * children at those widths, so arrange depends on a measure pass having run.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>폭이 정해진 열을 가로로 줄 세우는 레이아웃.
/// 열 폭이 NaN이면 콘텐츠 폭, 0이면 남는 폭을 나눠 가진다.</summary>
public sealed class CardColumnsPanel : Panel
{
    public static readonly StyledProperty<IReadOnlyList<double>> WidthsProperty =
        AvaloniaProperty.Register<CardColumnsPanel, IReadOnlyList<double>>(nameof(Widths));

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<CardColumnsPanel, double>(nameof(Spacing), 8);

    /// <summary>true면 위쪽에 붙이고, false면 세로 가운데.</summary>
    public static readonly StyledProperty<bool> TopAlignedProperty =
        AvaloniaProperty.Register<CardColumnsPanel, bool>(nameof(TopAligned));

    static CardColumnsPanel()
    {
        AffectsMeasure<CardColumnsPanel>(WidthsProperty, SpacingProperty, TopAlignedProperty);
    }

    public IReadOnlyList<double> Widths
    {
        get => GetValue(WidthsProperty);
        set => SetValue(WidthsProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public bool TopAligned
    {
        get => GetValue(TopAlignedProperty);
        set => SetValue(TopAlignedProperty, value);
    }

    /// <summary>
    /// Column widths from the last measure pass, one per child present at that time.
    /// </summary>
    private double[] _slots = Array.Empty<double>();

    private double WidthAt(int i)
    {
        IReadOnlyList<double>? w = Widths;
        // A null Widths list, or one shorter than Children, yields NaN, so unlisted columns size
        // to their content.
        return w != null && i < w.Count ? w[i] : double.NaN;
    }

    protected override Size MeasureOverride(Size available)
    {
        int count = Children.Count;
        _slots = new double[count];
        if (count == 0)
        {
            return default;
        }

        // gaps starts as the total spacing and then collects each fixed or content width, so
        // reserved below is what remains for the 0-width columns.
        double gaps = Spacing * (count - 1);
        double height = 0;
        var grows = new List<int>();
        for (int i = 0; i < count; i++)
        {
            double arranged = WidthAt(i);
            Control child = Children[i];
            if (arranged == 0)
            {
                grows.Add(i);
                continue;
            }

            child.Measure(new Size(double.IsNaN(arranged) ? double.PositiveInfinity : arranged, available.Height));
            _slots[i] = double.IsNaN(arranged) ? child.DesiredSize.Width : arranged;
            gaps += _slots[i];
            height = Math.Max(height, child.DesiredSize.Height);
        }

        // Example: available 300, Spacing 8, Widths [100, NaN, 0] with a 50-wide middle child
        // gives gaps 16 + 100 + 50 = 166, leaving 134 for the growing column. Under infinite width
        // nothing is reserved and growing columns take their content width.
        double reserved = double.IsInfinity(available.Width) ? 0 : Math.Max(available.Width - gaps, 0);
        foreach (int i in grows)
        {
            double share = grows.Count > 0 ? reserved / grows.Count : 0;
            Control child = Children[i];
            child.Measure(new Size(double.IsInfinity(available.Width) ? double.PositiveInfinity : share,
                available.Height));
            _slots[i] = double.IsInfinity(available.Width) ? child.DesiredSize.Width : share;
            gaps += _slots[i];
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(double.IsInfinity(available.Width) ? gaps : Math.Max(gaps, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        // Bounding by both counts keeps indexes valid if children changed after measure.
        for (int i = 0; i < Children.Count && i < _slots.Length; i++)
        {
            Control child = Children[i];
            double h = child.DesiredSize.Height;
            double y = TopAligned ? 0 : (final.Height - h) / 2;
            child.Arrange(new Rect(x, y, _slots[i], TopAligned ? h : h));
            x += _slots[i] + Spacing;
        }

        return final;
    }
}
