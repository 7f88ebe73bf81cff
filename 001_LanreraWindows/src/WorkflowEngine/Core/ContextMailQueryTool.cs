using System.Text.RegularExpressions;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Pure query/aggregation + projection logic backing the read-only context tools.
///
/// These static helpers are the single source of truth for the scoped context
/// (sender mail details, folder aggregates) that
/// <see cref="WorkflowAIContextProvider"/> assembles into the prompts.
///
/// Everything is kept free of network I/O: data is projected off the UI thread
/// and handed to these pure functions through a small readonly snapshot struct,
/// so the query paths stay testable and side-effect free.
/// </summary>
public static class ContextMailQueryTool
{
    private static readonly Regex LeadingDigits = new(@"^\d+", RegexOptions.Compiled);

    /// <summary>
    /// One mail shaped for in-memory querying.
    /// </summary>
    public readonly record struct MailRow(
        string Id,
        string? Subject,
        string? SenderEmail,
        string? SenderName,
        bool IsRead,
        bool IsOutgoing,
        bool HasAttachments,
        int AttachmentCount,
        string? AiSummary,
        string? PlainBody,
        DateTime? Timestamp);

    /// <summary>
    /// Projects a persisted <see cref="EmailEntity"/> into a <see cref="MailRow"/>.
    /// </summary>
    public static MailRow FromEntity(EmailEntity entity) => new(
        Id: entity.Id,
        Subject: entity.Subject,
        SenderEmail: entity.Email,
        SenderName: entity.Sender,
        IsRead: entity.IsRead,
        IsOutgoing: entity.IsOutgoing,
        HasAttachments: entity.Body?.HasAttachmentsHint == true,
        AttachmentCount: entity.Body?.AttachmentsCount ?? 0,
        AiSummary: entity.AiSummary,
        PlainBody: entity.Body?.ImapPlainBody,
        Timestamp: entity.Timestamp);

    public static List<WorkflowAIContextProvider.MailOverviewEntry> FetchOverview(IEnumerable<MailRow>? rows, int limit = 500)
    {
        if (rows == null) return new List<WorkflowAIContextProvider.MailOverviewEntry>();

        var ranked = new List<(DateTime When, WorkflowAIContextProvider.MailOverviewEntry Entry)>();
        foreach (var r in rows)
        {
            // Only incoming mail is listed, and rows whose cleaned subject is empty are dropped.
            // This filtering happens before the limit is applied.
            if (r.IsOutgoing) continue;
            var subject = CleanSubject(r.Subject ?? string.Empty);
            if (subject.Length == 0) continue;

            var entry = new WorkflowAIContextProvider.MailOverviewEntry(
                r.Id, Prefix(subject, 80), r.SenderEmail ?? string.Empty, r.SenderName,
                // Folder is left empty rather than reconstructed.
                Inbox: string.Empty,
                AiSummary: ExtractAiSummary(r.AiSummary), r.IsRead, r.HasAttachments, r.AttachmentCount, r.Timestamp);
            // Rows without a timestamp rank as DateTime.MinValue, so they sort last. The sort is
            // stable, so rows with equal times keep their input order.
            ranked.Add((r.Timestamp ?? DateTime.MinValue, entry));
        }
        // A negative limit is clamped to zero, which gives an empty list instead of an exception
        // from Take.
        return ranked.OrderByDescending(r => r.When).Take(Math.Max(0, limit)).Select(r => r.Entry).ToList();
    }

    public static List<WorkflowAIContextProvider.MailDetailEntry> FetchDetails(
        IEnumerable<MailRow>? rows,
        IReadOnlyList<string> senderEmails,
        int limit = 20)
    {
        var normalized = NormalizeAddressSet(senderEmails);
        // An empty or all-blank sender list returns nothing rather than falling back to every
        // sender.
        if (normalized.Count == 0) return new List<WorkflowAIContextProvider.MailDetailEntry>();
        if (rows == null) return new List<WorkflowAIContextProvider.MailDetailEntry>();
        return MapDetails(
            rows.Where(row =>
                normalized.Contains(NormalizeAddress(row.SenderEmail ?? string.Empty))),
            limit);
    }

