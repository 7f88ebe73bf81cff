/*
 * Builds the editor card for an alarm action node. Build passes BuildCard to ModuleHost.Create as
 * a callback, along with the node id, view model and selection flag. BuildCard receives a
 * ModuleEditScope and stacks four items: a description box, a subject field, a body editor and a
 * hint about placeholder tokens. It then hands that stack to ModuleCardChrome.Card for the outer
 * frame. Both fields read their current value from the scope and write edits back through the
 * scope's setters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>「通知 / 操作」（action）—— 标题 + 正文（<c>{{ }}</c> 模板）。</summary>
internal static class AlarmModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The accent colour is read from the scope once and reused as the info box tint.
        var accent = ModuleCardChrome.AccentHex(ctx);
        var content = new StackPanel { Spacing = 10 }.With(f =>
        {
            f.Margin = new Thickness(12);
            f.Children.Add(ModuleCardBits.InfoBox("bell.badge.fill",
                WorkflowLocalizer.L("wf.module.action.alarmDesc"),
                accent, 11, 10, 0.06));
            f.Children.Add(ModuleCardBits.Part(new StackPanel { Spacing = 4 }, "actionAlarm.title").With(p =>
            {
                p.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.subject")));
                // The subject field reads its value from ctx.AlarmTitle and passes edits to
                // ctx.SetAlarmTitle through SingleCommit.
                p.Children.Add(ModuleCardBits.PlainField(
                    NodeSettingsBuilder.SingleCommit(ctx.AlarmTitle, ctx.SetAlarmTitle,
                        WorkflowLocalizer.L("wf.module.action.alarmTitlePlaceholder")),
                    12, 15, 8, 8, 6));
            }));
            f.Children.Add(ModuleCardBits.Part(new StackPanel { Spacing = 4 }, "actionAlarm.body").With(p =>
            {
                p.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L("wf.module.action.body")));
                // The multiline body editor is wrapped by DataNodeInput.Attach, and the hint row
                // below points the user to the {{ }} template tokens.
                p.Children.Add(DataNodeInput.Attach(ModuleCardBits.DataNodeEditor(
                    NodeSettingsBuilder.MultilineCommit(ctx.AlarmBody, ctx.SetAlarmBody,
                        44, WorkflowLocalizer.L("wf.module.action.alarmBodyPlaceholder")),
                    12)));
            }));
            f.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Opacity = 0.8 }.With(h =>
            {
                h.Children.Add(ModuleCardBits.Icon("curlybraces", 9, NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush")));
                h.Children.Add(new TextBlock
                {
                    Text = WorkflowLocalizer.L("wf.module.action.tokenHint"),
                    FontSize = 9,
                    Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }));
        });
        return ModuleCardChrome.Card(ctx, isSelected, content);
    }
}
