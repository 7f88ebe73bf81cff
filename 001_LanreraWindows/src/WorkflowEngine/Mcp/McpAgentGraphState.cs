/*
 * Exposes views over whichever conversation session was last passed to SetActiveSession, with
 * every member reading or writing through that one reference. Until a session is set, the
 * added-node list and UserTexts are empty, IsRippleBlocked returns false, and MarkRippleBlocked
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class McpAgentGraphState : IMcpAgentGraphState
{
    private McpConversationSession? _active;

    public void SetActiveSession(McpConversationSession session) => _active = session;

    public IReadOnlyCollection<string> CurrentAgentAddedNodeIds
        => _active?.AgentAddedNodeIds ?? (IReadOnlyCollection<string>)Array.Empty<string>();

    public bool IsRippleBlocked(string key) => _active?.RippleBlockedEditKeys.Contains(key) ?? false;
    public void MarkRippleBlocked(string key) => _active?.RippleBlockedEditKeys.Add(key);

    /// <summary>
    /// Keeps only history messages whose "role" is exactly "user" and whose "content" is a
    /// non-empty string, in history order.
    /// </summary>
    public IReadOnlyList<string> UserTexts =>
        [.. (_active?.History ?? [])
            .Where(m => m.TryGetValue("role", out var r) && r is string rs && rs == "user")
            .Select(m => m.TryGetValue("content", out var c) ? c as string : null)
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => t!)];
}
