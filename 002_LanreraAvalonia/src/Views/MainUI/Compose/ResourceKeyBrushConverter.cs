using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

/// <summary>
/// Resolves a theme-resource key (string) to the brush held in the application's resources
/// for the current theme variant. Returns null when the key is empty, unknown or not a brush.
/// </summary>
public sealed class ResourceKeyBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || key.Length == 0) return null;
        // Looks up the key for the application's current theme variant, so a light or dark variant
        // of the same key gives its own brush; no running application gives null.
        if (Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var resource)
            && resource is IBrush brush)
            return brush;
        return null;
    }

    /// <summary>
    /// One-way only: edits never flow back to the key.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
