/*
 * Gives a boolean for highlight bindings: whether the bound value equals the converter parameter.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>문자열 == ConverterParameter(Ordinal) — 하이라이트 단계/항목 키 강조용.</summary>
public sealed class StringEqualsConverter : IValueConverter
{
	/// <summary>
	/// Each side that isn't a string becomes null through as, so two nulls or two non-strings
	/// compare equal and return true.
	/// </summary>
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> string.Equals(value as string, parameter as string, StringComparison.Ordinal);

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
