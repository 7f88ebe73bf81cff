/*
 * Fills the settings body for two action nodes, attachment saving and calendar. Each setting is a
 * section label followed by a segmented option control. NodeSettingsAssist builds the options for
 * each control from the edit context, and the order of the Add calls is the on-screen order.
 */
using Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

public static partial class NodeSettingsPanelFactory
{
    // ---------- 첨부 저장 action.attachment ----------
    private static void BuildAttachment(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.attachment.saveCondition")));
        // The options are built from ctx, so the segment's own handlers are what change the node.
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.AttachmentConditions(ctx)));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.attachment.saveLocation")));
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.AttachmentSaveDirs(ctx)));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.attachment.folderRule")));
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.AttachmentFolderRules(ctx)));
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.attachment.filenameRule")));
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.AttachmentFilenameModes(ctx)));
    }

    // ---------- 일정 action.calendar ----------
    private static void BuildCalendar(StackPanel body, NodeEditContext ctx)
    {
        body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.calendar.onConflict")));
        body.Children.Add(NodeSettingsBuilder.OptionSegments(NodeSettingsAssist.CalendarConflictPolicies(ctx)));
        // The caption text also comes from ctx and explains the chosen conflict policy under its
        // options.
        body.Children.Add(NodeSettingsBuilder.Caption(NodeSettingsAssist.CalendarConflictDescription(ctx)));
    }
}
