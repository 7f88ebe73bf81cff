/*
 * Names four banner states: Hidden, Entering, Shown and Leaving. Hidden is the default value
 * because it is zero.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Theme.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Components;

internal enum BannerState
{
    Hidden,
    Entering,
    Shown,
    Leaving,
}
