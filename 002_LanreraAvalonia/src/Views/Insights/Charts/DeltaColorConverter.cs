/*
 * Picks a text brush for a DeltaValue: a zero or positive change gets the positive colour, a
 * negative one the critical colour, and a missing Delta or any other value the secondary colour.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>양수 → 긍정색, 음수 → 위험색, 비교 없음 → 보조색.
/// 현재 테마의 리소스를 매번 읽고, 찾지 못하면 기본색을 쓴다.</summary>
public sealed class DeltaColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DeltaValue { Delta: { } d })
        {
            return new ImmutableSolidColorBrush(d >= 0 ? Tok("LanreraPositive", Color.FromRgb(52, 199, 89)) : Tok("LanreraCritical", Color.FromRgb(255, 59, 48)));
        }

        return new ImmutableSolidColorBrush(Tok("LanreraTextSecondary", Color.FromRgb(142, 142, 147)));
    }

    /// <summary>
    /// Looks up a Color resource, not a brush, for the current theme variant on each call, so a
    /// theme switch applies on the next conversion; without an application or a Color under that
    /// key it returns the fallback.
    /// </summary>
    private static Color Tok(string key, Color fallback)
    {
        if (Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out object? v) && v is Color c)
        {
            return c;
        }

        return fallback;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => BindingOperations.DoNothing;
}
