using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// send_composed_email — sends the email that is currently on the compose review screen,
/// using its own in-memory subject/body (rich HTML) as-is instead of regenerating content.
/// </summary>
public sealed class McpSendComposedEmailTool : McpToolBase, IMcpMailCardPreview
{
    private readonly IMcpServices _s;

    public McpSendComposedEmailTool(IMcpServices s) => _s = s;

    public override string Name => "send_composed_email";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description =>
        "Sends the email currently shown in the compose review screen (the draft opened with " +
        "open_compose) EXACTLY as-is — the exact subject and rich HTML body the user sees. Use this when " +
        "the user asks to send the email you composed. If the user names a recipient at send time " +
        "(e.g. 'send it to alice@x.com'), pass it in 'to' (resolve names to emails via search_contacts " +
        "first); otherwise the screen's existing recipient is used. Fails with 'no recipient' if neither " +
        "is present — then ask the user for the recipient. Do NOT use send_email/send_reply to send an " +
        "open_compose draft — those re-generate a different body and send the wrong content.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["to"] = new(McpParamType.StringArray, "Recipient email addresses to send to. Provide when the user names a recipient at send time; omit if the compose screen already has the recipient.", Required: false),
        ["cc"] = new(McpParamType.StringArray, "Cc email addresses.", Required: false),
        ["bcc"] = new(McpParamType.StringArray, "Bcc email addresses.", Required: false),
    };

    /// <summary>Longest the execute method waits for the compose screen to confirm the
    /// send.</summary>
    private const int SendAckTimeoutMs = 3000;
    private const int SendAckPollIntervalMs = 50;

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var screen = _s.AgentScreen;
        if (screen is null)
            return McpToolResult.Fail("The agent screen is unavailable in this build.");

        // Each list may be empty, in which case the screen's own recipients are used.
        var to = AgentScreenToolSupport.ReadAddresses(p, "to");
        var cc = AgentScreenToolSupport.ReadAddresses(p, "cc");
        var bcc = AgentScreenToolSupport.ReadAddresses(p, "bcc");

        // The compose screen confirms the send with a monotonically increasing token.
        var beforeAck = screen.ComposeSendAckToken;
        var outcome = screen.RequestComposeSend(to, cc, bcc);
        if (outcome == McpComposeSendOutcome.NoScreen)
            return McpToolResult.Fail("No compose review screen is open. Call open_compose first to show the draft, then send_composed_email.");
        if (outcome == McpComposeSendOutcome.NoRecipient)
            return McpToolResult.Fail("The compose screen has no recipient. Pass 'to' with the recipient's email address (resolve a name to an email via search_contacts first), or ask the user for it — do NOT report the email as sent.");
        if (outcome == McpComposeSendOutcome.ScreenRejected)
            return RejectedResult(screen.ComposeSendFailure);
        if (outcome == McpComposeSendOutcome.NoResponse)
            return UnconfirmedResult();

        // A non-empty failure reason left over from a PREVIOUS attempt must not be
        // mistaken for this attempt's rejection.
        var baselineFailure = screen.ComposeSendFailure;

        // Poll briefly for either the ack or a rejection reason.
        var deadline = System.DateTime.UtcNow.AddMilliseconds(SendAckTimeoutMs);
        while (true)
        {
            // Failure is checked before the ack on every pass, so a new rejection is reported even
            // if the token also advanced.
            var failNow = screen.ComposeSendFailure;
            var newFailure = !string.IsNullOrWhiteSpace(failNow)
                             && !string.Equals(failNow, baselineFailure, System.StringComparison.Ordinal);
            if (newFailure)
                return RejectedResult(failNow);
            if (screen.ComposeSendAckToken > beforeAck)
                return McpToolResult.Ok(new Dictionary<string, object>
                {
                    ["sent"] = true,
                    ["to"] = to,
                    ["message"] =
                        "The compose screen confirmed the send and handed the email " +
                        "(its exact rich HTML body, as shown) to the outbox for delivery. " +
                        "Do NOT call any other send tool for this draft.",
                });
            // The deadline is tested after one full check, so at least one read always happens; at
            // 50 ms per pass that gives about 60 checks in 3 seconds.
            if (System.DateTime.UtcNow >= deadline)
                break;
            await System.Threading.Tasks.Task.Delay(SendAckPollIntervalMs);
        }

        return UnconfirmedResult();
    }

    /// <summary>The compose screen rejected the send — the draft is still open, not sent.</summary>
    private static McpToolResult RejectedResult(string? failureReason)
    {
        // A blank reason gets a generic message so the result always carries readable text.
        var reason = string.IsNullOrWhiteSpace(failureReason)
            ? "The compose review screen could not send the draft."
            : failureReason.Trim();
        return McpToolResult.FailWithData(
            reason + " Do NOT tell the user the email was sent.",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["sent"] = false,
                ["compose_send_failed"] = true,
            });
    }

    /// <summary>No acknowledgement and no rejection — e.g. the screen is closing or was
    /// just replaced by another draft the user hasn't seen. NEVER report this as sent.</summary>
    private static McpToolResult UnconfirmedResult() =>
        McpToolResult.FailWithData(
            "The compose review screen did not confirm the send within 3 seconds. It may not be " +
            "visible on screen. Ask the user to check the compose screen, and do NOT report the " +
            "email as sent.",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["sent"] = false,
                ["compose_send_unconfirmed"] = true,
            });

    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p)
    {
        // Recipients the agent already passed for this draft overlay the screen's own,
        // using the same precedence ExecuteAsync applies, so the card and the send agree.
        var toArg = AgentScreenToolSupport.ReadAddresses(p, "to");
        var ccArg = AgentScreenToolSupport.ReadAddresses(p, "cc");
        var bccArg = AgentScreenToolSupport.ReadAddresses(p, "bcc");

        var screen = _s.AgentScreen;
        // A screen object that exists but is not live is treated the same as no screen, and the
        // card is marked unavailable.
        var snap = screen is not null && screen.IsComposeReviewLive ? screen.ComposeScreen : null;
        if (snap is null)
            return MailConfirmCard.ForSend(MailSendVia.ComposeScreen, toArg, ccArg, bccArg,
                null, null, 0, null) with { Unavailable = true };

        // The screen's lists go through the same normalisation as the agent's arguments, so both
        // sides are compared in one form.
        var to = AgentScreenToolSupport.Normalize(snap.To);
        var cc = AgentScreenToolSupport.Normalize(snap.Cc);
        var bcc = AgentScreenToolSupport.Normalize(snap.Bcc);
        IReadOnlyList<string>? thread = null;
        if (!string.IsNullOrWhiteSpace(snap.ReplyToEmailId) && _s.MailCommand is not null)
        {
            var origins = await _s.MailCommand.FetchEmailsAsync([snap.ReplyToEmailId!]);
            // Only an exact-id match counts as the origin; if none is found the card carries no
            // thread.
            var origin = McpMailHelper.ExactOnly([snap.ReplyToEmailId!], origins, out _).FirstOrDefault();
            if (origin is not null) thread = MailConfirmCard.ThreadOf(origin);
        }

        // The screen's own recipients are pinned onto the card, so approving cannot send a
        // different To/Cc/Bcc than the one shown.
        var card = MailConfirmCard.ForSend(
            MailSendVia.ComposeScreen,
            toArg.Count > 0 ? toArg : to,
            ccArg.Count > 0 ? ccArg : cc,
            bccArg.Count > 0 ? bccArg : bcc,
            snap.Subject,
            MailSendTool.PlainText(snap.BodyHtml),
            snap.AttachmentCount,
            thread,
            (to, cc, bcc)) with { SenderAccount = snap.FromAccount };

        // Carry the draft's rich HTML. The preview digest keeps only PlainText(html), so
        // ExecBody is what actually makes the approved card send byte-identical to the
        // previewed one even for rich-HTML drafts.
        card.ExecBody = snap.BodyHtml;

        // The screen's 'reply_to_email_id' carries no recipients, so the Approve-time
        // thread re-ASSERTION can't compare/repair it. Pin it so that covenant applies:
        // approve sends through reply_to_email_id and the server authoritatively re-reads
        // and overrides the recipients — even with a by-id focus change.
        card.ExecTarget = snap.ReplyToEmailId;

        // Pin the content digest of the attached files.
        card.AttachmentDigest = snap.AttachmentRefs is null
            ? null
            : await MailConfirmCard.DigestAttachmentsAsync(snap.AttachmentRefs);
        return card;
    }
}
