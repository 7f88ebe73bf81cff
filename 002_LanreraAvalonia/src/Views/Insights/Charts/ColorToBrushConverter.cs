/*
 * Wraps a Color in a new immutable solid brush on every call; null or any non-Color value gets the
 * shared transparent brush.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>Color를 불변 단색 브러시로 바꾼다. Color가 아니면 투명.</summary>
public sealed class ColorToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is Color c ? new ImmutableSolidColorBrush(c) : Brushes.Transparent;

    /// <summary>
    /// DoNothing leaves the source untouched on write-back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}
