/*
 * Folds a successful tool result into a caller-owned, cross-turn memory keyed by category.
 * UpdateMemory unwraps the payload and picks rows by tool name. The emails and attachments
 * categories are replaced outright, while attachment_listings and email_details are merged into
 * rolling lists of the last five entries. SlimEmailRows is the shared projection that reduces
 * email rows to email_id, a clipped subject, sender and date. The dictionary is mutated in place,
 * and entries already there stay untouched unless a matching tool succeeds with a readable
 * payload.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Cross-turn memory merge — runs ONLY on a successful call, so a failed lookup can never
/// wipe a previously remembered result.
/// </summary>
public static class ToolMemoryDigestTool
{
    public static void UpdateMemory(string toolName, McpToolResult result, IDictionary<string, List<Dictionary<string, object?>>> memory)
    {
        if (!result.Success)
        {
            return;
        }

        var data = McpParams.AsDict(result.Data);
        // If the payload is not a dictionary, the method returns and memory stays as it was.
        if (data == null)
        {
            return;
        }

        // Payloads may nest under a data key. If that key is absent or not a dictionary, the outer
        // payload is used, so {data:{emails:[...]}} and {emails:[...]} both reach the same rows.
        var inner = McpParams.AsDict(McpParams.GetValueOrDefault(data, "data")) ?? data;

        // Tool names not listed below fall through the switch and change nothing.
        switch (toolName)
        {
            case "search_emails" or "get_recent_sent":
            {
                // Some callers hand-roll `{results:[...]}` even though search_emails returns
                // `emails` — accept both so an attachment-bearing row still feeds memory.
                var rows = McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "results"))
                           ?? McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "emails"));
                // When a row list is found, the emails slot is replaced wholesale. A non-null but
                // empty list therefore leaves an empty slot.
                if (rows != null)
                {
                    memory["emails"] = SlimEmailRows(rows, 10);
                }

                break;
            }
            // This case shares the emails slot with search_emails and get_recent_sent, so
            // whichever of them succeeded last wins.
            case "get_mail_overview":
            {
                var rows = McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "emails"));
                if (rows != null)
                {
                    memory["emails"] = SlimEmailRows(rows, 10);
                }

                break;
            }
            case "search_attachments":
            {
                var rows = McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "results"));
                if (rows == null)
                {
                    break;
                }

                var entries = new List<Dictionary<string, object?>>();
                // Take(10) runs before rows without an email_id are skipped. If 3 of the first 10
                // rows lack an id, only 7 entries are kept, even when later rows have ids.
                foreach (var row in rows.Take(10))
                {
                    var emailId = McpParams.AsString(McpParams.GetValueOrDefault(row, "email_id"));
                    if (emailId == null)
                    {
                        continue;
                    }

                    var entry = new Dictionary<string, object?> { ["email_id"] = emailId };
                    if (McpParams.AsString(McpParams.GetValueOrDefault(row, "subject")) is { } subject)
                    {
                        entry["subject"] = TextClip.Prefix(subject, 120);
                    }

                    if (McpParams.AsString(McpParams.GetValueOrDefault(row, "sender")) is { } sender)
                    {
                        entry["sender"] = sender;
                    }

                    if (McpParams.AsString(McpParams.GetValueOrDefault(row, "date")) is { } date)
                    {
                        entry["date"] = date;
                    }

                    if (McpParams.AsDictArray(McpParams.GetValueOrDefault(row, "attachments")) is { } attachments)
                    {
                        // Attachments without a string filename are left out, so files can be
                        // shorter than the attachment list.
                        entry["files"] = attachments.Select(a => McpParams.AsString(McpParams.GetValueOrDefault(a, "filename"))).Where(f => f != null).ToList();
                    }

                    entries.Add(entry);
                }

                // The slot is replaced even when every row was skipped, leaving an empty list.
                memory["attachments"] = entries;
                break;
            }
            case "list_attachments":
            {
                // email_id is preferred, with id as the fallback key.
                var emailId = McpParams.AsString(McpParams.GetValueOrDefault(inner, "email_id"))
                              ?? McpParams.AsString(McpParams.GetValueOrDefault(inner, "id"));
                var attachments = McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "attachments"));
                // A listing is stored only when both the email id and the attachment array are
                // present.
                if (emailId == null || attachments == null)
                {
                    break;
                }

                // The model often answers a follow-up attachment question by re-calling with
                // a different `name` pattern, so every distinct listing is worth remembering.
                memory.TryGetValue("attachment_listings", out var listings);
                // A missing slot starts a new list. Otherwise the stored list itself is edited
                // below, and then replaced by the TakeLast copy.
                listings ??= new List<Dictionary<string, object?>>();
                // An earlier listing for the same email is removed before the new one is added.
                // The re-listed email moves to the newest end instead of appearing twice, so
                // [A,B,C] plus a new B becomes [A,C,B].
                listings.RemoveAll(x => McpParams.AsString(McpParams.GetValueOrDefault(x, "email_id")) == emailId);
                listings.Add(new Dictionary<string, object?>
                {
                    ["email_id"] = emailId,
                    ["files"] = attachments.Select(a => McpParams.AsString(McpParams.GetValueOrDefault(a, "filename")))
                        .Where(f => f != null).ToList()
                });
                // Keeps the last 5, so once full the oldest listing is dropped to make room for
                // the newest.
                memory["attachment_listings"] = listings.TakeLast(5).ToList();
                break;
            }
            case "get_email_by_id":
            {
                var rows = McpParams.AsDictArray(McpParams.GetValueOrDefault(inner, "emails"));
                if (rows == null)
                {
                    break;
                }

                memory.TryGetValue("email_details", out var details);
                details ??= new List<Dictionary<string, object?>>();
                // Rows are processed in order, so when one response repeats an id, the later row
                // replaces the earlier entry.
                foreach (var row in rows)
                {
                    // Schema is "id" but upstream occasionally sends "email_id" — accept both.
                    var emailId = McpParams.AsString(McpParams.GetValueOrDefault(row, "id"))
                                  ?? McpParams.AsString(McpParams.GetValueOrDefault(row, "email_id"));
                    if (emailId == null)
                    {
                        continue;
                    }

                    // The same move-to-newest merge as the attachment listings: any older entry
                    // for this email is dropped first.
                    details.RemoveAll(x => McpParams.AsString(McpParams.GetValueOrDefault(x, "email_id")) == emailId);
                    var entry = new Dictionary<string, object?> { ["email_id"] = emailId };
                    if (McpParams.AsString(McpParams.GetValueOrDefault(row, "subject")) is { } subject)
                    {
                        entry["subject"] = TextClip.Prefix(subject, 120);
                    }

                    // senderEmail wins over sender here, the reverse of the order in
                    // SlimEmailRows.
                    if ((McpParams.AsString(McpParams.GetValueOrDefault(row, "senderEmail"))
                        ?? McpParams.AsString(McpParams.GetValueOrDefault(row, "sender"))) is { } emailSender)
                    {
                        entry["sender"] = emailSender;
                    }

                    if (McpParams.AsString(McpParams.GetValueOrDefault(row, "date")) is { } date)
                    {
                        entry["date"] = date;
                    }

                    // threadID is stored as the raw value with no string conversion, and only when
                    // it is non-null.
                    if (McpParams.GetValueOrDefault(row, "threadID") is { } threadId)
                    {
                        entry["threadID"] = threadId;
                    }

                    details.Add(entry);
                }

                // Same last-5 cut as the listings: beyond 5 distinct emails, the oldest ones
                // are dropped.
                memory["email_details"] = details.TakeLast(5).ToList();
                break;
            }
        }
    }

    /// <summary>
    /// The bounded stable-key projection of email rows — one definition for both the
    /// merge path and the fallback, so the two can never drift apart.
    /// </summary>
    internal static List<Dictionary<string, object?>> SlimEmailRows(IReadOnlyList<Dictionary<string, object?>> rows, int limit = 10)
    {
        // As in search_attachments, the limit applies before id-less rows are skipped. With limit
        // 10, rows beyond the tenth are never read, even if earlier ones were dropped.
        var emails = new List<Dictionary<string, object?>>();
        foreach (var row in rows.Take(limit))
        {
            // The search index returns `id`, email_view rows carry `email_id` — accept both.
            var emailId = McpParams.AsString(McpParams.GetValueOrDefault(row, "id"))
                          ?? McpParams.AsString(McpParams.GetValueOrDefault(row, "email_id"));
            if (emailId == null)
            {
                continue;
            }

            var entry = new Dictionary<string, object?> { ["email_id"] = emailId };
            if (McpParams.AsString(McpParams.GetValueOrDefault(row, "subject")) is { } subject)
            {
                entry["subject"] = TextClip.Prefix(subject, 120);
            }

            // Agent rows carry the same address in snake_case `sender`.
            if ((McpParams.AsString(McpParams.GetValueOrDefault(row, "sender"))
                ?? McpParams.AsString(McpParams.GetValueOrDefault(row, "senderEmail"))) is { } sender)
            {
                entry["sender"] = sender;
            }

            if (McpParams.AsString(McpParams.GetValueOrDefault(row, "date")) is { } date)
            {
                entry["date"] = date;
            }

            emails.Add(entry);
        }

        // An empty input, or one whose rows all lack an id, yields an empty list rather than null.
        return emails;
    }
}
