/*
 * Applies and releases overlay behaviors on a top-level window, and keeps a window stacked
 * directly below another window or just above its owner.
 */
using System;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// Bit flags, so behaviors combine: ClickThrough | NoFocusSteal gives 3.
/// </summary>
[Flags]
public enum OverlayBehavior
{
    None = 0,
    ClickThrough = 1 << 0,
    NoFocusSteal = 1 << 1,
    HiddenFromSwitcher = 1 << 2,
}

public interface IWindowOverlayStyle
{
    void Apply(TopLevel window, OverlayBehavior behavior);

    void Release(TopLevel window);

    void KeepDirectlyBelow(TopLevel window, TopLevel other);

    void KeepJustAboveOwner(TopLevel window, TopLevel owner);
}
