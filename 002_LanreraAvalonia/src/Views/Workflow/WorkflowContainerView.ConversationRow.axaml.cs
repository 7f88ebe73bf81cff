/*
 * Builds the button used as one conversation row: a round icon on the left, a title and subtitle
 * in the middle, and an optional colored badge on the right, plus a context menu with archive and
 * delete entries. All content comes from binding paths (Id, Title, Subtitle, Badge, BadgeColor,
 * IsSelected) that resolve against the row's data context, so one construction routine serves any
 * item. Theme brushes are bound through resource observables rather than read once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : UserControl
{
    // Row shown for each conversation in the list.
    private Button BuildConversationRow()
    {
        // One lookup per row, shared by the badge background and badge text, which both turn
        // BadgeColor into a brush.
        var brushConverter = (IValueConverter?)this.FindResource("ResKeyBrushConv");

        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Classes.Add("plain");
        button.Bind(TagProperty, new Binding("Id"));
        // Direct plus Bubble also runs the handler when the click is raised by an element nested
        // inside the button.
        button.AddHandler(Button.ClickEvent, OnConversationClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var archiveItem = new MenuItem();
        // Each menu item binds its own Tag to the same Id, so the item that raises the click
        // carries the conversation's Id.
        archiveItem.Bind(TagProperty, new Binding("Id"));
        archiveItem.AddHandler(MenuItem.ClickEvent, OnConversationArchiveMenu, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        archiveItem.Header = WorkflowCopy.Archive;

        var deleteItem = new MenuItem();
        deleteItem.Bind(TagProperty, new Binding("Id"));
        deleteItem.AddHandler(MenuItem.ClickEvent, OnConversationDeleteMenu, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        deleteItem.Header = WorkflowCopy.DeleteConversation;

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(archiveItem);
        contextMenu.Items.Add(deleteItem);
        button.ContextMenu = contextMenu;

        // Badge on the right, shown only when there is badge text.
        var badge = new Panel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(badge, Dock.Right);
        // A null or empty Badge hides the whole panel, background included, so no empty pill is
        // left.
        badge.Bind(IsVisibleProperty, new Binding("Badge") { Converter = StringConverters.IsNotNullOrEmpty });

        // The low opacity applies only to the background, so the same BadgeColor brush gives a
        // faint tint behind full-strength text.
        var badgeBackground = new Border
        {
            CornerRadius = new CornerRadius(7),
            Opacity = 0.12,
        };
        badgeBackground.Bind(Border.BackgroundProperty, new Binding("BadgeColor") { Converter = brushConverter });
        badge.Children.Add(badgeBackground);

        var badgeText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(5, 2, 5, 2),
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeColor") { Converter = brushConverter });
        badge.Children.Add(badgeText);

        // Icon on the left.
        var icon = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(icon, Dock.Left);

        var iconBackdrop = new Ellipse { Opacity = 0.1 };
        // A resource observable updates the fill when the brush resource changes, for example on a
        // theme switch.
        iconBackdrop.Bind(Shape.FillProperty, iconBackdrop.GetResourceObservable("LanreraLinkBlueBrush"));
        icon.Children.Add(iconBackdrop);

        var symbol = new SymbolIcon
        {
            Symbol = "square.grid.2x2",
            PointSize = 10,
            Weight = SymbolWeight.Regular,
            Width = ChatDividerHit,
            Height = ChatDividerHit,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 11,
        };
        symbol.Bind(SymbolIcon.BrushProperty, symbol.GetResourceObservable("LanreraLinkBlueBrush"));
        symbol.Bind(SymbolIcon.FallbackDataProperty, symbol.GetResourceObservable("LanreraIcon.Grid2x2"));
        icon.Children.Add(symbol);

        // Title and subtitle.
        var text = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var title = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
        text.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 9,
            Margin = new Thickness(0, 1, 0, 0),
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        text.Children.Add(subtitle);

        // Children dock in add order: the badge claims the right edge first, then the icon takes
        // the left, and the text, added last, fills the remaining space.
        var dock = new DockPanel();
        dock.Children.Add(badge);
        dock.Children.Add(icon);
        dock.Children.Add(text);

        var row = new Border { Child = dock };
        row.Classes.Add("convRow");
        // The "on" class follows IsSelected, so styles targeting convRow can mark the selected
        // conversation.
        row.BindClass("on", new Binding("IsSelected"), null!);
        button.Content = row;

        return button;
    }
}
