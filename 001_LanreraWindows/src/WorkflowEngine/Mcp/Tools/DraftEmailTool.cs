
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Creates a draft, or updates one in place when draftId is given. A stale or unknown id is
/// reported as missing instead of starting a second draft.
/// </summary>
public sealed class DraftEmailTool(IMcpServices s) : McpToolBase
{
    public override string Name => "draft_email";
    public override string Description => "Creates a draft email";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["accountEmail"] = new(McpParamType.String, "Sender account email", true),
        ["to"] = new(McpParamType.StringArray, "List of recipient emails", true),
        ["cc"] = new(McpParamType.String, "CC recipients", false),
        ["subject"] = new(McpParamType.String, "Subject", true),
        ["htmlBody"] = new(McpParamType.String, "HTML body", true),
        ["plainBody"] = new(McpParamType.String, "Plain text body", false),
        ["draftId"] = new(McpParamType.String, "Existing draft id to UPDATE in place. Omit to create a new draft. Always pass this when refining a draft you already saved in this conversation.", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var account = McpParams.String(p, "accountEmail") ?? throw McpToolException.MissingParameter("accountEmail");
        var to = McpParams.StringArray(p, "to") ?? throw McpToolException.MissingParameter("to");
        var subject = McpParams.String(p, "subject") ?? throw McpToolException.MissingParameter("subject");
        var htmlBody = McpParams.String(p, "htmlBody") ?? throw McpToolException.MissingParameter("htmlBody");
        // plain 본문이 없으면 HTML에서 태그를 벗겨 채운다 — 거짓 '본문이 비어 있음' 기각 방지
        var plainBody = McpParams.String(p, "plainBody") ?? StripTags(htmlBody);
        var cc = McpParams.String(p, "cc") ?? "";
        if (s.Drafts == null) return McpToolResult.Fail("The draft store is unavailable");

        // Resume/refine: the agent may pass back an id it got from an earlier draft_email call
        // (in this conversation, in a previous conversation, or BEFORE a restart). The store's
        // Upsert can only UPDATE a draft that is still in the pending list; if sync replaced it
        // the id is gone and a blind UPDATE would no-op while returning the same id — i.e. the
        // edits would silently go nowhere. So: resolve a known id, else report it as missing;
        // then persist.
        var requestedId = McpParams.String(p, "draftId");
        // An empty draftId counts as absent, so a new draft is created.
        if (string.IsNullOrEmpty(requestedId)) requestedId = null;

        string? desiredId = null;
        string? replacesMailboxDraft = null;
        if (requestedId != null)
        {
            // 오래된 id → 현재 id 해소(원래 수신 계정의 고유 id 기준)
            var resolved = await s.Drafts.ResolveDraftAsync(account, requestedId) ?? requestedId;
            var existing = await s.Drafts.LoadDraftFormAsync(account, resolved);
            // 로컬 저장소에 없으면 메일함의 Drafts 원본에서 찾는다.
            if (existing == null && s.MailRead != null)
            {
                // The lookup uses the requested id, not the resolved one, because the mailbox copy
                // is keyed by the id the caller passed.
                var mailboxDraft = await s.MailRead.LoadMailboxDraftAsync(account, requestedId);
                if (mailboxDraft != null)
                {
                    existing = mailboxDraft.Form;
                    resolved = mailboxDraft.DraftId;
                    // Records the mailbox original so that it can be removed once the local copy
                    // is saved. Otherwise the mailbox would hold two copies.
                    replacesMailboxDraft = mailboxDraft.DraftId;
                }
            }
            // 기존 draft를 끝내 못 찾으면: 거짓 성공(newDraft:true)으로 새 draft를 만들면
            // 같은 편지함에 계속 누적 → 기존을 MISSING으로 보고해 에이전트가 교정하게 한다.
            if (existing == null)
                return McpToolResult.FailWithData(
                    $"Draft not found by id: {requestedId}. It may have been re-keyed by mailbox sync. " +
                    "Call read_resource(uri=\"lanrera://drafts\") to get the CURRENT draftId and retry " +
                    "draft_email with it. Do NOT create a second draft — the content still exists.",
                    new Dictionary<string, object?> { ["draftMissing"] = true, ["requestedDraftId"] = requestedId });
            desiredId = resolved;
        }

        // A null desiredId creates a new draft. The returned id may differ from desiredId and is
        // the one to report.
        var draftId = await s.Drafts.UpsertAsync(account, desiredId, to, cc, subject, htmlBody, plainBody, null);
        if (replacesMailboxDraft != null)
            await s.Drafts.RemoveMailboxDraftAsync(account, replacesMailboxDraft, draftId);

        // An empty plain body falls back to the HTML for the preview.
        var fullPreview = PreviewText(plainBody.Length > 0 ? plainBody : htmlBody);
        var bodyPreview = Lanrera.Windows.Utilities.TextClip.Prefix(fullPreview, 300);
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["draftId"] = draftId,
            ["accountEmail"] = account,
            ["updatedExisting"] = desiredId != null,
            ["to"] = to,
            ["cc"] = cc,
            ["subject"] = subject,
            ["bodyPreview"] = bodyPreview,
            ["bodyTruncated"] = bodyPreview.Length < fullPreview.Length,
            ["next_action"] =
                "Show the user what was saved (recipients, subject, body summary) in this same turn — do not make them ask. To refine it later, call draft_email again with this same draftId so the draft is updated in place instead of creating a second one."
        });
    }

    /// <summary>
    /// Strips tags with a regex only, so entities and the contents of script and style blocks are
    /// kept.
    /// </summary>
    internal static string StripTags(string html) => System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", "");
    internal static string PreviewText(string body) =>
        System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(body, @"<[^>]+>", " "), @"\s+", " ").Trim();
}
