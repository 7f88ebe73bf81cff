using Avalonia;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

/// <summary>
/// Application resources for code that has no element to look them up from (converters, cells
/// built in code): brushes and icon geometries by key, in the current theme variant.
/// </summary>
public static class Res
{
    static bool TryGet(string key, out object? value)
    {
        value = null;
        var app = Application.Current;
        return app is not null && app.TryGetResource(key, app.ActualThemeVariant, out value);
    }

    /// <summary>The brush under <paramref name="key"/>, or <paramref name="fallback"/> when there is none.</summary>
    public static IBrush? Brush(string key, IBrush? fallback = null) =>
        TryGet(key, out var v) ? v switch { IBrush b => b, Color c => new SolidColorBrush(c), _ => fallback } : fallback;

    /// <summary>A solid brush of a 32-bit ARGB value.</summary>
    public static IBrush ArgbBrush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>The icon geometry under <paramref name="key"/>, or null when there is none.</summary>
    public static Geometry? Icon(string key) =>
        TryGet(key, out var v) ? v as Geometry : null;
}
