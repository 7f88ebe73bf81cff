/*
 * Implements the create_document tool. It checks workflow_id and title, resolves the workflow,
 * chooses the document body, optionally writes a copy to a local file, and then saves the document
 * to the workflow's document store and returns its id. The body comes from content if given,
 * otherwise from the AI composer driven by ai_prompt, otherwise a title-only placeholder. The
 * export runs before the store save, and an export failure never fails the call; it only adds
 * export_failed to the result, whereas a failed store save does fail the call.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>create_document — creates an AI-composed or plain document in a workflow.</summary>
public sealed class MCPCreateDocumentTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPCreateDocumentTool(IMcpServices s) { _s = s; }

    public override string Name => "create_document";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Creates a new document in a workflow. The AI can write reports, task status, files, and more based on a prompt.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["title"] = new(McpParamType.String, "Document title", Required: true),
        ["content"] = new(McpParamType.String, "Document content (markdown)"),
        ["ai_prompt"] = new(McpParamType.String, "Prompt instructing the AI to write the content (used instead of content)"),
        ["type"] = new(McpParamType.String, "Document type: report, taskStatus, file (default: report)"),
        ["pinned"] = new(McpParamType.Bool, "Whether to pin to the top (default: false)"),
        ["export_path"] = new(McpParamType.String, "Path to export as a local file (optional)")
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A missing workflow_id or title fails before any service is touched, so the availability
        // checks below only run for requests that carry both.
        var workflowId = McpParams.String(p, "workflow_id");  if (workflowId == null) return McpToolResult.Fail("workflow_id is required");
        var title = McpParams.String(p, "title");
        if (title == null) return McpToolResult.Fail("title is required");

        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        if (_s.DocumentStore == null) return McpToolResult.Fail("Document store is unavailable");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        // The lookup accepts an id or a name, and a miss returns the shared not-found result from
        // McpResolve rather than a plain Fail.
        if (workflow == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        var rawType = McpParams.String(p, "type") ?? "report";
        // Any unrecognised type is normalised without error, e.g. "memo" becomes "report", and the
        // returned type field reports the normalised value.
        var typeStr = rawType is "report" or "taskStatus" or "file" ? rawType : "report";
        var pinned = McpParams.Bool(p, "pinned") ?? false;

        string content;
        var contentParam = McpParams.String(p, "content");
        // An empty content string counts as absent, so content: "" together with an ai_prompt
        // still goes to the AI composer.
        if (!string.IsNullOrEmpty(contentParam))
        {
            content = contentParam;
        }
        else
        {
            var aiPrompt = McpParams.String(p, "ai_prompt");
            if (!string.IsNullOrEmpty(aiPrompt))
            {
                if (_s.AiComposer == null) return McpToolResult.Fail("AI composition service is unavailable");
                // The switch only selects which composer request is made; both results go through
                // the same empty check below.
                var aiContent = AiInputEvalSwitches.AgentDocumentPath
                    ? await _s.AiComposer.RequestDocumentCompositionAsync(aiPrompt)
                    : await _s.AiComposer.RequestCompositionAsync(aiPrompt);
                if (string.IsNullOrEmpty(aiContent)) return McpToolResult.Fail("AI document composition failed");
                content = aiContent;
            }
            else
            {
                // With neither content nor ai_prompt the document is still created, holding a
                // markdown heading of the title followed by a "(No content)" line.
                content = $"# {title}\n\n(No content)";
            }
        }

        var exportPath = McpParams.String(p, "export_path");
        var exportFailed = false;
        string? exportedTo = null;
        if (!string.IsNullOrEmpty(exportPath))
        {
            try
            {
                // If PathSandbox is null, the null-conditional makes pathResult null, which the
                // pattern below treats as denied and logs with reason sandbox_unavailable.
                var pathResult = _s.PathSandbox?.Validate(_s.PathSandbox.ResolvedPath(exportPath));
                if (pathResult is not { Allowed: true })
                {
                    exportFailed = true;
                    Log.Warning("[MCP/create_document] 내보내기 거절 — 허용 폴더 밖 file={FileTag} 사유={Reason}", AiObservation.FileTag(exportPath), pathResult?.DeniedReason ?? "sandbox_unavailable");
                }
                else
                {
                    var safePath = pathResult.NormalizedPath;
                    var saveDir = Path.GetDirectoryName(safePath);
                    if (!string.IsNullOrEmpty(saveDir)) Directory.CreateDirectory(saveDir);
                    // The final file name comes from UniquePath with overwrite disabled, inside
                    // the directory created just above.
                    safePath = AttachmentSaveTool.UniquePath(saveDir ?? string.Empty, Path.GetFileName(safePath), overwrite: false);
                    exportedTo = await DocumentExportTool.WriteAsync(content, safePath, "create_document");
                }
            }
            catch (Exception ex)
            {
                // Export errors are logged and swallowed; the document is still saved and the
                // result carries export_failed.
                exportFailed = true;
                Log.Warning("[MCP/create_document] 내보내기 실패 code={Kind} file={FileTag}", ex.GetType().Name, AiObservation.FileTag(exportPath));
            }
        }

        string documentId;
        try
        {
            // The store save runs after the export and receives the same content string that was
            // written to disk.
            documentId = await _s.DocumentStore.SaveDocumentAsync(workflow.Id, title, content, DocumentType(typeStr), pinned);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates, while every other save error
            // becomes this Fail result.
            Log.Error("[MCP/create_document] 문서함 저장 실패 — 만들지 못했다 code={Kind} 본문 {Len}자", ex.GetType().Name, content.Length);
            return McpToolResult.Fail("The document could not be saved to the local document store.");
        }

        var data = new Dictionary<string, object>
        {
            ["document_id"] = documentId, ["title"] = title,
            ["type"] = typeStr, ["content_length"] = content.Length,
            ["message"] = $"Document '{title}' created"
        };
        // export_failed and exported_to are only added when they apply, so a request without
        // export_path returns neither key.
        if (exportFailed) data["export_failed"] = true;
        if (exportedTo != null) data["exported_to"] = exportedTo;
        return McpToolResult.Ok(data);
    }

    /// <summary>
    /// Maps the already validated type string, with the default arm making Report the fallback.
    /// </summary>
    private static WorkflowDocumentType DocumentType(string raw) => raw switch
    {
        "taskStatus" => WorkflowDocumentType.TaskStatus,
        "file" => WorkflowDocumentType.File,
        _ => WorkflowDocumentType.Report
    };
}
