namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Result of a mail trend query: the table, the stats line, the filtered total and the
/// chart-ready rows.
/// </summary>
public sealed record MailTrendResult(
    string Table,
    string StatsText,
    int TotalCount,
    System.Collections.Generic.IReadOnlyList<System.Collections.Generic.Dictionary<string, string>> Rows);
