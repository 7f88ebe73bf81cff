/*
 * Reads or deletes a single document of a workflow. Both tools resolve the workflow by ID or name,
 * list all of its documents, and pick one through the shared FindDocument. FindDocument tries the
 * ID produced by MCPListDocumentsTool.DocumentId first, then an exact case-insensitive title, then
 * the newest title that contains the identifier. The get tool returns content clipped at a 15000
 * limit together with the full length and a truncation flag. The delete tool removes the matched
 * document by its resolved ID and reports how many remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPGetDocumentTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPGetDocumentTool(IMcpServices s) => _s = s;
    public override string Name => "get_document";
    public override string Description => "Retrieves the detailed content of a workflow document. document_id can be a UUID or a document title.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["document_id"] = new(McpParamType.String, "Document ID or document title", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
        var documentId = McpParams.String(p, "document_id");
        if (documentId is null) return McpToolResult.Fail("document_id is required");
        // Both stores are checked up front, so an unavailable store produces a clear failure
        // instead of a null access later.
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
        if (_s.DocumentStore is null) return McpToolResult.Fail("Document store is unavailable");

        // The workflow may be named by ID or by name; every later call uses definition.Id, so the
        // rest works with the canonical ID.
        var definition = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (definition is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        var documents = await _s.DocumentStore.ListDocumentsAsync(definition.Id);
        var document = FindDocument(documents, documentId);
        if (document is null) return McpToolResult.Fail("Document not found: " + documentId);

        // 판단 정보는 길이·잘림 여부로 남겨 모델이 절단 사실을 알게 한다.
        var (clippedContent, clipped) = ContentLimits.ClipToolResult(document.Content, 15000);
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["id"] = MCPListDocumentsTool.DocumentId(document),
            ["title"] = document.Title,
            ["content"] = clippedContent,
            ["type"] = document.Type.RawValue(),
            ["created_at"] = document.CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["is_pinned"] = document.IsPinned,
            ["content_length"] = document.Content.Length,
            ["truncated"] = clipped
        });
    }

    /// <summary>
    /// Returns null when nothing matches, including when the list is empty. For example, with
    /// titles "notes" and "Meeting notes", the identifier "Notes" exactly matches "notes". The
    /// identifier "note" matches neither exactly, so it falls through to the newest of the two
    /// titles that contain it.
    /// </summary>
    internal static WorkflowDocument? FindDocument(IReadOnlyList<WorkflowDocument> documents, string identifier)
    {
        var byId = documents.FirstOrDefault(d => MCPListDocumentsTool.DocumentId(d) == identifier);
        if (byId is not null) return byId;

        // Both sides are lowered with the invariant culture, so title comparison ignores case
        // without depending on locale rules.
        var lowered = identifier.ToLowerInvariant();
        var exact = documents.FirstOrDefault(d => d.Title.ToLowerInvariant() == lowered);
        if (exact is not null) return exact;

        // Sorting newest first before FirstOrDefault makes the most recently created document win
        // when several titles contain the text.
        return documents.OrderByDescending(d => d.CreatedAt).FirstOrDefault(d => d.Title.ToLowerInvariant().Contains(lowered));
    }
}

public sealed class MCPDeleteDocumentTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPDeleteDocumentTool(IMcpServices s) => _s = s;
    public override string Name => "delete_document";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Deletes a document from a workflow. document_id can be a UUID or a document title.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["document_id"] = new(McpParamType.String, "ID or title of the document to delete", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
        var documentId = McpParams.String(p, "document_id");
        if (documentId is null) return McpToolResult.Fail("document_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
        if (_s.DocumentStore is null) return McpToolResult.Fail("Document store is unavailable");

        var definition = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (definition is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        var documents = await _s.DocumentStore.ListDocumentsAsync(definition.Id);
        // Uses the same lookup as get_document, so a given title resolves to the same document in
        // both tools.
        var doc = MCPGetDocumentTool.FindDocument(documents, documentId);
        if (doc is null) return McpToolResult.Fail("Document not found: " + documentId);

        // Deletes by the resolved ID rather than the caller's identifier, so a title match still
        // targets one concrete record; a false result becomes a failure.
        var deleted = await _s.DocumentStore.DeleteDocumentAsync(MCPListDocumentsTool.DocumentId(doc));
        if (!deleted) return McpToolResult.Fail("The document could not be deleted from the local document store.");

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["deleted"] = true,
            ["remaining_count"] = documents.Count - 1,
            ["message"] = "Document '" + doc.Title + "' deleted"
        });
    }
}
