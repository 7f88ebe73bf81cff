/*
 * Names which compose confirmation applies: None, which is the zero default, Exit or Reset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Common;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

internal enum ComposeConfirmKind
{
    None,
    Exit,
    Reset,
}
