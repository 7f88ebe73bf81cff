/*
 * Reads the email id and account selected on the agent screen, loads that exact record from the
 * mail command store, and returns its fields to the agent. Each missing piece (screen, selection,
 * store, record) or an account mismatch ends in a failure message telling the agent how to
 * recover. The body is clipped and flagged when shortened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// get_focused_email — returns the email the user currently has selected in the mail
/// finder, so the agent can read and act on it ("reply to this one too").
/// </summary>
public sealed class McpGetFocusedEmailTool : McpToolBase
{
    private readonly IMcpServices _s;

    public McpGetFocusedEmailTool(IMcpServices s) => _s = s;

    public override string Name => "get_focused_email";
    public override string Description =>
        "Returns the email the user currently has selected in the mail finder screen " +
        "('this email' the user is looking at). Use it to read that email, then reply or act on it — " +
        "e.g. call send_reply with the returned id.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.AgentScreen is null)
            return McpToolResult.Fail("The agent screen is unavailable in this build.");

        // The id and account are read as separate values, and the account may be blank even when
        // an id is present.
        var id = _s.AgentScreen.CurrentSelectedEmailId;
        var account = _s.AgentScreen.CurrentSelectedEmailAccount;
        if (string.IsNullOrEmpty(id))
            return McpToolResult.Fail("No email is currently selected. Open the mail finder with open_mail_finder and ask the user to select one, then retry.");
        if (_s.MailCommand is null)
            return McpToolResult.Fail("The mail store is unavailable.");

        // Resolve through the exact lookup and verify the account, so a reply/read cannot
        // act on a different account that happens to share the id.
        var refs = await _s.MailCommand.FetchEmailsAsync([id]);
        // Only a record whose id equals the selection exactly is accepted; any other record the
        // lookup returns is ignored.
        var r = refs.FirstOrDefault(x => x.Id == id);
        if (r is null)
            return McpToolResult.Fail($"The selected email (id: {id}) could not be loaded from the store.");
        if (!string.IsNullOrWhiteSpace(account)
            && !string.IsNullOrWhiteSpace(r.AccountEmail)
            && !string.Equals(r.AccountEmail, account, StringComparison.OrdinalIgnoreCase))
        {
            return McpToolResult.Fail(
                $"The selected email (id: {id}) resolved to a different account ({r.AccountEmail}) than the one it was " +
                $"selected in ({account}). Ask the user to re-select the email in the mail finder, then retry.");
        }

        // Same value as AgentScreenToolSupport.BodyCharLimit but a separate constant, so changing
        // one leaves the other as it is.
        const int bodyClip = 5000;
        var body = r.BodyPlain ?? string.Empty;
        var clipped = Lanrera.Windows.Utilities.TextClip.Prefix(body, bodyClip);
        // True only when the clip returned fewer characters than the body holds.
        var truncated = clipped.Length < body.Length;

        // account_email falls back to the selected account when the record has none, and date is
        // present with a null value when there is no timestamp.
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["id"] = r.Id,
            ["subject"] = r.Subject ?? string.Empty,
            ["sender_name"] = r.SenderName ?? string.Empty,
            ["sender_email"] = r.SenderEmail ?? string.Empty,
            ["account_email"] = r.AccountEmail ?? account ?? string.Empty,
            ["date"] = r.Timestamp?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["recipients"] = r.ToRecipients ?? string.Empty,
            ["is_read"] = r.IsRead,
            ["thread_id"] = r.ThreadId,
            ["body"] = clipped,
            ["body_truncated"] = truncated,
            ["has_attachments"] = r.HasAttachments,
        });
    }
}
