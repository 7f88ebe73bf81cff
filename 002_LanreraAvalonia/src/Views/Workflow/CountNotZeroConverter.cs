using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// int면 &gt;0, 컬렉션이면 Count &gt; 0, 그 밖의 열거형이면 항목이 하나라도 있는지 — 숫자·리스트 양쪽 가시성 토글.
/// </summary>
public sealed class CountNotZeroConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Any other numeric type, such as long, falls through and yields false.
		if (value is int intCount) return intCount > 0;
		if (value is ICollection collection) return collection.Count > 0;
		if (value is IEnumerable enumerable)
			return enumerable.GetEnumerator().MoveNext();
		return false;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> BindingOperations.DoNothing;
}
