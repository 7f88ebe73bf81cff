/*
 * Undo records for the workflow editor, each holding enough to reverse or repeat one node edit on
 * the editor view model's Nodes and Connections. WorkflowUndoManager calls Undo and Redo on them
 * in stack order. Everything is matched by Id, and re-adds first check whether the item is already
 * present, so running a step against a state that already holds the item does not duplicate it.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// A node added by the editor with the connections its insertion created; when it was dropped
/// into an edge, that original edge comes back on undo.
/// </summary>
public sealed class AddNodeUndoAction : IWorkflowUndoAction
{
    public required WorkflowNode Node { get; init; }
    public IReadOnlyList<WorkflowConnection> CreatedConnections { get; init; } = Array.Empty<WorkflowConnection>();
    public WorkflowConnection? SplitOriginalConnection { get; init; }

    public string Description => "노드 추가";

    public void Undo(WorkflowEditorViewModel vm)
    {
        // Removes the links before the node, and by Id, so any copy of a created link goes as
        // well.
        foreach (var conn in CreatedConnections)
            vm.Connections.RemoveAll(c => c.Id == conn.Id);
        vm.Nodes.RemoveAll(n => n.Id == Node.Id);
        // The link that the drop split is restored only if it is absent, so an undo run twice
        // still leaves one copy.
        if (SplitOriginalConnection is { } split && !vm.Connections.Any(c => c.Id == split.Id))
            vm.Connections.Add(split);
    }

    public void Redo(WorkflowEditorViewModel vm)
    {
        // Mirrors Undo: the split link is removed first, then the node and its new links come
        // back.
        if (SplitOriginalConnection is { } split)
            vm.Connections.RemoveAll(c => c.Id == split.Id);
        if (!vm.Nodes.Any(n => n.Id == Node.Id))
            vm.Nodes.Add(Node);
        foreach (var conn in CreatedConnections)
        {
            if (!vm.Connections.Any(c => c.Id == conn.Id))
                vm.Connections.Add(conn);
        }
    }
}

/// <summary>
/// A deleted node with the connections removed along with it.
/// </summary>
public sealed class DeleteNodeUndoAction : IWorkflowUndoAction
{
    public required WorkflowNode Node { get; init; }
    public IReadOnlyList<WorkflowConnection> RemovedConnections { get; init; } = Array.Empty<WorkflowConnection>();

    public string Description => "노드 삭제";

    public void Undo(WorkflowEditorViewModel vm)
    {
        // The same node object comes back, with the position it had when it was deleted.
        if (!vm.Nodes.Any(n => n.Id == Node.Id))
            vm.Nodes.Add(Node);
        foreach (var conn in RemovedConnections)
        {
            if (!vm.Connections.Any(c => c.Id == conn.Id))
                vm.Connections.Add(conn);
        }
    }

    public void Redo(WorkflowEditorViewModel vm)
    {
        // Removes every link touching the node in the current state, not only RemovedConnections,
        // so links made after an undo go too.
        vm.Connections.RemoveAll(c => c.FromNodeId == Node.Id || c.ToNodeId == Node.Id);
        vm.Nodes.RemoveAll(n => n.Id == Node.Id);
    }
}

/// <summary>
/// One node's move between two points; Undo and Redo only set Position.
/// </summary>
public sealed class MoveNodeUndoAction : IWorkflowUndoAction
{
    public required string NodeId { get; init; }
    public required WorkflowPoint OldPosition { get; init; }
    public required WorkflowPoint NewPosition { get; init; }

    public string Description => "노드 이동";

    public void Undo(WorkflowEditorViewModel vm) => MoveTo(vm, OldPosition);

    public void Redo(WorkflowEditorViewModel vm) => MoveTo(vm, NewPosition);

    private void MoveTo(WorkflowEditorViewModel vm, WorkflowPoint position)
    {
        // A node no longer present is skipped.
        var node = vm.Nodes.FirstOrDefault(n => n.Id == NodeId);
        if (node is not null) node.Position = position;
    }
}

/// <summary>
/// One group move; NodeIds, OldPositions and NewPositions line up by index.
/// </summary>
public sealed class MoveMultipleNodesUndoAction : IWorkflowUndoAction
{
    public required IReadOnlyList<string> NodeIds { get; init; }
    public required IReadOnlyList<WorkflowPoint> OldPositions { get; init; }
    public required IReadOnlyList<WorkflowPoint> NewPositions { get; init; }

    public string Description => "노드 이동";

    public void Undo(WorkflowEditorViewModel vm) => MoveTo(vm, OldPositions);

    public void Redo(WorkflowEditorViewModel vm) => MoveTo(vm, NewPositions);

    private void MoveTo(WorkflowEditorViewModel vm, IReadOnlyList<WorkflowPoint> positions)
    {
        // Position i belongs to NodeIds[i], so each positions list needs at least NodeIds.Count
        // entries.
        for (var i = 0; i < NodeIds.Count; i++)
        {
            var node = vm.Nodes.FirstOrDefault(n => n.Id == NodeIds[i]);
            // Missing nodes are skipped, and the others still move.
            if (node is not null) node.Position = positions[i];
        }
    }
}
