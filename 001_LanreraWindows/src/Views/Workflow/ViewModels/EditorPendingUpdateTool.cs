/*
 * Undo actions for the workflow editor, each reversing and reapplying one change against the view
 * model's Nodes and Connections lists. A node edit swaps the node with the matching Id and
 * restores or removes connections the edit dropped. A compound action undoes its children in
 * reverse order and redoes them forward, so for actions A then B, undo runs B then A.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public sealed class UpdateNodeUndoAction : IWorkflowUndoAction
{
    public required WorkflowNode OldNode { get; init; }
    public required WorkflowNode NewNode { get; init; }
    public IReadOnlyList<WorkflowConnection> RemovedConnections { get; init; } = Array.Empty<WorkflowConnection>();

    public string Description => "노드 수정";

    public void Undo(WorkflowEditorViewModel vm)
    {
        // A node no longer present (index -1) is left alone; a removed connection is re-added only
        // when no connection with its Id exists, so repeating undo adds no duplicates.
        var index = vm.Nodes.FindIndex(n => n.Id == OldNode.Id);
        if (index >= 0) vm.Nodes[index] = OldNode;
        foreach (var conn in RemovedConnections)
        {
            if (!vm.Connections.Any(x => x.Id == conn.Id))
                vm.Connections.Add(conn);
        }
    }

    public void Redo(WorkflowEditorViewModel vm)
    {
        var index = vm.Nodes.FindIndex(n => n.Id == NewNode.Id);
        if (index >= 0) vm.Nodes[index] = NewNode;
        foreach (var conn in RemovedConnections)
            vm.Connections.RemoveAll(x => x.Id == conn.Id);
    }
}

public sealed class CompoundUndoAction : IWorkflowUndoAction
{
    public required IReadOnlyList<IWorkflowUndoAction> Actions { get; init; }
    /// <summary>
    /// An empty group has no first action to describe it, so a fixed label is used.
    /// </summary>
    public string Description => Actions.Count > 0 ? Actions[0].Description : "묶음";

    public void Undo(WorkflowEditorViewModel vm)
    {
        for (var i = Actions.Count - 1; i >= 0; i--)
            Actions[i].Undo(vm);
    }

    public void Redo(WorkflowEditorViewModel vm)
    {
        foreach (var action in Actions)
            action.Redo(vm);
    }
}

public sealed class AddConnectionUndoAction : IWorkflowUndoAction
{
    public required WorkflowConnection Connection { get; init; }
    public string Description => "연결 추가";

    public void Undo(WorkflowEditorViewModel vm) =>
        vm.Connections.RemoveAll(c => c.Id == Connection.Id);

    public void Redo(WorkflowEditorViewModel vm) =>
        vm.Connections.Add(Connection);
}

public sealed class DeleteConnectionUndoAction : IWorkflowUndoAction
{
    public required WorkflowConnection Connection { get; init; }
    public string Description => "연결 삭제";

    /// <summary>
    /// The connection is appended to the end of the list, so its former position is not kept.
    /// </summary>
    public void Undo(WorkflowEditorViewModel vm) =>
        vm.Connections.Add(Connection);

    public void Redo(WorkflowEditorViewModel vm) =>
        vm.Connections.RemoveAll(c => c.Id == Connection.Id);
}
