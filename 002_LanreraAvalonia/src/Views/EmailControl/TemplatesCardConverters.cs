/*
 * Avalonia converters for template cards, all one-way: each single-value ConvertBack returns
 * DoNothing. Two converters share CountFields to find bracketed field tokens in a template body.
 * One shows a localized badge and the other returns a boolean. The remaining converters test a
 * count, combine a busy flag with a count, and choose a name or a fallback seed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public sealed class TemplateFieldBadgeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int count = CountFields(value as string);
        // Zero fields gives an empty string instead of a localized label.
        return count <= 0 ? string.Empty : PersonaLoc.L("template.fieldBadge", count);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;

    // [Field] tokens.
    private static readonly Regex FieldRe = new(@"\[([^\[\]\n]{1,40})\]", RegexOptions.Compiled);

    /// <summary>
    /// A token is 1–40 characters with no brackets or newline, and a repeated name counts once. For
    /// example, "Hi [Name], [Name] at [Firm]" gives 2.
    /// </summary>
    internal static int CountFields(string? body)
    {
        if (string.IsNullOrEmpty(body)) return 0;
        var seen = new HashSet<string>();
        // Group 1 is the text inside the brackets. The HashSet compares it case-sensitively, so
        // [name] and [Name] count as two.
        foreach (Match m in FieldRe.Matches(body)) seen.Add(m.Groups[1].Value);
        return seen.Count;
    }
}

/// <summary>Any [field]s in the body? (IValueConverter).</summary>
public sealed class TemplateHasFieldsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        TemplateFieldBadgeConverter.CountFields(value as string) > 0;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>int value → true iff it is greater than zero.</summary>
public sealed class CountPositiveConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int n && n > 0;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>
/// IMultiValueConverter: bool IsBusy, int Samples.Count → true iff not busy AND nothing extracted.
/// </summary>
public sealed class SamplesEmptyConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // If there are fewer than two values, or the first is not a bool (such as an unresolved
        // binding), or it is busy, the result is false.
        if (values.Count < 2 || values[0] is not bool busy || busy) return false;
        return values[1] is int n && n == 0;
    }
}

/// <summary>
/// IMultiValueConverter: [0] profile.Name, [1] a "fieldN" seed used when the name is empty.
/// </summary>
public sealed class NameOrFallbackConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var name = values.Count > 0 ? values[0] as string : null;
        // A null or empty name falls back to values[1], and a missing or non-string seed yields an
        // empty string.
        return !string.IsNullOrEmpty(name) ? name : (values.Count > 1 ? values[1] as string : null) ?? string.Empty;
    }
}
