/*
 * Passes string values through KoreanLineBreak.KeepAll for display; null and non-string values
 * come back unchanged.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>문자열 값을 <c>KoreanLineBreak.KeepAll</c>로 바꾼다. 문자열이 아니면 그대로 돌려준다.</summary>
public sealed class KeepAllConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string s ? Lanrera.Avalonia.Controls.KoreanLineBreak.KeepAll(s) : value;

    /// <summary>
    /// Only one-way bindings can use it; write-back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
