using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>True when the bound <c>CrewSettingsTab</c> is the tab named by the parameter: only that tab's content shows.</summary>
public sealed class CrewSettingsTabContentConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        CrewTabMatch.Is(value, parameter);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>An hour or minute as two digits ("07"); typed text goes back as the number.</summary>
public sealed class CrewTwoDigitConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int n ? n.ToString("D2", CultureInfo.InvariantCulture) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : BindingOperations.DoNothing;
}
