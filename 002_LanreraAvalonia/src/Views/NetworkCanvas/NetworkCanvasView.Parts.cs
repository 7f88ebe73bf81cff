/*
 * Holds a converter from an icon resource key to its geometry, and the NetworkCanvasView code that
 * builds item panels and item views for the suggestion card's tags and members and the org card's
 * avatars. Every builder is static and creates fresh controls that bind to their item's
 * DataContext. Also declares the view-state fields that the canvas pointer, pan, zoom, drag, mail
 * and tour handlers in the other parts of the class read and write.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

/// <summary>Icon resource key (e.g. "LanreraIcon.TrayFull") to its geometry from the app resources; no key or no resource gives null.</summary>
public sealed class IconKeyGeometryConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var app = Application.Current;
        // A value that is not a string, an empty key or no running application gives null before
        // any lookup.
        if (value is not string key || key.Length == 0 || app is null) return null;
        // The lookup uses the current theme variant; a resource that exists but is not a Geometry
        // also gives null.
        return app.TryFindResource(key, app.ActualThemeVariant, out var found) ? found as Geometry : null;
    }

    /// <summary>
    /// Converting back never writes to the source.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>Item panels and item views of the suggestion card (tags, members) and the org card (avatars).</summary>
public partial class NetworkCanvasView : UserControl
{
    /// <summary>
    /// Null whenever the DataContext is not a canvas view model; callers then skip their work.
    /// </summary>
    private NetworkCanvasViewModel? Vm => DataContext as NetworkCanvasViewModel;

    private static string L(string key) => Lanrera.Windows.ViewModels.AppCopy.L(key);

    // View state the canvas handlers share.
    private NetworkCanvasViewModel? _hookedVm;
    /// <summary>
    /// User pan in screen pixels, passed to the translate; each panning move adds the pointer's
    /// movement to it.
    /// </summary>
    private Vector _pan;
    /// <summary>
    /// Multiplies the fit scale, so 1.0 shows the packed content fitted to the view.
    /// </summary>
    private double _zoom = 1.0;
    private bool _panning;
    /// <summary>
    /// Null when no press is in progress; pointer moves use it to tell hovering from dragging.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Set once a left press on empty canvas has moved far enough to draw a lasso.
    /// </summary>
    private bool _didDrag;
    /// <summary>
    /// Email of the bubble under a left press; it is cleared when a bubble drag starts.
    /// </summary>
    private string? _pressedEmail;
    private bool _selectionBarShown;
    private TopLevel? _backNavTop;
    private WindowBase? _mailActivationHost;
    private Lanrera.Windows.Views.EmailControl.EmailControlViewModel? _mailShellVm;
    private EmailControl.EmailWorkspaceView? _mailShell;
    private WindowOverlayHost? _mailActionOverlay;
    private bool _mailPoolRefreshQueued;
    private bool _tourHooked;
    private bool _tourPrepRunning;
    private string? _tourPersonEmail;
    private string? _tourOrgId;

    private static Panel? CreateTagsItemsPanel() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };

    // One tag as a chip.
    private static Control CreateTagTemplate()
    {
        var label = new TextBlock();
        // The "." path binds the item itself, so each tag item is shown as its own text.
        label.Bind(TextBlock.TextProperty, new Binding("."));
        return CreateChip(label);
    }

    private static Panel? CreateMembersItemsPanel() => new StackPanel { Spacing = 2 };

    // A member email with its include check box (unchecked = left out of this draft only).
    private static Control CreateMemberTemplate()
    {
        var check = new CheckBox { FontSize = 11, Padding = new Thickness(4, 0, 0, 0) };
        // Two-way, so ticking or unticking writes Included back to the member item.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(SuggestionMemberItem.Included)) { Mode = BindingMode.TwoWay });
        var email = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        email.Bind(TextBlock.TextProperty, new Binding(nameof(SuggestionMemberItem.Email)));
        BindResource(email, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
        check.Content = email;
        return check;
    }

    // Avatars overlap a little, left to right.
    private static Panel BuildOrgCardAvatarPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6 };

    // One member initial in a coloured circle with a thin ring.
    private static Control BuildOrgCardAvatar()
    {
        var circle = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.White,
        };
        // The background is set in code on each DataContext change because the hex goes through
        // AvaloniaColorBridge; a hex that gives no colour leaves the previous background in place.
        circle.DataContextChanged += (_, _) =>
        {
            if (circle.DataContext is OrgCardAvatarItem a && AvaloniaColorBridge.ToColor(a.AvatarColorHex) is { } c)
                circle.Background = new SolidColorBrush(c);
        };
        var initial = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The initial is white and centred on the coloured circle.
        initial.Bind(TextBlock.TextProperty, new Binding(nameof(OrgCardAvatarItem.Initial)));
        circle.Child = initial;
        return circle;
    }
}
