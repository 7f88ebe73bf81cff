/*
 * Upper-cases string values with the binding's culture; null and non-string values are returned
 * unchanged, and write-back is ignored.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>카드 라벨의 대문자 변환.</summary>
public sealed class ToUpperCaseConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s ? s.ToUpper(culture) : value!;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
