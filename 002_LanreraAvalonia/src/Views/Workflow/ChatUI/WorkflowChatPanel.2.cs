/*
 * Builds the item templates for the chat panel's preset list and ask-choice list. Build_12 returns
 * a template that, for each ChatPresetRow item, calls Build_13. Build_13 builds a clickable card:
 * a button holding a bordered stack with an accent icon tile, a title and a two-line description.
 * The card's values come from bindings to the row, and its colours come from theme resources.
 * Clicks go to the owning panel's OnPresetClick handler. Build_14 does the same job for
 * AskChoiceRow items through Build_15.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
    private partial class XamlClosure_89
    {
        public static object Build_12(IServiceProvider serviceProvider)
        {
            // The template ignores both lambda arguments and captures the provider, so each
            // realized item gets a fresh tree from Build_13, bound to that item's DataContext.
            return new FuncDataTemplate<ChatPresetRow>((_, _) => (Control)Build_13(serviceProvider));
        }

        public static object Build_13(IServiceProvider serviceProvider)
        {
            // The context's root object is the panel instance whose OnPresetClick handler every
            // card button shares.
            var panel = CreateContext(serviceProvider).RootObject;

            var button = new Button
            {
                ClipToBounds = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            button.Classes.Add("plain");
            button.Classes.Add("presetButton");
            // Tag mirrors the row's ControlTip, so that value travels with the sender of each
            // click.
            button.Bind(Control.TagProperty, new Binding(nameof(ChatPresetRow.ControlTip)));
            // Click bubbles in Avalonia, so Direct|Bubble catches clicks raised on the button
            // itself or reaching it on the way up.
            button.AddHandler(Button.ClickEvent, panel.OnPresetClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(ToolTip.TipProperty, new Binding(nameof(ChatPresetRow.Description)));

            var border = new Border
            {
                CornerRadius = new CornerRadius(12.0, 12.0, 12.0, 12.0),
                Padding = new Thickness(9.0, 9.0, 9.0, 9.0),
                BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
            };
            border.Classes.Add("presetCard");
            // A resource observable, not a one-time lookup, keeps the card background following
            // theme or resource changes.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("LanreraControlBackgroundBrush"));
            button.Content = border;

            // MinHeight keeps cards the same height when the title and description are short.
            var stackPanel = new StackPanel
            {
                MinHeight = 96.0,
            };
            border.Child = stackPanel;

            var iconBorder = new Border
            {
                Width = 26.0,
                Height = 26.0,
                CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // The same AccentBrush fills the icon tile and colours the glyph in it.
            iconBorder.Bind(Border.BackgroundProperty, new Binding(nameof(ChatPresetRow.AccentBrush)));
            stackPanel.Children.Add(iconBorder);

            var symbolIcon = new SymbolIcon();
            // The row's Key is passed straight to the symbol to pick the glyph.
            symbolIcon.Bind(SymbolIcon.SymbolProperty, new Binding(nameof(ChatPresetRow.Key)));
            symbolIcon.PointSize = 13.0;
            symbolIcon.FallbackSize = 15.0;
            symbolIcon.Weight = SymbolWeight.Semibold;
            symbolIcon.HorizontalAlignment = HorizontalAlignment.Center;
            symbolIcon.VerticalAlignment = VerticalAlignment.Center;
            symbolIcon.Bind(SymbolIcon.BrushProperty, new Binding(nameof(ChatPresetRow.AccentBrush)));
            iconBorder.Child = symbolIcon;

            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(ChatPresetRow.DisplayTitle)));
            textBlock.FontSize = 12.0;
            textBlock.FontWeight = FontWeight.SemiBold;
            textBlock.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("LanreraSystemLabelBrush"));
            stackPanel.Children.Add(textBlock);

            var koreanTextBlock = new KoreanTextBlock();
            // Description appears twice: cut to two lines here with an ellipsis, and in full in
            // the button's tooltip.
            koreanTextBlock.Bind(TextBlock.TextProperty, new Binding(nameof(ChatPresetRow.Description)));
            koreanTextBlock.FontSize = 10.0;
            koreanTextBlock.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            koreanTextBlock.TextWrapping = TextWrapping.Wrap;
            koreanTextBlock.MaxLines = 2;
            koreanTextBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            koreanTextBlock.Bind(TextBlock.ForegroundProperty, koreanTextBlock.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            stackPanel.Children.Add(koreanTextBlock);

            return button;
        }

        public static object Build_14(IServiceProvider serviceProvider)
        {
            // Same pattern as Build_12: each AskChoiceRow item gets its own tree from Build_15.
            return new FuncDataTemplate<AskChoiceRow>((_, _) => (Control)Build_15(serviceProvider));
        }
    }
}
