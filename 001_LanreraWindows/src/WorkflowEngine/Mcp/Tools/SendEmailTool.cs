using System.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// MCP 도구 — 본문을 만들지 않고 저장된 초안(draftId)을 그대로 즉시 발송하고 초안을 지운다.
/// </summary>
/// <remarks>
/// 이 도구가 보내는 것은 초안에 적힌 그 수신자·제목·본문이 <b>그대로</b>다 — 폼이 아니라 저장된 값이 진본이다.
/// </remarks>
public sealed class SendEmailTool : McpToolBase, IMcpMailCardPreview
{
    /// <summary>
    /// Send path and preview share LoadDraftAsync, so the card and the sent message read the same
    /// stored draft values.
    /// </summary>
    private readonly IMcpServices _s;

    public SendEmailTool(IMcpServices s) => _s = s;

    public override string Name => "send_email";

    public override string Description =>
        "Sends an email immediately. When sending a saved draft, you must specify draftId — " +
        "its to/subject/body are used as-is and the draft is automatically removed on successful send. " +
        "Calling without draftId sends a new email.";

    /// <summary>
    /// Marked destructive because a call sends mail at once and, for a draft, removes the draft
    /// afterward.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["accountEmail"] = new(McpParamType.String, "Sender account email", true),
        ["to"] = new(McpParamType.StringArray, "List of recipient emails (required when no draftId)"),
        ["subject"] = new(McpParamType.String, "Subject (required when no draftId)"),
        ["htmlBody"] = new(McpParamType.String, "HTML body (required when no draftId)"),
        ["plainBody"] = new(McpParamType.String, "Plain text body"),
        ["draftId"] = new(McpParamType.String,
            "ID of the saved draft to send. When specified, to/subject/body are read from the " +
            "draft and any values passed alongside are ignored."),
    };

    /// <summary>
    /// 초안 정리 한 건의 상한 — 발송은 이미 끝났고 초안 정리는 보너스다. 넘기면 정리는 건너뛰고
    /// 보낸 사실은 호출자에게 정상 전달한다.
    /// </summary>
    private static readonly TimeSpan DraftCleanupTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// 초안에서 읽힌 값 묶음 — 발송본과 정리 대상 ID의 출처를 한 곳에 모은다.
    /// </summary>
    /// <param name="Form">발송 내용(받는 사람·제목·본문) — 저장된 초안의 값.</param>
    /// <param name="ResolvedId">정리 대상. 메일함 초안은 출처의 DraftId, 로컬 초안은 해석된 id.</param>
    /// <param name="MailboxDraft">정리가 로컬 폴더가 아니라 IMAP 메일함을 건드려야 하는지.</param>
    private sealed record DraftValues(McpDraftForm Form, string ResolvedId, bool MailboxDraft);

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var account = McpParams.String(p, "accountEmail")
            ?? throw McpToolException.MissingParameter("accountEmail");
        if (_s.MailSend == null) return McpToolResult.Fail("The mail send service is unavailable");

        var draftId = McpParams.String(p, "draftId");
        // An empty draftId is treated as absent, so the call takes the new-mail path and needs to,
        // subject and htmlBody.
        if (String.IsNullOrEmpty(draftId)) draftId = null; // 빈 draftId는 draftId 없음과 같다

        // 에이전트의 검토 화면이 떠 있으면 사용자가 막 확인을 취소한 그 발송일 수 있다 —
        // 검토로 보낸다. 저장된 초안을 발송(draftId)하는 경로는 이미 내용이 펼쳐져 있다.
        if (draftId == null && McpAgentScreenGuard.IsComposeReviewLive(_s))
            return McpToolResult.FailWithData(McpAgentScreenGuard.RedirectMessage(Name), McpAgentScreenGuard.RedirectData);

        string? resolvedId = null;    // 정리에 쓸 식별자 — 로컬=해석된 id, 메일함=초안 원본의 DraftId
        var mailboxDraft = false;     // 정리가 로컬 폴더가 아니라 메일함(IMAP)을 건드려야 하나
        IReadOnlyList<string> to, cc = [];
        string subject;
        string htmlBody, plainBody;
        if (draftId != null)
        {
            // log is true here so a mailbox draft whose body is missing gets a warning; the
            // preview passes false to stay quiet.
            var (values, failure) = await LoadDraftAsync(account, draftId, log: true);
            if (failure != null) return failure;

            var form = values!.Form;
            resolvedId = values.ResolvedId;
            mailboxDraft = values.MailboxDraft;
            to = form.To;
            cc = AgentScreenToolSupport.Normalize([form.Cc ?? ""]);
            subject = form.Subject;
            // The body falls back from Html to Plain to empty, and plain text is derived from the
            // HTML when the draft has none. A draft with only Plain "hi" sends "hi" as both
            // bodies.
            htmlBody = form.Html ?? form.Plain ?? ""; plainBody = form.Plain ?? DraftEmailTool.StripTags(htmlBody);
            // A draft with neither subject nor body is refused before anything is sent; recipients
            // were already checked in LoadDraftAsync.
            if (subject.Length == 0 && htmlBody.Length == 0)
                return McpToolResult.Fail($"The draft is empty: {draftId}");
        }
        else
        {
            to = McpParams.StringArray(p, "to") ?? throw McpToolException.MissingParameter("to");
            // An empty recipient array counts as missing, the same as an absent "to".
            if (to.Count == 0) throw McpToolException.MissingParameter("to");
            subject = McpParams.String(p, "subject") ?? throw McpToolException.MissingParameter("subject");
            htmlBody = McpParams.String(p, "htmlBody") ?? throw McpToolException.MissingParameter("htmlBody");
            plainBody = McpParams.String(p, "plainBody") ?? DraftEmailTool.StripTags(htmlBody);
        }

        // The original draftId, not resolvedId, goes into the request; reply threading and
        // references are left unset for a new send.
        var request = new McpMailSendRequest(account, to, subject, MailSendTool.HtmlBody(htmlBody), plainBody, null, draftId, Cc: cc);
        await _s.MailSend.SendAsync(request);

        // Cleanup runs only after SendAsync returns. If the send throws, the draft is kept, so the
        // content is not lost.
        if (draftId != null)
        {
            // One token bounds both cleanup paths to DraftCleanupTimeout; on expiry the result
            // still reports the mail as sent.
            using var cleanupCts = new CancellationTokenSource(DraftCleanupTimeout);
            try
            {
                // mailboxDraft and resolvedId both come from LoadDraftAsync, so removal targets
                // the same draft that was read.
                if (mailboxDraft)
                {
                    // 메일함 초안은 IMAP에서 지워야 재동기화가 되살리지 않는다.
                    await _s.Drafts.RemoveMailboxDraftAsync(account, resolvedId!, null, cleanupCts.Token);
                }
                else
                {
                    // 발송한 초안을 정리한다 — 실패·시간초과해도 발송은 완료된 상태.
                    await _s.Drafts.RemoveDraftAsync(account, resolvedId ?? draftId, cleanupCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Warning("[#2178] send_email 초안 정리 시간초과({Seconds}s) — 발송은 완료됨, 정리는 다음 기회에 재시도: draftId={Id} 정리대상={Target}",
                    DraftCleanupTimeout.TotalSeconds, LogPrivacy.MailTag(draftId), LogPrivacy.MailTag(resolvedId ?? draftId));
            }
            catch (Exception ex) { Log.Warning("[#2178] send_email 초안 정리 실패(무시) — 발송은 완료됨: draftId={Id} 정리대상={Target}: {Err}", LogPrivacy.MailTag(draftId), LogPrivacy.MailTag(resolvedId ?? draftId), ex.Message); }
        }
        // fromDraft and resolvedDraftId are empty strings, not null, when no draft was used.
        return McpToolResult.Ok(new Dictionary<string, object?> { ["sent"] = true, ["to"] = to, ["subject"] = subject, ["fromDraft"] = draftId ?? "", ["resolvedDraftId"] = resolvedId ?? draftId ?? "" });
    }

    /// <summary>
    /// 저장된 초안을 읽어 발송 값으로 변환한다. 실패는 (null, 실패 결과), 정상은 (값, null).
    /// </summary>
    /// <remarks>
    /// 로컬 초안 폴더에 없으면 메일함(IMAP)의 초안을 읽는다. 그 경우 호출자는 정리도
    /// <see cref="DraftValues.ResolvedId"/>·<see cref="DraftValues.MailboxDraft"/>로 그 초안에 맞춘다.
    /// </remarks>
    private async Task<(DraftValues? Values, McpToolResult? Failure)> LoadDraftAsync(string account, string draftId, bool log)
    {
        if (_s.Drafts == null) return (null, McpToolResult.Fail("The draft store is unavailable"));
        // If resolution returns null, the caller's id is used as given.
        var resolvedId = await _s.Drafts.ResolveDraftAsync(account, draftId) ?? draftId;
        var snapshot = await _s.Drafts.LoadDraftFormAsync(account, resolvedId);
        var mailboxDraft = false;
        // 로컬 폴더에도 없으면 메일함(IMAP)에서 초안을 찾아 읽는다.
        if (snapshot == null && _s.MailRead != null)
        {
            // The mailbox lookup uses the caller's draftId, not the locally resolved id.
            var mb = await _s.MailRead.LoadMailboxDraftAsync(account, draftId);
            if (mb != null)
            {
                // 본문을 아직 받지 않은 초안은 보내지 않는다 — 빈 반쪽을 보내느니 거절이 옳다.
                if (mb.BodyMissing)
                {
                    if (log)
                        Serilog.Log.Warning("[MCP/send_email] 거절 — 메일함 초안 본문을 아직 받지 않았다 reason=mailbox_draft_body_missing draftId={Id}",
                            LogPrivacy.MailTag(mb.DraftId));
                    return (null, McpToolResult.Fail(
                        $"The draft {draftId} is in the mailbox but its body has not been downloaded yet. " +
                        "Nothing was sent. Ask the user to open the draft once (or wait for mail sync) and retry " +
                        "— do NOT recompose the body from memory."));
                }

                snapshot = mb.Form;
                // From here on cleanup uses the mailbox's own DraftId, which may differ from the
                // requested id.
                resolvedId = mb.DraftId; // 정리 대상은 메일함 원본의 DraftId
                mailboxDraft = true;
            }
        }
        if (snapshot == null)
        {
            // The failure carries draftMissing and requestedDraftId so the caller can fetch the
            // current id and retry, instead of recomposing the content.
            return (null, McpToolResult.FailWithData(
                $"Draft not found by id: {draftId}. It may have been re-keyed by mailbox sync. Call read_resource(uri=\"lanrera://drafts\") to get the CURRENT draftId and retry send_email with it. Do NOT recompose the body from memory, and do NOT create a new draft — the content still exists.",
                new Dictionary<string, object?> { ["draftMissing"] = true, ["requestedDraftId"] = draftId }));
        }

        // A draft with no recipients is refused here, so the preview also shows it as unavailable.
        if (snapshot.To.Count == 0) return (null, McpToolResult.Fail($"The draft has no recipients (to): {draftId}"));
        return (new DraftValues(snapshot, resolvedId, mailboxDraft), null);
    }

    /// <summary>
    /// 검토 카드. draftId가 있으면 저장된 초안을 읽어 그 수신자·제목·본문을, 없으면 인자를 그대로
    /// 싣는다 — 사용자가 본 것과 보내지는 것이 같도록.
    /// </summary>
    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object?> p)
    {
        var draftId = McpParams.String(p, "draftId");
        var account = McpParams.String(p, "accountEmail");
        // With no draftId the card shows the raw arguments; no account check is made on this path.
        if (String.IsNullOrEmpty(draftId))
            return MailConfirmCard.ForSend(MailSendVia.NewMail,
                McpParams.StringArray(p, "to"), null, null,                       // To=수신자, 참조·숨은참조 없음
                McpParams.String(p, "subject"),
                MailSendTool.PlainText(McpParams.String(p, "htmlBody") ?? String.Empty),
                0)
                with
                {
                    // ExecBody joins the HTML and plain bodies with U+001F; a null part becomes
                    // empty text.
                    SenderAccount = account,
                    ExecBody = McpParams.String(p, "htmlBody") + "\u001F" + McpParams.String(p, "plainBody"),
                };
        // 본문이 나갈 계정을 모르면 추정하지 않는다.
        if (String.IsNullOrEmpty(account)) return MailConfirmCard.UnavailableSend(MailSendVia.Draft);
        // failure is ignored; any load problem becomes an unavailable card.
        var (values, failure) = await LoadDraftAsync(account, draftId, log: false);
        if (values == null) return MailConfirmCard.UnavailableSend(MailSendVia.Draft);
        var f = values.Form;
        return MailConfirmCard.ForSend(MailSendVia.Draft, f.To, AgentScreenToolSupport.Normalize([f.Cc ?? ""]), null,
                f.Subject, MailSendTool.PlainText(f.Html ?? f.Plain ?? String.Empty), 0)
            with
            {
                SenderAccount = account,
                ExecBody = f.Html + "\u001F" + f.Plain,
                ExecTarget = values.ResolvedId,
            };
    }
}
