using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection
{
    /// <summary>
    /// Follows the view model's ActiveSheet: an open sheet is shown in a window overlay host over
    /// the whole page, and closing it in the view model closes the host.
    /// </summary>
    private void SyncSheet()
    {
        var vm = _vm;
        bool open = vm is not null && vm.ActiveSheet != OrgSheet.None;
        if (open && _host is null)
        {
            _host = WindowOverlayHost.Present(this, BuildSheetCard(vm!), SheetScrim);
            if (_host is not null) _host.Closed += OnHostClosed;
        }
        else if (!open && _host is { } host)
        {
            // Cleared before closing, so OnHostClosed does not ask the view model to close again.
            _host = null;
            host.Closed -= OnHostClosed;
            host.Close();
        }
    }
}
