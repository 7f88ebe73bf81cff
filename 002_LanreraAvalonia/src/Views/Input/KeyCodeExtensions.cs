/*
 * Maps KeyCode values onto Avalonia Key values and uses that mapping to test key events, plus a
 * separate Shift+Enter test.
 */
using Avalonia.Input;

namespace Lanrera.Avalonia.Views.Input;

/// <summary>From the WPF KeyCodeExtensions: key mapping, key matching and Shift+Enter detection.</summary>
public static class KeyCodeExtensions
{
    /// <summary>
    /// Only the listed codes map to a key, and any other code gives Key.None; Enter and KeypadEnter
    /// both become Key.Enter.
    /// </summary>
    public static Key ToKey(this KeyCode code) => code switch
    {
        KeyCode.A => Key.A,
        KeyCode.S => Key.S,
        KeyCode.D => Key.D,
        KeyCode.F => Key.F,
        KeyCode.Z => Key.Z,
        KeyCode.C => Key.C,
        KeyCode.V => Key.V,
        KeyCode.R => Key.R,
        KeyCode.Escape => Key.Escape,
        KeyCode.Enter => Key.Enter,
        KeyCode.KeypadEnter => Key.Enter,
        KeyCode.Space => Key.Space,
        KeyCode.ArrowLeft => Key.Left,
        KeyCode.ArrowRight => Key.Right,
        KeyCode.ArrowDown => Key.Down,
        KeyCode.ArrowUp => Key.Up,
        _ => Key.None
    };

    /// <summary>
    /// Only the key is compared and modifiers are ignored; an unmapped code matches only a Key.None
    /// event.
    /// </summary>
    public static bool Matches(this KeyEventArgs e, KeyCode code) => e.Key == code.ToKey();

    /// <summary>
    /// Shift must be held, but other modifiers are allowed too, so Ctrl+Shift+Enter also counts.
    /// </summary>
    public static bool IsShiftEnter(this KeyEventArgs e) =>
        e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift;
}
