/*
 * Checks the node kinds an agent asks for against WorkflowNodeTypeUI.IsAgentCreatable and turns
 * any disallowed kind into a failed tool result. Reject handles a single kind and RejectAny
 * handles a batch. Both return null when every kind passes. Otherwise they log the rejected raw
 * values with the tool name and build the failure text through Message, which names the rejected
 * kinds and lists every allowed raw value from AllowedRawValues.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

/// <summary>
/// Server-side seatbelt for agent node creation.
/// </summary>
/// <remarks>
/// What is hidden is exactly what the app's own node picker hides (WorkflowNodeTypeUI.IsAgentCreatable),
/// so the agent can never create a kind the user's picker would not let them.
/// </remarks>
internal static class AgentNodeTypeGate
{
    internal static McpToolResult? RejectAny(System.Collections.Generic.IEnumerable<WorkflowNodeType> types, string tool)
    {
        // Distinct stops a kind requested more than once from being listed repeatedly; for
        // example, with [A, B, B] and only B disallowed, the result is [B].
        var rejected = types.Where(t => !WorkflowNodeTypeUI.IsAgentCreatable(t)).Distinct().ToList();
        if (rejected.Count == 0)
        {
            return null;
        }

        Log.Information(
            "[MCP/node-type-gate] 에이전트 노드 종류 거절 — 피커에 없는 종류 {Count}가지 [{Types}] tool={Tool}",
            rejected.Count, string.Join(", ", rejected.Select(t => t.RawValue())), tool);
        return McpToolResult.Fail(Message(rejected));
    }

    internal static string Message(System.Collections.Generic.IReadOnlyCollection<WorkflowNodeType> types)
    {
        var listed = string.Join(", ", types.Select(t => t.RawValue()));
        // The discontinued-node notice is added only when ActionAPIRequest is among the rejected
        // kinds; otherwise an empty string is inserted.
        var discontinued = types.Contains(WorkflowNodeType.ActionAPIRequest)
            ? " The API request node (action_api_request) is discontinued: the agent cannot create, import, or configure it. To notify someone, use action_compose_mail + action_bulk_mail or action_alarm."
            : string.Empty;
        return $"Node type(s) {listed} cannot be used by the agent: they are not offered in the app's node palette." +
               $"{discontinued} " +
               $"Use only these node types: {string.Join(", ", AllowedRawValues)}";
    }

    /// <summary>
    /// This is computed once, at type initialization, from every enum value, so it reflects
    /// IsAgentCreatable as it answered at that moment.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> AllowedRawValues { get; } =
        Enum.GetValues<WorkflowNodeType>()
            .Where(WorkflowNodeTypeUI.IsAgentCreatable)
            .Select(t => t.RawValue())
            .ToList();

    internal static McpToolResult? Reject(WorkflowNodeType type, string tool)
    {
        if (WorkflowNodeTypeUI.IsAgentCreatable(type))
        {
            return null;
        }

        Log.Information("[MCP/node-type-gate] 에이전트 노드 종류 거절 — 피커에 없는 종류 type={Type} tool={Tool}", type.RawValue(), tool);
        return McpToolResult.Fail(Message(new[] { type }));
    }
}
