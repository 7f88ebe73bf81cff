namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>One error reported by a node: domain, code, severity and detail text.</summary>
public sealed record NodeErrorCode(string Domain, string Code, NodeErrorSeverity Severity, string Detail)
{
    /// <summary>
    /// This "domain.code" form is the key ErrorAlarmMap looks up, so changing the separator breaks
    /// those lookups.
    /// </summary>
    public string Qualified => Domain + "." + Code;
}

/// <summary>
/// Text forms of node error lists.
/// </summary>
public static class NodeErrorFormat
{
    public static string Codes(IReadOnlyList<NodeErrorCode> errors)
        => string.Join(", ", errors.Select(static e => e.Qualified));

    public static string Alert(IReadOnlyList<NodeErrorCode> errors)
    {
        if (errors.Count == 0)
        {
            return string.Empty;
        }

        // Each error takes one line; Detail is inserted as is, so a newline inside it splits one
        // error across lines.
        return string.Join("\n", errors.Select(
            static e => $"{Mark(e.Severity)} [{e.Domain}] {e.Detail}"));
    }

    /// <summary>
    /// Relies on the enum's numeric order, so the members must be declared in increasing severity
    /// for Max to return the worst.
    /// </summary>
    public static NodeErrorSeverity? MaxSeverity(IReadOnlyList<NodeErrorCode> errors)
        => errors.Count == 0 ? null : errors.Max(static e => e.Severity);

    /// <summary>
    /// Any severity other than Warning or Error, including values outside the enum, gets the info
    /// mark.
    /// </summary>
    internal static string Mark(NodeErrorSeverity severity) => severity switch
    {
        NodeErrorSeverity.Warning => "\u26A0\uFE0F",
        NodeErrorSeverity.Error => "\u26D4\uFE0F",
        _ => "\u2139\uFE0F",
    };

    /// <summary>
    /// Lowercase string form of a severity.
    /// </summary>
    public static string RawValue(this NodeErrorSeverity severity) => severity switch
    {
        NodeErrorSeverity.Warning => "warning",
        NodeErrorSeverity.Error => "error",
        _ => "info",
    };
}
