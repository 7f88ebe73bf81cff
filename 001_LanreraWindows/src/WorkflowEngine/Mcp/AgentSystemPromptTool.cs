/*
 * Builds the agent's system prompt from labelled blocks joined by blank lines, always in the same
 * order. The order is: an optional fence preamble, the home path, the user context, the open
 * workflow, the focused conversation items, and a fixed note on looking up drafts. The caller's
 * context builder may throw or return nothing, and in either case its block is left out.
 */
using Serilog;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>시스템 프롬프트 조립. 로컬 환경·사용자 문맥·워크플로우·대화 맥락.</summary>
public static class AgentSystemPromptTool
{
    public static string Build(McpConversationContext ctx, string? workflowId, string? workflowName, Func<string?>? buildUserContext, string? homePath = null)
    {
        var parts = new List<string>();
        var fence = McpToolResultFence.AgentPreamble();
        if (fence != null) parts.Add(fence);
        // An explicit homePath takes precedence over the profile folder of the account running the
        // process.
        var homeDir = homePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        parts.Add($"[User Local Environment]\nThe user's home path is {homeDir}. Do not use any other username for local file paths.");

        string? userContext = null;
        // Only the exception's type name is logged, not its message, and the prompt is still
        // built.
        try { userContext = buildUserContext?.Invoke(); } catch (Exception inner) { Log.Warning("[MCPClient] 사용자 문맥을 모으지 못함 — 그 블록 없이 진행 ({Kind})", inner.GetType().Name); }
        // The user context goes through Sanitize with a limit of 2000. It is then wrapped in a
        // fence labelled untrusted_user_context.
        if (!string.IsNullOrEmpty(userContext)) parts.Add("[User Environment Info]\n" + McpToolResultFence.Text(PromptSanitizer.Sanitize(userContext!, 2000), "untrusted_user_context"));
        // This block needs both the ID and the name. Only the name is sanitized (limit 200); the
        // ID is inserted as given.
        if (workflowId != null && workflowName != null)
            parts.Add($"[Currently Open Workflow] Name: {PromptSanitizer.Sanitize(workflowName, 200)}, ID: {workflowId}\nUse this value when calling tools that require the workflow_id parameter.");

        var contextParts = new List<string>();
        if (ctx.ContactEmail != null) contextParts.Add("Currently focused contact email: " + ctx.ContactEmail + " — Use this value for natural-language references like 'that contact', 'this person', 'the one I just found'.");
        if (ctx.OrganizationId != null) contextParts.Add("Currently focused organization ID: " + ctx.OrganizationId + " — Use this value for natural-language references like 'here', 'the org I just made', 'this organization'.");
        if (ctx.SheetId != null) contextParts.Add("Currently focused data sheet ID: " + ctx.SheetId + " — Use for 'the sheet I just made', 'this sheet'.");
        if (ctx.DocumentId != null) contextParts.Add("Currently focused document ID: " + ctx.DocumentId + " — Use for 'the document I just made', 'this document'.");
        if (ctx.EmailId != null) contextParts.Add("Currently focused email ID: " + ctx.EmailId + " — Use for 'this email', 'the one I just saw', 'the above mail', 'this one'. Use directly as identifier for get_email_by_id·get_thread_history (no re-search needed).");
        if (ctx.ThreadId != null) contextParts.Add($"Currently focused thread ID: {ctx.ThreadId} — Use for 'this thread', 'this conversation'.");
        // The draft line needs both ID and account, because the send_email call it tells the agent
        // to make passes both values.
        if (ctx.DraftId != null && ctx.DraftAccount != null) contextParts.Add($"Currently focused draft ID: {ctx.DraftId} (account: {ctx.DraftAccount}) — For 'send this mail', 'send the draft I just made', 'send this one', you MUST call send_email(draftId=\"{ctx.DraftId}\", accountEmail=\"{ctx.DraftAccount}\"). Do not regenerate the body; send the stored draft as-is.");
        // The heading is added only when at least one focused item exists, so an empty context
        // adds no heading.
        if (contextParts.Count > 0) parts.Add("[Current Conversation Context]\n" + string.Join("\n", contextParts));
        // 저장된 초안 조회 안내 — lanrera://drafts. 정확한 draftId가 없을 때 검색/최신 조회용.
        parts.Add("[Draft Lookup]\nWhen you need to find stored drafts ('the draft I saved yesterday', 'the one in Drafts folder', 'the meeting draft'), call read_resource(uri=\"lanrera://drafts\", params={limit: 10, query: \"keyword\"}). Use the returned draftId in send_email.draftId — the stored content will be sent as-is and the draft auto-removed after sending. Do not regenerate the body.");
        return string.Join("\n\n", parts);
    }
}
