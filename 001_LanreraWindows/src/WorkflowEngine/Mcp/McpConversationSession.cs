/*
 * Holds one MCP conversation's mutable state: the workflow it is bound to, its history, per-key
 * tool memory, agent-added node ids, blocked edit keys and web addresses. A pending skeleton id is
 * paired with the time it was set, and its age is recomputed from the current UTC clock on each
 * read.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

using System;
using System.Collections.Generic;

public sealed class McpConversationSession
{
    public const double PendingSkeletonMaxAgeSec = 600;

    public string Id { get; }
    public string WorkflowId { get; set; }
    public string WorkflowName { get; set; }
    public string PlanMarker { get; set; }
    public string PendingSkeletonId { get; set; }

    /// <summary>
    /// Must be a UTC time, because the age subtracts it from DateTime.UtcNow.
    /// </summary>
    public DateTime? PendingSkeletonSetAt { get; set; }

    public double? PendingSkeletonAgeSec =>
        PendingSkeletonSetAt is { } set ? (DateTime.UtcNow - set).TotalSeconds : null;

    /// <summary>
    /// False when no set time exists, because the age is then null. Otherwise true only once the
    /// age passes 600 seconds: set 601 s ago gives true, 600 s gives false.
    /// </summary>
    public bool IsPendingSkeletonStale =>
        PendingSkeletonAgeSec is { } age && age > PendingSkeletonMaxAgeSec;

    public List<Dictionary<string, object>> History { get; } = new();
    public Dictionary<string, List<Dictionary<string, object>>> ToolMemory { get; } = new();
    public HashSet<string> AgentAddedNodeIds { get; } = new();

    public HashSet<string> RippleBlockedEditKeys { get; } = new();

    public McpWebAddressBook WebAddresses { get; } = new();

    public McpConversationSession(string id) => Id = id;
}
