/*
 * Implements list_documents. It resolves a workflow by id or name, reads its documents from the
 * document store, and projects each one into a flat dictionary for the tool result. Timestamps are
 * rendered in UTC, and optional fields are left out rather than sent as null. DocumentId and
 * TypeDisplay are internal static helpers that produce the id string and the human-readable type
 * label.
 */
using System.Globalization;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// list_documents — returns the document catalog (title, type, dates, pin/read state) for a
/// workflow as a structured list.
/// </summary>
public sealed class MCPListDocumentsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPListDocumentsTool(IMcpServices s) { _s = s; }

    public override string Name => "list_documents";
    public override string Description => "Retrieves the list of documents in a workflow.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        if (workflowId == null) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        if (_s.DocumentStore == null) return McpToolResult.Fail("Document store is unavailable");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        var documents = (await _s.DocumentStore.ListDocumentsAsync(workflow.Id))
            .Select(doc =>
            {
                // created_at is converted to UTC and formatted with the invariant culture, so it
                // always ends in Z and does not depend on the machine's locale or time zone.
                var item = new Dictionary<string, object>
                {
                    ["id"] = DocumentId(doc),
                    ["title"] = doc.Title,
                    ["type"] = doc.Type.RawValue(),
                    ["type_display"] = TypeDisplay(doc.Type),
                    ["created_at"] = doc.CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    ["is_pinned"] = doc.IsPinned,
                    ["is_read"] = doc.IsRead,
                    ["content_length"] = doc.Content.Length
                };
                // related_email and file_path appear only when set, so consumers must treat them
                // as optional keys.
                if (doc.RelatedEmail != null) item["related_email"] = doc.RelatedEmail;
                if (doc.FilePath != null) item["file_path"] = doc.FilePath;
                return item;
            })
            .ToList();

        // workflow_id echoes the caller's raw input, which may be a workflow name rather than the
        // resolved workflow.Id.
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = workflowId,
            ["count"] = documents.Count,
            ["documents"] = documents
        });
    }

    internal static string DocumentId(WorkflowDocument doc) => doc.Id.ToString();

    /// <summary>
    /// Any kind other than TaskStatus and File is labelled "Report".
    /// </summary>
    internal static string TypeDisplay(WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.TaskStatus => "Task Status",
        WorkflowDocumentKind.File => "File",
        _ => "Report"
    };
}
