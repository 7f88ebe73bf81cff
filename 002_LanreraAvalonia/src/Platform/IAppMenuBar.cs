/*
 * Contract for installing an app menu bar on a main window, given its menu actions.
 */
using Avalonia.Controls;
namespace Lanrera.Avalonia.Platform;

public interface IAppMenuBar
{
    void Install(Window mainWindow, AppMenuActions actions);
}
