/*
 * Builds, in code, the visual tree for one message card in an email thread, for use as an item
 * template inside a list. The card gets the containing EmailDetailView and an optional name scope
 * from the service provider. Each displayed value binds to a property of the message item.
 * Commands bind to the DataContext of the nearest ItemsControl ancestor, with the item itself
 * passed as the parameter. The card has two states: a one-line collapsed header, and an expanded
 * body with a toolbar, an optional details panel, a body host and an attachment list. Pointer
 * taps, the approval flyout opening and the body host loading are all routed back to handlers on
 * the root view.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail {
    public partial class EmailDetailView : UserControl {
        private partial class ThreadCardTemplates {
            /// <summary>
            /// Assumes the provider supplies an IRootObjectProvider whose root is an
            /// EmailDetailView; otherwise the cast or the RootObject access throws. The INameScope
            /// service is optional, and a missing one only skips the BodyHost registration further
            /// down.
            /// </summary>
            public static object BuildThreadCard(IServiceProvider serviceProvider) {
                var root = (EmailDetailView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))).RootObject;
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                // Looks the key up through the root view's resources once, when the card is built.
                // A missing key, or a resource that is not an IValueConverter, yields null, so the
                // binding then has no converter.
                IValueConverter Converter(string key) => root.FindResource(key) as IValueConverter;

                Binding WithConverter(string path, string converterKey) =>
                    new Binding(path) { Converter = Converter(converterKey) };

                // Commands live on the list's view model, not on the message item, so the path is
                // resolved against the DataContext of the closest ItemsControl above the card. The
                // card must therefore be hosted inside an ItemsControl for these commands to bind
                // at all.
                Binding ListCommand(string path) =>
                    new Binding("DataContext." + path) {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                    };

                // Binds to the resource observable rather than copying the current value, so the
                // target follows later resource changes, such as a theme switch, without
                // rebuilding the card.
                void BindResource(Control target, AvaloniaProperty property, string key) =>
                    target.Bind(property, target.GetResourceObservable(key));

                // Creates an icon whose geometry and brush both come from live resources, using
                // the BindResource helper above.
                LanreraIcon ResourceIcon(double size, string dataKey, string brushKey) {
                    var icon = new LanreraIcon { Size = size };
                    BindResource(icon, LanreraIcon.DataProperty, dataKey);
                    BindResource(icon, LanreraIcon.BrushProperty, brushKey);
                    return icon;
                }

                // Builds a compact toolbar button. The tooltip text comes from a property of the
                // message item. The command comes from the list view model, and the empty Binding
                // passes the message item itself as the command parameter.
                Button ActionButton(string hintPath, string commandPath, string iconKey) {
                    var button = new Button { Padding = new Thickness(5), MinHeight = 24 };
                    button.Classes.Add("bare");
                    button.Bind(ToolTip.TipProperty, new Binding(hintPath));
                    button.Bind(Button.CommandProperty, ListCommand(commandPath));
                    button.Bind(Button.CommandParameterProperty, new Binding());
                    button.Content = ResourceIcon(18, iconKey, "LanreraTextSecondaryBrush");
                    return button;
                }

                // Builds one label/value line of the details panel. The label is fixed at 64
                // pixels wide and docked left, and the value fills the rest of the row.
                DockPanel DetailRow(string labelPath, string valuePath, bool wrap) {
                    var row = new DockPanel();
                    var label = new TextBlock { Width = 64, FontWeight = FontWeight.SemiBold };
                    DockPanel.SetDock(label, Dock.Left);
                    label.Bind(TextBlock.TextProperty, new Binding(labelPath));
                    label.Classes.Add("footnote");
                    row.Children.Add(label);
                    // A read-only TextBox is used instead of a TextBlock so the user can still
                    // select and copy the value.
                    var value = new TextBox { IsReadOnly = true };
                    value.Classes.Add("valueField");
                    // OneWay stops the TextBox from writing back to the item, because TextBox.Text
                    // otherwise binds two-way by default.
                    value.Bind(TextBox.TextProperty, new Binding(valuePath) { Mode = BindingMode.OneWay });
                    if (wrap)
                        value.TextWrapping = TextWrapping.Wrap;
                    row.Children.Add(value);
                    return row;
                }

                var card = new Border();
                card.Classes.Add("threadCard");
                // Toggles the "focused" style class with the item's IsFocused value, so styles
                // keyed on that class restyle the focused message.
                card.BindClass("focused", new Binding("IsFocused"), null);
                // The Tag carries the message item, giving OnRowCardTap access to it from the
                // event sender.
                card.Bind(Control.TagProperty, new Binding());
                // With handledEventsToo set to false, releases that an inner control has already
                // marked as handled do not reach OnRowCardTap. A click on a toolbar button
                // therefore does not also count as a tap on the card.
                card.AddHandler(InputElement.PointerReleasedEvent, root.OnRowCardTap, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                // A plain Panel stacks all of its children in the same area. ZIndex then decides
                // which ones are drawn on top.
                var layers = new Panel();
                card.Child = layers;

                // The draft tint is drawn above the header and body, which keep the default ZIndex
                // of 0. IsHitTestVisible is false so that pointer input still reaches the controls
                // beneath the tint.
                var draftBackground = new Border { ZIndex = 1, IsHitTestVisible = false };
                BindResource(draftBackground, Border.BackgroundProperty, "LanreraDraftCardBrush");
                draftBackground.Bind(Visual.IsVisibleProperty, new Binding("IsDraft"));
                layers.Children.Add(draftBackground);

                // A 3-pixel strip on the left edge, drawn above the tint, marks a draft alongside
                // the background.
                var draftBar = new Border { HorizontalAlignment = HorizontalAlignment.Left, Width = 3, ZIndex = 2 };
                BindResource(draftBar, Border.BackgroundProperty, "LanreraDraftBarBrush");
                draftBar.Bind(Visual.IsVisibleProperty, new Binding("IsDraft"));
                layers.Children.Add(draftBar);

                var headerButton = new Button { Padding = new Thickness(18, 12, 18, 12) };
                headerButton.Classes.Add("bare");
                headerButton.Bind(ToolTip.TipProperty, new Binding("ExpandHelp"));
                headerButton.Bind(Button.CommandProperty, ListCommand("ExpandToggle"));
                headerButton.Bind(Button.CommandParameterProperty, new Binding());
                // The header is shown only while the item is collapsed. The body further down
                // binds to IsExpanded directly, so at most one of the two is visible at a time.
                headerButton.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
                layers.Children.Add(headerButton);

                var header = new DockPanel();
                headerButton.Content = header;

                // The same IsStarred value picks both the icon geometry and its brush, through two
                // separate converters from the root's resources.
                var headerStar = new LanreraIcon { Size = 12, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(headerStar, Dock.Left);
                headerStar.Bind(LanreraIcon.DataProperty, WithConverter("IsStarred", "StarIconConv"));
                headerStar.Bind(LanreraIcon.BrushProperty, WithConverter("IsStarred", "StarBrushConv"));
                header.Children.Add(headerStar);

                var headerChevron = ResourceIcon(11, "LanreraIcon.ChevronDown", "LanreraTextSecondaryBrush");
                DockPanel.SetDock(headerChevron, Dock.Right);
                headerChevron.VerticalAlignment = VerticalAlignment.Center;
                headerChevron.Margin = new Thickness(8, 0, 0, 0);
                header.Children.Add(headerChevron);

                // Docked right after the chevron, so the timestamp sits just to the left of the
                // chevron at the right edge.
                var timestamp = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(timestamp, Dock.Right);
                timestamp.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
                timestamp.Classes.Add("footnote");
                header.Children.Add(timestamp);

                // No dock is set, so DockPanel's default left dock applies and the sender follows
                // the star icon.
                var sender = new TextBlock {
                    Margin = new Thickness(10, 0, 0, 0),
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                sender.Bind(TextBlock.TextProperty, new Binding("Sender"));
                // The body font size is read once, when the card is built, and is only applied if
                // the resource is a double. Unlike the brushes, it does not follow later resource
                // changes.
                if (root.FindResource("LanreraFontSize.Body") is double bodyFontSize)
                    sender.FontSize = bodyFontSize;
                BindResource(sender, TextBlock.ForegroundProperty, "LanreraTextBrush");
                header.Children.Add(sender);

                // As the last DockPanel child, the subject fills the remaining width, and its
                // ellipsis trimming absorbs any overflow.
                var subject = new TextBlock { Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
                subject.Classes.Add("subheadline");
                header.Children.Add(subject);

                var body = new StackPanel();
                body.Classes.Add("expandBody");
                body.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                layers.Children.Add(body);

                // The toolbar docks the star on the left and the actions on the right. The
                // participants panel is added last, so it fills the space left in the middle.
                var toolbar = new DockPanel { Margin = new Thickness(18, 14, 18, 6) };
                body.Children.Add(toolbar);

                var starButton = new Button { Padding = new Thickness(4), MinHeight = 24 };
                DockPanel.SetDock(starButton, Dock.Left);
                starButton.Classes.Add("bare");
                starButton.Bind(Button.CommandProperty, ListCommand("StarToggle"));
                starButton.Bind(Button.CommandParameterProperty, new Binding());
                starButton.Bind(ToolTip.TipProperty, new Binding("FlagToolTip"));
                var starIcon = new LanreraIcon { Size = 15 };
                starIcon.Bind(LanreraIcon.DataProperty, WithConverter("IsStarred", "StarIconConv"));
                starIcon.Bind(LanreraIcon.BrushProperty, WithConverter("IsStarred", "StarBrushConv"));
                starButton.Content = starIcon;
                toolbar.Children.Add(starButton);

                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(actions, Dock.Right);
                toolbar.Children.Add(actions);

                var date = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                date.Bind(TextBlock.TextProperty, new Binding("DateText"));
                date.Classes.Add("subheadline");
                actions.Children.Add(date);

                // The Tag holds the approval state, and the converter decides visibility from that
                // same value. The button is therefore only shown for the states that
                // ApprovalPendingConv accepts.
                var approvalButton = new Button { Padding = new Thickness(5), MinHeight = 24 };
                approvalButton.Classes.Add("bare");
                approvalButton.Bind(ToolTip.TipProperty, new Binding("ApprovalHint"));
                approvalButton.Bind(Control.TagProperty, new Binding("ApprovalState"));
                approvalButton.Bind(Visual.IsVisibleProperty, WithConverter("ApprovalState", "ApprovalPendingConv"));
                // Each card gets its own flyout and popover instance. OnRowApprovalFlyoutOpened on
                // the root view handles the opening, and it can reach the card's data through the
                // flyout.
                var approvalFlyout = new Flyout { Placement = PlacementMode.Bottom };
                approvalFlyout.Opened += root.OnRowApprovalFlyoutOpened;
                approvalFlyout.Content = new EmailActionPopover();
                approvalButton.Flyout = approvalFlyout;
                approvalButton.Content = ResourceIcon(14, "LanreraIcon.People", "LanreraSemanticAccentBrush");
                actions.Children.Add(approvalButton);

                var replyArrows = new StackPanel { Orientation = Orientation.Horizontal };
                // Registers the reply, reply-all and forward group under a fixed tour frame key,
                // so the tour can locate this area. Every card built here uses the same key.
                TourFrameRegistry.SetFrameKey(replyArrows, "readingPaneReplyArrows");
                replyArrows.Children.Add(ActionButton("ReplyToggleHint", "ReplyToggle", "LanreraIcon.ModeReply"));
                replyArrows.Children.Add(ActionButton("ReplyAllToggleHint", "ReplyAllToggle", "LanreraIcon.ModeReplyAll"));
                replyArrows.Children.Add(ActionButton("ForwardToggleHint", "ForwardToggle", "LanreraIcon.ModeForward"));
                actions.Children.Add(replyArrows);

                // Uses the same ExpandToggle command as the collapsed header button, so the list
                // view model flips the item's expanded state in both directions.
                var collapseButton = new Button { MinHeight = 24 };
                collapseButton.Classes.Add("bare");
                collapseButton.Bind(ToolTip.TipProperty, new Binding("CollapseHelp"));
                collapseButton.Bind(Button.CommandProperty, ListCommand("ExpandToggle"));
                collapseButton.Bind(Button.CommandParameterProperty, new Binding());
                var collapseCircle = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12) };
                BindResource(collapseCircle, Border.BackgroundProperty, "LanreraPrimaryTonalBrush");
                var collapseIcon = ResourceIcon(12, "LanreraIcon.ChevronUp", "LanreraTextSecondaryBrush");
                collapseIcon.HorizontalAlignment = HorizontalAlignment.Center;
                collapseIcon.VerticalAlignment = VerticalAlignment.Center;
                collapseCircle.Child = collapseIcon;
                collapseButton.Content = collapseCircle;
                actions.Children.Add(collapseButton);

                var participants = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
                toolbar.Children.Add(participants);

                var expandedSender = new TextBlock {
                    FontWeight = FontWeight.Bold,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                expandedSender.Bind(TextBlock.TextProperty, new Binding("Sender"));
                BindResource(expandedSender, TextBlock.ForegroundProperty, "LanreraTextBrush");
                participants.Children.Add(expandedSender);

                // The chevron and the recipient text share the HasRecipientDisplay flag, so both
                // are shown or hidden together.
                var recipientChevron = ResourceIcon(10, "LanreraIcon.ChevronRight", "LanreraTextSecondaryBrush");
                recipientChevron.Margin = new Thickness(6, 0, 0, 0);
                recipientChevron.VerticalAlignment = VerticalAlignment.Center;
                recipientChevron.Bind(Visual.IsVisibleProperty, new Binding("HasRecipientDisplay"));
                participants.Children.Add(recipientChevron);

                var recipients = new TextBlock {
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                recipients.Bind(TextBlock.TextProperty, new Binding("RecipientDisplay"));
                recipients.Classes.Add("subheadline");
                recipients.Bind(Visual.IsVisibleProperty, new Binding("HasRecipientDisplay"));
                participants.Children.Add(recipients);

                var detailsToggle = new ToggleButton { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                detailsToggle.Classes.Add("bare");
                // TwoWay writes the toggle state back into the item's ShowDetails. That same
                // property drives the details panel's visibility and this button's icon and brush.
                detailsToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowDetails") { Mode = BindingMode.TwoWay });
                detailsToggle.Bind(ToolTip.TipProperty, new Binding("MailDetailsHelp"));
                var detailsIcon = new LanreraIcon { Size = 13 };
                detailsIcon.Bind(LanreraIcon.DataProperty, WithConverter("ShowDetails", "InfoIconConv"));
                detailsIcon.Bind(LanreraIcon.BrushProperty, WithConverter("ShowDetails", "InfoBrushConv"));
                detailsToggle.Content = detailsIcon;
                participants.Children.Add(detailsToggle);

                var details = new Border {
                    Margin = new Thickness(18, 0, 18, 6),
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8)
                };
                details.Classes.Add("fadeIn");
                BindResource(details, Border.BackgroundProperty, "LanreraPrimaryTonalBrush");
                details.Bind(Visual.IsVisibleProperty, new Binding("ShowDetails"));
                body.Children.Add(details);

                var detailRows = new StackPanel();
                details.Child = detailRows;

                var fromRow = DetailRow("FromLabel", "FromText", true);
                fromRow.Margin = new Thickness(0, 0, 0, 6);
                detailRows.Children.Add(fromRow);

                var ccRow = DetailRow("CcLabel", "CcText", true);
                ccRow.Margin = new Thickness(0, 0, 0, 6);
                // The Cc row is hidden when CcText is null or empty. The From and Date rows are
                // always shown while the details panel is open.
                ccRow.Bind(Visual.IsVisibleProperty, new Binding("CcText") { Converter = StringConverters.IsNotNullOrEmpty });
                detailRows.Children.Add(ccRow);

                // The date row does not wrap, unlike the From and Cc rows, which can hold long
                // address lists.
                detailRows.Children.Add(DetailRow("DateLabel", "DateText", false));

                // The message body is not built here. This empty host is filled later by
                // OnBodyHostLoaded on the root view.
                var bodyHost = new ContentControl {
                    Name = "BodyHost",
                    Margin = new Thickness(18, 4, 18, 16),
                    MinHeight = 120
                };
                // Registration happens only when the provider supplied a name scope, so that code
                // looking up "BodyHost" by name can find this host.
                nameScope?.Register("BodyHost", bodyHost);
                // Handles Loaded rather than setting the content directly. The body is filled only
                // once the host is actually attached, and the Tag below tells the handler which
                // message item it belongs to.
                bodyHost.AddHandler(Control.LoadedEvent, root.OnBodyHostLoaded, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                bodyHost.Bind(Control.TagProperty, new Binding());
                body.Children.Add(bodyHost);

                var attachments = new StackPanel { Margin = new Thickness(18, 0, 18, 16) };
                // The whole attachment section, including its separator and header, is hidden when
                // HasAttachments is false.
                attachments.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
                body.Children.Add(attachments);

                var separator = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 8), Opacity = 0.4 };
                BindResource(separator, Border.BackgroundProperty, "LanreraBorderBrush");
                attachments.Children.Add(separator);

                var attachmentHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                attachments.Children.Add(attachmentHeader);

                var attachmentIcon = ResourceIcon(12, "LanreraIcon.Attachment", "LanreraTextSecondaryBrush");
                attachmentIcon.VerticalAlignment = VerticalAlignment.Center;
                attachmentHeader.Children.Add(attachmentIcon);

                var attachmentSummary = new TextBlock {
                    Margin = new Thickness(6, 0, 0, 0),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                attachmentSummary.Bind(TextBlock.TextProperty, new Binding("AttachmentCountText"));
                BindResource(attachmentSummary, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
                attachmentHeader.Children.Add(attachmentSummary);

                var attachmentList = new ItemsControl();
                // Lists VisibleAttachments rather than every attachment. AttachmentCountText in
                // the header above is a separate property of the item.
                attachmentList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleAttachments"));
                // Each attachment row is built lazily by BuildAttachmentRow from the same service provider,
                // so it sees the same root object and name scope as this card.
                attachmentList.ItemTemplate = new DataTemplate {
                    DataType = typeof(IMailAttachment),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(BuildAttachmentRow, serviceProvider)
                };
                attachments.Children.Add(attachmentList);

                // Returns the card as an object, as a template factory does. Its bindings resolve
                // once the list assigns a message item as the card's DataContext.
                return card;
            }
        }
    }
}
