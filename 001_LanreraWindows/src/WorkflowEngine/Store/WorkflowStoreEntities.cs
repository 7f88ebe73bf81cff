/*
 * Persisted row shapes for the workflow store. A workflow row keeps its graph as serialized JSON
 * text. Data sheets, documents, metadata and version rows point back to a workflow through
 * WorkflowId. Ids default to new GUID strings, and timestamps default to UTC now when an object is
 * constructed. The JSON columns start as empty JSON text, so a fresh row holds no parsed content.
 */
namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>워크플로 한 개 — 그래프는 <see cref="GraphJson"/> 에 직렬화해 둔다.</summary>
public sealed class WorkflowEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string GraphJson { get; set; } = string.Empty;
    /// <summary>행을 소유한 계정(정규화된 키). 옛 공용 파일의 행은 null.</summary>
    public string? AccountKey { get; set; }
    /// <summary>
    /// Nullable, so a workflow that has never run on schedule has no value here.
    /// </summary>
    public DateTime? LastScheduledRunAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class WorkflowDataSheetEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkflowId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON array, so a new sheet parses as zero columns; the same holds for
    /// RowsJson.
    /// </summary>
    public string ColumnsJson { get; set; } = "[]";
    public string RowsJson { get; set; } = "[]";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class WorkflowDocumentEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkflowId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public bool IsPinned { get; set; }
    public string? RelatedEmail { get; set; }
    public string? FilePath { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>워크플로당 한 행의 부가 정보(JSON).</summary>
public sealed class WorkflowMetadataEntity
{
    /// <summary>
    /// This entity has no Id of its own; WorkflowId is the only identifying field, matching one row
    /// per workflow.
    /// </summary>
    public string WorkflowId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON object rather than an empty string, so it parses without error
    /// before any metadata is written.
    /// </summary>
    public string MetadataJson { get; set; } = "{}";
    public bool IsEnabled { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class WorkflowVersionEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkflowId { get; set; } = string.Empty;
    public string WorkflowName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Each version row holds its own copy of the graph JSON along with the workflow name and a
    /// reason string.
    /// </summary>
    public string GraphJson { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
