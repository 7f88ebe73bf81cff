/*
 * Builds a fixed-width approval card from a pending approval. From top to bottom it shows a header
 * (close button, lightbulb, title and question), a divider, an optional markdown process summary,
 * optional per-node outcome cards, and reject and accept buttons. The three callbacks run directly
 * from button clicks, and the view keeps no state after construction. One accent colour is shared
 * by the lightbulb and the accept button. The outcome-section builders are static, so
 * BuildOutcomesSection can be called without creating a popup.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.ChatUI;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// Native Avalonia popover for workflow approval requests.
/// </summary>
public sealed class WorkflowProposalPopupView : UserControl
{
    public WorkflowProposalPopupView(
        WorkflowApprovalManager.PendingApproval approval,
        Action onApprove,
        Action onReject,
        Action onDismiss,
        IReadOnlyList<OutcomeRowView>? nodeOutcomes = null)
    {
        // A null or empty ButtonColor falls back to the theme's system-blue accent, with "#0088FF"
        // passed as that lookup's fallback. Otherwise the approval's own string is used as given.
        var accentHex = string.IsNullOrEmpty(approval.ButtonColor)
            ? ModuleCardChrome.AccentHex("LanreraSystemBlueBrush", "#0088FF")
            : approval.ButtonColor;

        var root = new StackPanel();

        var header = new DockPanel
        {
            Margin = new Thickness(20, 20, 16, 14)
        };
        var closeGlyph = WorkflowViewsUi.GlyphText("xmark", 11, WorkflowViewsUi.Brush("LanreraTextSecondaryBrush"), SymbolWeight.Semibold);
        closeGlyph.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        // The close button is a separate path from reject: it calls onDismiss, so closing the card
        // is not reported as a rejection.
        var close = WorkflowViewsUi.GhostButton(closeGlyph, null);
        close.Width = 24;
        close.Height = 24;
        close.Padding = new Thickness(0);
        close.CornerRadius = new CornerRadius(6);
        close.Background = WorkflowViewsUi.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush");
        close.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        close.VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        close.Click += (_, _) => onDismiss();
        // Docked children are added first: close on the right, then the lightbulb on the left. The
        // text stack is added last, so it fills the width left between them.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);

        var lightbulb = WorkflowViewsUi.GlyphText("lightbulb.fill", 18, WorkflowViewsUi.HexBrush(accentHex), SymbolWeight.Semibold);
        lightbulb.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(lightbulb, Dock.Left);
        header.Children.Add(lightbulb);

        var text = new StackPanel { VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.proposal.title"),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = WorkflowViewsUi.Brush("LanreraTextBrush")
        });
        text.Children.Add(new KoreanTextBlock
        {
            Text = string.IsNullOrEmpty(approval.Question) ? WorkflowLocalizer.L("wf.proposal.prompt") : approval.Question,
            FontSize = 12,
            Foreground = WorkflowViewsUi.Brush("LanreraTextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(text);
        root.Children.Add(header);

        root.Children.Add(new Border
        {
            Height = 1,
            Background = WorkflowViewsUi.Brush("LanreraBorderBrush"),
            Margin = new Thickness(16, 0)
        });

        // The summary block appears only when ProcessSummary has text, which is rendered as
        // markdown under a small icon and label.
        if (!string.IsNullOrEmpty(approval.ProcessSummary))
        {
            var summary = new StackPanel();
            var summaryHeader = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var listIcon = WorkflowViewsUi.GlyphText("list.bullet.rectangle", 12, WorkflowViewsUi.Brush("LanreraTextSecondaryBrush"), SymbolWeight.Semibold);
            listIcon.Margin = new Thickness(0, 0, 6, 0);
            summaryHeader.Children.Add(listIcon);
            summaryHeader.Children.Add(new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.proposal.processSummary"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = WorkflowViewsUi.Brush("LanreraTextSecondaryBrush")
            });
            summary.Children.Add(summaryHeader);
            summary.Children.Add(new DocumentMarkdownView(approval.ProcessSummary));

            root.Children.Add(new Border
            {
                Margin = new Thickness(20, 14, 20, 8),
                Child = summary
            });
        }

        // The property pattern rejects both a null list and an empty one, so no empty outcome
        // margin is added.
        if (nodeOutcomes is { Count: > 0 })
            root.Children.Add(BuildOutcomesSection(nodeOutcomes));

        var actions = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            Margin = new Thickness(20, 8, 20, 20)
        };
        // Reject is added before accept, so it sits on the left. It uses neutral surface colours
        // with a border, while accept is filled with the accent colour.
        var reject = ActionButton(WorkflowLocalizer.L("wf.proposal.reject"), onReject);
        reject.Padding = new Thickness(16, 8);
        reject.Margin = new Thickness(0, 0, 8, 0);
        reject.Background = WorkflowViewsUi.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush");
        reject.Foreground = WorkflowViewsUi.Brush("LanreraTextBrush");
        reject.BorderBrush = WorkflowViewsUi.Brush("LanreraBorderBrush");
        reject.BorderThickness = new Thickness(1);
        actions.Children.Add(reject);

        // The accept label comes from the approval's ButtonName, or the localized default when
        // that is null or empty.
        var accept = ActionButton(string.IsNullOrEmpty(approval.ButtonName) ? WorkflowLocalizer.L("wf.proposal.accept") : approval.ButtonName, onApprove);
        accept.Padding = new Thickness(20, 8);
        accept.Background = WorkflowViewsUi.HexBrush(accentHex);
        accept.Foreground = Brushes.White;
        accept.BorderThickness = new Thickness(0);
        accept.FontWeight = FontWeight.SemiBold;
        actions.Children.Add(accept);

        root.Children.Add(actions);

        // The card has a fixed width of 420 and rounded corners. Its shadow is offset 6 px
        // downward with a 24 px blur, no spread and translucent black.
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = WorkflowViewsUi.Brush("LanreraCardBrush", "LanreraSurfaceBrush"),
            BorderBrush = WorkflowViewsUi.Brush("LanreraBorderBrush"),
            BorderThickness = new Thickness(1),
            Width = 420,
            BoxShadow = BoxShadows.Parse("0 6 24 0 #40000000"),
            Child = root
        };
        Content = card;
    }

    /// <summary>
    /// Adds one bordered card per outcome, in list order. An empty list yields an empty panel that
    /// still carries its margins.
    /// </summary>
    internal static Control BuildOutcomesSection(IReadOnlyList<OutcomeRowView> outcomes)
    {
        var section = new StackPanel
        {
            Margin = new Thickness(20, 3, 20, 8)
        };
        foreach (var outcome in outcomes)
            section.Children.Add(BuildOutcomeRow(outcome));
        return section;
    }

    /// <summary>
    /// Each card shows an icon and display name, then one element per line. The outcome's ColorHex
    /// drives the icon brush, and the border uses that colour tinted with 0.18.
    /// </summary>
    private static Control BuildOutcomeRow(OutcomeRowView outcome)
    {
        var block = new StackPanel { Spacing = 4 };

        var header = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        header.Children.Add(new SymbolIcon
        {
            Symbol = outcome.Symbol,
            PointSize = 10,
            FallbackSize = 12,
            Weight = SymbolWeight.Semibold,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Brush = WorkflowViewsUi.HexBrush(outcome.ColorHex)
        });
        header.Children.Add(new TextBlock
        {
            Text = outcome.DisplayName,
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
        });
        block.Children.Add(header);

        foreach (var line in outcome.Lines)
            block.Children.Add(OutcomeElement(line));

        return new Border
        {
            Background = WorkflowViewsUi.Brush("LanreraCardBrush", "LanreraSurfaceBrush"),
            BorderBrush = WorkflowViewsUi.TintHex(outcome.ColorHex, 0.18),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
            Child = block
        };
    }

    private static Control OutcomeElement(OutcomeLineView line)
    {
        // Lines that are not blocks render inline as "label: value". Block lines stack the label
        // above a value that wraps for up to four lines before ending in an ellipsis.
        if (!line.IsBlock)
            return OutcomeLine(line.Label, line.Value);

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = line.Label,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
        });
        stack.Children.Add(new KoreanTextBlock
        {
            Text = line.Value,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 4,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush")
        });
        return stack;
    }

    private static Control OutcomeLine(string label, string value)
    {
        var grid = new DockPanel();
        // An empty label gives empty text rather than a lone colon; for example, "Status" becomes
        // "Status:".
        var labelText = new TextBlock
        {
            Text = string.IsNullOrEmpty(label) ? "" : label + ":",
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
        };
        DockPanel.SetDock(labelText, Dock.Left);
        grid.Children.Add(labelText);
        // As the last child, the value fills the width remaining beside the label. It wraps for at
        // most two lines and then trims with an ellipsis.
        grid.Children.Add(new KoreanTextBlock
        {
            Text = value,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush")
        });
        return grid;
    }

    /// <summary>
    /// Creates a button with a hand cursor and centred content whose click runs the callback
    /// directly. The caller sets padding, colours and borders afterwards.
    /// </summary>
    private static Button ActionButton(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            CornerRadius = new CornerRadius(8),
            Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
        };
        button.Click += (_, _) => onClick();
        return button;
    }
}