    // Login-time message seeding: the N most recent non-outgoing rows, without
    // any sender filter.
    public static List<WorkflowAIContextProvider.MailDetailEntry> FetchRecentDetails(
        IEnumerable<MailRow>? rows,
        int limit = 10)
    {
        if (rows == null) return new List<WorkflowAIContextProvider.MailDetailEntry>();
        // Outgoing mail and mail with an empty subject are still filtered out inside MapDetails.
        return MapDetails(rows, limit);
    }

    // Shared projection for the two detail queries; the caller supplies the
    // pre-filtered source sequence (sender match or the recency seed).
    private static List<WorkflowAIContextProvider.MailDetailEntry> MapDetails(
        IEnumerable<MailRow> rows,
        int limit)
    {
        var found = new List<(DateTime When, WorkflowAIContextProvider.MailDetailEntry Entry)>();
        foreach (var r in rows)
        {
            if (r.IsOutgoing) continue;
            var subject = CleanSubject(r.Subject ?? string.Empty);
            if (subject.Length == 0) continue;
            var entry = new WorkflowAIContextProvider.MailDetailEntry(
                Subject: Prefix(subject, 80),
                SenderEmail: r.SenderEmail ?? string.Empty,
                BodySnippet: BodySnippet(r.PlainBody),
                Timestamp: r.Timestamp);
            // Missing timestamps sort last, as in the overview.
            found.Add((r.Timestamp ?? DateTime.MinValue, entry));
        }
        return found.OrderByDescending(r => r.When).Take(Math.Max(0, limit)).Select(r => r.Entry).ToList();
    }

    public static List<SenderAggregate> AggregateBySender(IEnumerable<MailRow>? rows, int limit = 30)
    {
        // Ordinal comparison works because keys are already lower-cased and trimmed by
        // NormalizeAddress.
        var grouped = new Dictionary<string, (string? Name, int Count)>(StringComparer.Ordinal);
        if (rows == null) return new List<SenderAggregate>();

        foreach (var r in rows)
        {
            if (r.IsOutgoing) continue;
            var email = NormalizeAddress(r.SenderEmail ?? string.Empty);
            // Rows with a blank sender address are not counted under any key.
            if (email.Length == 0) continue;
            // The first non-null display name seen for an address is kept; later rows only add to
            // the count, so the name depends on input order.
            var existingInfo = grouped.TryGetValue(email, out var info) ? info : (Name: (string?)null, Count: 0);
            var nextName = existingInfo.Name ?? r.SenderName;
            grouped[email] = (nextName, existingInfo.Count + 1);
        }

        // Ranking is by count alone. The limit cuts after sorting, so only the busiest senders
        // survive.
        return grouped
            .OrderByDescending(kv => kv.Value.Count)
            .Take(Math.Max(0, limit))
            .Select(kv => new SenderAggregate(Email: kv.Key, Name: kv.Value.Name, Count: kv.Value.Count))
            .ToList();
    }

    public static List<McpSenderStat> FetchSenderStatistics(
        IEnumerable<SenderAggregate>? aggregates,
        IReadOnlyCollection<string> orgEmails)
    {
        // Org addresses are normalized the same way as senders, so case and surrounding spaces do
        // not prevent a match.
        var orgSet = NormalizeAddressSet(orgEmails);
        if (aggregates == null) return new List<McpSenderStat>();

        return aggregates
            .Select(stat =>
            {
                var normalized = NormalizeAddress(stat.Email);
                // The email in the result is the normalized form, not the stored spelling.
                return new McpSenderStat(normalized, stat.Name, stat.Count, orgSet.Contains(normalized));
            })
            .ToList();
    }

