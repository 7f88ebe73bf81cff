/*
 * Builds, in code, the visual for one entry of an organization list: an icon tile, a column of
 * text, and connect and disconnect buttons. Most text and both commands bind through the
 * DataContext of the nearest ancestor ItemsControl, using member names from
 * OrganizationSectionViewModel. Each button passes the entry itself as its command parameter, and
 * one line of text reads from the entry directly. The disconnect pill takes a "busy" style class
 * while IsBusy is true. Brushes come from dynamic resources, so they follow resource changes such
 * as a theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    /// <summary>
    /// Returns a fresh control tree on every call, so no element is shared between entries. The
    /// FindAncestor bindings only resolve once the tree sits inside an ItemsControl whose
    /// DataContext has these members. Until then, those fields and commands stay unset.
    /// </summary>
    private static Control BuildOrganizationItem()
    {
        // This pill is created before the card so the same instance can serve as the disconnect
        // button's Content and as the target of the class binding below. A CornerRadius of 999 is
        // far more than half the pill's height, which is 13pt text plus 7 + 7 padding, so both
        // ends render fully round.
        var disconnectFill = new Border
        {
            Classes = { "acceptFill" },
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(999),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding
                {
                    Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.DisconnectButtonText),
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                    },
                },
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
            },
        };
        // Avalonia's BindClass adds "busy" to this Border's Classes while the bound IsBusy value
        // is true and removes it when the value is false. Styles can therefore change the pill's
        // look without touching the Button. The anchor argument is null.
        disconnectFill.BindClass("busy", new Binding
        {
            Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.IsBusy),
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        }, null);

        // Child order matters in this DockPanel. The icon docks left, and the two buttons both
        // dock right, with the first one taking the outer edge. The disconnect button therefore
        // sits rightmost, with the connect button to its left. With LastChildFill, the StackPanel
        // gets whatever width is left in the middle only because it is the last child, so it must
        // stay last. Both buttons bind CommandParameter to ".", so each command receives this
        // entry's own data item rather than the ancestor's view model.
        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("OrgPurple07Brush"),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    new Border
                    {
                        // The fixed 40×40 tile keeps the text column starting at the same offset
                        // on every entry, whatever the icon renders.
                        [DockPanel.DockProperty] = Dock.Left,
                        Width = 40,
                        Height = 40,
                        CornerRadius = new CornerRadius(10),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("OrgPurple16Brush"),
                        Child = new SymbolIcon
                        {
                            Symbol = "envelope.badge.fill",
                            PointSize = 15,
                            Weight = SymbolWeight.Semibold,
                            FallbackSize = 20,
                            [!SymbolIcon.BrushProperty] = new DynamicResourceExtension("LanreraSemanticAccentBrush"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Margin = new Thickness(12, 0, 0, 0),
                        Classes = { "macPlain", "orgPlain" },
                        [!Button.CommandProperty] = new Binding
                        {
                            Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.DisconnectCommand),
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(ItemsControl),
                            },
                        },
                        [!Button.CommandParameterProperty] = new Binding("."),
                        Content = disconnectFill,
                    },
                    new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Margin = new Thickness(12, 0, 0, 0),
                        Classes = { "macPlain", "orgPlain" },
                        [!Button.CommandProperty] = new Binding
                        {
                            Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.ConnectCommand),
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(ItemsControl),
                            },
                        },
                        [!Button.CommandParameterProperty] = new Binding("."),
                        Content = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding
                            {
                                Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.ConnectButtonText),
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(ItemsControl),
                                },
                            },
                            FontSize = 12,
                            FontWeight = FontWeight.Medium,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"),
                        },
                    },
                    new StackPanel
                    {
                        Margin = new Thickness(12, 0, 0, 0),
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Email and Details read from the ancestor's DataContext, so every
                                // entry in the list shows the same values for them. MessageText,
                                // in the next TextBlock, has no RelativeSource, so it resolves
                                // against the entry's own DataContext and can differ from entry to
                                // entry.
                                [!TextBlock.TextProperty] = new Binding
                                {
                                    Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.EmailAddress),
                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                    {
                                        AncestorType = typeof(ItemsControl),
                                    },
                                },
                                FontSize = 14,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraSystemLabelBrush"),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("MessageText"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"),
                            },
                            new KoreanTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding
                                {
                                    Path = "DataContext." + nameof(Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.Details),
                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                    {
                                        AncestorType = typeof(ItemsControl),
                                    },
                                },
                                FontSize = 11,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"),
                            },
                        },
                    },
                },
            },
        };
    }
}
