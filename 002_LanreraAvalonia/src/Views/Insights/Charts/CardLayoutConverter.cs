/*
 * Turns one card block into the margin or corner value a template needs, with the
 * ConverterParameter string choosing which value to compute. Each case also requires a particular
 * block type, so a wrong type or an unknown key falls through to a zero Thickness.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>CardDocument 블록 하나를 ConverterParameter에 따라 여백(Thickness)이나
/// 모서리(CornerRadius)로 바꾼다.</summary>
public sealed class CardLayoutConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Every arm returns a Thickness except "badgeradius", which returns a CornerRadius. The
        // two-argument Thickness form sets horizontal then vertical sides, so Thickness(4, 1) is 4
        // left and right and 1 top and bottom. For "row", PadH 12 and PadLeft 8 give 20 on the
        // left and 12 on the right.
        return (parameter as string) switch
        {
            "top" when value is CardBlock b => new Thickness(0, b.Top, 0, 0),
            "row" when value is RowBlock b => new Thickness(b.PadH + b.PadLeft, b.PadV, b.PadH, b.PadV),
            "person" when value is PersonRowBlock b => new Thickness(0, b.PadV, 0, b.PadV),
            "leadgap" when value is PersonRowBlock b => new Thickness(0, 0, b.Spacing, 0),
            "rightgap" when value is PersonRowBlock b => new Thickness(b.Spacing, 0, 0, 0),
            "grid" when value is GridRow r => new Thickness(r.PadH, r.PadV, r.PadH, r.PadV),
            "gap" when value is CardText t => new Thickness(t.GapBefore, 0, 0, t.Lift),
            "dotgap" when value is CardText t => new Thickness(0, 0, t.DotGap, 0),
            "badgepad" when value is CardText t => t.HasBadge
                ? (t.BadgeCapsule ? new Thickness(4, 1) : new Thickness(6, 2))
                : new Thickness(0),
            "badgeradius" when value is CardText t => t.BadgeCapsule
                ? new CornerRadius(999)
                : new CornerRadius(4),

            "lines" when value is LinesBlock b => new Thickness(b.PadLeft, 0, 0, 0),
            "cells" when value is CellsBlock b => new Thickness(b.PadLeft, 0, 0, 0),

            "divider" when value is DividerBlock b => new Thickness(0, b.PadV),
            "border" when value is GridTableBlock t => new Thickness(t.Bordered ? 0.5 : 0),

            _ => new Thickness(0),
        };
    }

    /// <summary>
    /// Only one-way use is supported; writing back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
