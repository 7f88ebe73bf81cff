/*
 * Lists sixteen keys: eight letters, Escape, both Enters, Space and four arrows.
 */
namespace Lanrera.Avalonia.Views.Input;

public enum KeyCode
{
    A,

    S,

    D,

    F,

    Z,

    C,

    V,

    R,

    Escape,

    Enter,

    KeypadEnter,

    Space,

    ArrowLeft,

    ArrowRight,

    ArrowDown,

    ArrowUp,
}
