namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>One per-node issue the validator found, as structured data
/// rather than a prose string the caller must parse.
/// <paramref name="NodeName"/> null means a graph-level issue (cycle,
/// empty graph); <paramref name="Acceptable"/> carries the allowed
/// values of an enum field so the reply names them; <paramref name="IsError"/>
/// distinguishes blocking issues from advisory warnings.</summary>
public sealed record McpValidationIssue(
    string? NodeName,
    string Field,
    string Message,
    bool IsError,
    IReadOnlyList<string>? Acceptable = null);
