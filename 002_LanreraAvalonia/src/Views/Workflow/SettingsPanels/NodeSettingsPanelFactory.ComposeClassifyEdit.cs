/*
 * Builds the right-hand settings panels for the compose-mail, mail-classify and mail-edit-body
 * nodes by appending controls, in order, to a StackPanel supplied by the caller. Each builder
 * reads current values from ctx.Node.Config, and every text edit goes back through ctx.Commit as a
 * lambda that changes the config. Changes to the panel's structure, such as adding or removing an
 * action, call ctx.Rebuild so the whole body is drawn again. The compose and edit-body builders
 * both end with the shared sender-account section, which shows either a picker or a locked row
 * depending on the view model's account count. The classify panel's label checklist is filled
 * asynchronously into a bordered holder after the rest of the panel has been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.NodeUI;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>
/// <see cref="WorkflowNodeConfig"/> 모듈 키에 맞는 우측 설정 패널을 모듈별로 구성한다.
/// </summary>
public static partial class NodeSettingsPanelFactory
{
    private static void BuildComposeMail(StackPanel body, NodeEditContext ctx)
    {
        var c = ctx.Node.Config;
        // aiMode is read once, when the panel is built. The choice between the prompt section and
        // the subject/body sections therefore only follows a mode change after the panel is
        // rebuilt.
        var aiMode = NodeSettingsAssist.IsComposeAiMode(ctx);

        // 발송 방식
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("compose.mode.label")));
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.ComposeMailModes(ctx)));

        // 수신자
        if (NodeSettingsAssist.HasRecipientSuggestionInput(ctx))
        {
            // When a recipient suggestion input exists, recipients cannot be edited here: a
            // caption and a tinted banner with a lock icon take the place of the address box.
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.recipient")));
            body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.module.action.useRecipientSuggestion")));
            // 강조색에 알파 10%(배경)/30%(테두리)를 적용한다.
            var accent = NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush")!;
            // Only the accent's RGB is reused, with a new alpha: 0x1A is 26 of 255 (about 10%) and
            // 0x4D is 77 of 255 (about 30%).
            var accentColor = accent.Color;
            var box = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 2, 0, 2),
                Background = new SolidColorBrush(
                    Color.FromArgb(0x1A, accentColor.R, accentColor.G, accentColor.B),
                    1),
                BorderBrush = new SolidColorBrush(
                    Color.FromArgb(0x4D, accentColor.R, accentColor.G, accentColor.B),
                    1),
                BorderThickness = new Thickness(1),
            };
            var row = new DockPanel();
            var icon = NodeSettingsBuilder.GlyphText("lock.fill", 10.0, NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush")!);
            // The lock icon is docked right and added first, so it takes the right edge. The
            // horizontal stack, as the last child, fills the width that is left.
            DockPanel.SetDock(icon, Dock.Right);
            row.Children.Add(icon);
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(NodeSettingsBuilder.GlyphText(
                "person.crop.circle.badge.checkmark", 12.0, accent,
                margin: new Thickness(0, 0, 6, 0)));
            inner.Children.Add(new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.module.action.recipientSuggestionResult"),
                FontSize = 11.0,
                FontWeight = FontWeight.Medium,
                Foreground = accent,
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(inner);
            box.Child = row;
            body.Children.Add(box);
        }
        else
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.recipientLabel")));
            // The list is shown as one comma-joined string, and a null list shows as an empty box.
            // For example, ["a@x", "b@y"] appears as "a@x, b@y", and on commit SplitList turns the
            // text back into the list that is stored.
            body.Children.Add(NodeSettingsBuilder.MultilineCommit(
                string.Join(", ", c.RecipientEmails ?? new List<string>()),
                text => ctx.Commit(cfg => cfg.RecipientEmails = NodeSettingsBuilder.SplitList(text)),
                minHeight: 64,
                placeholder: "user@example.com, ..."));
        }

        if (aiMode)
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.filter.aiPrompt")));
            // A null prompt shows as an empty box. The committed text passes through NullIfEmpty
            // before it is stored.
            body.Children.Add(NodeSettingsBuilder.MultilineCommit(
                c.AiPrompt ?? "",
                text => ctx.Commit(cfg => cfg.AiPrompt = NodeSettingsBuilder.NullIfEmpty(text)),
                minHeight: 64,
                placeholder: WorkflowLocalizer.L("wf.module.action.aiPromptPlaceholder")));
            body.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.module.action.composeAiDesc")));
        }
        else
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.subject")));
            // The subject and body templates follow the same pattern as the prompt: a null value
            // shows as empty, and the committed text passes through NullIfEmpty.
            body.Children.Add(NodeSettingsBuilder.SingleCommit(
                c.EmailSubjectTemplate ?? "",
                text => ctx.Commit(cfg => cfg.EmailSubjectTemplate = NodeSettingsBuilder.NullIfEmpty(text)),
                placeholder: WorkflowLocalizer.L("wf.module.action.subjectPlaceholder")));

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.body")));
            body.Children.Add(NodeSettingsBuilder.MultilineCommit(
                c.EmailBodyTemplate ?? "",
                text => ctx.Commit(cfg => cfg.EmailBodyTemplate = NodeSettingsBuilder.NullIfEmpty(text)),
                minHeight: 100,
                placeholder: WorkflowLocalizer.L("wf.module.action.bodyPlaceholder")));

            body.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.module.action.composeManualDesc")));
        }

        // The sender section is appended after either branch, so it is always the last section of
        // the compose panel.
        BuildSenderAccountPicker(body, ctx);
    }

    /// <summary>
    ///  메일 보내기/작성·수정 노드의 "보낼 계정" 섹션(계정이 여럿이면 선택 목록, 아니면 읽기 전용 행).
    /// </summary>
    internal static void BuildSenderAccountPicker(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.senderAccount")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.senderAccountDesc")));
        // With two or more accounts a real picker is needed. The picker gets its own host panel,
        // so it can rebuild only its own part, and the context's Rebuild is passed in for changes
        // that need the whole body redrawn.
        if (ctx.Vm.AvailableEmails.Count > 1)
        {
            var listHost = new StackPanel();
            body.Children.Add(listHost);
            // Rebuild is wrapped in a lambda, so ctx.Rebuild is read each time the picker calls
            // it, not captured when the picker is built; if it is null at that moment, nothing
            // happens. listHost is already in body, so the picker's rows appear at this position.
            MailSenderAccountPicker.Build(listHost, ctx.Node, ctx.Vm, ctx.Commit, () => ctx.Rebuild?.Invoke());
        }
        else
        {
            // 계정이 하나 이하면 읽기 전용 행.
            var bound = ctx.Node.Config.DraftAccountEmail;
            // The shown text is chosen in this order: the account bound in DraftAccountEmail if it
            // is not blank, else the only account when exactly one exists, else the localized
            // no-linked-email text. For example, with no bound value and zero accounts, the row
            // shows wf.noLinkedEmail. A bound value is shown even if it is not in AvailableEmails.
            body.Children.Add(SenderAccountLockedRow(
                !string.IsNullOrWhiteSpace(bound)
                    ? bound!
                    : ctx.Vm.AvailableEmails.Count == 1 ? ctx.Vm.AvailableEmails[0] : WorkflowLocalizer.L("wf.noLinkedEmail")));
        }
    }

    /// <summary>보낼 계정 강조색 — 리소스가 없으면 #0088FF.</summary>
    private static string SenderAccentHex =>
        ModuleCardChrome.AccentHex("LanreraSystemBlueBrush", "#0088FF");

    /// <summary>계정을 고를 수 없을 때 보여 주는 읽기 전용 행.</summary>
    private static Control SenderAccountLockedRow(string text, string glyph = "lock.fill")
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 2, 0, 2),
            Background = NodeSettingsBuilder.Brush("LanreraSurfaceTertiaryBrush", "LanreraCardBrush")!,
            BorderBrush = NodeSettingsBuilder.Brush("LanreraBorderBrush")!,
            BorderThickness = new Thickness(1),
        };
        var row = new DockPanel();
        // The glyph is added without a dock setting, so DockPanel places it on the left. The
        // wrapping text, as the last child, fills the rest of the row.
        row.Children.Add(NodeSettingsBuilder.GlyphText(
            glyph, 11.0, NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush")!, 22));
        row.Children.Add(new KoreanTextBlock
        {
            Text = text,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush")!,
            VerticalAlignment = VerticalAlignment.Center,
        });
        box.Child = row;
        return box;
    }

    private static void BuildMailClassify(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.h31")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h32")));

        // Each current action gets its own tinted row with an icon, a label and a delete button.
        foreach (var action in NodeSettingsAssist.MailEditActionRows(ctx))
        {
            // 청록 계열 반투명 배경·테두리.
            var actBox = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 2, 0, 2),
                Background = NodeSettingsBuilder.HexBrush("#0A06B6D4")!,
                BorderBrush = NodeSettingsBuilder.HexBrush("#1F06B6D4")!,
                BorderThickness = new Thickness(1),
            };
            var actRow = new DockPanel();
            actRow.Children.Add(NodeSettingsBuilder.GlyphText(
                action.Icon, 11.0, NodeSettingsBuilder.Brush("LanreraTextBrush")!, 20));
            var captured = action;
            var removeBtn = NodeSettingsBuilder.DeleteButton(() =>
            {
                // Apply runs before Rebuild, so the rebuilt panel reads the state the action has
                // already changed.
                captured.Apply();
                ctx.Rebuild?.Invoke();
            });
            DockPanel.SetDock(removeBtn, Dock.Right);
            actRow.Children.Add(removeBtn);
            actRow.Children.Add(new TextBlock
            {
                Text = action.Label,
                FontSize = 12.0,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush")!,
            });
            actBox.Child = actRow;
            body.Children.Add(actBox);
        }

        var addCombo = new ComboBox
        {
            FontSize = 12.0,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 5, 8, 5),
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
        };
        // Index 0 is a placeholder item whose Tag is null. Selecting it does not pass the
        // NodeOption check in the handler, so it does nothing.
        addCombo.Items.Add(new ComboBoxItem { Content = WorkflowLocalizer.L("wf.settings.addAction"), Tag = null });
        foreach (var opt in NodeSettingsAssist.MailEditActionChoices(ctx))
            addCombo.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt });
        // The placeholder is selected before the handler is attached, so this initial selection
        // does not run any option.
        addCombo.SelectedIndex = 0;
        addCombo.SelectionChanged += (_, __) =>
        {
            if (addCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is NodeOption opt)
            {
                // Applying a choice and then rebuilding redraws the action rows so the new action
                // appears in the list.
                opt.Apply();
                ctx.Rebuild?.Invoke();
            }
        };
        body.Children.Add(addCombo);

        // 라벨 체크리스트.
        var labels = NodeSettingsAssist.MailClassifyLabels(ctx);

        body.Children.Add(NodeSettingsBuilder.Divider());
        body.Children.Add(NodeSettingsBuilder.SectionLabel(labels.Title));
        body.Children.Add(NodeSettingsBuilder.Caption(labels.Hint));
        var checklistHolder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = NodeSettingsBuilder.Brush("LanreraBorderBrush")!,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
        };
        // The holder is added to body before it is filled, which keeps its place in the layout
        // while the checklist loads.
        body.Children.Add(checklistHolder);
        // FillLabelChecklist is async void and not awaited. This method returns with the holder
        // still empty, and its child is set later.
        FillLabelChecklist(checklistHolder, labels);

        // 출력 정보(결과/수정 메일/출력 라벨).
        body.Children.Add(NodeSettingsBuilder.Divider());
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.outputData"), "arrow.down.doc"));
        // The output card has three rows: two fixed localized rows for the result and the modified
        // mail, and a label row whose text comes from the labels view model.
        body.Children.Add(NodeSettingsBuilder.OutputInfoCard(DsAccent,
            ("checkmark.circle", WorkflowLocalizer.L("wf.settings.mailEdit.output.resultLabel"),
                WorkflowLocalizer.L("wf.settings.mailEdit.output.resultValue")),
            ("envelope", WorkflowLocalizer.L("wf.settings.mailEdit.output.modifiedMailLabel"),
                WorkflowLocalizer.L("wf.settings.mailEdit.output.modifiedMailValue")),
            ("tag", labels.OutputLabel, labels.OutputValue)));
    }

    /// <summary>라벨 체크리스트를 비동기로 불러와 holder에 채운다. 실패하면 비워 둔다.</summary>
    private static async void FillLabelChecklist(Border holder, MailClassifyLabelsViewModel labels)
    {
        // The method is async void, so an exception that escaped it would surface on the
        // synchronization context, not in a caller. Catching every exception keeps the holder
        // empty when loading or building fails.
        try
        {
            var picker = await labels.LoadPickerAsync();
            // The await resumes on the captured context, so when the load was started from the UI
            // thread, the holder's child is set on that thread.
            holder.Child = MailLabelPickerView.BuildChecklist(picker, labels, true);
        }
        catch (System.Exception)
        {
        }
    }

    private static void BuildMailEditBody(StackPanel body, NodeEditContext ctx)
    {
        var c = ctx.Node.Config;

        // The mail-edit-body panel has a title and caption, a watermark text box, watermark
        // position segments and a hint, followed by the shared sender section.
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.mailEditBody.title")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.mailEditBody.desc")));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.mailEditBody.watermarkLabel")));
        // A null watermark shows as an empty box. The committed text passes through NullIfEmpty
        // before it is stored.
        body.Children.Add(NodeSettingsBuilder.SingleCommit(
            c.MailEditWatermarkText ?? "",
            text => ctx.Commit(cfg => cfg.MailEditWatermarkText = NodeSettingsBuilder.NullIfEmpty(text)),
            placeholder: WorkflowLocalizer.L("wf.module.action.mailEdit.watermarkPlaceholder")));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.mailEditBody.positionLabel")));
        // The position options come from NodeSettingsAssist, which supplies the segments and what
        // each one applies.
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.WatermarkPositions(ctx)));

        body.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.module.action.mailEdit.watermarkHint")));

        BuildSenderAccountPicker(body, ctx);
    }
}
