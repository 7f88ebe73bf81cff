namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// Persisted shape of one span, ended or still open.
/// </summary>
public sealed record TraceSpanRecord(
    DateTime StartedUtc,
    string TraceId,
    string SpanId,
    string? ParentSpanId,
    string Name,
    string Status,
    long Ms,
    string? Code,
    IReadOnlyDictionary<string, object?> Attrs,
    bool IsLocalRoot,
    string? LocalRootSpanId = null);
