/*
 * Finishes a workflow at an end node by recording its classified end type and automation type in
 * the context when the node type maps to one, then emitting a field-less End outcome and returning
 * the stop result.
 */
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>End-Knoten (Terminierung, inkl. WF314b Fehlerenden und WF314c Automatisiert/Manuell
/// aus dem Typ) → Engine stoppt mit StopResult. Erzeugt <see cref="NodeOutcomeKind.End"/>.</summary>
public sealed class EndNodeExecutor : INodeExecutor {
    private static readonly EndNodeManager Manager = new();

    public Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default) {
        // Node types with no end mapping skip the stored values but still end the run.
        if (Manager.MapNodeType(node.NodeType) is { } endType) {
            var classification = Manager.ClassifyEnd(endType);
            context.Store("end_type", classification.EndType);
            context.Store("workflow_automation_type", classification.AutomationType);
        }

        context.EmitOutcome(node, NodeOutcomeKind.End, Array.Empty<NodeOutcomeField>());
        return Task.FromResult(NodeExecutionResult.StopResult);
    }
}
