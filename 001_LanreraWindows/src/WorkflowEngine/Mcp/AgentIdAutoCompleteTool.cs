/*
 * Fills in a tool call's ID arguments in place, before the call runs, using the open workflow and
 * the conversation's focused items. The workflow ID is swapped when the given value is flagged for
 * replacement. It is also filled when absent and the schema marks it required. Sheet, document and
 * organization IDs are filled only when required and missing. Per-tool rules fill emails, email
 * IDs, thread, draft and reply targets. The dictionary p is changed directly and nothing is
 * returned.
 */
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>도구 호출의 ID(워크플로우·시트·문서·조직·메일 등) 자동 완성. 열려 있는/직전 대화의 것을 채워 준다.</summary>
public static class AgentIdAutoCompleteTool
{
    public static void Complete(string name, Dictionary<string, object?> p, IMcpTool tool, McpConversationContext ctx, string? effectiveWorkflowId, string? effectiveWorkflowName)
    {
        var schema = tool.ParameterSchema;
        var toolParamName = McpParams.AsString(McpParams.GetValueOrDefault(p, "workflow_id")) ?? McpParams.AsString(McpParams.GetValueOrDefault(p, "workflowId"));
        // The caller's own key spelling is kept, so the new value replaces the one the caller
        // wrote. The ID is preferred over the name, and if both are null the flagged value stays
        // as it is.
        if (toolParamName != null && WorkflowIdAliasTool.ShouldReplaceWithCurrent(toolParamName))
        {
            if (WorkflowIdAliasTool.IsHallucinationPrefixed(toolParamName))
                Log.Warning("[MCPClient] 할루시네이션 workflow_id 감지: {Raw}", toolParamName);
            var idKey = p.ContainsKey("workflowId") ? "workflowId" : "workflow_id";
            var override_ = effectiveWorkflowId ?? effectiveWorkflowName;
            if (override_ != null) p[idKey] = override_;
        }
        // This applies only when neither spelling is present. The key follows the schema, so a
        // schema listing both keys gets "workflowId".
        if (!p.ContainsKey("workflow_id") && !p.ContainsKey("workflowId") && ((schema.TryGetValue("workflow_id", out var w1) && w1.Required) || (schema.TryGetValue("workflowId", out var w2) && w2.Required)))
        {
            var idKey = schema.ContainsKey("workflowId") ? "workflowId" : "workflow_id";
            var fallback = effectiveWorkflowId ?? effectiveWorkflowName;
            if (fallback != null) p[idKey] = fallback;
        }
        if (!p.ContainsKey("sheet_id") && schema.TryGetValue("sheet_id", out var s) && s.Required && ctx.SheetId != null) p["sheet_id"] = ctx.SheetId;
        if (!p.ContainsKey("document_id") && schema.TryGetValue("document_id", out var d) && d.Required && ctx.DocumentId != null) p["document_id"] = ctx.DocumentId;
        if (string.IsNullOrEmpty(McpParams.AsString(McpParams.GetValueOrDefault(p, "organizationId"))) && schema.TryGetValue("organizationId", out var og) && og.Required && ctx.OrganizationId != null) p["organizationId"] = ctx.OrganizationId;
        // A missing or empty list counts as absent, so an empty emails array gets the focused
        // contact's address.
        if (name == "add_organization_members" && ctx.ContactEmail != null
            && (McpParams.AsStringArray(McpParams.GetValueOrDefault(p, "emails")) is not { Count: > 0 }))
            p["emails"] = new List<object> { ctx.ContactEmail };
        if (name == "get_email_by_id" && ctx.EmailId != null
            && (McpParams.AsStringArray(McpParams.GetValueOrDefault(p, "email_ids")) is not { Count: > 0 }))
            p["email_ids"] = new List<object> { ctx.EmailId };
        if (name == "get_thread_history")
        {
            if (!p.ContainsKey("threadID") && ctx.ThreadId is { } tid) p["threadID"] = tid;
            if (string.IsNullOrEmpty(McpParams.AsString(McpParams.GetValueOrDefault(p, "account"))) && ctx.ThreadAccount != null) p["account"] = ctx.ThreadAccount;
        }
        // accountEmail is filled only together with a draftId taken from context. A draftId
        // supplied by the caller therefore never picks up the context's draft account.
        if (name == "send_email" && string.IsNullOrEmpty(McpParams.AsString(McpParams.GetValueOrDefault(p, "draftId"))) && ctx.DraftId != null)
        {
            p["draftId"] = ctx.DraftId;
            if (string.IsNullOrEmpty(McpParams.AsString(McpParams.GetValueOrDefault(p, "accountEmail"))) && ctx.DraftAccount != null)
                p["accountEmail"] = ctx.DraftAccount;
        }
        if (name == "send_reply" && string.IsNullOrEmpty(McpParams.AsString(McpParams.GetValueOrDefault(p, "emailId"))) && ctx.EmailId != null)
            p["emailId"] = ctx.EmailId;
    }
}
