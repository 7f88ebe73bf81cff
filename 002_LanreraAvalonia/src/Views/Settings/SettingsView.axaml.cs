/*
 * Builds theme-aware brushes and two converters in code and merges them into this view's resources
 * once its XAML has loaded.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Navigation;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Merging after the markup loads adds these keys to the control's own resources, where its
    /// children can look them up.
    /// </summary>
    private void InitializeComponent()
    {
        InitializeComponent(loadXaml: true);
        Resources.MergedDictionaries.Add(CreateResources());
    }

    private static ResourceDictionary CreateResources()
    {
        // The light and dark dictionaries hold the same five keys, so each brush resolves under
        // either theme.
        var light = new ResourceDictionary
        {
            ["SettingsPageBackground"] = new SolidColorBrush(Color.FromUInt32(0xFFF7F7F7)),
            ["SettingsSidebarBackground"] = new SolidColorBrush(Color.FromUInt32(0xFFF1F1F1)),
            ["SettingsCardBackground"] = new SolidColorBrush(Color.FromUInt32(0xFFFBFBFB)),
            ["SettingsDividerBrush"] = new SolidColorBrush(Color.FromUInt32(0x11000000)),
            ["SettingsAccentTintBrush"] = new SolidColorBrush(Color.FromUInt32(0x2434C759)),
        };

        var dark = new ResourceDictionary
        {
            ["SettingsPageBackground"] = new SolidColorBrush(Color.FromUInt32(0xFF1C1C1C)),
            ["SettingsSidebarBackground"] = new SolidColorBrush(Color.FromUInt32(0xFF252525)),
            ["SettingsCardBackground"] = new SolidColorBrush(Color.FromUInt32(0xFF1C1C1C)),
            ["SettingsDividerBrush"] = new SolidColorBrush(Color.FromUInt32(0x23FFFFFF)),
            ["SettingsAccentTintBrush"] = new SolidColorBrush(Color.FromUInt32(0x2430D158)),
        };

        // The converters sit outside the theme dictionaries, so one instance serves both variants.
        var resources = new ResourceDictionary
        {
            ["AccountKindEquals"] = new AccountKindEqualsConverter(),
            ["InitialAvatar"] = new InitialAvatarConverter(),
        };
        // The active theme variant picks which dictionary answers a key, so a theme switch swaps
        // brushes without rebuilding them.
        resources.ThemeDictionaries[ThemeVariant.Light] = light;
        resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
        return resources;
    }
}
