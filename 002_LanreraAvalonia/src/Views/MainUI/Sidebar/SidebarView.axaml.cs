using Avalonia.Interactivity;
using Avalonia.Controls;
using System.Runtime.CompilerServices;
using Lanrera.Avalonia.Theme.Customization;
using Avalonia.Controls.Primitives;
using System;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Avalonia.Services.Theming;
using Microsoft.Extensions.DependencyInjection;
using AccountSectionVM = Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel.AccountSectionVM;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    private static readonly ConditionalWeakTable<LanreraColorSwatchPopover, object> s_wiredSwatches
        = new();

    /// <summary>
    /// Builds the sidebar and keeps its background in step with the light or dark theme.
    /// </summary>
    public SidebarView()
    {
        // Converters must be in Resources before InitializeComponent, because the XAML looks
        // them up by key while it loads and would not find keys added afterwards.
        AddConverterResources();
        InitializeComponent();
        var theme = App.Services.GetRequiredService<IThemeService>();
        // The handler is never removed, so the theme service keeps this view alive for as long
        // as the service lives.
        theme.ActiveThemeChanged += (_, isDark) =>
        {
            Background = isDark
                ? new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#050505"))
                : new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#f7f7f9"));
        };
        // Sets the starting background because ActiveThemeChanged only fires on later
        // switches. Keep these colours the same as in the handler above.
        Background = theme.IsDarkTheme
            ? new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#050505"))
            : new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#f7f7f9"));
        try
        {
            // The view model is optional; without a service provider or a registration the view is
            // left with no DataContext, and any exception from resolution is swallowed.
            if (App.Services?.GetService(typeof(SidebarViewModel)) is SidebarViewModel vm)
            {
                DataContext = vm;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Swaps the sheet into "create" mode (parent dropdown + name field) and
    /// opens it.
    /// </summary>
    private void OnCreateLabelClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: AccountSectionVM account }) return;
        // Clearing the parent path and name first means the form never opens with values left from
        // an earlier attempt.
        account.CreateParentPath = null;
        account.NewLabelName = string.Empty;
        account.RefreshLabelsOnInteraction();
        account.IsCreateLabelOpen = true;
    }

    /// <summary>
    /// Reload-on-open: every time the popup opens, the swatch's "Used"
    /// strip is re-built from the latest hex values. Configure() is invoked
    /// synchronously here so the content is already populated when the popup
    /// paints its first frame.
    /// </summary>
    private void OnAccountColorPopupOpened(object? sender, EventArgs e)
    {
        if (sender is not Popup popup) return;
        if (popup.DataContext is not AccountSectionVM account) return;

        if (popup.Child is not Decorator chrome) return;
        if (chrome.Child is not LanreraColorSwatchPopover swatch) return;

        swatch.Configure(account.AccountColorTitle,
                         account.CurrentAccountHex,
                         account.UsedHexes);

        // Wire the swatch's single PickedHex event the first time this instance
        // is opened. Subsequent opens reuse the same subscription. The ConditionalWeakTable
        // releases the wire when the popover is collected.
        if (s_wiredSwatches.TryGetValue(swatch, out _)) return;
        // The table keys the swatch weakly, so an entry never keeps a closed popover alive; the
        // marker object only records that PickedHex already has a handler, so repeated opens don't
        // stack handlers and fire the command several times per pick.
        s_wiredSwatches.Add(swatch, new object());
        swatch.PickedHex += hex =>
        {
            // The swatch's DataContext is read at pick time rather than captured, so a reused
            // popover applies the colour to whichever account it is bound to now.
            if (swatch.DataContext is AccountSectionVM vm)
            {
                // A null hex is passed on as an empty string.
                vm.SetAccountColorCommand.Execute(hex ?? string.Empty);
            }
            popup.IsOpen = false;
        };
    }
}
