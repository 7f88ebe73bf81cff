/*
 * Turns workflow document kinds and workflow node types into display text; node types are handed
 * to WorkflowNodeTypeUI.DisplayName.
 */
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public static partial class McpEnumExtensions
{
    /// <summary>
    /// Each listed kind passes a fixed key to McpSummaryLocalizer.L, and any other kind falls back
    /// to its enum member name from ToString.
    /// </summary>
    public static string DisplayName(this WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.Report => McpSummaryLocalizer.L("wf.workflowDocument.type.report"),
        WorkflowDocumentKind.TaskStatus => McpSummaryLocalizer.L("wf.workflowDocument.type.taskStatus"),
        WorkflowDocumentKind.File => McpSummaryLocalizer.L("wf.workflowDocument.type.file"),
        _ => kind.ToString()
    };

    public static string DisplayName(this WorkflowNodeType t) => WorkflowNodeTypeUI.DisplayName(t);
}
