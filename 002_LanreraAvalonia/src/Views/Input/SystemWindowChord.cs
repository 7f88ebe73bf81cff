using Avalonia.Input;

namespace Lanrera.Avalonia.Views.Input;

/// <summary>From the WPF SystemWindowChord: the chord is F4 with Alt or Alt+Shift.
/// Apart from Shift, the modifiers must match exactly.</summary>
internal static class SystemWindowChord
{
    public static bool Matches(KeyEventArgs e) => Matches(e.Key, e.KeyModifiers);

    public static bool Matches(Key key, KeyModifiers modifiers) =>
        key == Key.F4 &&
        (modifiers & ~KeyModifiers.Shift) == KeyModifiers.Alt;
}
