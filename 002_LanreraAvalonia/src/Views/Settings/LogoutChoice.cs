using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Resources;
using Lanrera.Avalonia.ViewModels;
using Lanrera.Avalonia.Views.Theme;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// Cancel leaves the account unchanged; PermanentDeletion is the irreversible option.
/// </summary>
internal enum LogoutChoice
{
    DeviceLogout,

    PermanentDeletion,

    Cancel,
}
