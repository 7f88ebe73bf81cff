/*
 * Holds an in-memory table for one workflow: columns, rows whose cells are keyed by column id, and
 * a per-row mail tracking status. Mutations made through its methods refresh the timestamps.
 */
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 실행용 구조화 데이터 시트.
/// </summary>
public sealed class WorkflowDataSheet
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string WorkflowId { get; set; }
    public string Name { get; set; } = "새 시트";
    public List<DataSheetColumn> Columns { get; set; } = [];
    public List<DataSheetRow> Rows { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public int RowCount => Rows.Count;
    public int ColumnCount => Columns.Count;

    public DataSheetColumn? Column(string name) =>
        Columns.FirstOrDefault(c => c.Name == name);

    /// <summary>
    /// Returns null both when no row has rowId and when that row has no entry for columnId.
    /// </summary>
    public string? CellValue(string rowId, string columnId) =>
        Rows.FirstOrDefault(r => r.Id == rowId)?.Cells.GetValueOrDefault(columnId);

    /// <summary>
    /// Nothing checks for an existing column with the same name or id, so duplicates are appended.
    /// </summary>
    public void AddColumn(DataSheetColumn column)
    {
        Columns.Add(column);
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddRow(DataSheetRow row)
    {
        Rows.Add(row);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// An unknown rowId is ignored without error. A null value is stored as an entry rather than
    /// removing the key, and both the row's and the sheet's timestamps are refreshed.
    /// </summary>
    public void UpdateCell(string rowId, string columnId, string? value)
    {
        var row = Rows.FirstOrDefault(r => r.Id == rowId);
        if (row is null) return;
        row.Cells[columnId] = value;
        row.LastUpdated = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateMailStatus(string rowId, MailTrackingStatus status)
    {
        var row = Rows.FirstOrDefault(r => r.Id == rowId);
        if (row is null) return;
        row.MailStatus = status;
        row.LastUpdated = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}

public sealed class DataSheetRow
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public Dictionary<string, string?> Cells { get; set; } = new();
    public MailTrackingStatus? MailStatus { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public string? WorkflowRunId { get; set; }

    /// <summary>
    /// A missing key and a null cell both read as an empty string.
    /// </summary>
    public string Value(string columnId) =>
        Cells.GetValueOrDefault(columnId) ?? string.Empty;
}
