/*
 * Builds in code the visual tree for one organization row: a header with an icon, three action
 * buttons and the name, then a wrapping error line. Name and HasError are read from the row's own
 * DataContext. Button texts, commands, visibility and the busy state come from the DataContext of
 * the nearest enclosing ItemsControl, so every row shares one set of commands and labels. Brushes
 * come from resource lookups rather than fixed colors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// Inline settings section listing organizations. Each row places the
/// organization name and its remove, reload and connect action buttons
/// on one line, with an error message underneath.
/// </summary>
public partial class OrganizationInlineSection : UserControl
{
    /// <summary>
    /// Returns a new row each call; it keeps no state, so it can produce one instance per item.
    /// </summary>
    private static Control BuildOrganizationRow()
    {
        var root = new StackPanel { Spacing = 2 };

        var header = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        root.Children.Add(header);

        // The fixed 15x15 host reserves the same width whichever size the symbol or its fallback
        // draws at.
        var iconHost = new Panel
        {
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(iconHost, Dock.Left);
        header.Children.Add(iconHost);

        var icon = new SymbolIcon
        {
            Symbol = "person.2.circle.fill",
            PointSize = 13,
            FallbackSize = 14,
            FallbackFilled = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Children.Add(icon);
        BindResource(icon, SymbolIcon.BrushProperty, "LanreraSemanticAccentBrush");

        // Right-docked children stack inward from the right edge in the order added, so remove
        // sits rightmost, then reload, then connect.
        var removeButton = CreateActionButton(new Thickness(8, 0, 0, 0), "RemoveCommand");
        header.Children.Add(removeButton);
        removeButton.Bind(Visual.IsVisibleProperty, AncestorBinding("IsManageVisible"));
        var removeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        removeButton.Content = removeText;
        removeText.Bind(TextBlock.TextProperty, AncestorBinding("RemoveText"));
        BindResource(removeText, TextBlock.ForegroundProperty, "LanreraDestructiveBrush");

        var reloadButton = CreateActionButton(new Thickness(8, 0, 0, 0), "ReloadCommand");
        header.Children.Add(reloadButton);
        reloadButton.Bind(Visual.IsVisibleProperty, AncestorBinding("IsManageVisible"));
        var reloadText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        reloadButton.Content = reloadText;
        reloadText.Bind(TextBlock.TextProperty, AncestorBinding("ReloadText"));
        BindResource(reloadText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");

        var connectButton = CreateActionButton(new Thickness(6, 0, 0, 0), "ConnectCommand");
        header.Children.Add(connectButton);
        var connectText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        connectText.Classes.Add("connectText");
        connectButton.Content = connectText;
        // Adds the "busy" class while IsConnecting is true, so styles can target the connectText
        // while a connection is in progress.
        connectText.BindClass("busy", AncestorBinding("IsConnecting"), null!);
        connectText.Bind(TextBlock.TextProperty, AncestorBinding("ConnectText"));

        var nameText = new SelectableTextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Must be added last: with LastChildFill the name takes whatever width the icon and
        // buttons leave, and the ellipsis trims it there.
        header.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");

        // The 25 left margin equals the 15 icon width plus the name's 10 margin, so the error
        // starts under the name.
        var errorText = new KoreanTextBlock
        {
            Margin = new Thickness(25, 0, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(errorText);
        // Visibility follows the row item's HasError, while the text comes from the ancestor's
        // ErrorText.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        errorText.Bind(TextBlock.TextProperty, AncestorBinding("ErrorText"));
        BindResource(errorText, TextBlock.ForegroundProperty, "LanreraDestructiveBrush");

        return root;
    }

    private static Button CreateActionButton(Thickness margin, string commandProperty)
    {
        var button = new Button { Margin = margin };
        DockPanel.SetDock(button, Dock.Right);
        button.Classes.Add("macPlain");
        button.Classes.Add("orgPlain");
        button.Bind(Button.CommandProperty, AncestorBinding(commandProperty));
        // A path-less binding passes the row's DataContext itself, telling the shared command
        // which organization was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Resolves only when the row is hosted inside an ItemsControl. Otherwise these bindings find
    /// no source.
    /// </summary>
    private static Binding AncestorBinding(string property) =>
        new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

    /// <summary>
    /// The resource observable pushes a new value whenever the resource changes, for example on a
    /// theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
