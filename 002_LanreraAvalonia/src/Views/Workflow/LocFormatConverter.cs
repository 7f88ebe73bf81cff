using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// 값을 지역화 키의 {0} 자리에 넣어 만든 텍스트.
/// parameter는 <see cref="InsightLocalizer.L"/> 키 — 없으면 빈 문자열.
/// </summary>
public sealed class LocFormatConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (parameter is not string key || string.IsNullOrEmpty(key))
			return string.Empty;
		// A null value is passed as an empty string so the {0} slot is never filled with a null.
		return InsightLocalizer.L(key, value ?? string.Empty);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
