/*
 * Supplies the pieces the reading pane's markup and its thread cards are built from: a factory per
 * value converter, code-built item templates for bullet lines and thread history entries, and the
 * handlers a card wires to this view. Card templates get the view through ViewRootProvider, so a
 * template can look up the view's resources by key and reach its name scope. The handlers turn a
 * card tap into a selection, fill a card's body slot with a page host the first time the slot
 * loads, and point a card's action popover at that card's message.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Converters;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

/// <summary>
/// The converters and item builders InitializeComponent and the thread card use, and the card's
/// event handlers.
/// </summary>
public partial class EmailDetailView
{
    /// <summary>
    /// Each factory builds a new converter instance on every call, so no converter instance is
    /// shared between callers.
    /// </summary>
    private static IValueConverter BuildArgbBrushConverter() => new ArgbBrushConverter();
    private static IValueConverter BuildAttachmentNameConverter() => new AttachmentNameConverter();
    private static IValueConverter BuildAttachmentSizeConverter() => new AttachmentSizeConverter();
    private static IValueConverter BuildAttachmentIconConverter() => new AttachmentIconConverter();
    private static IValueConverter BuildApprovalPendingConverter() => new ApprovalPendingConverter();
    private static IValueConverter BuildStarBrushConverter() => new StarBrushConverter();
    private static IValueConverter BuildStarIconConverter() => new StarIconConverter();
    private static IValueConverter BuildInfoIconConverter() => new InfoIconConverter();
    private static IValueConverter BuildInfoBrushConverter() => new InfoBrushConverter();

    /// <summary>One thread card, built by the card closure with this view as its root.</summary>
    private Control BuildThreadRowTemplate() => (Control)ThreadCardTemplates.BuildThreadCard(new ViewRootProvider(this));

    /// <summary>
    /// Summary points and overview points share one layout, so restyling BuildBulletLine changes
    /// both lists.
    /// </summary>
    private static Control BuildSummaryPointTemplate() => BuildBulletLine();

    private static Control BuildOverviewPointTemplate() => BuildBulletLine();

    /// <summary>A bullet and its wrapped line; the data context is the line's text.</summary>
    private static Control BuildBulletLine()
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The dot is top-docked with a 7px top margin: 7 plus half of its 4px height gives 9, the
        // middle of the text's first 18px line, so it stays beside the first line when the text
        // wraps.
        var dot = new Ellipse { Width = 4, Height = 4, VerticalAlignment = VerticalAlignment.Top, Opacity = 0.45, Margin = new Thickness(0, 7, 8, 0) };
        BindResource(dot, Shape.FillProperty, "LanreraTextSecondaryBrush");
        DockPanel.SetDock(dot, Dock.Left);
        line.Children.Add(dot);
        var text = new KoreanTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 18 };
        text.Bind(TextBlock.TextProperty, new Binding("."));
        BindResource(text, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        // The text is added last, so it fills the width left of the dot.
        line.Children.Add(text);
        return line;
    }

    /// <summary>One line of the thread history: date, sender and the history line.</summary>
    private static Control BuildThreadHistoryEntryTemplate()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10), Spacing = 2 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var date = new TextBlock { FontSize = 11.5 };
        date.Bind(TextBlock.TextProperty, new Binding(nameof(ThreadHistoryEntry.DateText)));
        BindResource(date, TextBlock.ForegroundProperty, "LanreraTextTertiaryBrush");
        head.Children.Add(date);
        var sender = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.SemiBold };
        sender.Bind(TextBlock.TextProperty, new Binding(nameof(ThreadHistoryEntry.SenderName)));
        // Entries without a sender hide the name instead of leaving an empty gap; the history line
        // below follows the same rule.
        sender.Bind(Visual.IsVisibleProperty, new Binding(nameof(ThreadHistoryEntry.HasSender)));
        BindResource(sender, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        head.Children.Add(sender);
        row.Children.Add(head);
        var text = new KoreanTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 18 };
        text.Bind(TextBlock.TextProperty, new Binding(nameof(ThreadHistoryEntry.HistoryLine)));
        text.Bind(Visual.IsVisibleProperty, new Binding(nameof(ThreadHistoryEntry.HasHistoryLine)));
        BindResource(text, TextBlock.ForegroundProperty, "LanreraTextBrush");
        row.Children.Add(text);
        return row;
    }

    /// <summary>A card tap selects the card's message.</summary>
    private void OnRowCardTap(object? sender, PointerReleasedEventArgs e)
    {
        // A release that an inner control already handled does not also select the card.
        if (e.Handled || _vm == null) return;
        if (sender is Control { Tag: ThreadRowViewModel row }) _vm.SelectCard(row);
    }

    /// <summary>Fills a card's body host with a page host showing the message body.</summary>
    private void OnBodyHostLoaded(object? sender, RoutedEventArgs e)
    {
        // A slot that already holds a page host is left alone, so a repeated Loaded does not stack
        // a second host in it.
        if (sender is not ContentControl { Tag: ThreadRowViewModel row } slot || slot.Content is WindowlessWebViewHost) return;
        var web = new WindowlessWebViewHost();
        slot.Content = web;
        // Each body host is kept in _bodyWebViews.
        _bodyWebViews.Add(web);
        // Search highlighting runs each time the page is shown; the task is discarded, so the
        // handler does not wait for it.
        web.PageShown += () => _ = ApplySearchHighlightAsync(web);
        web.NavigateToString(SafeBodyPageHtml(row.Email));
    }

    /// <summary>Configures the card's action popover for the card's message when its flyout opens.</summary>
    private void OnRowApprovalFlyoutOpened(object? sender, EventArgs e)
    {
        if (sender is not Flyout { Content: EmailActionPopover popover } flyout) return;
        if ((flyout.Target as Control)?.DataContext is not ThreadRowViewModel row) return;
        // With no EmailActionViewModel registered, the popover is left unconfigured.
        if (AppServices.Get<EmailActionViewModel>() is not { } actions) return;
        popover.Configure(actions, row.Email);
        // Removing each handler before adding it keeps one subscription per event, even when the
        // flyout opens many times.
        popover.Dismissed -= flyout.Hide;
        popover.Dismissed += flyout.Hide;
        popover.Completed -= flyout.Hide;
        popover.Completed += flyout.Hide;
    }

    /// <summary>Gives the item closures the view they bind to and wire their handlers on.</summary>
    private sealed class ViewRootProvider(EmailDetailView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// Only IRootObjectProvider (answered by this provider) and INameScope (the view's name
        /// scope) are served; every other service type yields null.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this
            : serviceType == typeof(INameScope) ? NameScope.GetNameScope(view)
            : null;
    }

    private partial class ThreadCardTemplates
    {
        /// <summary>One attachment row of a card: icon, name and size of the attachment.</summary>
        public static object BuildAttachmentRow(IServiceProvider serviceProvider)
        {
            var root = (EmailDetailView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
            // A key that is missing, or that names something other than a converter, gives a null
            // converter, and that binding then shows its value unconverted.
            IValueConverter? Converter(string key) => root.FindResource(key) as IValueConverter;

            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var icon = new LanreraIcon { Size = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.Bind(LanreraIcon.DataProperty, new Binding(".") { Converter = Converter("AttIconConv") });
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            // The size is docked right before the name is added, so it keeps its width while the
            // name takes what is left.
            var size = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            size.Bind(TextBlock.TextProperty, new Binding(".") { Converter = Converter("AttSizeConv") });
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);
            // Long names are cut with an ellipsis rather than pushing the size off the row.
            var name = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding(".") { Converter = Converter("AttNameConv") });
            row.Children.Add(name);
            return row;
        }
    }
}
