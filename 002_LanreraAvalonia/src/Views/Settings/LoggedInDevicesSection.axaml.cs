/*
 * Runs the view model's LoadCommand once the control has loaded, if that command allows it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class LoggedInDevicesSection : UserControl
{
    public LoggedInDevicesSection()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is unset or a different type, or when CanExecute returns
        // false.
        if (DataContext is LoggedInDevicesViewModel vm && vm.LoadCommand.CanExecute(null))
            vm.LoadCommand.Execute(null);
    }
}
