/*
 * Compares value and parameter by their ToString text, ordinal and case-sensitive, so an enum
 * binding can be checked against a name written in XAML; null on either side gives false.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>값과 파라미터의 문자열 표현이 같으면 true.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value != null && parameter != null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
