/*
 * Names the four edges a popover can sit on: Left, Top, Right and Bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Utilities;
namespace Lanrera.Avalonia.Controls;

public enum MacPopoverEdge
{
    Left,
    Top,
    Right,
    Bottom,
}
