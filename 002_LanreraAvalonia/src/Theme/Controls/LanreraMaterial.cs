/*
 * Lists five material levels, UltraThin through Thick, plus HudWindow.
 */
namespace Lanrera.Avalonia.Theme.Controls;

public enum LanreraMaterial
{
    UltraThin,

    Thin,

    Regular,

    Thick,

    HudWindow,
}
