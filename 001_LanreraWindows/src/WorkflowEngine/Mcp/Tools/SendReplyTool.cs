using System.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// MCP 도구 — 특정 메일에 대한 답장을 즉시 발송한다(파괴적). draft_reply 의 발송 대응쌍이다 —
/// 수신자·제목은 원본에서 자동으로 잡히고, 검토가 필요하면 draft_reply 로 초안을 만들면 된다.
/// </summary>
public sealed class SendReplyTool : McpToolBase, IMcpMailCardPreview
{
    /// <summary>
    /// Replies need MailCommand to fetch the original and MailSend to send; either being null fails
    /// before any lookup.
    /// </summary>
    private readonly IMcpServices _s;

    public SendReplyTool(IMcpServices s) => _s = s;

    public override string Name => "send_reply";

    public override string Description =>
        "Sends a reply to a specific email immediately (destructive). " +
        "Thread information is set automatically. " +
        "If you need to review before sending, use draft_reply instead.";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailId"] = new(McpParamType.String, "Exact ID of the original email (from search_emails or get_email_by_id)", true),
        ["body"] = new(McpParamType.String, "Reply body (HTML)", true),
        ["accountEmail"] = new(McpParamType.String, "Sender account", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var emailId = McpParams.String(p, "emailId") ?? throw McpToolException.MissingParameter("emailId");
        var body = McpParams.String(p, "body")
            ?? throw McpToolException.MissingParameter("body");
        var account = McpParams.String(p, "accountEmail")
            ?? throw McpToolException.MissingParameter("accountEmail");

        if (_s.MailCommand == null || _s.MailSend == null)
            return McpToolResult.Fail("The mail service is unavailable");
        // 에이전트의 검토 화면(새 메일·답장·전달 모두)이 떠 있으면 단축경로라도 사용자가 막 확인을
        // 취소한 그 발송일 수 있다 — 그 화면을 닫고 검토로 보낸다(AgentScreenCoordinator.
        // GuardWritesAsync)
        if (McpAgentScreenGuard.IsComposeReviewLive(_s))
            return McpToolResult.FailWithData(McpAgentScreenGuard.RedirectMessage(Name), McpAgentScreenGuard.RedirectData);

        // The id is trimmed before the exact lookup, so surrounding whitespace in the argument
        // does not cause a miss.
        emailId = emailId.Trim();
        // 정확 일치 조회만 원본으로 받는다 — 정확히 하나로 찾지 못하면 거절한다.
        var exact = new[] { emailId };
        // Only an exact id match is accepted; any shelved near-match refuses the reply, even when
        // an exact email was also found.
        var email = McpMailHelper.ExactOnly(exact, await _s.MailCommand.FetchEmailsAsync(exact), out var shelved).FirstOrDefault();
        if (shelved.Count > 0 || email == null)
            return McpMailHelper.RefuseNotExact(Name, new[] { emailId }, 1, "replying", "sent");

        // 보내는 계정은 원본 메일이 받은 계정이어야 한다 — 잘못된 계정 지정은 거절한다.
        // 원본 계정을 모르면 대조를 건너뛴다. 비교는 Trim+OrdinalIgnoreCase.
        var sourceAccount = email.AccountEmail;
        // An unknown owning account skips the check, so any given account may send the reply.
        if (String.IsNullOrEmpty(sourceAccount))
            Log.Debug("[MCP/send_reply] 원본의 소유 계정을 몰라 계정 대조를 건너뜀 mail={Mail}", LogPrivacy.MailTag(emailId));
        else if (!String.Equals(sourceAccount.Trim(), account.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("[MCP/send_reply] 보내는 계정이 원본 계정과 달라 거절 mail={Mail}", LogPrivacy.MailTag(emailId));
            return McpToolResult.Fail(
                $"accountEmail mismatch: this email belongs to {sourceAccount}. Pass that account as accountEmail to reply to it. Nothing was sent.");
        }

        // A sender with no address gives an empty recipient list; the send goes ahead with no
        // recipients.
        var (sendTo, subject) = ReplyEnvelope(email);
        var plain = MailSendTool.PlainText(body);
        var html = MailSendTool.HtmlBody(body);

        // A blank RfcMessageId becomes null, so no In-Reply-To value is passed; the draft id slot
        // is null for replies.
        var request = new McpMailSendRequest(account, sendTo, subject, html, plain,
            String.IsNullOrWhiteSpace(email.RfcMessageId) ? null : email.RfcMessageId, null,
            ReplyReferences(email));
        await _s.MailSend.SendAsync(request);
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["replied"] = true, ["email_id"] = email.Id, ["to"] = sendTo, ["subject"] = subject,
        });
    }

    /// <summary>
    /// 원본 메일에서 답장의 수신자·제목을 잡는다 — 수신자는 원본 발신자, 제목은 답장 접두를 붙인 원본 제목이다.
    /// </summary>
    internal static (IReadOnlyList<string> To, string Subject) ReplyEnvelope(McpMailRef email)
        => (email.SenderEmail == null ? Array.Empty<string>() : new[] { email.SenderEmail },
            ReplyForwardTool.ApplyIntentPrefix(email.Subject ?? "", ReplyForwardIntent.Reply));

    /// <summary>
    /// 답장 카드 — 보여 줄 수신자는 원본 발신자 하나뿐이다. 실행 본문은 인자 그대로, 대상은 원본의 카드 ID다.
    /// 원본을 못 찾으면 발송 불가 판을 준다.
    /// </summary>
    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object?> p)
    {
        var emailId = McpParams.String(p, "emailId")?.Trim();
        // The preview trims the id and matches exactly, like ExecuteAsync, so it shows the same
        // original that would be replied to.
        if (String.IsNullOrEmpty(emailId) || _s.MailCommand == null) return MailConfirmCard.UnavailableSend(MailSendVia.Reply);
        var exact = new[] { emailId };
        var email = McpMailHelper.ExactOnly(exact, await _s.MailCommand.FetchEmailsAsync(exact), out var shelved).FirstOrDefault();
        if (shelved.Count > 0 || email == null) return MailConfirmCard.UnavailableSend(MailSendVia.Reply);
        var (to, subject) = ReplyEnvelope(email);
        return MailConfirmCard.ForSend(MailSendVia.Reply, to, null, null,                         // 수신자는 원본 발신자 하나
                subject, MailSendTool.PlainText(McpParams.String(p, "body") ?? String.Empty),
                0, MailConfirmCard.ThreadOf(email))
            with
            {
                // The card shows the given account unchecked; the mismatch refusal happens only in
                // ExecuteAsync.
                SenderAccount = McpParams.String(p, "accountEmail"),
                ExecBody = McpParams.String(p, "body"),
                ExecTarget = email.Id, // 원본의 카드 ID
            };
    }

    /// <summary>
    /// 답장 전송의 참조 목록 — 원본의 참조를 모두 잇고 원본 message-id를 더한다. 원본 참조가 비어 있어도
    /// 원본 message-id만큼은 참조에 오른다.
    /// </summary>
    internal static IReadOnlyList<string> ReplyReferences(McpMailRef email)
    {
        // Blank entries are dropped. Others are kept as given, not trimmed.
        var r = (email.References ?? Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        var id = email.RfcMessageId?.Trim();
        // The message-id is trimmed and added only when not already listed. Original references
        // ["<a>"] and id " <b> " give ["<a>", "<b>"].
        if (!string.IsNullOrEmpty(id) && !r.Contains(id)) r.Add(id);
        return r;
    }
}
