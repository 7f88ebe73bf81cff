using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// open_compose — shows a composed email on the compose screen for the user to review
/// and send, instead of pasting the draft into chat as text.
/// </summary>
public sealed class McpOpenComposeTool : McpToolBase
{
    private readonly IMcpServices _s;

    /// How the sender account was determined (surfaced in the tool result so a wrong
    /// inference is detectable instead of silent).
    private const string AccountSourceExplicit = "explicit";
    private const string AccountSourceReplyOrigin = "reply_origin";
    private const string AccountSourceFocusedEmail = "focused_email";
    private const string AccountSourceOnly = "only_account";
    private const string AccountSourceFallback = "first_account_unverified";

    public McpOpenComposeTool(IMcpServices s) => _s = s;

    public override string Name => "open_compose";
    public override string Description =>
        "Shows a composed email to the user on the mail compose screen for review, editing, and sending — " +
        "instead of pasting the draft into chat. The user reviews it on screen and sends or closes it. " +
        "This tool does NOT send the email; use it whenever the user asks you to write/compose an email. " +
        "Optionally pass reply_to_email_id to thread a reply to an existing message.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["to"] = new(McpParamType.StringArray, "Recipient email addresses (To). May be omitted for a reply (the original sender is used).", Required: false),
        ["subject"] = new(McpParamType.String, "Email subject.", Required: false),
        ["html_body"] = new(McpParamType.String, "Email body as HTML (the full message you composed).", Required: false),
        ["cc"] = new(McpParamType.StringArray, "Cc email addresses.", Required: false),
        ["bcc"] = new(McpParamType.StringArray, "Bcc email addresses.", Required: false),
        ["account_email"] = new(McpParamType.String, "Sender account email. If omitted it is inferred from the reply target or the email the user has selected; with several signed-in accounts and no such context the result is marked account_email_is_fallback.", Required: false),
        ["reply_to_email_id"] = new(McpParamType.String, "If this is a reply, the original email's id so the reply threads correctly.", Required: false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.AgentScreen is null)
            return McpToolResult.Fail("The agent screen is unavailable in this build.");

        var to = AgentScreenToolSupport.ReadAddresses(p, "to");
        var cc = AgentScreenToolSupport.ReadAddresses(p, "cc");
        var bcc = AgentScreenToolSupport.ReadAddresses(p, "bcc");
        var subject = McpParams.String(p, "subject") ?? string.Empty;
        var htmlBody = McpParams.String(p, "html_body") ?? string.Empty;
        var replyRaw = McpParams.String(p, "reply_to_email_id")?.Trim();
        // A blank or whitespace-only id becomes null, so the draft never carries an empty reply
        // target and resolution skips the reply-origin step.
        var replyId = string.IsNullOrEmpty(replyRaw) ? null : replyRaw;

        var requested = McpParams.String(p, "account_email")?.Trim() ?? string.Empty;
        // With no mail reader the account list is empty, which leaves only an explicit
        // account_email able to produce a sender.
        var accounts = _s.MailRead is null ? [] : (await _s.MailRead.GetAccountEmailsAsync()).ToArray();

        // Resolution runs before the screen opens, so an empty result fails the call without
        // showing a draft that has no sender.
        var (account, source) = await ResolveSenderAccountAsync(requested, replyId, accounts);
        if (string.IsNullOrEmpty(account))
            return McpToolResult.Fail("The mail store is not ready (no account is signed in). Ask the user to sign in or select an account, then retry.");

        // Only an ACTUAL last resort counts as a guess. Matching a reply's origin account,
        // the account of the email the user has selected, or the sole signed-in account is
        // certain context.
        var isGuess = source == AccountSourceFallback;

        _s.AgentScreen.OpenCompose(new McpAgentComposeDraft
        {
            AccountEmail = account,
            To = to,
            Cc = cc,
            Bcc = bcc,
            Subject = subject,
            HtmlBody = htmlBody,
            ReplyToEmailId = replyId,
        });

        var data = new Dictionary<string, object>
        {
            ["opened"] = true,
            ["account_email"] = account,
            ["account_email_source"] = source,
            ["to"] = to,
            ["subject"] = subject,
            ["message"] = "Opened the compose screen. The user will review and edit it on screen. To send it, call " +
                "send_composed_email — do NOT call send_email/send_reply for this draft." +
                (isGuess
                    ? " WARNING: the sender account was NOT inferred from any context — it is merely the first of several " +
                      "signed-in accounts. Tell the user which account this will be sent from and ask them to confirm it " +
                      "or name another one before sending."
                    : string.Empty),
        };
        // The flag is added only for a guess, so its absence rather than a false value means the
        // account came from context.
        if (isGuess)
            data["account_email_is_fallback"] = true;
        return McpToolResult.Ok(data);
    }

    /// <summary>Resolves the sender account, best signal first:
    /// 1) an explicit <c>account_email</c> argument (matched onto a known account when one
    /// fits), 2) the account a reply target actually belongs to, 3) the account of the email
    /// the user has selected, 4) the only account there is, 5) first of several — unverified.</summary>
    private async Task<(string Account, string Source)> ResolveSenderAccountAsync(
        string requested, string? replyId, IReadOnlyList<string> accounts)
    {
        // An explicit request wins even when it matches no known account; it is then passed
        // through as typed, still tagged explicit.
        if (!string.IsNullOrEmpty(requested))
            return (MatchAccount(accounts, requested) ?? requested, AccountSourceExplicit);

        // A reply must go out from the account that actually received the original, or the
        // server rejects it and the user's reply silently fails.
        if (!string.IsNullOrEmpty(replyId) && _s.MailCommand is not null)
        {
            try
            {
                // The lookup result is filtered by exact id, so a record for some other id is
                // never taken as the origin.
                var origin = (await _s.MailCommand.FetchEmailsAsync([replyId!])).FirstOrDefault(r => r.Id == replyId);
                // An origin whose account is not signed in yields null here and falls through to
                // the selected-email signal.
                var matched = MatchAccount(accounts, origin?.AccountEmail);
                if (matched is not null)
                    return (matched, AccountSourceReplyOrigin);
            }
            catch
            {
                // Best-effort context lookup — fall through to the next signal.
            }
        }

        // The selected email's account counts only when it matches a signed-in account.
        var selected = MatchAccount(accounts, _s.AgentScreen?.CurrentSelectedEmailAccount);
        if (selected is not null)
            return (selected, AccountSourceFocusedEmail);

        if (accounts.Count == 1)
            return (accounts[0], AccountSourceOnly);

        // An empty list gives an empty account, which the caller turns into the not-ready failure.
        return (accounts.Count > 0 ? accounts[0] : string.Empty, AccountSourceFallback);
    }

    /// <summary>Case-insensitive match against the known accounts; returns the ACCOUNT's own
    /// spelling so the sender picker actually selects something.</summary>
    private static string? MatchAccount(IReadOnlyList<string> accounts, string? candidate)
    {
        // Null, empty or blank candidates never match, so a missing origin or selection simply
        // falls through.
        if (string.IsNullOrWhiteSpace(candidate))
            return null;
        var trimmed = candidate.Trim();
        return accounts.FirstOrDefault(a => string.Equals(a, trimmed, System.StringComparison.OrdinalIgnoreCase));
    }
}
