/*
 * Converter for bindings that upper-cases text on its way to the view and hands values back
 * unchanged.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Insights.Charts;

public class ToUpperCaseConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // ToUpper() uses the current culture, not the culture argument; null and non-string values
        // pass through as they are.
        return value is string s ? s.ToUpper() : value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value;
    }
}
