using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Output-forwarder that aggregates per-column sheet data into engine variables:
/// joined values, value lists, and optional first-row snapshots.
/// </summary>
public static class SheetColumnAggregateTool
{
    public const string DefaultSeparator = ", ";

    /// <summary>
    /// Aggregates each present sheet column across all rows, skipping empty/missing values.
    /// </summary>
    public static List<Aggregate> AggregateColumns(
        IReadOnlyList<DataSheetColumn> columns,
        IReadOnlyList<DataSheetRow> rows,
        string separator = DefaultSeparator)
    {
        // Null inputs act as empty lists, so null columns give an empty result.
        var cols = columns ?? Array.Empty<DataSheetColumn>();
        var rowList = rows ?? Array.Empty<DataSheetRow>();
        return cols.Select(col =>
        {
            // A cell that is missing, null or empty is skipped, so Count is the number of
            // non-empty cells, not rows; with rows {"a", "", missing, "b"} Values is ["a","b"],
            // Joined "a, b", Count 2.
            var values = rowList.Select(r => r.Cells.GetValueOrDefault(col.Id))
                                .Where(v => !string.IsNullOrEmpty(v))
                                .Select(v => v!)
                                .ToList();
            return new Aggregate(col.Id, col.Name, values, string.Join(separator, values), values.Count);
        }).ToList();
    }

    /// <summary>
    /// Returns name→value pairs for the first row of a sheet, for 1:1 variable forwarding.
    /// </summary>
    public static List<(string Name, string Value)> FirstRowValues(
        IReadOnlyList<DataSheetColumn> columns,
        IReadOnlyList<DataSheetRow> rows)
    {
        var rowList = rows ?? Array.Empty<DataSheetRow>();
        // With no rows the result is empty rather than one empty value per column.
        if (rowList.Count == 0) return new List<(string, string)>();
        var first = rowList[0];
        return (columns ?? Array.Empty<DataSheetColumn>())
            .Select(col => (col.Name, first.Cells.GetValueOrDefault(col.Id) ?? string.Empty)).ToList();
    }

    public sealed record Aggregate(string ColumnId, string ColumnName, List<string> Values, string Joined, int Count);
}
