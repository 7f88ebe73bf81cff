/*
 * Lets the user add an account from the crew view by showing an account dialog and passing the
 * entered value to the view model's add command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewView : UserControl
{
    private async void OnAddAccount(object? sender, RoutedEventArgs e)
    {
        // Without the crew view model as DataContext, no dialog is shown.
        if (DataContext is not Lanrera.Windows.Views.Crew.CrewViewModel vm) return;
        var win = TopLevel.GetTopLevel(this) as Window;
        var r = await AccountDialog.ShowAsync(win);
        // AddAccount reads the address from NewAccountEmail; a cancelled dialog adds nothing.
        if (r is null) return;
        vm.NewAccountEmail = r;
        vm.AddAccountCommand.Execute(r);
    }
}
