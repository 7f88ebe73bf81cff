namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Form payload for an MCP draft.
/// </summary>
/// <param name="To">Recipient addresses.</param>
/// <param name="Subject">Subject line.</param>
/// <param name="Html">Rich HTML body.</param>
/// <param name="Plain">Plain-text variant.</param>
/// <param name="Cc">Cc recipients as the draft holds them (comma or semicolon separated).</param>
public sealed record McpDraftForm(
    IReadOnlyList<string> To,
    string Subject,
    string Html,
    string Plain,
    string? Cc = null);
