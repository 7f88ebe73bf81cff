using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>Picks the first non-empty string among the bound values; empty text when none.</summary>
public sealed class CoalesceMultiConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Select(v => v?.ToString()).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;
}

/// <summary>True when the first bound email is in the second bound list of emails (case-insensitive).</summary>
public sealed class EmailInSetConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 2 || values[0] is not string email || values[1] is not IEnumerable<string> set)
            return false;
        return set.Contains(email, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>True when the bound account kind's name equals the converter parameter.</summary>
public sealed class AccountKindEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not null && parameter is not null
        && string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