    public static List<McpSenderStat> FetchSenderStatistics(
        IEnumerable<MailRow>? rows,
        IReadOnlyCollection<string> orgEmails,
        int limit = 30)
        => FetchSenderStatistics(AggregateBySender(rows, limit), orgEmails);

    public static int CountBySender(IEnumerable<MailRow>? rows, string email, DateTime? since = null)
    {
        var normalized = NormalizeAddress(email);
        // A blank address counts nothing instead of matching every row with an empty sender.
        if (normalized.Length == 0) return 0;
        if (rows == null) return 0;

        return rows.Count(row => MatchesSender(row, normalized, since));
    }

    /// <summary>
    /// True when <paramref name="row"/> is an incoming mail from the
    /// already-normalized sender address, on or after <paramref name="since"/>
    /// when given.
    /// </summary>
    public static bool MatchesSender(MailRow row, string normalizedSender, DateTime? since = null)
    {
        if (row.IsOutgoing) return false;
        if (NormalizeAddress(row.SenderEmail ?? string.Empty) != normalizedSender) return false;
        // When a cutoff is given, rows without a timestamp never match, so they are left out
        // rather than treated as recent.
        if (since != null && (row.Timestamp == null || row.Timestamp < since)) return false;
        return true;
    }

    public static string? ExtractAiSummary(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // The raw summary is a list of segments joined by "*#/". The first segment longer than
        // five characters after stripping a leading number wins. For example, "1 short*#/2
        // Quarterly report due" gives "Quarterly report due", because "short" has only five
        // characters.
        foreach (var segment in raw.Split("*#/"))
        {
            var trimmed = segment.Trim();
            var cleaned = LeadingDigits.Replace(trimmed, string.Empty).Trim();
            if (cleaned.Length > 5)
                return Prefix(cleaned, 120);
        }
        return null;
    }

    /// <summary>
    /// AI title heuristics may wrap the real title as <c>**Title**</c>; otherwise
    /// everything from the first <c>" - "</c> separator on is cut off.
    /// </summary>
    public static string CleanSubject(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // A subject wrapped as **Title** yields just the inner text. An opening "**" with no
        // closing pair falls through to the " - " cut. For example, "Invoice - ACME reminder"
        // becomes "Invoice".
        var start = raw.IndexOf("**", StringComparison.Ordinal);
        if (start >= 0)
        {
            var rest = raw[(start + 2)..];
            var end = rest.IndexOf("**", StringComparison.Ordinal);
            if (end >= 0)
                return rest[..end].Trim();
        }
        var separator = raw.IndexOf(" - ", StringComparison.Ordinal);
        return (separator >= 0 ? raw[..separator] : raw).Trim();
    }

    /// <summary>
    /// Flattens a persisted body string into a single-line snippet of at most
    /// 300 characters.
    /// </summary>
    public static string BodySnippet(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        // "\r\n" becomes two spaces; inner runs of whitespace are not collapsed, only the ends are
        // trimmed.
        var singleLine = plainText.Replace("\n", " ").Replace("\r", " ").Trim();
        return Prefix(singleLine, 300);
    }

    public static string NormalizeAddress(string email)
        => string.IsNullOrEmpty(email) ? string.Empty : email.ToLowerInvariant().Trim();

    private static HashSet<string> NormalizeAddressSet(IEnumerable<string>? emails)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (emails == null) return set;
        foreach (var candidate in emails)
        {
            var normalized = NormalizeAddress(candidate ?? string.Empty);
            // Blank entries are skipped, so an empty set means no usable addresses were given.
            if (normalized.Length > 0) set.Add(normalized);
        }
        return set;
    }

    // Delegates to the shared clipper.
    public static string Prefix(string s, int max) => TextClip.Prefix(s, max);

    /// <summary>
    /// In-process accumulator behind <see cref="AggregateBySender"/>.
    /// </summary>
    public readonly record struct SenderAggregate(string Email, string? Name, int Count);
}
