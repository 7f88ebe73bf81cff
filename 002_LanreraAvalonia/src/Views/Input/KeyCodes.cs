using Avalonia.Input;

namespace Lanrera.Avalonia.Views.Input;

/// <summary>Avalonia shortcut registry (from the WPF KeyCodes). Defined as real key gestures; the host
/// wires these with KeyBinding/InputGesture. Modifier matching uses the exact chords.</summary>
public sealed class KeyCodes
{
    public KeyGesture NewMail = new(Key.N, KeyModifiers.Control);
    public KeyGesture Reply = new(Key.R, KeyModifiers.Control);
    /// <summary>
    /// ReplyAll shares the R key with Reply and differs only by Shift, so gesture matching must
    /// treat modifiers exactly.
    /// </summary>
    public KeyGesture ReplyAll = new(Key.R, KeyModifiers.Control | KeyModifiers.Shift);
    public KeyGesture Forward = new(Key.F, KeyModifiers.Control | KeyModifiers.Shift);
    public KeyGesture Archive = new(Key.E, KeyModifiers.Control);
    public KeyGesture Delete = new(Key.Delete, KeyModifiers.None);
    public KeyGesture Send = new(Key.Enter, KeyModifiers.Control);
    /// <summary>
    /// Search and Forward both use F, and Forward also needs Shift.
    /// </summary>
    public KeyGesture Search = new(Key.F, KeyModifiers.Control);
}
