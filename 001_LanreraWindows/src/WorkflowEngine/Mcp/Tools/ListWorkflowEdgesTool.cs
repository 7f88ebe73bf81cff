/*
 * Reads one workflow and returns each of its connections as a flat row. Each row gives both
 * endpoints by name and by position in the node list, so a caller can refer to them by index in
 * later edits. The workflow is looked up by ID or name. A node-id-to-position map is built once
 * and reused for every edge, while names come from a linear search of the nodes.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// <c>list_workflow_edges</c> — the workflow's connections, each with the node
/// indices a later <c>connect_workflow_nodes</c>/<c>remove_workflow_connection</c>/
/// <c>remove_workflow_node</c> takes, the edge's type, and its branch label.
/// </summary>
public sealed class ListWorkflowEdgesTool : McpToolBase
{
    public override string Name => "list_workflow_edges";

    public override string Description =>
        "Lists all connections (edges) in the workflow. For each edge it returns the edge_id, from/to "
        + "(including node name and index), type (main/db_read/db_write), and branch label.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
        };

    private readonly IMcpServices _s;

    public ListWorkflowEdgesTool(IMcpServices s) => _s = s;

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowId = p.String("workflow_id") ?? p.String("workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");

        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        // Positions follow list order, so they match the indices other tools accept; if two nodes
        // share an id, the later node's position wins.
        var indexById = new Dictionary<string, int>();
        for (var i = 0; i < workflow.Nodes.Count; i++) indexById[workflow.Nodes[i].Id] = i;

        WorkflowNode? Node(string id) => workflow.Nodes.FirstOrDefault(n => n.Id == id);

        var edges = workflow.Connections.Select(c =>
        {
            var from = Node(c.FromNodeId);
            var to = Node(c.ToNodeId);
            // An edge counts as a database channel only when it runs from output 1 into input 1.
            // Its mode is asked of the graph helper when both endpoints exist; otherwise it is
            // reported as plain "database". Any other pairing, such as 0→0 or 1→0, is "main".
            var type = c is { FromOutputIndex: 1, ToInputIndex: 1 }
                ? (from is not null && to is not null ? WorkflowGraphEdit.DbChannelMode(from, to) : "database")
                : "main";
            var row = new Dictionary<string, object?>
            {
                ["edge_id"] = c.Id,
                ["from"] = c.FromNodeId,
                ["from_name"] = from?.Name ?? "?",
                ["from_index"] = indexById.GetValueOrDefault(c.FromNodeId, -1),
                ["to"] = c.ToNodeId,
                ["to_name"] = to?.Name ?? "?",
                ["to_index"] = indexById.GetValueOrDefault(c.ToNodeId, -1),
                ["type"] = type,
                ["fromOutputIndex"] = c.FromOutputIndex,
                ["toInputIndex"] = c.ToInputIndex,
            };
            // The label key is left out, not set to null, for unlabeled edges.
            if (c.Label is not null) row["label"] = c.Label;
            return row;
        }).ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = workflow.Id,
            ["name"] = workflow.Name,
            ["edges"] = edges,
            ["edge_count"] = edges.Count,
        });
    }
}
