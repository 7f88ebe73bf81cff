namespace Lanrera.Windows.AppStatus;

/// <summary>
/// Typed telemetry payload: scope tags and extras, breadcrumb category and data,
/// message, and a JSONL row.
/// </summary>
public sealed class TelemetryPayload
{
    /// <summary>
    /// Unset, this holds ErrorLevel's zero value.
    /// </summary>
    public ErrorLevel Level { get; set; }
    /// <summary>
    /// Every dictionary starts empty rather than null, but the public setters let callers replace
    /// it, including with null.
    /// </summary>
    public Dictionary<string, string> ScopeTags { get; set; } = new();
    public Dictionary<string, object> ScopeExtras { get; set; } = new();
    public string CrumbCategory { get; set; } = "";
    public Dictionary<string, object> CrumbData { get; set; } = new();
    public string Message { get; set; } = "";
    public Dictionary<string, object> JsonlRow { get; set; } = new();
}
