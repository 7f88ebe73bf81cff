/*
 * Builds the item and panel templates for two chip rows, quick-fill and quick-reply. Each chip
 * template makes a Button wrapping a named Border wrapping a TextBlock. It binds the text to the
 * item's Label and the button's Tag to its Index, and routes clicks to a handler that reads that
 * Tag. Both panel templates lay the chips out in a single horizontal row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

public partial class ComposeView : UserControl
{
    /// <summary>
    /// Quick-fill chip: accent-outlined pill whose Tag carries the item index, routed to <c>OnQuickReplyFill</c>.
    /// </summary>
    private IDataTemplate CreateQuickFillChipTemplate() =>
        new FuncDataTemplate<object>((_, scope) =>
        {
            var text = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Medium,
            };
            // The template is typed as object, so Label and Index are resolved by name only at
            // runtime, and items lacking them show empty text.
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            // A resource observable is used instead of a one-time lookup, so the brush follows
            // later resource changes such as a theme switch.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraAccentBrush"));

            var border = new Border
            {
                Name = "QfBd",
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 5, 10, 5),
                BorderThickness = new Thickness(0.5),
                Child = text,
            };
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LanreraAccentFill15Brush"));
            // Registering the Border in the template's name scope lets it be found later by the
            // name "QfBd".
            scope.Register("QfBd", border);

            var button = new Button { Content = border };
            button.Classes.Add("qfChip");
            button.AddHandler(Button.ClickEvent, OnQuickReplyFill, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Tag holds the item's Index, which is how the single click handler tells which chip
            // was pressed.
            button.Bind(Control.TagProperty, new Binding("Index"));
            return button;
        });

    /// <summary>
    /// A StackPanel does not wrap, so a long chip list grows sideways.
    /// </summary>
    private static ITemplate<Panel?> CreateQuickFillPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Quick-reply chip: muted pill whose Tag carries the item index, routed to <c>OnQuickReplyClick</c>.
    /// </summary>
    private IDataTemplate CreateQuickReplyChipTemplate() =>
        new FuncDataTemplate<object>((_, scope) =>
        {
            // Unlike the quick-fill chip, this one has regular weight, a secondary text brush and
            // no outline.
            var text = new TextBlock { FontSize = 11 };
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraTextSecondaryBrush"));

            var border = new Border
            {
                Name = "QrBd",
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 4, 8, 4),
                Child = text,
            };
            scope.Register("QrBd", border);

            var button = new Button { Content = border };
            button.Classes.Add("qrChip");
            button.AddHandler(Button.ClickEvent, OnQuickReplyClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(Control.TagProperty, new Binding("Index"));
            return button;
        });

    private static ITemplate<Panel?> CreateQuickReplyPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
}
