/*
 * Builds in code the visual for one option in an ask-choice list. The result is a left-aligned
 * plain button whose content is a card holding a selection marker, an optional symbol icon, and a
 * header with an optional body line. Every changing part is bound to the item's data context
 * (Value, On, IsMultiSelect, IsRadioOn, IsCheckOn, AutoGlyph, UsesAutoGlyph, Header, Body), so one
 * tree serves both single-select and multi-select lists. Clicks go to the owning panel's
 * OnAskChoiceClick. Brushes come from resource observables, so they update when those resources
 * change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using System;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// 워크플로우 대화 패널.
/// </summary>
public partial class WorkflowChatPanel : UserControl
{
    private partial class TemplateFactory
    {
        /// <summary>
        /// Each call returns a new, independent tree. The panel is needed only to attach its
        /// instance click handler.
        /// </summary>
        public static Control BuildAskChoice(WorkflowChatPanel panel)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            button.Classes.Add("plain");
            // Binding Tag to Value keeps the option's value on the button, which is the sender the
            // click handler receives.
            button.Bind(Control.TagProperty, new Binding("Value"));
            // Registering with both Direct and Bubble strategies lets the handler receive the
            // click however it is routed to this button.
            button.AddHandler(Button.ClickEvent, panel.OnAskChoiceClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var card = new Border();
            card.Classes.Add("askChoice");
            // The "on" class follows On, so styles can mark the selected card. The ring, check
            // frame and icon below mirror the same class.
            card.BindClass("on", new Binding("On"), null);
            button.Content = card;

            var dock = new DockPanel();
            card.Child = dock;

            // The ring, dot, check frame, fill and mark all stack in this fixed 18 by 18 panel,
            // and their visibility bindings decide which layers show.
            var marker = new Panel
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(marker, Dock.Left);
            dock.Children.Add(marker);

            var radioRing = new Ellipse();
            radioRing.Classes.Add("askRadio");
            radioRing.BindClass("on", new Binding("On"), null);
            // The "!" in the path negates IsMultiSelect, so the ring shows only in single-select
            // mode and the check frame only in multi-select mode.
            radioRing.Bind(Visual.IsVisibleProperty, new Binding("!IsMultiSelect"));
            marker.Children.Add(radioRing);

            var radioDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            radioDot.Bind(Shape.FillProperty, radioDot.GetResourceObservable("LanreraAskYellowBrush"));
            // The dot follows IsRadioOn rather than On.
            radioDot.Bind(Visual.IsVisibleProperty, new Binding("IsRadioOn"));
            marker.Children.Add(radioDot);

            var checkFrame = new Border();
            checkFrame.Classes.Add("askCheck");
            checkFrame.BindClass("on", new Binding("On"), null);
            checkFrame.Bind(Visual.IsVisibleProperty, new Binding("IsMultiSelect"));
            marker.Children.Add(checkFrame);

            var checkFill = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            checkFill.Bind(Border.BackgroundProperty, checkFill.GetResourceObservable("LanreraAskYellowBrush"));
            // The fill and the checkmark share IsCheckOn, so they appear and disappear together.
            checkFill.Bind(Visual.IsVisibleProperty, new Binding("IsCheckOn"));
            marker.Children.Add(checkFill);

            var checkMark = new SymbolIcon
            {
                Symbol = "checkmark",
                PointSize = 9,
                FallbackSize = 10,
                Weight = SymbolWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Brush = new ImmutableSolidColorBrush(0xFFFFFFFF),
            };
            checkMark.Bind(Visual.IsVisibleProperty, new Binding("IsCheckOn"));
            marker.Children.Add(checkMark);

            var icon = new SymbolIcon
            {
                Width = 20,
                Margin = new Thickness(0, 0, 10, 0),
                PointSize = 12,
                FallbackSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.Classes.Add("askIcon");
            icon.BindClass("on", new Binding("On"), null);
            icon.Bind(SymbolIcon.SymbolProperty, new Binding("AutoGlyph"));
            DockPanel.SetDock(icon, Dock.Left);
            // When UsesAutoGlyph is false, the hidden icon takes no space in the DockPanel, and
            // the texts shift left.
            icon.Bind(Visual.IsVisibleProperty, new Binding("UsesAutoGlyph"));
            dock.Children.Add(icon);

            var texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            // Added last with no dock set, the texts become the DockPanel's last child and fill
            // the remaining width.
            dock.Children.Add(texts);

            var header = new TextBlock { FontSize = 11.5 };
            header.Classes.Add("askLabel");
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("LanreraSystemLabelBrush"));
            texts.Children.Add(header);

            var body = new KoreanTextBlock
            {
                FontSize = 9.5,
                TextWrapping = TextWrapping.Wrap,
            };
            body.Bind(TextBlock.TextProperty, new Binding("Body"));
            // The body hides when Body is null or empty, so a header-only option shows no blank
            // line.
            body.Bind(Visual.IsVisibleProperty, new Binding("Body") { Converter = StringConverters.IsNotNullOrEmpty });
            body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            texts.Children.Add(body);

            return button;
        }
    }
}
