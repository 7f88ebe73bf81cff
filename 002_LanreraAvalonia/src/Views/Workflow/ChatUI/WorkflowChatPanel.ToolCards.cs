using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel
{
    /// <summary>
    /// One tool call of an assistant turn: the tool's symbol and name, its one-line summary and
    /// duration, and — for a failed call — the error detail; a self-corrected call is marked in
    /// orange, a failed one in red.
    /// </summary>
    private Control BuildToolCallCardView(ToolCallCard card)
    {
        var tone = card.IsFailure
            ? ResourceKeyBrushConverter.Lookup("LanreraDestructiveBrush")
            : card.IsSelfCorrection
                ? ResourceKeyBrushConverter.Lookup("LanreraSystemOrangeBrush")
                : ResourceKeyBrushConverter.Lookup("LanreraSystemSecondaryLabelBrush");

        var head = new DockPanel();
        var icon = new SymbolIcon
        {
            Symbol = string.IsNullOrEmpty(card.Icon) ? "wrench.and.screwdriver" : card.Icon,
            Weight = SymbolWeight.Regular,
            PointSize = 10,
            FallbackSize = 12,
            Width = 15,
            Brush = tone,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        if (card.DurationMs is { } ms)
        {
            var duration = new TextBlock
            {
                Text = ms >= 1000 ? $"{ms / 1000.0:0.0}s" : $"{ms}ms",
                FontSize = 10,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ResourceKeyBrushConverter.Lookup("LanreraSystemSecondaryLabelBrush"),
            };
            DockPanel.SetDock(duration, Dock.Right);
            head.Children.Add(duration);
        }
        head.Children.Add(new TextBlock
        {
            Text = card.DisplayName,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = card.IsFailure ? tone : ResourceKeyBrushConverter.Lookup("LanreraSystemLabelBrush"),
        });

        var body = new StackPanel { Spacing = 2, Margin = new Thickness(0, 3, 0, 3) };
        body.Children.Add(head);
        if (!string.IsNullOrEmpty(card.Summary))
            body.Children.Add(new KoreanTextBlock
            {
                Text = card.Summary,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(21, 0, 0, 0),
                Foreground = ResourceKeyBrushConverter.Lookup("LanreraSystemSecondaryLabelBrush"),
            });
        if (card.IsFailure && !string.IsNullOrEmpty(card.ErrorDetail))
            body.Children.Add(new KoreanSelectableTextBlock
            {
                Text = card.ErrorDetail,
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(21, 0, 0, 0),
                Foreground = tone,
            });
        return body;
    }
}
