/*
 * Builds a two-node default workflow: an email-address trigger and a simple end node on the same
 * row, joined by one connection from trigger to end and named with a localized default string.
 */
using System.Collections.Generic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow;

public static class WorkflowDefinitionFactory
{
    public static WorkflowDefinition CreateDefault()
    {
        var trigger = WorkflowNodeTypeUI.Create(WorkflowNodeType.TriggerEmailAddress, new WorkflowPoint(392, 392));
        var end = WorkflowNodeTypeUI.Create(WorkflowNodeType.EndSimple, new WorkflowPoint(784, 392));
        var connection = new WorkflowConnection
        {
            FromNodeId = trigger.Id,
            ToNodeId = end.Id
        };

        return new WorkflowDefinition
        {
            Name = InsightLocalizer.L("wf.workflow.newDefaultName"),
            Nodes = new List<WorkflowNode> { trigger, end },
            Connections = new List<WorkflowConnection> { connection }
        };
    }
}
