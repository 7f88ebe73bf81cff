/*
 * Inserts one new node between two existing nodes of a stored workflow, rewiring the after→before
 * edge through it. ExecuteAsync validates the node type and the two endpoints. It places and
 * configures the new node, removes the matched after→before edge, adds the two replacement
 * connections, and saves the workflow once at the end. A failed connection returns before that
 * save. NodeWebAddressesAsync decodes the same config parameter without changing anything, and
 * reports web addresses the workflow's existing nodes don't already carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Inserts a single new node between two existing nodes, atomically performing
    /// create → configure → sever original edge (after→before) → rewire after→new, new→before.
    /// </summary>
    public sealed class InsertWorkflowNodeBetweenTool : McpToolBase, IMcpNodeWebAddressSource
    {
        private readonly IMcpServices _s;
        /// <summary>
        /// Only passed on to PersistWithLayoutAsync when saving.
        /// </summary>
        private readonly McpResolve _resolve;

        public InsertWorkflowNodeBetweenTool(IMcpServices s, McpResolve resolve)
        {
            _s = s;
            _resolve = resolve;
        }

        public override string Name => "insert_node_between";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
        public override string Description =>
            "Atomically inserts a single node between two nodes (after, before) in an existing "
            + "workflow. If an after→before main connection exists, it is severed and automatically "
            + "rewired as after→new node→before, preserving the connection and execution order "
            + "(filter branch labels are preserved too). Use this tool instead of add_workflow_node "
            + "+ manual rewiring when adding a node into the middle of a chain. node_type is a "
            + "WorkflowNodeType rawValue (e.g. action_filter, action_mail_summary); an invalid "
            + "value returns an error listing all valid types.";

        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
            ["node_type"] = new(McpParamType.String, "rawValue of the node type to insert (e.g. action_filter / action_mail_summary). An invalid value returns an error listing all valid types.", Required: true),
            ["after"] = new(McpParamType.String, "Insert right after this node (ID/index/name) — connects after→new node", Required: true),
            ["before"] = new(McpParamType.String, "Insert right before this node (ID/index/name) — connects new node→before. The existing after→before main edge is severed", Required: true),
            ["name"] = new(McpParamType.String, "Display name for the node (defaults to the type's default name if omitted)"),
            ["config"] = new(McpParamType.Object, "Node config object (partial — merged with the factory defaults)"),
        };

        // Web addresses in the supplied config that the workflow's existing nodes don't already carry.
        public async Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object> p)
        {
            var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
            // Any missing input, service, decodable config or workflow yields an empty list
            // instead of an error, so this method never throws for absent parameters.
            if (workflowId == null || _s.Workflows == null || _s.GraphSupport == null)
                return Array.Empty<string>();
            var configObj = McpParams.AsDict(McpParams.GetValueOrDefault(p, "config"));
            if (configObj == null) return Array.Empty<string>();
            // Decoded with the same DecodeConfig call ExecuteAsync uses for the overlay, so both
            // see the same config.
            var config = _s.GraphSupport.DecodeConfig(configObj);
            if (config == null) return Array.Empty<string>();
            var def = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            return def == null ? Array.Empty<string>()
                : AgentNodeWebAddresses.NewOnly(AgentNodeWebAddresses.Of(config), AgentNodeWebAddresses.ExistingIn(def.Nodes));
        }

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
        {
            var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
                ?? throw McpToolException.MissingParameter("workflow_id");
            var typeRaw = McpParams.String(p, "node_type")
                ?? throw McpToolException.MissingParameter("node_type");
            // FromRawValue returns null for an unknown raw value. The failure message then lists
            // every allowed raw value.
            var nodeType = WorkflowNodeTypeExtensions.FromRawValue(typeRaw);
            if (nodeType is null)
                return McpToolResult.Fail($"Invalid node_type: {typeRaw}. Available: {string.Join(", ", AgentNodeTypeGate.AllowedRawValues)}");
            // AgentNodeTypeGate may refuse a type that parsed correctly; its result is returned
            // unchanged.
            if (AgentNodeTypeGate.Reject(nodeType.Value, "insert_node_between") is { } reject) return reject;
            if (!McpParams.Has(p, "after")) throw McpToolException.MissingParameter("after");
            if (!McpParams.Has(p, "before")) throw McpToolException.MissingParameter("before");

            if (_s.Workflows == null || _s.GraphSupport == null)
                return McpToolResult.Fail("Workflow/graph service is unavailable.");

            // Trigger-category types are refused before the workflow is fetched.
            if (nodeType.Value.Category() == WorkflowNodeCategory.Trigger)
                return McpToolResult.Fail("A trigger node cannot be inserted in between (one per workflow, always the start).");

            var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            var afterNode = WorkflowGraphEdit.ResolveNode(McpParams.GetValueOrDefault(p, "after"), workflow);
            if (afterNode is null) return McpToolResult.Fail("after node not found: " + (McpParams.String(p, "after") ?? "nil"));
            var beforeNode = WorkflowGraphEdit.ResolveNode(McpParams.GetValueOrDefault(p, "before"), workflow);
            if (beforeNode is null) return McpToolResult.Fail("before node not found: " + (McpParams.String(p, "before") ?? "nil"));
            // Naming the same node twice would rewire a node to itself, so it is refused.
            if (afterNode.Id == beforeNode.Id)
                return McpToolResult.Fail("after and before refer to the same node.");

            // Only the first after→before connection is matched. A connection with both output and
            // input index 1 is never treated as the edge to sever.
            var existingEdge = workflow.Connections.FirstOrDefault(c =>
                c.FromNodeId == afterNode.Id && c.ToNodeId == beforeNode.Id
                && !(c.FromOutputIndex == 1 && c.ToInputIndex == 1));
            // With no matching edge, the after→new connection uses output index 0 and no label.
            int viaOutputIndex = existingEdge?.FromOutputIndex ?? 0;
            string? viaLabel = existingEdge?.Label;

            // Midpoint between the two nodes, then the nearest free slot.
            var mid = new WorkflowPoint((afterNode.Position.X + beforeNode.Position.X) / 2.0,
                                        (afterNode.Position.Y + beforeNode.Position.Y) / 2.0);
            // The new node is not yet in workflow.Nodes, so only existing nodes are avoided.
            var placed = _s.GraphSupport.NearestAvailablePosition(mid, workflow.Nodes);
            var node = _s.GraphSupport.CreateNode(nodeType.Value, placed.X, placed.Y);

            var nameArg = McpParams.String(p, "name");
            // An empty or missing name keeps the name CreateNode assigned.
            if (!string.IsNullOrEmpty(nameArg)) node.Name = nameArg;
            var configObj = McpParams.AsDict(McpParams.GetValueOrDefault(p, "config"));
            if (configObj != null)
            {
                var overlay = _s.GraphSupport.DecodeConfig(configObj);
                if (overlay != null)
                {
                    // The factory config is kept separately because AgentRecipientMark.Apply
                    // compares it with the overlay after the merge.
                    var factory = node.Config;
                    node.Config = _s.GraphSupport.MergeConfig(factory, overlay);
                    AgentRecipientMark.Apply(node.Config, factory, overlay, _s.AgentGraphState?.UserTexts);
                }
            }

            // The node is added before wiring, because ApplyConnection receives workflow.Nodes and
            // the new node must be found there.
            workflow.Nodes.Add(node);

            // With no matching edge, nothing is severed and the two new connections are simply
            // added.
            if (existingEdge != null)
            {
                // Sever the original after→before edge.
                workflow.Connections.RemoveAll(c => c.Id == existingEdge.Id);
            }

            // after → new node (same output index/label as the severed edge when there was one)
            var rewireErr = WorkflowGraphEdit.ApplyConnection(workflow.Connections, afterNode, node,
                fromOutputIndex: viaOutputIndex, toInputIndex: 0, label: viaLabel, nodes: workflow.Nodes);
            // Returning here skips the save below, and so does the check after the second
            // connection.
            if (rewireErr != null)
                return McpToolResult.Fail("Failed to connect after→new node (rewiring aborted): " + rewireErr);

            // new node → before
            var rewireAfterErr = WorkflowGraphEdit.ApplyConnection(workflow.Connections, node, beforeNode,
                fromOutputIndex: 0, toInputIndex: 0, label: null, nodes: workflow.Nodes);
            if (rewireAfterErr != null)
                return McpToolResult.Fail("Failed to connect new node→before (rewiring aborted): " + rewireAfterErr);

            await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);

            // The index is the count minus one because the node was appended to the end of the
            // list.
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = workflow.Id,
                ["node_id"] = node.Id,
                ["index"] = workflow.Nodes.Count - 1,   // the appended node's index
                ["nodeType"] = node.NodeType.RawValue(),
                ["name"] = node.Name,
                ["after"] = afterNode.Id,
                ["before"] = beforeNode.Id,
                ["severed_existing_edge"] = existingEdge != null,
                ["connection_count"] = workflow.Connections.Count,
            });
        }
    }
}
