/*
 * Chooses a text brush for a read-rate cell from its display string, keeping only digits, dots and
 * minus signs before parsing it with the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>확인률 셀 글자색: 80% 이상은 긍정, 50% 이상은 경고, 그 미만은 위험, 값이 없으면 보조색.</summary>
public sealed class ReadRateColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrEmpty(s) || s == "-")
        {
            return Tok("LanreraTextSecondaryBrush");
        }

        if (!double.TryParse(new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray()),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double rate))
        {
            return Tok("LanreraTextSecondaryBrush");
        }

        // A '%' sign marks a whole percent, otherwise the number is read as a fraction: "85%"
        // becomes 0.85 and is positive, "0.6" stays 0.6 and is a warning, and a string with no
        // digits fails parsing and gets the secondary brush.
        double fraction = s.Contains('%') ? rate / 100 : rate;
        if (fraction >= 0.8)
        {
            return Tok("LanreraPositiveBrush");
        }

        return fraction >= 0.5 ? Tok("LanreraWarningBrush") : Tok("LanreraCriticalBrush");
    }

    /// <summary>현재 테마에서 브러시 리소스를 찾는다. 없으면 회색.</summary>
    private static IBrush Tok(string key)
    {
        // Unlike DeltaColorConverter, this looks up brush resources, falling back to gray.
        if (Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out object? found)
            && found is IBrush b)
        {
            return b;
        }

        return Brushes.Gray;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
