namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>A node type's configurable slots and the subset that must be set.</summary>
public sealed record McpNodeConfigFields(
    IReadOnlyList<string> ConfigFields,
    IReadOnlyList<string> RequiredFields)
{
    /// <summary>Whether the node type has any configuration fields at all.</summary>
    public bool NeedsConfig => ConfigFields.Count > 0;
}
