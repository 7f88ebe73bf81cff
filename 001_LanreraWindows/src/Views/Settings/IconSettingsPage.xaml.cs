/*
 * Defines a language-choice record and an accent color swatch whose selection state raises change
 * notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Views.Settings;

public sealed record LanguageOption(string Code, string DisplayName);

public sealed partial class AccentSwatch : ObservableObject
{
    public AccentSwatch(string hex)
    {
        Hex = hex;
        // Falls back to opaque gray (0xFF808080) when FromHex returns null.
        FillArgb = Lanrera.Windows.Utilities.ColorHex.FromHex(hex)
            ?? 0xFF808080u;
    }

    public string Hex { get; }
    public uint FillArgb { get; }

    [ObservableProperty]
    private bool _isSelected;
}
