using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Insights.Charts;

/// <summary>
/// 문서가 쓰지 않은 색(<c>0</c>)은 브러시를 설정하지 않는다.<br/>
/// <para>UnsetValue를 돌려주므로 대상 속성은 기본값으로 돌아간다.</para>
/// </summary>
public sealed class OptionalArgbBrushConverter : IValueConverter
{
    /// <summary>XAML에서 x:Static으로 참조하는 공유 인스턴스.</summary>
    public static readonly OptionalArgbBrushConverter Instance = new();

    /// <summary>
    /// Zero means the document gave no colour. Returning UnsetValue clears the binding's value
    /// instead of painting transparent. Any value that is not a uint is treated the same way.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is uint argb && argb != 0 ? AvaloniaColorBridge.ToBrush(argb) : AvaloniaProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
