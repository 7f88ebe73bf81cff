/*
 * Builds and reads per-label color keys of the form email|Kind|name. One converter turns a stored
 * ARGB value into a brush, one builds menu entries that send that key plus a hex color to the
 * account's command, and one sends the key with an empty hex part. Helpers find theme resources
 * and wrap ARGB values as brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Views.MainUI.Sidebar;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public sealed class LabelColorBrushConverter : IMultiValueConverter
{
    /// <summary>
    /// Middle segment of every key; it defaults to "gmaillabel" and its public setter lets each use
    /// pick another kind.
    /// </summary>
    public string Kind { get; set; } = "gmaillabel";
    public string FallbackKey { get; set; } = "LanreraStatusAskAITextBrush";

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        IBrush fallback = SidebarResources.Find<IBrush>(FallbackKey) ?? Brushes.Gray;
        string email = values.Count > 0 ? values[0] as string ?? string.Empty : string.Empty;
        string name = values.Count > 1 ? values[1] as string ?? string.Empty : string.Empty;

        // An empty email or name, or no stored uint for the key, gives the fallback brush. For
        // email E and name Work, the key is "E|gmaillabel|Work".
        return email.Length == 0 || name.Length == 0
            ? fallback
            : LanreraColorStore.Shared.LabelColor($"{email}|{Kind}|{name}") is uint argb
                ? ArgbBrush.Of(argb)
                : fallback;
    }
}

public sealed class ColorMenuEntriesConverter : IMultiValueConverter
{
    public string Kind { get; set; } = "gmaillabel";

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        List<MenuItem> entries = [];

        // Fewer than two values, or no account view model in the first slot, gives an empty list
        // rather than null.
        if (values.Count < 2
            || values[0] is not Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel.AccountSectionVM account)
        {
            return entries;
        }

        string name = values[1] as string ?? string.Empty;
        IBrush? borderBrush = SidebarResources.Find<IBrush>("LanreraBorderBrush");

        foreach (ColorMenuItem option in account.ColorMenuItems)
        {
            StackPanel content = new() { Orientation = Orientation.Horizontal };

            content.Children.Add(new Ellipse
            {
                Width = 11,
                Height = 11,
                Fill = ArgbBrush.Of(option.Argb),
                Stroke = borderBrush,
                StrokeThickness = 0.5,
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = option.Name,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The parameter is the brush key plus the option's hex, for example
            // "E|gmaillabel|Work|" followed by that hex.
            entries.Add(new MenuItem
            {
                Header = content,
                Command = account.SetLabelColorCommand,
                CommandParameter = $"{account.Email}|{Kind}|{name}|{option.Hex}",
            });
        }

        return entries;
    }
}

public sealed class NoColorParamConverter : IMultiValueConverter
{
    public string Kind { get; set; } = "gmaillabel";

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 2
            || values[0] is not Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel.AccountSectionVM account)
        {
            return string.Empty;
        }
        string name = values[1] as string ?? string.Empty;

        // Ends with a separator and nothing after it, giving the same four-part shape as a menu
        // entry's parameter but with an empty hex part.
        return $"{account.Email}|{Kind}|{name}|";
    }
}

internal static class SidebarResources
{
    internal static T? Find<T>(string key) where T : class
    {
        // Returns null when there is no current Application, the key is absent for the active
        // theme variant, or the resource is not a T.
        return global::Avalonia.Application.Current is not { } app
            || !app.TryGetResource(key, app.ActualThemeVariant, out object? item)
                ? null : item as T;
    }
}

internal static class ArgbBrush
{
    /// <summary>
    /// FromUInt32 reads alpha from the top byte, so 0xFF336699 is opaque and 0x00336699 is fully
    /// transparent.
    /// </summary>
    internal static IImmutableSolidColorBrush Of(uint argb) => new ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(argb));
}
