using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lanrera.Avalonia.Converters;

/// <summary>
/// ARGB colour values as the view models give them: a uint/int 0xAARRGGBB, or a hex string (#RRGGBB / #AARRGGBB).
/// </summary>
internal static class Argb
{
    public static bool TryColor(object? value, out Color color)
    {
        switch (value)
        {
            case uint u: color = Color.FromUInt32(u); return true;
            // The cast keeps the bits of a negative int written as an ARGB literal.
            case int i: color = Color.FromUInt32((uint)i); return true;
            case long l: color = Color.FromUInt32((uint)l); return true;
            case Color c: color = c; return true;
            case string s when !string.IsNullOrWhiteSpace(s):
                var hex = s.Trim();
                return Color.TryParse(hex.StartsWith('#') ? hex : "#" + hex, out color);
        }
        color = default;
        return false;
    }
}

/// <summary>ARGB → SolidColorBrush; anything else gives no brush.</summary>
public sealed class ArgbBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Argb.TryColor(value, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>ARGB → Color; anything else gives transparent.</summary>
public sealed class ArgbColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Argb.TryColor(value, out var color) ? color : Colors.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>ARGB → top-to-bottom gradient from the colour to the same colour fully transparent.</summary>
public sealed class ArgbGradientConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!Argb.TryColor(value, out var color)) return null;
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(color, 0),
                new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1),
            },
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>A ratio (0..1) times the full width given as parameter → width; the ratio is clamped to 0..1.</summary>
public sealed class RatioWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double ratio = value is IConvertible r ? System.Convert.ToDouble(r, CultureInfo.InvariantCulture) : 0;
        double full = parameter is IConvertible p ? System.Convert.ToDouble(p, CultureInfo.InvariantCulture) : 0;
        return Math.Clamp(ratio, 0, 1) * full;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
