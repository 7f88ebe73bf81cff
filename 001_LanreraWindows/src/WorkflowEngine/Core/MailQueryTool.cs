/*
 * Queries mail through an IWorkflowMailQuerySource and turns the snapshots into string
 * dictionaries plus a text digest. CollectAsync drops outgoing mail, mail timestamped outside
 * from..to, mail not containing the keyword, and mail whose subject and body are both empty.
 * Compose renders the kept rows as a bullet list. The "id" and "rfcMessageID" keys written here
 * are the same keys that DedupKey reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class MailQueryTool
    {
        public readonly record struct CollectResult(
            List<Dictionary<string, string>> Rows,
            string Content,
            int Count);

        public static async Task<CollectResult> CollectAsync(
            IWorkflowMailQuerySource source,
            string? sender,
            DateTime from,
            DateTime to,
            string keyword,
            int limit,
            CancellationToken ct = default)
        {
            // A null result from the source is treated as no mail.
            var snaps = await source.QueryMailsAsync(sender, from, to, limit, ct).ConfigureAwait(false)
                        ?? Array.Empty<WorkflowMailSnapshot>();
            var rows = new List<Dictionary<string, string>>();
            foreach (var m in snaps)
            {
                if (m.IsOutgoing)
                {
                    continue;
                }

                // Mail with no timestamp skips the range check and is kept; the timestamp is
                // converted to UTC but from and to are compared as-is, because DateTime comparison
                // ignores Kind.
                if (m.Timestamp is { } d)
                {
                    var at = d.ToUniversalTime();
                    // Both bounds are inclusive.
                    if (at < from || at > to)
                    {
                        continue;
                    }
                }

                var subject = (m.Subject ?? string.Empty).Trim();
                var mailSender = m.Email ?? string.Empty;
                var body = BodyText(m.BodyPlainText);
                // Both the text and keyword are lowercased, so the match ignores case.
                if (!string.IsNullOrEmpty(keyword)
                    && !(subject + " " + body).ToLowerInvariant().Contains(keyword.ToLowerInvariant()))
                {
                    continue;
                }

                // The subject and body are already trimmed, so whitespace-only mail counts as
                // empty here.
                if (subject.Length == 0 && body.Length == 0)
                {
                    continue;
                }

                // UTC to whole seconds with a literal Z suffix, or an empty string when there is
                // no timestamp.
                var dateIso = m.Timestamp is { } ts
                    ? ts.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                    : string.Empty;
                rows.Add(new Dictionary<string, string>
                {
                    ["id"] = m.Id ?? string.Empty,
                    ["rfcMessageID"] = m.RfcMessageID ?? string.Empty,
                    ["date"] = dateIso,
                    ["sender"] = mailSender,
                    ["subject"] = subject,
                    ["body"] = body,
                    ["hasAttachment"] = m.HasAttachment ? "true" : "false",
                    ["isRead"] = m.IsRead ? "true" : "false",
                    ["isFlagged"] = m.IsFlagged ? "true" : "false"
                });
            }

            return new CollectResult(rows, Compose(rows), rows.Count);
        }

        public static string Compose(IReadOnlyList<Dictionary<string, string>> rows)
        {
            var lines = rows.Select(row =>
            {
                // Empty parts are dropped so no doubled separators appear; a row with no date
                // renders as "sender · subject".
                var meta = string.Join(" · ", new[]
                    {
                        row.GetValueOrDefault("date") ?? string.Empty,
                        row.GetValueOrDefault("sender") ?? string.Empty,
                        row.GetValueOrDefault("subject") ?? string.Empty
                    }
                    .Where(s => s.Length > 0));
                var body = row.GetValueOrDefault("body") ?? string.Empty;
                // The body goes on the next line indented by two spaces; newlines inside the body
                // get no extra indent.
                return body.Length == 0 ? "- " + meta : "- " + meta + "\n  " + body;
            });
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A whitespace-only body also becomes empty after Trim.
        /// </summary>
        public static string BodyText(string? plainText) =>
            string.IsNullOrEmpty(plainText) ? string.Empty : plainText.Trim();
    }
}
