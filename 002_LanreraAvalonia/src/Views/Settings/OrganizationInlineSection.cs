using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

// Settings > Organization section: the organization sheet is shown over the whole page
// in a window overlay host.
public partial class OrganizationInlineSection : UserControl
{
    private const uint SheetScrim = 0x33000000;

    private const double SheetRadius = 26;

    /// <summary>
    /// Two layers: a soft drop shadow plus a thin outline.
    /// </summary>
    private static readonly BoxShadows SheetShadow =
        BoxShadows.Parse("0 7 39 0 #42000000, 0 0 0 0.5 #0D000000");

    private OrganizationSectionViewModel? _vm;
    private WindowOverlayHost? _host;

    public OrganizationInlineSection()
    {
        InitializeComponent();
        // Loaded fires on every attach, so the data reloads each time the section is shown. With
        // no view model yet, nothing runs.
        Loaded += (_, _) => _vm?.LoadCommand.Execute(null);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the previous view model first, or it keeps calling into this control after the
        // swap.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as OrganizationSectionViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
        SyncSheet();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, so the sheet must be
        // re-synced then too.
        if (e.PropertyName is "ActiveSheet" or "" or null) SyncSheet();
    }

    private void OnHostClosed(object? sender, EventArgs e)
    {
        // Detach from the closed host so it no longer holds a reference to this control.
        if (sender is WindowOverlayHost gone) gone.Closed -= OnHostClosed;
        // Only clear the field when the current host closed. A stale host closing late must not
        // drop the live one.
        if (ReferenceEquals(sender, _host)) _host = null;
        // The guard skips CloseSheet when no sheet is open, for example when the close began in
        // the view model.
        if (_vm is not null && _vm.ActiveSheet != OrgSheet.None) _vm.CloseSheet();
    }

    // Leaving the visual tree closes the sheet, so the overlay is not left over another page.
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Close while a host exists or a sheet is still open.
        if (_host is not null || _vm?.ActiveSheet is not (OrgSheet.None or null))
            _vm?.CloseSheet();
    }

    private static Control BuildSheetCard(OrganizationSectionViewModel vm)
    {
        var app = Application.Current;
        // Use the theme's card colour only when the resource is a Color. Otherwise fall back to
        // white.
        var card = app is not null
                   && app.TryGetResource("LanreraCardBackground", app.ActualThemeVariant, out var cardRes)
                   && cardRes is Color cardBg
            ? (IBrush)new SolidColorBrush(cardBg)
            : Brushes.White;

        // The shadow lives on an outer border that does not clip; the clip lives on an inner border.
        return new Border
        {
            CornerRadius = new CornerRadius(SheetRadius),
            BoxShadow = SheetShadow,
            ClipToBounds = false,
            Background = card,
            Child = new Border
            {
                CornerRadius = new CornerRadius(SheetRadius),
                ClipToBounds = true,                          // content clips to the radius
                Child = new OrganizationSheets { DataContext = vm },
            },
        };
    }
}
