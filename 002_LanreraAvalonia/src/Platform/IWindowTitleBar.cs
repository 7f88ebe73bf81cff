/*
 * Describes a window's title bar: whether the app draws the frame, the decorations, client-area
 * extension, height hints for the strip and caption drag area, content nudge and insets, and the
 * double-click action, with a Prepare hook that takes the window.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Platform;

public enum TitleBarDoubleClickAction
{
    ToggleMaximize,
    Minimize,
    None,
}

public interface IWindowTitleBar
{
    bool AppDrawsWindowFrame { get; }

    WindowDecorations Decorations { get; }

    bool ExtendsClientArea { get; }

    double TitleBarHeightHint { get; }

    double CaptionDragHeight { get; }

    double TitleStripHeight { get; }

    double TitleContentNudgeDown { get; }

    double TrailingInset { get; }

    double LeadingInset { get; }

    bool TitleBandSpansWindow { get; }

    TitleBarDoubleClickAction DoubleClickAction { get; }

    void Prepare(Window window);
}
