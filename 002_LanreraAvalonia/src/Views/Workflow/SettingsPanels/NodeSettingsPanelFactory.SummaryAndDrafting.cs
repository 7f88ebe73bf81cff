/*
 * Builds the settings panel bodies for the mail summary, recipient suggestion, drafting and bulk
 * mail node kinds, plus a small clickable chip helper. Each builder appends controls to the given
 * StackPanel in display order. Current values come from ctx.Node.Config, and edits go back only
 * through ctx.Commit with a lambda that sets one config property. Unset nullable values are shown
 * with a default (empty text, 5, true or false) that is not written back until the user changes
 * the control. Single-line and multiline text edits turn empty text into null before committing.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;
using Avalonia.Platform.Storage;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>Builds per-node-type settings panels.</summary>
public static partial class NodeSettingsPanelFactory
{
    /// <summary>Mail summary settings: notice, hint and saved signals (alpha 0x14 / 0x26 tints of the node accent).</summary>
    private static void BuildMailSummary(StackPanel body, NodeEditContext ctx)
    {
        // Resolves the node type's accent as a hex string. The tints below trim its '#' and
        // prepend an alpha byte, so "#RRGGBB" becomes "#14RRGGBB" for the row and "#26RRGGBB" for
        // the badge.
        var accent = ModuleCardChrome.AccentHex(WorkflowNodeTypeUI.ColorBrushKey(ctx.Node.NodeType),
            WorkflowNodeTypeUI.ColorHex(ctx.Node.NodeType));
        body.Children.Add(NodeSettingsBuilder.InfoNote(
            WorkflowLocalizer.L("wf.module.action.mailSummaryNoInput"), accent));
        body.Children.Add(NodeSettingsBuilder.Hint(
            NodeSettingsAssist.MailSummaryHint(ctx)));
        body.Children.Add(NodeSettingsBuilder.Divider());
        body.Children.Add(NodeSettingsBuilder.SectionLabel(
            WorkflowLocalizer.L("wf.module.action.savedContent")));
        // Each signal becomes one row. The signal list is built from ctx, so this method only
        // renders it and commits nothing.
        foreach (var s in NodeSettingsAssist.MailSummarySignals(ctx))
        {
            // This flag drives three differences at once: the tinted row background, the
            // accent-coloured icon instead of the secondary colour, and the "next node uses"
            // badge.
            var consumes = s.IsConsumedByNext;
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6), Margin = new Thickness(0, 1, 0, 1),
                Background = consumes
                    ? NodeSettingsBuilder.HexBrush("#14" + accent.TrimStart('#'))
                    : Brushes.Transparent,
            };
            // A DockPanel docks its first child to the left by default and lets the last child
            // fill the rest, so the glyph sits left and the text column takes the remaining width.
            var inner = new DockPanel();
            // The fixed glyph width of 18 keeps titles lined up across rows whether or not an icon
            // is wide.
            inner.Children.Add(NodeSettingsBuilder.GlyphText(s.Icon, 11,
                consumes ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush", null),
                width: 18));
            var text = new StackPanel();
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock
            {
                Text = s.Name, FontSize = 11, FontWeight = FontWeight.Medium,
                Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush", null),
            });
            // The badge is added to the horizontal title stack, so it follows the signal name on
            // the same line.
            if (consumes)
            {
                title.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(4, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    Background = NodeSettingsBuilder.HexBrush("#26" + accent.TrimStart('#')),
                    Child = new TextBlock
                    {
                        Text = WorkflowLocalizer.L("wf.module.action.nextNodeUses"),
                        FontSize = 8, FontWeight = FontWeight.Bold,
                        Foreground = NodeSettingsBuilder.HexBrush(accent),
                    },
                });
            }
            text.Children.Add(title);
            text.Children.Add(new TextBlock
            {
                Text = s.Desc, FontSize = 9,
                Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush", null),
            });
            inner.Children.Add(text);
            // The row is added to the body only after it is fully built, once per signal.
            row.Child = inner;
            body.Children.Add(row);
        }
    }

    /// <summary>AI data privacy notice + type / criteria prompt / max count / priority / output format + include individuals/organizations toggles.</summary>
    private static void BuildRecipientSuggestion(StackPanel body, NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        body.Children.Add(NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.notice.privacyTitle"), "lock.shield",
            NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.notice.recipientSuggestion.aiData"))));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.recipient.type")));
        // The options and the selected entry come from NodeSettingsAssist for this context, so
        // this method holds no selection state of its own.
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.RecipientSuggestionTypes(ctx)));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.recipient.criteriaPrompt")));
        // A null prompt is shown as empty text, and committing empty text stores null rather than
        // an empty string.
        body.Children.Add(NodeSettingsBuilder.MultilineCommit(
            cfg.RecipientSuggestionPrompt ?? "", text =>
                ctx.Commit(c => c.RecipientSuggestionPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 64,
            WorkflowLocalizer.L("wf.module.recipient.promptPlaceholder")));
        // The stepper shows 5 while the count is unset and commits the chosen integer directly,
        // without any null conversion.
        body.Children.Add(NodeSettingsBuilder.Section(
            WorkflowLocalizer.L("wf.settings.recipient.maxCount"), "number",
            NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.settings.recipient.maxCount"),
                cfg.RecipientSuggestionMaxCount ?? 5, 1, 50, 1, v =>
                    ctx.Commit(c => c.RecipientSuggestionMaxCount = v), "{0}")));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.recipient.priority")));
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.RecipientPriorityCriterias(ctx)));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.recipient.outputFormat")));
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.RecipientOutputFormats(ctx)));
        // Individuals are shown as included by default (true) while organizations default to
        // excluded (false); neither default is stored until toggled.
        body.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.recipient.includeIndividuals"), null,
            cfg.RecipientSuggestionIncludeIndividuals ?? true, v => ctx.Commit(c => c.RecipientSuggestionIncludeIndividuals = v)));
        body.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.recipient.includeOrganizations"), null,
            cfg.RecipientSuggestionIncludeOrganizations ?? false, v => ctx.Commit(c => c.RecipientSuggestionIncludeOrganizations = v)));
    }

    /// <summary>Sending account: a selector when the local account list is available, otherwise manual input.</summary>
    private static void BuildDrafting(StackPanel body, NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        body.Children.Add(NodeSettingsBuilder.SectionLabel(
            WorkflowLocalizer.L("wf.settings.humanApproval.sendingAccount")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.drafting.accountDesc")));
        // A non-empty account list gives one selectable card per address; otherwise a free-text
        // box is shown. For example, with two addresses, two cards appear and none has a text box.
        if (ctx.Vm.AvailableEmails.Count > 0)
        {
            foreach (var email in ctx.Vm.AvailableEmails)
            {
                // String == is an exact ordinal match. If the stored address differs in case, or
                // is not in the list, no card shows as chosen.
                var chosen = cfg.DraftAccountEmail == email;
                body.Children.Add(NodeSettingsBuilder.SelectableOptionCard(
                    "envelope", email, "", chosen, SenderAccentHex, ctx,
                    () => ctx.Commit(c => c.DraftAccountEmail = email)));
            }
        }
        else
        {
            // account list unavailable - fall back to manual input
            body.Children.Add(NodeSettingsBuilder.SingleCommit(
                cfg.DraftAccountEmail ?? "", text => ctx.Commit(c => c.DraftAccountEmail = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.settings.drafting.accountPlaceholder")));
        }
    }

    /// <summary>Bulk mail marker description; the node has no settings.</summary>
    private static void BuildBulkMail(StackPanel body, NodeEditContext ctx)
    {
        // Only text is shown: nothing here reads the config or calls ctx.Commit.
        body.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.settings.panel.bulkMailMarkerDesc"),
            FontSize = 12,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush", null),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 6),
        });
        // The second note uses the smaller size and the secondary brush, so it reads as
        // subordinate to the description above it.
        body.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.settings.panel.bulkMailMarkerNoConfig"),
            FontSize = 11,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush", null),
            TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>Small clickable token chip.</summary>
private static Border MakeChip(string text, Action onClick)
    {
        // Unlike the mail summary rows, the chip uses a fixed background tint and DsAccent text,
        // not the node type's accent. The right and bottom margins space neighbouring chips.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 4, 4),
            Background = NodeSettingsBuilder.HexBrush("#1A06B6D4"), Cursor = NodeSettingsBuilder.Hand,
            Child = new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.HexBrush(DsAccent),
            },
        };
        // Clicks are wired through NodeSettingsBuilder.OnLeftClick, so the chip has no button
        // behaviour beyond the given callback and the hand cursor.
        NodeSettingsBuilder.OnLeftClick(chip, onClick);
        return chip;
    }

}
