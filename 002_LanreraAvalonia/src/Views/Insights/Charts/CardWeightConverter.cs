/*
 * Maps a CardWeight to the matching FontWeight for one-way bindings: Medium, SemiBold and Bold map
 * directly, and any other value, including null, yields FontWeight.Normal.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>CardWeight를 글자 두께(FontWeight)로 바꾼다. 그 밖의 값은 보통 두께.</summary>
public sealed class CardWeightConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            CardWeight.Medium => FontWeight.Medium,
            CardWeight.SemiBold => FontWeight.SemiBold,
            CardWeight.Bold => FontWeight.Bold,
            _ => FontWeight.Normal,
        };

    /// <summary>
    /// Write-back is not supported and throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
