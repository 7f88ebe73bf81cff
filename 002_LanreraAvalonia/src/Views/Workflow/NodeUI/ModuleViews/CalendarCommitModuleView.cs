/*
 * Builds the calendar commit card. The host supplies an edit scope, and the card is one note row
 * tinted with the scope's accent color inside the shared shell.
 */
using Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>Card view for the calendar commit step.</summary>
internal static class CalendarCommitModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(Windows.Views.Workflow.NodeUI.ModuleViews.ModuleEditScope ctx, bool isSelected)
    {
        var note = ModuleCardBits.NoteRow(
            "calendar.badge.plus",
            Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.module.calendarPropose.commitNote"),
            ModuleCardChrome.AccentHex(ctx),
            13,
            11.5);
        // The note part is keyed "actionCalendarPropose.info", and its text comes from the
        // calendarPropose localization keys.
        return ModuleCardBits.Shell(ctx, isSelected, ModuleCardBits.Part(note, "actionCalendarPropose.info"));
    }
}
