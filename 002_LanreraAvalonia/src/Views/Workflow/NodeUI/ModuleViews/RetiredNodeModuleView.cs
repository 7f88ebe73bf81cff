using Avalonia.Controls;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

using WorkflowLocalizer = Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// Renders a retired node type as a card showing a "no longer executes" notice
/// and no config parts.
/// </summary>
internal static class RetiredNodeModuleView
{
    /// <summary>
    /// Nodes of a retired type are still shown through the standard host, so existing workflows
    /// that contain them still render and can be selected.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected) =>
        ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    /// <summary>
    /// A retired node shows only a warning note and has no editable parts, so it has nothing left
    /// to configure.
    /// </summary>
    private static Control BuildCard(ModuleEditScope ctx, bool isSelected) =>
        ModuleCardBits.Shell(ctx, isSelected,
            ModuleCardBits.NoteRow("exclamationmark.triangle", WorkflowLocalizer.L("wf.nodeRetired.notice"),
                ModuleCardChrome.AccentHex(ctx), 13, 11.5));
}
