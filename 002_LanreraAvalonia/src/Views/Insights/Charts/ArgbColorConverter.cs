using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using Serilog;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>ARGB 정수(예: 0xFF1B3B8B)를 <see cref="Color"/>로 바꾼다.
/// uint와 int 모두 받는다.</summary>
public sealed class ArgbColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is uint argb)
        {
            return AvaloniaColorBridge.ToColor(argb);
        }

        if (value is int signed)
        {
            // The cast keeps the bits of negative ints, so an int written as an ARGB literal maps
            // to the same colour as the uint would.
            return AvaloniaColorBridge.ToColor((uint)signed);
        }

        // 정수가 아니면 투명으로 떨어진다 — 원인을 찾을 수 있도록 들어온 타입을 DEBUG 로그로 남긴다.
        Log.Debug("[ArgbColor] 정수가 아니라 투명으로 — {Type}", value?.GetType().Name ?? "null");
        return Colors.Transparent;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
