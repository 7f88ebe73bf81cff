/*
 * Maps key chords to system actions, reports whether a web view swallows chords, and returns
 * keyboard focus to a window.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Lanrera.Avalonia.Platform;

public enum SystemAction
{
    None,
    Refresh,
    Find,
}

public interface IPlatformKeyboard
{
    SystemAction MatchSystemAction(Key key, KeyModifiers modifiers);

    bool WebViewSwallowsChords { get; }

    void ReturnKeyboardToWindow(TopLevel top);
}
