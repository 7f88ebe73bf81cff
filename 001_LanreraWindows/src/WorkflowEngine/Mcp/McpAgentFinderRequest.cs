namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// A recipient-finding request handed to the mail finder screen. The title is data, not a literal –
/// the caller passes the already-localized text here.
/// </summary>
public sealed record McpAgentFinderRequest
{
    /// <summary>The search text the candidates were found with; empty when none.</summary>
    public string Query { get; init; } = string.Empty;

    /// <summary>The account the candidates are filtered to.</summary>
    public string? AccountEmail { get; init; }

    /// <summary>Cap on the number of candidates surfaced.</summary>
    public int Limit { get; init; } = 200;

    /// <summary>The request title shown as-is; when empty the screen falls back to its localized default.</summary>
    public string Title { get; init; } = string.Empty;
}
