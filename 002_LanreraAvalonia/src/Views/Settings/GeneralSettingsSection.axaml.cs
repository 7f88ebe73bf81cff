using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// The general settings of the Settings page's General category, bound to the one
/// <see cref="GeneralSettingsViewModel"/> that the host registers, so the close prompt and quit gate
/// read and write the same values.
/// </summary>
public partial class GeneralSettingsSection : UserControl
{
    public GeneralSettingsSection()
    {
        // Set before the markup loads, so the language list is in place before its selected value
        // binds and the selection is never cleared on the way.
        DataContext = App.Services?.GetService(typeof(GeneralSettingsViewModel)) as GeneralSettingsViewModel;
        InitializeComponent();
    }

    private void OnAppearanceClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GeneralSettingsViewModel vm && sender is RadioButton { Tag: string mode })
            vm.AppearanceMode = mode;
    }

    /// <summary>
    /// The view model turns the switch back when the system refuses to launch at login; that comes
    /// while the switch is still writing its value, so the switch is set from the view model after.
    /// </summary>
    private void OnAutoLaunchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GeneralSettingsViewModel vm && sender is ToggleSwitch toggle)
            Dispatcher.UIThread.Post(() => toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, vm.AutoLaunchEnabled));
    }

    private void OnProblemReportClick(object? sender, RoutedEventArgs e)
        => ProblemReportDialog.Present(this, null, ProblemReportOrigin.Settings);
}
