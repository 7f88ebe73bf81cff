/*
 * Builds a new, empty StackPanel on each call and returns it typed as object.
 */
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : global::Avalonia.Controls.UserControl
{
    internal static object BuildOrganizationPanel(System.IServiceProvider serviceProvider)
    {
        var target = new global::Avalonia.Controls.StackPanel();
        // Puts an 8-unit gap between each pair of neighbouring children, which stack vertically by
        // default.
        target.Spacing = 8;
        return target;
    }
}
