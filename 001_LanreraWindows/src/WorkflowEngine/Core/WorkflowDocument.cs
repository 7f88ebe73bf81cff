namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Report / status / file document produced by a workflow run. Mirrors
/// the iOS <c>WorkflowDocument</c> Realm object - renamed
/// <c>WorkflowResult</c> in the engine pipeline, but the persisted shape
/// is the same.
/// </summary>
public sealed class WorkflowDocument
{
    /// <summary>
    /// Id is init-only and fresh per instance, so a document keeps one identity for its lifetime.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Title { get; set; }
    public required string Content { get; set; }
    public WorkflowDocumentKind Type { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool IsRead { get; set; }
    public bool IsPinned { get; set; }
    public string? RelatedEmail { get; set; }
    public string? FilePath { get; set; }
    public string? WorkflowId { get; set; }

    /// <summary>Filename portion of <see cref="FilePath"/>, or null when
    /// the document doesn't carry an attached file.</summary>
    public string? FileName
        => !string.IsNullOrEmpty(FilePath) ? Path.GetFileName(FilePath) : null;

    /// <summary>True when the document is a file-typed entry whose backing
    /// file exists on disk.</summary>
    public bool FileExists
        => !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);
}

/// <summary>
/// Type discriminator stored alongside each document. The wire string is
/// the same as the iOS <c>rawValue</c> so the persistence layer can read
/// rows authored on either platform.
/// </summary>
public enum WorkflowDocumentKind
{
    Report,
    TaskStatus,
    File
}

public static class WorkflowDocumentKindExtensions
{
    /// <summary>
    /// The default arm maps any undefined enum value, such as a cast integer, to "report" instead
    /// of throwing.
    /// </summary>
    public static string RawValue(this WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.Report => "report",
        WorkflowDocumentKind.TaskStatus => "taskStatus",
        WorkflowDocumentKind.File => "file",
        _ => "report"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and several legacy spellings map to TaskStatus. Any
    /// unknown string, including "Report" or "", falls back to Report, so a round trip is lossless
    /// only for the three canonical values.
    /// </summary>
    public static WorkflowDocumentKind FromRawValue(string raw) => raw switch
    {
        "report" => WorkflowDocumentKind.Report,
        "taskStatus" or "task_status" or "status" => WorkflowDocumentKind.TaskStatus,
        "file" => WorkflowDocumentKind.File,
        _ => WorkflowDocumentKind.Report
    };
}
