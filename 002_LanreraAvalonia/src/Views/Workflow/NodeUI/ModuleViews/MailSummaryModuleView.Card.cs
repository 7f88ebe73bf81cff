/*
 * Builds the card body for a mail-summary action node in the workflow editor. Build passes
 * BuildCard to ModuleHost.Create as the card builder. BuildCard stacks an info box, a row naming
 * the signals the next main node uses, a divider, and one row per saved signal, then wraps them in
 * the shared card shell. The summary row and each signal row read IsConsumedByNext from the same
 * signal list, so the highlighted rows match the names listed in the summary. The accent colour is
 * read once from the scope and handed to each helper as a hex string.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using static Lanrera.Windows.Views.Workflow.SettingsPanels.NodeSettingsAssist;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

internal static class MailSummaryModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected) =>
        ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        var accent = ModuleCardChrome.AccentHex(ctx);
        // Read once so the summary row and the per-signal rows work from the same list.
        var signals = ctx.MailSummarySignals;
        var content = new StackPanel { Spacing = 10, Margin = new Thickness(12) };

        content.Children.Add(ModuleCardBits.Part(
            ModuleCardBits.InfoBox("wand.and.stars", WorkflowLocalizer.L("wf.module.action.mailSummaryNoInput"),
                accent), "actionMailSummary.info"));

        content.Children.Add(ModuleCardBits.Part(NextSignalsRow(ctx, accent, signals),
            "actionMailSummary.next"));

        content.Children.Add(ModuleCardChrome.Divider());

        var saved = new StackPanel { Spacing = 10 };
        saved.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.savedContent")));
        var rows = new StackPanel { Spacing = 4 };
        // One row per signal, in list order; an empty list leaves only the label above an empty
        // stack.
        foreach (var sig in signals)
            rows.Children.Add(SignalRow(sig, accent));
        saved.Children.Add(rows);
        content.Children.Add(ModuleCardBits.Part(saved, "actionMailSummary.saved"));

        return ModuleCardBits.Shell(ctx, isSelected, content);
    }

    private static Control NextSignalsRow(
        ModuleEditScope ctx, string accent, IReadOnlyList<MailSummarySignalRow> signals)
    {
        // Names keep the list order, so signals A (used), B and C (used) produce "A, C" in the
        // summary text.
        var consumed = signals.Where(s => s.IsConsumedByNext).Select(s => s.Name).ToList();
        var row = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 5 };

        // Both conditions are needed: a next node that uses none of the signals still falls
        // through to the secondary-coloured fallback text, as does a consumed signal with no next
        // node name.
        if (ctx.NextMainNodeName is { } next && consumed.Count > 0)
        {
            row.Children.Add(ModuleCardBits.Icon("arrow.turn.down.right", 9,
                NodeSettingsBuilder.HexBrush(accent)));
            row.Children.Add(new KoreanTextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.mailSummaryNextSignals",
                    next,
                    string.Join(", ", consumed)),
                FontSize = 10,
                Foreground = NodeSettingsBuilder.HexBrush(accent),
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            });
        }
        else
        {
            row.Children.Add(ModuleCardBits.Icon("questionmark.circle", 9,
                NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")));
            row.Children.Add(new KoreanTextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.mailSummaryReturnVaries"),
                FontSize = 10,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            });
        }

        return row;
    }

    private static Control SignalRow(MailSummarySignalRow sig, string accent)
    {
        var consumed = sig.IsConsumedByNext;
        // The colour is extracted so the row background can reuse the accent's RGB values with its
        // own low alpha.
        var accentC = NodeSettingsBuilder.HexBrush(accent).Color;

        var grid = new DockPanel { LastChildFill = true };
        var icon = new SymbolIcon
        {
            Symbol = sig.Icon,
            PointSize = 11,
            FallbackSize = 13,
            Brush = consumed
                ? NodeSettingsBuilder.HexBrush(accent)
                : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            Width = 16,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // The icon must be docked left and added before the text stack, because LastChildFill
        // gives the last child, the text column, all the remaining width.
        DockPanel.SetDock(icon, Dock.Left);
        grid.Children.Add(icon);

        var stack = new StackPanel { Spacing = 1 };
        var nameRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        nameRow.Children.Add(new TextBlock
        {
            Text = sig.Name,
            FontSize = 11,
            FontWeight = global::Avalonia.Media.FontWeight.Medium,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });
        // The badge appears only on used rows, matching the accent-coloured icon chosen above.
        if (consumed)
        {
            nameRow.Children.Add(ModuleCardBits.MiniBadge(
                WorkflowLocalizer.L("wf.module.action.nextNodeUses"),
                accent));
        }
        stack.Children.Add(nameRow);

        stack.Children.Add(new KoreanTextBlock
        {
            Text = sig.Desc,
            FontSize = 9,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        });

        grid.Children.Add(stack);

        // Used rows get a faint tint of the accent at alpha 20 of 255 (about 8 percent), so accent
        // #3366FF gives ARGB(20, 0x33, 0x66, 0xFF). Other rows stay transparent, which keeps the
        // padding and rounded corners the same on every row.
        var wrap = new Border
        {
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(6),
            Background = consumed
                ? new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.FromArgb(20, accentC.R, accentC.G, accentC.B), 1)
                : global::Avalonia.Media.Brushes.Transparent,
        };
        wrap.Child = grid;
        return wrap;
    }
}
