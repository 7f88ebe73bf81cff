/*
 * Builds the settings-panel bodies for the human approval, alarm, email trigger, organization
 * trigger and schedule trigger nodes by adding controls to a caller-supplied StackPanel. Each
 * input is seeded from the node's current Config and writes back through ctx.Commit with a lambda
 * that sets one Config property. Empty text is turned into null with NullIfEmpty, and
 * comma-separated lists are split with SplitList. The organization list and the colour swatches
 * use local render functions bound to a host panel, so that host must exist before the first
 * render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>节点设置面板工厂。</summary>
public static partial class NodeSettingsPanelFactory
{
    /// <summary>
    /// 构建人工审批节点设置体。
    /// </summary>
    /// <param name="body">目标容器。</param>
    /// <param name="ctx">上下文。</param>
    private static void BuildHumanApproval(StackPanel body, NodeEditContext ctx)
    {
        // c is read once when the panel is built, so every field below starts from the config
        // values at that moment.
        var c = ctx.Node.Config;

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.humanApproval.approvalMode")));
        body.Children.Add(NodeSettingsBuilder.SegmentedOptions(NodeSettingsAssist.ApprovalModes(ctx)));

        // Draft review mode shows the sending account and recipients; any other mode shows the
        // proposal button name and colour instead. The timeout field after the branch appears in
        // both cases.
        if (NodeSettingsAssist.IsDraftReviewMode(ctx))
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.humanApproval.sendingAccount")));
            body.Children.Add(NodeSettingsBuilder.SingleCommit(c.DraftAccountEmail ?? "",
                text => ctx.Commit(cfg => cfg.DraftAccountEmail = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.settings.humanApproval.sendingAccountPlaceholder")));

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.humanApproval.recipients")));
            // Recipients are shown joined with ", " and parsed back by SplitList on commit, so a
            // null list is shown as an empty box.
            body.Children.Add(NodeSettingsBuilder.SingleCommit(
                string.Join(", ", c.RecipientEmails ?? new List<string>()),
                text => ctx.Commit(cfg => cfg.RecipientEmails = NodeSettingsBuilder.SplitList(text)),
                WorkflowLocalizer.L("wf.settings.humanApproval.recipientsPlaceholder")));
        }
        else
        {
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.humanApproval.proposalButtonName")));
            body.Children.Add(NodeSettingsBuilder.SingleCommit(c.ProposalButtonName ?? "",
                text => ctx.Commit(cfg => cfg.ProposalButtonName = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.settings.humanApproval.proposalButtonNamePlaceholder")));

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.color")));
            // colorHost is declared before RenderColors so the local function can capture it. It
            // is assigned on the following lines before RenderColors first runs, which is why the
            // null-forgiving operator is used.
            StackPanel? colorHost = null;
            // ColorSwatches fills colorHost with swatches that start from the current
            // ProposalButtonColor and commit the chosen value.
            void RenderColors() => NodeSettingsBuilder.ColorSwatches(colorHost!, ctx, c.ProposalButtonColor,
                v => ctx.Commit(cfg => cfg.ProposalButtonColor = v));
            colorHost = new StackPanel();
            body.Children.Add(colorHost);
            RenderColors();

            body.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.module.action.proposalDesc")));
        }

        // The timeout field sits outside the mode branch, so both approval modes edit
        // ApprovalTimeoutHours.
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.humanApproval.approvalTimeoutHours")));
        body.Children.Add(NodeSettingsBuilder.IntCommit(c.ApprovalTimeoutHours, 24,
            v => ctx.Commit(cfg => cfg.ApprovalTimeoutHours = v), 80));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.humanApproval.branchHint")));
    }

    /// <summary>
    /// 构建告警节点设置体。
    /// </summary>
    /// <param name="body">目标容器。</param>
    /// <param name="ctx">上下文。</param>
    private static void BuildAlarm(StackPanel body, NodeEditContext ctx)
    {
        var c = ctx.Node.Config;
        // The accent colour comes from the node type: a brush key plus a hex value, both resolved
        // by AccentHex. It tints the info note at the top of the alarm panel.
        var accent = ModuleCardChrome.AccentHex(
            WorkflowNodeTypeUI.ColorBrushKey(ctx.Node.NodeType), WorkflowNodeTypeUI.ColorHex(ctx.Node.NodeType));
        body.Children.Add(NodeSettingsBuilder.InfoNote(WorkflowLocalizer.L("wf.module.action.alarmDesc"), accent));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.subject")));
        body.Children.Add(NodeSettingsBuilder.SingleCommit(c.AlarmTitle ?? "",
            text => ctx.Commit(cfg => cfg.AlarmTitle = NodeSettingsBuilder.NullIfEmpty(text)),
            WorkflowLocalizer.L("wf.module.action.alarmTitlePlaceholder")));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.body")));
        // The alarm body is multi-line, and an empty body is stored as null rather than as an
        // empty string.
        body.Children.Add(NodeSettingsBuilder.MultilineCommit(c.AlarmBody ?? "",
            text => ctx.Commit(cfg => cfg.AlarmBody = NodeSettingsBuilder.NullIfEmpty(text)), 64,
            WorkflowLocalizer.L("wf.module.action.alarmBodyPlaceholder")));
        body.Children.Add(NodeSettingsBuilder.Hint(WorkflowLocalizer.L("wf.module.action.alarmHint")));
    }

    /// <summary>
    /// 构建邮件触发器（TriggerEmail）节点设置体：监听邮箱 + 可用邮箱快捷添加。
    /// </summary>
    /// <param name="body">目标容器。</param>
    /// <param name="ctx">上下文。</param>
    private static void BuildTriggerEmail(StackPanel body, NodeEditContext ctx)
    {
        var c = ctx.Node.Config;

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.h13")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h14")));

        // Listened addresses are edited as one comma-separated text; each commit replaces
        // TargetEmails with the parsed list.
        body.Children.Add(NodeSettingsBuilder.MultilineCommit(
            string.Join(", ", c.TargetEmails ?? new List<string>()), text =>
            {
                ctx.Commit(cfg => cfg.TargetEmails = NodeSettingsBuilder.SplitList(text));
            }, 64, "user@example.com"));

        // Quick-add chips are built only when the view model offers addresses; with none, only the
        // text box is shown.
        if (ctx.Vm.AvailableEmails.Count > 0)
        {
            var chips = new WrapPanel { Margin = new global::Avalonia.Thickness(0, 6, 0, 0) };
            foreach (var email in ctx.Vm.AvailableEmails)
            {
                var chip = MakeChip(email, () =>
                {
                    // ToList gives a new list, so the commit assigns a fresh collection. A null
                    // TargetEmails starts an empty one.
                    var list = c.TargetEmails?.ToList() ?? new List<string>();
                    // The Contains check stops duplicates: with ["a@x"], clicking "a@x" commits
                    // ["a@x"] unchanged, and clicking "b@x" commits ["a@x", "b@x"].
                    if (!list.Contains(email)) list.Add(email);
                    ctx.Commit(cfg => cfg.TargetEmails = list);
                });
                chips.Children.Add(chip);
            }
            body.Children.Add(chips);
        }
    }

    /// <summary>
    /// 构建组织触发器（TriggerOrganization）节点设置体：组织选择。
    /// </summary>
    /// <param name="body">目标容器。</param>
    /// <param name="ctx">上下文。</param>
    private static void BuildTriggerOrganization(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.h16")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h17")));

        // When organizations are available, a single-choice list is shown and the method returns
        // early. Otherwise a free-text organization id box is used.
        if (ctx.Vm.AvailableOrganizations.Count > 0)
        {
            StackPanel? listHost = null;
            void RenderList()
            {
                // RenderList clears and rebuilds every row so the check marks match the config
                // after each toggle.
                listHost!.Children.Clear();
                foreach (var org in ctx.Vm.AvailableOrganizations)
                {
                    // isChecked is worked out per row at render time and captured by that row's
                    // click handler.
                    var isChecked = ctx.Node.Config.TargetOrganizationId == org.Id;
                    listHost.Children.Add(OrgCheckableRow(org, isChecked, () =>
                    {
                        // Clicking the selected row clears TargetOrganizationId to null; clicking
                        // any other row sets it to that id. So at most one organization is chosen.
                        // RenderList then redraws the rows with the new state.
                        ctx.Commit(cfg => cfg.TargetOrganizationId = isChecked ? null : org.Id);
                        RenderList();
                    }));
                }
            }
            // listHost must be assigned before RenderList first runs, because the local function
            // dereferences it.
            listHost = new StackPanel();
            body.Children.Add(listHost);
            RenderList();
            return;
        }

        // This fallback is reached only when AvailableOrganizations is empty, and it lets the id
        // be typed directly.
        body.Children.Add(NodeSettingsBuilder.SingleCommit(
            ctx.Node.Config.TargetOrganizationId ?? "",
            text => ctx.Commit(cfg => cfg.TargetOrganizationId = NodeSettingsBuilder.NullIfEmpty(text)),
            WorkflowLocalizer.L("wf.settings.orgId.placeholder")));
    }

    /// <summary>
    /// 构建可勾选的组织行（勾选图标 + 颜色点 + 名称 + 成员数）。
    /// </summary>
    private static Control OrgCheckableRow(OrganizationItem org, bool isChecked, System.Action onToggle)
    {
        // The transparent background makes the whole row respond to clicks, not just its text and
        // icons.
        var row = new Border
        {
            Padding = new global::Avalonia.Thickness(0, 4, 0, 4),
            Cursor = NodeSettingsBuilder.Hand,
            Background = Brushes.Transparent,
        };

        // Child order matters in the DockPanel. The glyph docks left by default and the count
        // docks right. The name is added last, so it fills the remaining width and is trimmed with
        // an ellipsis.
        var grid = new DockPanel();
        // A filled checkbox glyph in brand blue marks the selected organization; others get an
        // empty square in the secondary text colour.
        grid.Children.Add(
            NodeSettingsBuilder.GlyphText(isChecked ? "checkmark.square.fill" : "square", 13,
                isChecked ? NodeSettingsBuilder.Brush("LanreraBrandBlueBrush") : NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
                margin: new global::Avalonia.Thickness(0, 0, 8, 0)));

        var count = new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.trigger.memberCount", org.MemberCount),
            FontSize = 10,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The count must be docked right and added before the name, or the name would not take the
        // leftover space.
        DockPanel.SetDock(count, Dock.Right);
        grid.Children.Add(count);

        grid.Children.Add(new Ellipse
        {
            Width = 8, Height = 8,
            Margin = new global::Avalonia.Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = NodeSettingsBuilder.HexBrush(string.IsNullOrEmpty(org.ColorHex) ? DsAccent : org.ColorHex)
        });
        grid.Children.Add(new TextBlock
        {
            Text = org.Name,
            FontSize = 12,
            Foreground = NodeSettingsBuilder.Brush("LanreraTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        row.Child = grid;
        // The left click is wired to the whole row and runs the caller's toggle, which commits and
        // re-renders.
        NodeSettingsBuilder.OnLeftClick(row, onToggle);
        return row;
    }
    /// <summary>
    /// 构建定时触发器（ScheduleTrigger）节点设置体：轮询账户 + 报告范围 + 间隔分钟数 + Cron 时间表达式。
    /// </summary>
    /// <param name="body">目标容器。</param>
    /// <param name="ctx">上下文。</param>
    private static void BuildTriggerSchedule(StackPanel body, NodeEditContext ctx)
    {
        var c = ctx.Node.Config;

        // The polling account is a single email; clearing the box stores null.
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.scheduleAccount")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.scheduleAccountDesc")));
        body.Children.Add(NodeSettingsBuilder.SingleCommit(c.ScheduleAccountEmail ?? "",
            text => ctx.Commit(cfg => cfg.ScheduleAccountEmail = NodeSettingsBuilder.NullIfEmpty(text)),
            WorkflowLocalizer.L("wf.settings.scheduleAccount.placeholder")));

        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.h11")));
        body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.h12")));
        // Report range options come from NodeSettingsAssist, which builds them from ctx.
        body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.ScheduleReportRanges(ctx)));

        // The interval minutes and the cron expression are grouped in one section. The cron box
        // uses a monospace font, and an empty expression is stored as null.
        body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.panel.scheduleInterval"), "clock.badge.checkmark",
            NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.panel.scheduleIntervalMinutes")),
            NodeSettingsBuilder.IntCommit(c.ScheduleIntervalMinutes, 60, v => ctx.Commit(cfg => cfg.ScheduleIntervalMinutes = v), 120),
            NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.panel.scheduleCronLabel")),
            NodeSettingsBuilder.SingleCommit(c.ScheduleCronExpression ?? "",
                text => ctx.Commit(cfg => cfg.ScheduleCronExpression = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.settings.panel.scheduleCronPlaceholder"), mono: true)));
    }
}
