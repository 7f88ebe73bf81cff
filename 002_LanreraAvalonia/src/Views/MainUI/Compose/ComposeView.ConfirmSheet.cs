using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Resources;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.Common.Abilities;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

/// <summary>
/// None means no confirmation sheet is open.
/// </summary>
internal enum ComposeConfirmKind
{
    None,
    Exit,
    Reset,
}
