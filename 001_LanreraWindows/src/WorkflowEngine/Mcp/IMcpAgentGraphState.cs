namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The graph-state queries the agent's logic needs: a thin adapter over
/// the live workflow. The logic holds ONLY this interface, so its
/// decisions run against a plain test double.
/// </summary>
public interface IMcpAgentGraphState
{
    /// <summary>Ids of the nodes the agent has added this session.</summary>
    IReadOnlyCollection<string> CurrentAgentAddedNodeIds { get; }

    /// <summary>Whether a ripple key is blocked this session.</summary>
    bool IsRippleBlocked(string key);

    /// <summary>Marks a ripple key blocked.</summary>
    void MarkRippleBlocked(string key);

    /// <summary>Every user-authored text behind the open workflow's nodes.
    /// Default empty so test doubles need no change.</summary>
    IReadOnlyList<string> UserTexts => Array.Empty<string>();
}
