using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// The folder rows the section builders name: a mailbox row (an account's folder, or an
/// all-accounts mailbox in the aggregate list) and an IMAP folder tree node.
/// </summary>
public partial class SidebarView
{
    /// <summary>
    /// One mailbox row (DataContext a FolderNode): icon by inbox type, label, unread count; a click
    /// selects that mailbox. In the aggregate list the view model's SelectAggregateInboxCommand
    /// takes it, in an account section the section's SelectInboxTypeCommand.
    /// </summary>
    private Control BuildFolderNodeRow(bool aggregate = false)
    {
        var row = new Button();
        row.Classes.Add("navRow");
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.Bind(Button.CommandProperty, aggregate
            ? new Binding("DataContext.SelectAggregateInboxCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SidebarView) } }
            : SectionBinding("Section.SelectInboxTypeCommand"));
        row.Bind(Button.CommandParameterProperty, new Binding("InboxType"));

        var icon = new LanreraIcon { Size = 18, StrokeThickness = 1.4, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(LanreraIcon.DataProperty, new Binding("InboxType") { Converter = FindConverter("InboxIconConv") });
        BindResource(icon, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        DockPanel.SetDock(icon, Dock.Left);

        var count = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        count.Bind(TextBlock.TextProperty, new Binding("UnreadCount"));
        count.Bind(IsVisibleProperty, new Binding("UnreadCount") { Converter = new global::Avalonia.Data.Converters.FuncValueConverter<int, bool>(n => n > 0) });
        BindResource(count, TextBlock.ForegroundProperty, "LanreraNavSecondaryTextBrush");
        DockPanel.SetDock(count, Dock.Right);

        var title = new TextBlock
        {
            Margin = new Thickness(9, 0, 0, 0),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("navTitle");
        title.BindClass("selected", new Binding("IsSelected"), null);
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavTextBrush");

        row.Content = new DockPanel { Children = { icon, count, title } };
        return row;
    }

    /// <summary>
    /// One IMAP folder tree node (DataContext an InboxFolderNode): the row indented by depth, a
    /// click selects the folder by its full path, and its children follow through the same
    /// "ImapFolderNodeTemplate".
    /// </summary>
    private static Control BuildInboxFolderNodeView()
    {
        var root = new StackPanel { Spacing = 1 };

        var row = new Button();
        row.Classes.Add("navRow");
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.Bind(Layoutable.MarginProperty, new Binding("Depth") { Converter = new IndentMarginConverter() });
        row.Bind(Button.CommandProperty, SectionBinding("Section.SelectFolderPathCommand"));
        row.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new LanreraIcon { Size = 18, StrokeThickness = 1.4, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(LanreraIcon.DataProperty, new Binding("Name") { Converter = new InboxTypeIconConverter() });
        BindResource(icon, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        DockPanel.SetDock(icon, Dock.Left);

        var title = new TextBlock
        {
            Margin = new Thickness(9, 0, 0, 0),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("navTitle");
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavTextBrush");

        row.Content = new DockPanel { Children = { icon, title } };
        root.Children.Add(row);

        var children = new ItemsControl { ItemsPanel = new FuncTemplate<Panel?>(BuildChildrenPanel) };
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        BindResource(children, ItemsControl.ItemTemplateProperty, "ImapFolderNodeTemplate");
        children.Bind(IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(children);
        return root;
    }
}
