/*
 * Names three logout options: device logout, permanent deletion or cancel. DeviceLogout is the
 * zero default value.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Avalonia.Views.Settings;

internal enum LogoutChoice
{
    DeviceLogout,

    PermanentDeletion,

    Cancel,
}
