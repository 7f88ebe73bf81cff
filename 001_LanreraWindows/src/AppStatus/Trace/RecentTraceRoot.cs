namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>Lightweight summary of a recently ended trace root.</summary>
public sealed record RecentTraceRoot(
    string TraceId,
    string Name,
    string Status,
    string? Code,
    DateTime EndedUtc);
