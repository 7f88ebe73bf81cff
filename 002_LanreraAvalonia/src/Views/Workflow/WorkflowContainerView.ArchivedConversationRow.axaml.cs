/*
 * Builds one archived-conversation row entirely in code, with no markup, as part of the workflow
 * container view. The row is a plain-styled button holding a bordered DockPanel: a badge pill on
 * the right, a round archive icon on the left, and a title over a subtitle in the middle. Every
 * per-item value comes from bindings, and brushes are looked up as resources, so the caller only
 * has to place the returned button under a data context. Clicking the row, or choosing either
 * context-menu item, raises one of this class's conversation handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// Left-column view for the Workflow shell. Handles conversation clicks.
/// </summary>
public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// Builds one archived conversation row (its menu reopens the conversation); every binding is by path, so the row takes its values from
    /// whatever data context it is placed under, and each control in it resolves Id, Title and the
    /// rest from that same item.
    /// </summary>
    private Button BuildArchivedConversationRow()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Classes.Add("plain");
        // The handlers are shared by every row, so the bound Id in Tag is the only per-row value
        // the control carries.
        button.Bind(Control.TagProperty, new Binding("Id"));
        button.Click += OnConversationClick;

        var unarchiveItem = new MenuItem { Header = WorkflowCopy.Unarchive };
        unarchiveItem.Bind(Control.TagProperty, new Binding("Id"));
        unarchiveItem.Click += OnConversationArchiveMenu;

        var deleteItem = new MenuItem { Header = WorkflowCopy.DeleteConversation };
        deleteItem.Bind(Control.TagProperty, new Binding("Id"));
        deleteItem.Click += OnConversationDeleteMenu;

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(unarchiveItem);
        contextMenu.Items.Add(deleteItem);
        button.ContextMenu = contextMenu;

        var row = new Border();
        row.Classes.Add("convRow");
        // Adds the "on" style class while IsSelected is true and removes it when it is false.
        row.BindClass("on", new Binding("IsSelected"), null);
        button.Content = row;

        var dock = new DockPanel();
        row.Child = dock;

        // The `as` cast gives null if the resource is missing or is not a converter, and the color
        // bindings below then run without a converter.
        var brushConverter = this.FindResource("ResKeyBrushConv") as IValueConverter;

        var badge = new Panel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // DockPanel places children in the order they are added and gives its last child the
        // remaining space. The badge therefore claims the right edge first, the icon the left, and
        // the text stack, added last, fills the middle.
        DockPanel.SetDock(badge, Dock.Right);
        // Hides the whole pill when Badge is null or empty, so an empty colored shape is never
        // left showing.
        badge.Bind(Visual.IsVisibleProperty, new Binding("Badge") { Converter = StringConverters.IsNotNullOrEmpty });
        dock.Children.Add(badge);

        // The background and the text share one color. At 0.12 opacity the background is a faint
        // wash behind the full-strength label, and the Panel stacks the two on top of each other.
        var badgeBackground = new Border
        {
            CornerRadius = new CornerRadius(7, 7, 7, 7),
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

        var iconHolder = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(iconHolder, Dock.Left);
        dock.Children.Add(iconHolder);

        var iconDisc = new Ellipse { Opacity = 0.1 };
        // A resource observable rather than a one-time lookup, so the fill follows the resource if
        // it changes.
        iconDisc.Bind(Shape.FillProperty, iconDisc.GetResourceObservable("LanreraSystemGrayBrush"));
        iconHolder.Children.Add(iconDisc);

        var icon = new SymbolIcon
        {
            Symbol = "archivebox",
            PointSize = 10,
            Weight = SymbolWeight.Regular,
            Width = ChatDividerHit,
            Height = ChatDividerHit,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 11,
        };
        icon.Bind(SymbolIcon.BrushProperty, icon.GetResourceObservable("LanreraSystemGrayBrush"));
        icon.Bind(SymbolIcon.FallbackDataProperty, icon.GetResourceObservable("LanreraIcon.Archive"));
        iconHolder.Children.Add(icon);

        var texts = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dock.Children.Add(texts);

        // Only the title trims with an ellipsis, because it sits in the fill space between the
        // icon and the badge and may be cut short there.
        var title = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 9,
            Margin = new Thickness(0, 1, 0, 0),
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        texts.Children.Add(subtitle);

        return button;
    }
}
