/*
 * Reads lists of stored emails for a single account, each method opening its own database context
 * through the persistence controller and querying without change tracking. Every public method
 * trims the account and returns an empty result when it is blank. Any exception thrown inside the
 * query, including cancellation, also yields an empty result, so callers get no errors back. Sent
 * mail is recognised either by the outgoing flag or by a folder role containing "sent" in any
 * letter case. SearchPickerAsync adds filtering, sorting and offset paging, fetching one extra row
 * to report whether more results exist.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic;

public sealed class EmailControlRelatedQueryService
{
    /// <summary>
    /// Used only to open the per-account store that each query runs against.
    /// </summary>
    private readonly PersistenceController _persistence;

    public EmailControlRelatedQueryService(PersistenceController persistence)
    {
        _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
    }

    public async Task<IReadOnlyList<EmailEntity>> FetchRelatedFromAsync(
        string accountEmail,
        string? senderRaw,
        string? excludeId,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        var key = NormalizeKey(senderRaw);
        // A null or whitespace sender gives a null key, so nothing is queried.
        if (account.Length == 0 || key == null) return Array.Empty<EmailEntity>();
        try
        {
            // The context is disposed asynchronously when the try block ends, before the list
            // reaches the caller.
            await using var ctx = OpenContext(account);
            var list = await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account)
                .Where(e => excludeId == null || e.Id != excludeId)
                .Where(e => !(e.IsOutgoing || (e.FolderRole != null && e.FolderRole.ToLower().Contains("sent"))))
                .Where(e => (e.Email != null && e.Email.ToLower() == key) ||
                            (e.Sender != null && e.Sender.ToLower() == key))
                .OrderByDescending(e => e.Timestamp)
                .Take(Math.Max(0, limit))
                .ToListAsync(ct);
            return list;
        }
        catch
        {
            return Array.Empty<EmailEntity>();
        }
    }

    /// <summary>
    /// Returns sent mail whose ToRecipients text contains the normalized recipient as a substring
    /// in any letter case, so the key can match anywhere in a multi-address field.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> FetchSentToRecipientAsync(
        string accountEmail,
        string? recipientRaw,
        string? excludeId,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        var key = NormalizeKey(recipientRaw);
        if (account.Length == 0 || key == null) return Array.Empty<EmailEntity>();
        try
        {
            await using var ctx = OpenContext(account);
            var list = await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account)
                .Where(e => excludeId == null || e.Id != excludeId)
                .Where(e => e.IsOutgoing || (e.FolderRole != null && e.FolderRole.ToLower().Contains("sent")))
                .Where(e => e.ToRecipients != null && e.ToRecipients.ToLower().Contains(key))
                .OrderByDescending(e => e.Timestamp)
                .Take(Math.Max(0, limit))
                .ToListAsync(ct);
            return list;
        }
        catch
        {
            return Array.Empty<EmailEntity>();
        }
    }

    /// <summary>
    /// Filters by folderRole if it has text, otherwise by inboxType, matching the chosen key as a
    /// substring of either FolderRole or InboxType. With folderRole "" and inboxType " Primary" the
    /// key is "primary". If both are blank, no folder filter applies and the newest mail of the
    /// whole account is returned.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> FetchRelatedInboxAsync(
        string accountEmail,
        string? folderRole,
        string? inboxType,
        string? excludeId,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        if (account.Length == 0) return Array.Empty<EmailEntity>();
        var role = (folderRole ?? string.Empty).Trim().ToLowerInvariant();
        var type = (inboxType ?? string.Empty).Trim().ToLowerInvariant();
        var useKey = role.Length > 0 ? role : type;
        try
        {
            await using var ctx = OpenContext(account);
            IQueryable<EmailEntity> q = ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account)
                .Where(e => excludeId == null || e.Id != excludeId);
            if (useKey.Length > 0)
            {
                q = q.Where(e => (e.FolderRole != null && e.FolderRole.ToLower().Contains(useKey)) ||
                                 (e.InboxType != null && e.InboxType.ToLower().Contains(useKey)));
            }

            // A negative limit becomes zero, so Take returns an empty list rather than failing.
            var list = await q.OrderByDescending(e => e.Timestamp).Take(Math.Max(0, limit)).ToListAsync(ct);
            return list;
        }
        catch
        {
            return Array.Empty<EmailEntity>();
        }
    }

    /// <summary>
    /// Returns the account's sent mail by the same outgoing-or-sent-folder test used in
    /// FetchSentToRecipientAsync, newest first.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> FetchMySentEmailsAsync(
        string accountEmail,
        string? excludeId,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        if (account.Length == 0) return Array.Empty<EmailEntity>();
        try
        {
            await using var ctx = OpenContext(account);
            var list = await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account)
                .Where(e => excludeId == null || e.Id != excludeId)
                .Where(e => e.IsOutgoing || (e.FolderRole != null && e.FolderRole.ToLower().Contains("sent")))
                .OrderByDescending(e => e.Timestamp)
                .Take(Math.Max(0, limit))
                .ToListAsync(ct);
            return list;
        }
        catch
        {
            return Array.Empty<EmailEntity>();
        }
    }

    /// <summary>
    /// Only mail with a LastViewedAt value is returned, ordered by that time rather than by
    /// Timestamp.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> FetchRecentlyViewedAsync(
        string accountEmail,
        string? excludeId,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        if (account.Length == 0) return Array.Empty<EmailEntity>();
        try
        {
            await using var ctx = OpenContext(account);
            var list = await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account)
                .Where(e => excludeId == null || e.Id != excludeId)
                .Where(e => e.LastViewedAt != null)
                .OrderByDescending(e => e.LastViewedAt)
                .Take(Math.Max(0, limit))
                .ToListAsync(ct);
            return list;
        }
        catch
        {
            return Array.Empty<EmailEntity>();
        }
    }

    /// <summary>Server-side pagination / search for the mail picker.</summary>
    public async Task<(IReadOnlyList<EmailEntity> Page, bool HasMore)> SearchPickerAsync(
        string accountEmail,
        string? inboxToken,
        string? query,
        EmailPickerSortValue sort,
        int offset,
        int limit,
        CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim();
        if (account.Length == 0)
        {
            return (Array.Empty<EmailEntity>(), false);
        }

        // A limit below 1 still yields a page size of 1.
        var pageSize = Math.Max(1, limit);
        var inbox = (inboxToken ?? string.Empty).Trim().ToLowerInvariant();
        var term = (query ?? string.Empty).Trim().ToLowerInvariant();
        // Rows are fetched from the start of the sorted result and paged in memory, with one extra
        // row as a look-ahead. For offset 40 and limit 20, 61 rows are requested. If all 61
        // arrive, HasMore is true and the page holds rows 40 to 59.
        var fetchSize = offset + pageSize + 1;

        try
        {
            await using var ctx = OpenContext(account);
            IQueryable<EmailEntity> q = ctx.Emails
                .AsNoTracking()
                .Where(e => e.AccountEmail == account);

            if (inbox.Length > 0)
            {
                q = q.Where(e =>
                    (e.FolderRole != null && e.FolderRole.ToLower().Contains(inbox))
                    || (e.InboxType != null && e.InboxType.ToLower().Contains(inbox)));
            }

            // The search term is matched as a substring of Subject, Sender or Email.
            if (term.Length > 0)
            {
                q = q.Where(e =>
                    (e.Subject != null && e.Subject.ToLower().Contains(term))
                    || (e.Sender != null && e.Sender.ToLower().Contains(term))
                    || (e.Email != null && e.Email.ToLower().Contains(term)));
            }

            // FromAZ sorts on Sender, falling back to Email when Sender is null. Any sort value
            // not listed falls to newest-first by Timestamp.
            q = sort switch
            {
                EmailPickerSortValue.DateAsc => q.OrderBy(e => e.Timestamp),
                EmailPickerSortValue.FromAZ => q.OrderBy(e => e.Sender ?? e.Email),
                EmailPickerSortValue.SubjectAZ => q.OrderBy(e => e.Subject),
                _ => q.OrderByDescending(e => e.Timestamp),
            };

            var window = await q.Take(fetchSize).ToListAsync(ct);
            // HasMore is true only when the look-ahead row exists, so a final page that is exactly
            // full reports no more.
            var hasMore = window.Count > offset + pageSize;
            var page = window.Skip(offset).Take(pageSize).ToList();
            return (page, hasMore);
        }
        catch
        {
            return (Array.Empty<EmailEntity>(), false);
        }
    }

    /// <summary>
    /// Turns null or whitespace into null, and otherwise trims and lowercases with invariant
    /// culture for comparison against lowercased columns.
    /// </summary>
    private static string? NormalizeKey(string? raw)
    {
        var t = (raw ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// Creates a new context from the account's store on every call; the caller owns it and must
    /// dispose it.
    /// </summary>
    private EmailDbContext OpenContext(string account)
    {
        return _persistence.OpenStoreFor(account).Create();
    }
}
