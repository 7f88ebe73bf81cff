/*
 * Formats a DeltaValue's fractional change as an arrow and a whole percent, or as localized
 * no-comparison text when Delta is missing.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>증감률이 있으면 <c>↑15%</c> / <c>↓15%</c>,
/// 없으면 비교값 없음 문구.</summary>
public sealed class DeltaTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DeltaValue { Delta: { } d })
        {
            // Example: 0.153 gives ↑15%, -0.004 rounds to ↓0%, and zero shows ↑0%.
            return $"{(d >= 0 ? "↑" : "↓")}{Math.Abs(d * 100):0}%";
        }

        return InsightLocalizer.L("insight.card.noComparison");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}
