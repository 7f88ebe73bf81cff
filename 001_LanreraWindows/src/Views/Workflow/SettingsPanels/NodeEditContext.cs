using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>
/// Passed by reference into extracted panel-builders. <see cref="Node"/> is a private
/// settable auto-property that <see cref="Commit"/> reassigns after cloning — builders
/// must always snapshot via a fresh property read right before mutating
/// (<c>var cfg = (XConfig)ctx.Node.Config;</c>), never hold the captured reference across
/// a <see cref="Commit"/> call.
/// </summary>
public sealed class NodeEditContext(WorkflowNode node, WorkflowEditorViewModel vm)
{
    public WorkflowNode Node { get; private set; } = node;
    public WorkflowEditorViewModel Vm { get; } = vm;

    /// <summary>
    /// True = rebuild the right panel after every committed graph edit.
    /// False (default) = a commit does not rebuild the panel.
    /// </summary>
    public bool RebuildAfterEveryCommit { get; init; }

    public Action? Rebuild { get; set; }

    public static void FlushPendingTextEdits() => UiFocus.FlushPendingEdits();

    /// <summary>
    /// Mutates a clone rather than the live node so the view model receives a distinct old and new
    /// node.
    /// </summary>
    public void Commit(Action<WorkflowNodeConfig> mutate)
    {
        var newNode = CloneNode(Node);
        mutate(newNode.Config);
        Vm.UpdateNode(newNode);
        // Node is reassigned only after UpdateNode, so a throwing update leaves the context on the
        // old node.
        Node = newNode;
        // Rebuild may be unset; a commit then only updates the graph.
        if (RebuildAfterEveryCommit)
            Rebuild?.Invoke();
    }

    internal static WorkflowNode CloneNode(WorkflowNode node)
    {
        // Use the canonical WorkflowDefinition serializer so unknown fields on the node payload
        // round-trip via UnknownWireFieldsJson / UnknownConfigFieldsJson instead of being dropped
        // by a hand-rolled omission list. Graph-level unknown fields are irrelevant here —
        // we only extract the cloned first node from a single-node envelope.
        var serializer = new WorkflowGraphSerializer();
        var json = serializer.Serialize(new WorkflowDefinition { Nodes = { node } });
        // An empty deserialized list falls back to a field-by-field copy that shares Config with
        // the original.
        var cloned = serializer.Deserialize(json).Nodes.FirstOrDefault();
        return cloned ?? new WorkflowNode(node.NodeType, node.Name)
        {
            Id = node.Id,
            Position = node.Position,
            OutputBranchLabels = node.OutputBranchLabels,
            Config = node.Config,
            UnknownWireFieldsJson = node.UnknownWireFieldsJson,
            UnknownConfigFieldsJson = node.UnknownConfigFieldsJson
        };
    }

    public void CommitName(string name)
    {
        // Must be idempotent: the panel re-fires this on every rebuild, so a
        // no-op rename must not push an undo entry.
        if (name == Node.Name)
            return;
        // Name changes go through the same clone path as Commit but never trigger Rebuild.
        var newNode = CloneNode(Node);
        newNode.Name = name;
        Vm.UpdateNode(newNode);
        Node = newNode;
    }
}

/// <summary>
/// A selectable row in a node option grid.
/// </summary>
public sealed record NodeOption(
    string Key,
    string Label,
    string Icon,
    string Description,
    string ColorHex,
    bool IsSelected,
    Action Apply);

/// <summary>
/// One assignable data-stream role, with how it behaves: its key, a description, whether it is
/// built-in, and whether it forces read mode.
/// </summary>
public sealed record DataSheetRoleView(
    string Key,
    string Description,
    bool IsStandard,
    bool ForcesReadMode);
