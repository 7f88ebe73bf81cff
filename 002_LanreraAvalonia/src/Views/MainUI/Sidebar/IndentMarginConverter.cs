using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// 사이드바 행 들여쓰기 깊이 → 좌측 마진 <see cref="IValueConverter"/>.
/// </summary>
public sealed class IndentMarginConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value counts as depth 0. Values that cannot be converted to double throw here.
        double depth = System.Convert.ToDouble(
            value ?? 0.0, CultureInfo.InvariantCulture);

        // 깊이 0 인 행은 마진 없음, 그 외에는 깊이에 2px 여분을 더함.
        return new Thickness(depth > 0.0 ? depth + 2.0 : 0.0, 0.0, 0.0, 0.0);
    }

    public object? ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
