/*
 * Turns a bound string into a brush through AvaloniaColorBridge.ToBrush. Non-string values, and
 * strings for which that call returns null, fall through to a transparent brush.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>#RRGGBB 문자열을 <see cref="IBrush"/>로 바꾼다. 잘못된 값은 투명.</summary>
public sealed class HexBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is string hex)
		{
			var brush = AvaloniaColorBridge.ToBrush(hex);
			if (brush is not null) return brush;
		}
		// A brush is always returned, never null, so the target is still painted on bad input.
		return Brushes.Transparent;
	}

	public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
