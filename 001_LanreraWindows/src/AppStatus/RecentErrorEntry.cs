namespace Lanrera.Windows.AppStatus;

/// <summary>
/// Immutable snapshot of one recent error for surfacing in the UI layer.
/// </summary>
public sealed record RecentErrorEntry(
    string Code,
    string Stage,
    string Level,
    string Screen,
    string Module,
    DateTime AtUtc);
