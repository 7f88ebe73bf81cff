namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>The storage sandbox's answer for one caller-supplied path. <see cref="Allowed"/> false
/// means <see cref="DeniedReason"/> carries the reason to hand back as an error message.</summary>
public sealed record McpPathValidation(bool Allowed, string NormalizedPath, string? DeniedReason)
{
    /// <summary>
    /// An allowed path always carries its normalized form and a null reason, so callers can read
    /// DeniedReason only when Allowed is false.
    /// </summary>
    public static McpPathValidation Ok(string normalized) => new(true, normalized, null);
    /// <summary>
    /// A denied path gets an empty normalized path, so nothing downstream can open a caller path
    /// that failed validation.
    /// </summary>
    public static McpPathValidation Denied(string reason) => new(false, string.Empty, reason);
}
