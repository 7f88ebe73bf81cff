/*
 * Enumerates seven edit commands, from Undo through SelectAll.
 */
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Avalonia.Views.Common;

internal enum EditCommand
{
    Undo,
    Redo,
    Cut,
    Copy,
    Paste,
    Delete,
    SelectAll,
}
