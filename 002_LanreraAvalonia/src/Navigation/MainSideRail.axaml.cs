/*
 * Sets up the side rail control by loading its XAML and then merging a resource dictionary built
 * in code, so the control's markup can look up its value converters and its light- and dark-theme
 * brushes by key. InitializeComponent is the only caller of CreateRailResources, and each call
 * builds a fresh dictionary.
 */
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace Lanrera.Avalonia.Navigation;

public partial class MainSideRail : UserControl
{
    /// <summary>Top gap of the native navigation column; the active glow blurs by the same radius.</summary>
    private const double NativeNavTopGap = 12;

    /// <summary>
    /// Merges the code-built resources into the control's own Resources after the XAML has loaded,
    /// so these keys are found on lookups that pass through this control.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        Resources.MergedDictionaries.Add(CreateRailResources());
    }

    private static ResourceDictionary CreateRailResources()
    {
        // These converters sit outside the theme dictionaries, so they resolve the same way in
        // both variants.
        var resources = new ResourceDictionary
        {
            ["InitialAvatarConverter"] = new InitialAvatarConverter(),
            ["ProfileInitialConverter"] = new ProfileInitialConverter(),
            ["BytesToBitmapConverter"] = new BytesToBitmapConverter(),
            ["NotNullConverter"] = new NotNullConverter(),
        };

        // Both theme dictionaries use the same eight keys, so a brush resolves under either
        // variant. Avalonia reads each value as ARGB with alpha in the top byte.
        resources.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary
        {
            ["RailSubtleBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x0D000000u) },
            ["RailSecondaryTextBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x9C000000u) },
            ["RailTextBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xAD000000u) },
            ["RailHoverBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x0F000000u) },
            ["RailSelectedBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x1A000000u) },
            ["RailWarningBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFF8D28u) },
            ["RailAttentionBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFFCC00u) },
            ["RailAlertBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFF383Cu) },
        };

        // Only this dictionary applies under the dark variant. A key that is missing here would
        // not resolve in dark mode, even though the light dictionary has it.
        resources.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary
        {
            ["RailSubtleBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x0DFFFFFFu) },
            ["RailSecondaryTextBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x9CFFFFFFu) },
            ["RailTextBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xADFFFFFFu) },
            ["RailHoverBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x23FFFFFFu) },
            ["RailSelectedBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x36FFFFFFu) },
            ["RailWarningBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFF9230u) },
            ["RailAttentionBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFFD600u) },
            ["RailAlertBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFF4245u) },
        };

        return resources;
    }
}
