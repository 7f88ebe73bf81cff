using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>Document row selection (parameter picks the part): bg = orange tint, stroke = orange outline, weight = name weight.</summary>
public sealed partial class CrewDocSelectedConverter
{
    public object? Convert(IList<object?> values, System.Type targetType, object? parameter, CultureInfo culture)
    {
        var selected = CrewSelectionMatch.Same(values);
        return (parameter as string) switch
        {
            "bg" => selected ? new SolidColorBrush(Color.FromArgb(20, CrewOrange.R, CrewOrange.G, CrewOrange.B)) : (IBrush)Brushes.Transparent,
            "stroke" => selected ? new SolidColorBrush(CrewOrange) : (IBrush)Brushes.Transparent,
            "weight" => selected ? FontWeight.SemiBold : FontWeight.Normal,
            _ => selected,
        };
    }
}
