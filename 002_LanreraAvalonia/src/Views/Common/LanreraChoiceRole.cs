/*
 * Classifies a choice's role as Normal, Prominent, Destructive or Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Views.Common;

public enum LanreraChoiceRole
{
    Normal,

    Prominent,

    Destructive,

    Cancel,
}
