/*
 * Builds each conversation row of a chat sidebar in code and turns gestures on those rows into
 * view-model actions or overflow-menu requests. Every row button and menu item binds its Tag to
 * the item's Source, and each handler reads the conversation back from Tag. Clicks select the
 * conversation. A long-press, or a pointer release near the right edge of the scroll viewer, goes
 * through RaiseOverflow. RaiseOverflow logs a trace stage and raises a bubbling routed event for
 * an ancestor to handle. Selection and overflow only act while the Messages destination is
 * selected, but archive and delete do not check the destination.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// Bubble routing lets any ancestor handle overflow requests from this view without holding a
    /// reference to it.
    /// </summary>
    public static readonly RoutedEvent<ChatSidebarOverflowMenuEventArgs> ChatSidebarOverflowRequestedEvent =
        RoutedEvent.Register<WorkflowContainerView, ChatSidebarOverflowMenuEventArgs>(
            nameof(ChatSidebarOverflowRequested),
            RoutingStrategies.Bubble);

    public event EventHandler<ChatSidebarOverflowMenuEventArgs> ChatSidebarOverflowRequested
    {
        add => AddHandler(ChatSidebarOverflowRequestedEvent, value);
        remove => RemoveHandler(ChatSidebarOverflowRequestedEvent, value);
    }

    /// <summary>
    /// Every binding resolves against the row's DataContext, which must expose Source, IsSelected,
    /// Badge, BadgeColor, Title and Subtitle. The returned button is the row's root.
    /// </summary>
    private Control BuildConversationRow()
    {
        // If the resource is missing or is not an IValueConverter, this is null and the BadgeColor
        // bindings run without a converter.
        var brushConverter = this.FindResource("ResKeyBrushConv") as IValueConverter;

        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Classes.Add("plain");
        // Handlers find the conversation through Tag, so a row whose Source is not an
        // IAssistantConversation is ignored by them.
        button.Bind(TagProperty, new Binding("Source"));
        button.Click += OnConversationClick;

        // Each menu item binds its own Tag because its Click sender is the MenuItem, not the
        // button.
        var menu = new ContextMenu();
        button.ContextMenu = menu;

        var archiveItem = new MenuItem();
        menu.Items.Add(archiveItem);
        archiveItem.Bind(TagProperty, new Binding("Source"));
        archiveItem.Click += OnConversationArchiveMenu;
        archiveItem.Header = WorkflowCopy.Archive;

        var deleteItem = new MenuItem();
        menu.Items.Add(deleteItem);
        deleteItem.Bind(TagProperty, new Binding("Source"));
        deleteItem.Click += OnConversationDeleteMenu;
        deleteItem.Header = WorkflowCopy.DeleteConversation;

        var row = new Border();
        button.Content = row;
        row.Classes.Add("convRow");
        // The "on" style class follows IsSelected, so the selected row's look comes from styles
        // keyed on that class.
        row.BindClass("on", new Binding("IsSelected"), null);

        var dock = new DockPanel();
        row.Child = dock;

        var badge = new Panel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dock.Children.Add(badge);
        // Children are added in the order right, left, then undocked. The last child therefore
        // fills the space between the icon and the badge.
        DockPanel.SetDock(badge, Dock.Right);
        // Hides the whole badge when Badge is null or empty, so no empty pill is drawn.
        badge.Bind(IsVisibleProperty, new Binding("Badge") { Converter = StringConverters.IsNotNullOrEmpty });

        // The background and the text both take BadgeColor. The 0.12 opacity makes a faint tint of
        // the colour behind full-strength text.
        var badgeBackground = new Border
        {
            CornerRadius = new CornerRadius(7),
            Opacity = 0.12,
        };
        badge.Children.Add(badgeBackground);
        badgeBackground.Bind(Border.BackgroundProperty, new Binding("BadgeColor") { Converter = brushConverter });

        var badgeText = new TextBlock();
        badge.Children.Add(badgeText);
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.FontSize = 8;
        badgeText.FontWeight = FontWeight.SemiBold;
        badgeText.Margin = new Thickness(5, 2, 5, 2);
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeColor") { Converter = brushConverter });

        var icon = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        dock.Children.Add(icon);
        DockPanel.SetDock(icon, Dock.Left);

        var iconDisc = new Ellipse();
        icon.Children.Add(iconDisc);
        iconDisc.Bind(Shape.FillProperty, iconDisc.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        iconDisc.Opacity = 0.1;

        var symbol = new SymbolIcon
        {
            Symbol = "bubble.left.and.bubble.right",
            PointSize = 10,
            Weight = SymbolWeight.Regular,
            Width = ChatDividerHit,
            Height = ChatDividerHit,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Children.Add(symbol);
        symbol.Bind(SymbolIcon.BrushProperty, symbol.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        symbol.Bind(SymbolIcon.FallbackDataProperty, symbol.GetResourceObservable("LanreraIcon.Bubbles"));
        symbol.FallbackSize = 11;

        var texts = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // This panel is added last with no dock set, so it fills the remaining width, and long
        // titles trim with an ellipsis.
        dock.Children.Add(texts);

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 11;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));

        var subtitle = new TextBlock();
        texts.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.FontSize = 9;
        subtitle.Margin = new Thickness(0, 1, 0, 0);
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        return button;
    }

    private void OnConversationClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not LanreraWorkflowViewModel vm || vm.SelectedDestination != WorkflowPrimaryDestination.Messages)
            return;
        if ((sender as Control)?.Tag is not IAssistantConversation conv)
            return;

        // The trace is logged before selection, so the stage is recorded even if selecting throws.
        ChatSidebarUiCycleTrace.LogStage(vm, conv.Conversation, "sidebar_click");
        vm.SelectAssistantConversation(conv);
    }

    private void OnConversationLongPress(object? sender, GestureEventArgs e)
    {
        if (ViewModel is not LanreraWorkflowViewModel vm || vm.SelectedDestination != WorkflowPrimaryDestination.Messages)
            return;
        if ((sender as Control)?.Tag is not IAssistantConversation conv)
            return;
        // The event is marked handled only after both checks pass, so an ignored long-press can
        // still reach other handlers.
        e.Handled = true;
        RaiseOverflow(conv, ChatSidebarOverflowMenuReason.LongPress, sender is Control sc ? sc : null);
    }

    private void OnConversationsScrollViewerPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not ScrollViewer sv || ViewModel is not LanreraWorkflowViewModel vm)
            return;
        if (vm.SelectedDestination != WorkflowPrimaryDestination.Messages)
            return;

        IAssistantConversation? rowConv = null;
        if (e.Source is Control src)
        {
            // Walks up from the element that was hit to the first control, other than the scroll
            // viewer, whose Tag is a conversation. That control is the row under the pointer.
            foreach (var anc in src.GetSelfAndVisualAncestors())
            {
                if (anc is Control c && c != sv && c.Tag is IAssistantConversation conv)
                {
                    rowConv = conv;
                    break;
                }
            }
        }

        if (rowConv is null)
            return;

        if (!sv.IsPointerOver)
            return;

        var sidebarLocal = e.GetPosition(sv);
        // Only releases in the rightmost ChatDividerHit pixels count. For example, with a width of
        // 240 and a hit width of 12, X must be at least 228.
        if (sidebarLocal.X < sv.Bounds.Width - ChatDividerHit)
            return;

        e.Handled = true;
        // The sender is already known to be the scroll viewer, so the menu anchors to the sidebar
        // rather than to the row.
        var anchor = (sender as Control) ?? sv;
        RaiseOverflow(rowConv, ChatSidebarOverflowMenuReason.RightDividerClick, anchor);
    }

    private void RaiseOverflow(
        IAssistantConversation conv,
        ChatSidebarOverflowMenuReason reason,
        Control? anchor)
    {
        // The cast may yield null if the view model has changed type, and that null is passed
        // straight to the trace. The stage name is chosen by reason, with a generic name for any
        // other value.
        ChatSidebarUiCycleTrace.LogStage(
            ViewModel as LanreraWorkflowViewModel,
            conv.Conversation,
            reason switch
            {
                ChatSidebarOverflowMenuReason.LongPress => "overflow_request_long_press",
                ChatSidebarOverflowMenuReason.RightDividerClick => "overflow_request_divider",
                _ => "overflow_request"
            });
        RaiseEvent(new ChatSidebarOverflowMenuEventArgs(
            ChatSidebarOverflowRequestedEvent,
            conv,
            anchor,
            reason));
    }

    private void OnConversationArchiveMenu(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless both the Tag and the view model have the expected types. The command
        // is executed with the conversation as its parameter.
        if ((sender as Control)?.Tag is IAssistantConversation conv && ViewModel is LanreraWorkflowViewModel vm)
            vm.ArchiveConversationCommand.Execute(conv);
    }

    private void OnConversationDeleteMenu(object? sender, RoutedEventArgs e)
    {
        // Uses the same guard as archive, so a menu item whose Tag is not a conversation has no
        // effect.
        if ((sender as Control)?.Tag is IAssistantConversation conv && ViewModel is LanreraWorkflowViewModel vm)
            vm.DeleteConversationCommand.Execute(conv);
    }
}
