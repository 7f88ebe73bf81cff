/*
 * A storage contract for workflow documents that saves, lists and deletes them. Saving returns a
 * string, and deleting reports its outcome as a bool.
 */
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

public interface IWorkflowDocumentStore
{
    Task<string> SaveDocumentAsync(string workflowId, string title, string body, WorkflowDocumentType type, bool pinned, CancellationToken ct = default);

    /// <summary>
    /// This overload also attaches an optional related email and file path.
    /// </summary>
    Task<string> SaveDocumentAsync(string workflowId, string title, string body, WorkflowDocumentType type, bool pinned, string? relatedEmail, string? filePath, CancellationToken ct = default);

    Task<IReadOnlyList<WorkflowDocument>> ListDocumentsAsync(string workflowId, CancellationToken ct = default);

    /// <summary>
    /// Deletes by document id alone, without needing the workflow id.
    /// </summary>
    Task<bool> DeleteDocumentAsync(string documentId, CancellationToken ct = default);
}
