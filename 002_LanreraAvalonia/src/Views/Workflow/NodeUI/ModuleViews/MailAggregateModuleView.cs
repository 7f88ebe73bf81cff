/*
 * Builds the editing card for the mail aggregate module. Build hands the node id, view model and
 * selection state to ModuleHost.Create, with BuildCard as the factory that receives a
 * ModuleEditScope. BuildCard stacks a localized info box, three labeled segmented pickers fed from
 * the scope's bucket, dimension and metric options, and a top-N text field. Each part is wrapped
 * by ModuleCardBits.Part under its own key, and the stack is then placed in the shared card shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>mailAggregate 模块视图 —— 三个分段 + TopN。</summary>
internal static class MailAggregateModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The accent is computed once from the scope and passed to the info box and every
        // segmented picker, so all of them share one colour.
        string acc = ModuleCardChrome.AccentHex(ctx);
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(10) };
        stack.Children.Add(ModuleCardBits.InfoBox("chart.bar.xaxis",
            WorkflowLocalizer.L("wf.module.action.mailAgg.desc"), acc));

        stack.Children.Add(ModuleCardBits.Part(Labeled("wf.module.action.mailAgg.bucket",
            ModuleCardBits.Segmented(ctx.MailAggBuckets, acc)), "actionMailAggregate.bucket"));
        stack.Children.Add(ModuleCardBits.Part(Labeled("wf.module.action.mailAgg.dimension",
            ModuleCardBits.Segmented(ctx.MailAggDimensions, acc)), "actionMailAggregate.dimension"));
        stack.Children.Add(ModuleCardBits.Part(Labeled("wf.module.action.mailAgg.metric",
            ModuleCardBits.Segmented(ctx.MailAggMetrics, acc)), "actionMailAggregate.metric"));

        // The field shows ctx.MailAggTopN and sends edits back through ctx.SetMailAggTopN, with
        // "10" passed as the placeholder text.
        var topN = ModuleCardBits.PlainField(
            NodeSettingsBuilder.SingleCommit(ctx.MailAggTopN, ctx.SetMailAggTopN, placeholder: "10"));
        stack.Children.Add(ModuleCardBits.Part(Labeled("wf.module.action.mailAgg.topN", topN), "actionMailAggregate.topN"));

        return ModuleCardBits.Shell(ctx, isSelected, stack);
    }

    /// <summary>
    /// Puts the localized caption 4 px above the widget; all four controls go through it, so their
    /// spacing matches.
    /// </summary>
    private static Control Labeled(string labelKey, Control widget)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(ModuleCardBits.FieldLabel(WorkflowLocalizer.L(labelKey)));
        stack.Children.Add(widget);
        return stack;
    }
}
