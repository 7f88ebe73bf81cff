using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// VM이 주는 테마 리소스 키 문자열을 <b>현재 테마의 실제 브러시</b>로 푼다.
/// 키가 없거나 브러시가 아니면 투명.
/// <para>
/// <b>반드시 <c>ActualThemeVariant</c>로 조회</b>한다 — <c>ThemeDictionaries</c> 안의 키는 기본 테마로는 찾을 수 없다.
/// '#RRGGBB' 형식의 문자열은 <see cref="HexBrushConverter"/>가 맡는다.
/// </para>
/// </summary>
public sealed class ResourceKeyBrushConverter : IValueConverter
{
	/// <summary>문자열 키를 현재 테마의 리소스로 푼다. 없거나 브러시가 아니면 null.</summary>
	public static IBrush? Lookup(string? key)
	{
		if (string.IsNullOrEmpty(key)) return null;
		// ThemeDictionaries는 ActualThemeVariant로만 보인다.
		var app = Application.Current;
		// Looking up with the default variant would miss keys that live only in ThemeDictionaries.
		if (app is not null &&
		    app.TryGetResource(key, app.ActualThemeVariant, out var resource))
		{
			// A key that resolves to something other than a brush, such as a colour, is treated
			// like a missing key.
			if (resource is IBrush brush) return brush;
		}
		// Logged at Debug because a bad key only turns the area transparent.
		Log.Debug("[WfResKeyBrush] 리소스 키가 없어 투명으로 — {Key}", key);
		return null;
	}

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		var brush = Lookup(value as string);
		// Transparent instead of null, so a missing key clears the fill rather than leaving the
		// previous brush.
		return (object?)brush ?? Brushes.Transparent;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
