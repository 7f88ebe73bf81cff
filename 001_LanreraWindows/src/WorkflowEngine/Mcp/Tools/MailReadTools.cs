/*
 * Three read tools turn mail lookups into dictionary payloads for an agent: a broad recent-inbox
 * overview, bodies filtered by sender, and full records by id. Each checks its parameters and
 * returns Fail when its service is missing. Each maps entries to dictionaries that include
 * optional fields only when present, and stamps dates through the shared UTC formatter Iso. Every
 * payload puts the same number in count, returned_count and total_matched, along with a hint
 * telling the agent whether to call again. McpResultGuard.Apply then runs on the emails key.
 * Missing required parameters throw McpToolException here rather than returning a Fail result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class GetMailOverviewTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_mail_overview";

    public override string Description => "Retrieves metadata (subject, sender, category, AI summary, attachment presence, received time) of recently received emails with no date filter. " +
        "When you need a broad scope such as workflow suggestions or a full-inbox analysis, set limit to 5000. " +
        "Do NOT use it for date-bounded requests (today/yesterday/this week/last week/MM-DD, etc.) — use search_emails(date_from, date_to) instead, since this tool also mixes in older mail.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["limit"] = new(McpParamType.Int, "Number of emails to retrieve (default 500, max 5000). Recommend 5000 when you need workflow suggestions or a full inbox overview", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // An absent limit becomes 500 and anything above 5000 becomes 5000; only the upper bound
        // is applied here.
        var limit = Math.Min(McpParams.Int(p, "limit") ?? 500, 5000);

        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var entries = await s.MailRead.FetchMailOverviewAsync(limit);
        var mails = entries.Select(entry =>
        {
            var obj = new Dictionary<string, object>
            {
                ["subject"] = entry.Subject,
                ["senderEmail"] = entry.SenderEmail,
                ["inbox"] = entry.Inbox,
                ["isRead"] = entry.IsRead,
                ["hasAttachments"] = entry.HasAttachments,
                ["attachmentCount"] = entry.AttachmentCount,
            };
            // Nullable fields are added only when set, so a missing key means the value was absent
            // rather than an empty string.
            if (entry.Id != null) obj["id"] = entry.Id;
            if (entry.SenderName != null) obj["senderName"] = entry.SenderName;
            if (entry.AiSummary != null) obj["aiSummary"] = entry.AiSummary;
            // Personal details in the summary may be masked, and the agent otherwise sees ■■■
            // and concludes the email is written that way — and then invents details.
            // Say plainly what the symbols are.
            if (Lanrera.Windows.ViewModels.RedactedSummary.IsRedacted(entry.AiSummary))
            {
                obj["summaryRedacted"] = true;
                obj["summaryHint"] = "Some personal details in this summary are masked (■■■). They are not real values — never quote them. Read the email body if you need them.";
            }

            // Entries without a timestamp simply have no date key.
            if (entry.Timestamp is { } ts)
                obj["date"] = Iso(ts);

            return obj;
        }).ToList();
        // Example: limit 500 with 500 returned asks for one larger call; limit 5000 with 5000
        // returned says the maximum is reached; fewer rows than the limit means the result is
        // complete.
        var hint = mails.Count >= limit
            ? limit >= 5000
                ? "Reached the 5000 max. This covers the full recent inbox — do NOT call this tool again; proceed with analysis."
                : $"Result reached requested limit ({limit}). Raise limit (up to 5000) in ONE call if you need a wider scope — do NOT split into multiple calls."
            : "Complete result — you have every recent mail. Do NOT retry; proceed with analysis.";

        var payload = new Dictionary<string, object>
        {
            ["count"] = mails.Count,
            ["returned_count"] = mails.Count,
            ["total_matched"] = mails.Count,
            ["requested_limit"] = limit,
            ["has_more"] = mails.Count >= limit && limit < 5000,
            ["emails"] = mails,
            ["hint"] = hint
        };
        // Apply runs after the payload is fully assembled, with the hint included; this tool
        // passes 12_000 where the other two pass 6_000.
        McpResultGuard.Apply(payload, new[] { "emails" }, 12_000, 5);
        return McpToolResult.Ok(payload);
    }

    /// <summary>
    /// The value is converted to UTC before the literal Z is written, and the invariant culture
    /// keeps the digits and separators independent of the user's locale. A DateTime of unspecified
    /// kind is treated as local time by ToUniversalTime.
    /// </summary>
    internal static string Iso(DateTime dt) =>
        dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class GetMailDetailsTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_mail_details";
    public override string Description => "Retrieves the email bodies from specific senders";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["senderEmails"] = new(McpParamType.StringArray, "List of sender emails", true),
        ["limit"] = new(McpParamType.Int, "Number of emails to retrieve (default 20)"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A null list and an empty list both throw the same missing-parameter error.
        var senderEmails = McpParams.StringArray(p, "senderEmails")
            ?? throw McpToolException.MissingParameter("senderEmails");
        if (senderEmails.Count == 0)
            throw McpToolException.MissingParameter("senderEmails");

        // The tuple also reports whether the requested limit was changed; that flag adds
        // limit_clamped_to below, so the agent can tell that fewer rows were asked for.
        var (limit, limitClamped) = McpResultGuard.ClampLimit(McpParams.Int(p, "limit"), 20, 30);
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var entries = await s.MailRead.FetchMailDetailsAsync(senderEmails, limit);
        // Each row carries only a body snippet, never the full body or an id; full records come
        // from get_email_by_id.
        var emails = entries.Select(d =>
        {
            var obj = new Dictionary<string, object>
            {
                ["subject"] = d.Subject,
                ["senderEmail"] = d.SenderEmail,
                ["bodySnippet"] = d.BodySnippet
            };
            if (d.Timestamp is { } ts)
                obj["date"] = GetMailOverviewTool.Iso(ts);

            return obj;
        }).ToList();
        // A 0-result fetch is a common trap: the model retries with other senders believing it is
        // scanning the inbox. Say clearly that this tool is sender-bound and not an inbox scan.
        string hint = emails.Count == 0
            ? "No mail bodies found for these senders. Do NOT retry with other senders hoping to scan the inbox — use get_mail_overview for that."
            : "You now have email bodies for the requested senders. Proceed with analysis — do NOT call again for the same senders.";

        var payload = new Dictionary<string, object>
        {
            ["count"] = emails.Count,
            ["returned_count"] = emails.Count,
            ["total_matched"] = emails.Count,
            ["emails"] = emails.Cast<object>().ToList(),
            ["hint"] = hint
        };
        // The key is present only when clamping happened, so its absence means the requested limit
        // was used as given.
        if (limitClamped) payload["limit_clamped_to"] = limit;
        McpResultGuard.Apply(payload, new[] { "emails" }, 6_000, 5);
        return McpToolResult.Ok(payload);
    }
}

public sealed class GetEmailByIdTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_email_by_id";
    public override string Description =>
        "Retrieves detailed information by email ID. Returns the full data including body, recipients, thread ID, and attachment info.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["email_ids"] = new(McpParamType.StringArray, "List of email IDs or subjects to retrieve (max 20)", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var ids = McpParams.StringArray(p, "email_ids")
            ?? throw McpToolException.MissingParameter("email_ids");
        if (ids.Count == 0)
            throw McpToolException.MissingParameter("email_ids");
        if (s.MailCommand == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        // Ids beyond the first 20 are dropped without notice, so a request for 25 ids returns at
        // most 20 records.
        var emails = await s.MailCommand.FetchEmailsAsync(ids.Take(20).ToList());
        if (emails.Count == 0)
            return McpToolResult.Fail("Email not found");

        var results = emails.Select(email =>
        {
            var obj = new Dictionary<string, object>
            {
                ["id"] = email.Id,
                ["subject"] = email.Subject ?? "",
                ["senderEmail"] = email.SenderEmail ?? "",
                ["senderName"] = email.SenderName ?? "",
                ["accountEmail"] = email.AccountEmail ?? "",
                ["inbox"] = "",
                ["isRead"] = email.IsRead,
                ["isFlagged"] = email.IsFlagged,
                ["isOutgoing"] = email.IsOutgoing,
                ["threadID"] = email.ThreadId,
            };
            if (email.Timestamp is { } ts)
                obj["date"] = GetMailOverviewTool.Iso(ts);

            if (!string.IsNullOrEmpty(email.ToRecipients))
                obj["toRecipients"] = email.ToRecipients!;
            if (email.RfcMessageId != null)
                obj["rfcMessageID"] = email.RfcMessageId;

            // The body, attachment flags and attachment list are added only when a plain body
            // exists, so records without one lack all of these keys.
            if (email.BodyPlain != null)
            {
                var body = Truncate(email.BodyPlain, 5000);
                obj["bodyPlain"] = body;
                // The flag compares lengths, so it is true only when Truncate returned a shorter
                // string than the original, meaning the body exceeded 5000 characters.
                obj["bodyTruncated"] = body.Length < email.BodyPlain.Length;
                obj["hasAttachments"] = email.HasAttachments;
                obj["attachmentCount"] = email.AttachmentCount;
                // Inline attachments are left out of the list, while attachmentCount comes from
                // the email itself, so the two can differ.
                var atts = email.Attachments.Where(a => !a.IsInline).Select(a => new Dictionary<string, object>
                {
                    ["filename"] = a.Filename,
                    ["mimeType"] = a.MimeType,
                    ["size"] = a.Size
                }).ToList();
                obj["attachments"] = atts;
            }
            return obj;
        }).ToList();
        // Returning the full body for up to 20 emails — if more appear necessary, encourage the agent to
        // reconsider whether it is actually needed before re-calling with the same ids.
        var hint = results.Count >= 20
            ? "You fetched 20 emails (the max per call). If you need more bodies, reconsider whether you really need every single one — usually a higher-level summary is enough."
            : "Full body data for the requested IDs is here. Do NOT call again for the same IDs — reuse this result.";

        var payload = new Dictionary<string, object>
        {
            ["count"] = results.Count,
            ["returned_count"] = results.Count,
            ["total_matched"] = results.Count,
            ["emails"] = results.Cast<object>().ToList(),
            ["hint"] = hint
        };

        // bodyPlain is length-capped, but 20 messages of 5,000 chars still carries the same
        // context-budget risk as every other multi-row result, so it shares their envelope discipline.
        McpResultGuard.Apply(payload, new[] { "emails" }, 6_000, 5);
        return McpToolResult.Ok(payload);
    }

    /// <summary>
    /// Delegates to TextClip.Prefix with the same 5000 cap; bodyTruncated depends on it returning a
    /// shorter string whenever it clips.
    /// </summary>
    private static string Truncate(string s, int max) => Lanrera.Windows.Utilities.TextClip.Prefix(s, max);
}
