/*
 * Builds the visual pieces for an organization settings section: two ten-entry arrays of
 * solid-colour brushes, one for a light theme and one for a dark theme, plus an empty vertical
 * panel. Every factory is static and keeps no state, so each call returns new objects.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    /// <summary>
    /// Color.FromUInt32 reads each value as packed ARGB, so the top byte sets opacity. Each call
    /// allocates ten fresh brushes.
    /// </summary>
    private static IBrush[] CreateLightThemeBrushes() => new IBrush[]
    {
        new SolidColorBrush(Color.FromUInt32(0x08000000)),
        new SolidColorBrush(Color.FromUInt32(0x0A000000)),
        new SolidColorBrush(Color.FromUInt32(0x0F000000)),
        new SolidColorBrush(Color.FromUInt32(0x13000000)),
        new SolidColorBrush(Color.FromUInt32(0x29AF52DE)),
        new SolidColorBrush(Color.FromUInt32(0x14AF52DE)),
        new SolidColorBrush(Color.FromUInt32(0x12AF52DE)),
        new SolidColorBrush(Color.FromUInt32(0x29FF8D28)),
        new SolidColorBrush(Color.FromUInt32(0x668E8E93)),
        new SolidColorBrush(Color.FromUInt32(0x0D000000)),
    };

    /// <summary>
    /// Has ten entries, the same count as the light array, so any index valid in one is valid in
    /// the other.
    /// </summary>
    private static IBrush[] CreateDarkThemeBrushes() => new IBrush[]
    {
        new SolidColorBrush(Color.FromUInt32(0x08FFFFFF)),
        new SolidColorBrush(Color.FromUInt32(0x0BFFFFFF)),
        new SolidColorBrush(Color.FromUInt32(0x11FFFFFF)),
        new SolidColorBrush(Color.FromUInt32(0x15FFFFFF)),
        new SolidColorBrush(Color.FromUInt32(0x29BF5AF2)),
        new SolidColorBrush(Color.FromUInt32(0x14BF5AF2)),
        new SolidColorBrush(Color.FromUInt32(0x12BF5AF2)),
        new SolidColorBrush(Color.FromUInt32(0x29FF9230)),
        new SolidColorBrush(Color.FromUInt32(0x6698989D)),
        new SolidColorBrush(Color.FromUInt32(0x0DFFFFFF)),
    };

    /// <summary>
    /// A spacing of 12 places that gap between consecutive children. The panel starts with no
    /// children.
    /// </summary>
    private static StackPanel CreateSectionPanel() => new StackPanel { Spacing = 12 };
}
