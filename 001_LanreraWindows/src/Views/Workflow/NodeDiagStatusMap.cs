/*
 * Maps each diagnosis status to its UI status; MissingFields, BadWiring and Warning map by name,
 * and every other value becomes Ok.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>诊断状态 → 画布/页面状态。</summary>
public static class NodeDiagStatusMap
{
	public static NodeDiagStatusUI From(WorkflowDiagnosisReport.NodeDiagStatus s) => s switch
	{
		WorkflowDiagnosisReport.NodeDiagStatus.MissingFields => NodeDiagStatusUI.MissingFields,
		WorkflowDiagnosisReport.NodeDiagStatus.BadWiring => NodeDiagStatusUI.BadWiring,
		WorkflowDiagnosisReport.NodeDiagStatus.Warning => NodeDiagStatusUI.Warning,
		_ => NodeDiagStatusUI.Ok,
	};
}
