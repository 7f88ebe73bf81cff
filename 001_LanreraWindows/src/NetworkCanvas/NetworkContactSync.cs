/*
 * Turns each linked account's stored mail into per-contact counts and interaction rows, working
 * through one account at a time. SyncAsync cleans up the account list and holds a single-permit
 * gate, so only one run is active at once. It then calls SyncAccountAsync for each account. That
 * method loads the checkpoint, the contacts (with an address index that includes aliases) and the
 * existing metrics. Next it reads mail in timestamp order, one page at a time. For every
 * counterpart address it calls ContactFor and then Count twice. After each page it saves the
 * changes and moves the checkpoint forward.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 계정 메일함의 메일을 연락처 표(NetworkContacts · Metrics · Interactions)로 접는다.
/// 받은 메일은 보낸 사람, 보낸 메일은 받는 사람(To·Cc·Bcc)이 연락처가 되고, 메일마다 "all" 과 "daily"
/// 지표와 주고받음 한 줄이 쌓인다. 계정마다 어디까지 접었는지(NetworkProcessingCheckpoints)를 기억해
/// 다음 번에는 그 뒤의 메일만 읽는다. forceRebuild 면 지표·주고받음을 지우고 처음부터 다시 센다
/// (연락처 행은 조직 멤버가 물려 있어 남긴다).
/// </summary>
public sealed class NetworkContactSync
{
    /// <summary>
    /// Each page is saved, and its checkpoint advanced, before the next page is read, so a later
    /// failure keeps the pages already saved.
    /// </summary>
    private const int PageSize = 2000;

    private readonly PersistenceController _persistence;
    private readonly UserManager _users;
    /// <summary>
    /// One permit, so a second SyncAsync call on this instance waits until the first one finishes
    /// all its accounts.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NetworkContactSync(PersistenceController persistence, UserManager users)
    {
        _persistence = persistence;
        _users = users;
    }

    /// <summary>주소 정규화 — 앞뒤 공백을 빼고 소문자로.</summary>
    public static string NormalizeEmail(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>연결된 메일 계정(정규화, 중복 없이 연결 순서).</summary>
    public async Task<IReadOnlyList<string>> ResolveAccountEmailsAsync(CancellationToken ct = default)
    {
        // Blank addresses are dropped, and Distinct keeps the first occurrence, so the list stays
        // in link order.
        var rows = await _users.GetLinkedEmailsAsync(ct).ConfigureAwait(false);
        return rows.Select(u => NormalizeEmail(u.Email))
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>계정마다 새 메일을 연락처 표에 접는다. 한 계정의 실패는 기록만 하고 다음 계정으로 간다.</summary>
    public async Task SyncAsync(IReadOnlyList<string> accountEmails, bool forceRebuild, CancellationToken ct = default)
    {
        var accounts = accountEmails.Select(NormalizeEmail).Where(a => a.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // 자기 주소(연결 계정 전부)는 연락처가 아니다.
        var own = new HashSet<string>(accounts, StringComparer.OrdinalIgnoreCase);
        // The wait happens before the try, so the finally block only releases a permit that was
        // actually taken; if the wait is cancelled, nothing is released.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var account in accounts)
            {
                try
                {
                    var folded = await SyncAccountAsync(account, own, forceRebuild, ct).ConfigureAwait(false);
                    if (folded > 0 || forceRebuild)
                        Log.Information("[NetworkContactSync] 연락처 집계 — 메일 {Count}통 rebuild={Rebuild} account={Account}",
                            folded, forceRebuild, LogPrivacy.MaskEmails(account));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not caught here, so it stops all remaining accounts; any
                    // other exception logs only its type name and moves on to the next account.
                    Log.Warning("[NetworkContactSync] 연락처 집계 실패 — 다음 계정으로 ({Kind}) account={Account}",
                        ex.GetType().Name, LogPrivacy.MaskEmails(account));
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<int> SyncAccountAsync(string account, HashSet<string> own, bool forceRebuild, CancellationToken ct)
    {
        // Each account gets its own store and context, which is disposed when this method returns.
        await using var db = _persistence.OpenStoreFor(account).Create();

        var checkpoint = await db.NetworkProcessingCheckpoints
            .FirstOrDefaultAsync(c => c.AccountEmail == account, ct).ConfigureAwait(false);
        // On the first run the new checkpoint has no LastProcessedAt, so the page loop reads all
        // of the account's mail from the oldest message.
        if (checkpoint is null)
        {
            checkpoint = new NetworkProcessingCheckpointEntity { AccountEmail = account };
            db.NetworkProcessingCheckpoints.Add(checkpoint);
        }

        var contacts = await db.NetworkContacts
            .Where(c => c.AccountEmail == account)
            .Include(c => c.Aliases)
            .ToListAsync(ct).ConfigureAwait(false);
        var byEmail = new Dictionary<string, NetworkContactEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in contacts)
        {
            // A primary address overwrites its key, while an alias only fills a key that is still
            // free; an alias therefore never displaces a mapping that is already there.
            byEmail[NormalizeEmail(c.PrimaryEmail)] = c;
            foreach (var a in c.Aliases) byEmail.TryAdd(NormalizeEmail(a.Email), c);
        }

        // ExecuteDeleteAsync deletes straight in the database, bypassing the change tracker;
        // contact rows survive, and clearing the checkpoint makes the loop recount from the
        // beginning.
        if (forceRebuild)
        {
            var ids = contacts.Select(c => c.Id).ToList();
            await db.NetworkContactMetrics.Where(m => ids.Contains(m.ContactId)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            await db.NetworkInteractions.Where(i => i.AccountEmail == account).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            checkpoint.LastProcessedAt = null;
        }

        // 지표는 (연락처, 기간 종류, 기간 시작) 하나에 한 줄.
        var metricIds = contacts.Select(c => c.Id).ToList();
        var metrics = forceRebuild
            ? new List<NetworkContactMetricEntity>()
            : await db.NetworkContactMetrics.Where(m => metricIds.Contains(m.ContactId)).ToListAsync(ct).ConfigureAwait(false);
        // ToDictionary throws on a repeated key, so loading depends on the one-row-per-key rule
        // stated above.
        var metricMap = metrics.ToDictionary(m => (m.ContactId, m.PeriodType, m.PeriodStart));

        var since = checkpoint.LastProcessedAt;
        // This only covers the current run, across all its pages; a mail with no RfcMessageID
        // falls back to its own Id and so is never merged with another copy.
        var seenMessages = new HashSet<string>(StringComparer.Ordinal);
        var folded = 0;
        while (true)
        {
            var query = db.Emails.AsNoTracking()
                .Where(e => e.AccountEmail != null && e.AccountEmail.ToLower() == account
                            && !e.IsDraft && e.Timestamp != null
                            && e.FolderRole != "spam" && e.FolderRole != "draft" && e.FolderRole != "drafts");
            // The comparison is strictly greater, so mail at exactly the saved timestamp is not
            // read again.
            if (since is { } after) query = query.Where(e => e.Timestamp > after);
            var page = await query.OrderBy(e => e.Timestamp).Take(PageSize).ToListAsync(ct).ConfigureAwait(false);
            if (page.Count == 0) break;

            foreach (var mail in page)
            {
                // 같은 메일이 여러 폴더에 있으면(Gmail 라벨) 한 번만 센다.
                if (!seenMessages.Add(mail.RfcMessageID ?? mail.Id)) continue;
                // SpecifyKind only marks the value as UTC; it does not shift the clock time.
                var at = DateTime.SpecifyKind(mail.Timestamp!.Value, DateTimeKind.Utc);
                var header = mail.HeaderInfo();
                var outbound = mail.IsOutgoing;
                var parties = outbound ? Recipients(mail, header) : Senders(mail, header);
                // Replies are only counted on outgoing mail, and only when
                // InsightHeuristics.IsReply recognizes the message as one.
                var isReply = outbound && InsightHeuristics.IsReply(mail);
                foreach (var (address, name) in parties)
                {
                    if (address.Length == 0 || own.Contains(address)) continue;
                    var contact = ContactFor(db, byEmail, account, address, name, at);
                    // The "all" row uses default(DateTime) as its start, giving one lifetime row
                    // per contact; the "daily" row is keyed by the UTC calendar day, so two mails
                    // on the same day raise one row by 2.
                    Count(db, metricMap, contact.Id, "all", default, outbound, isReply);
                    Count(db, metricMap, contact.Id, "daily", at.Date, outbound, isReply);
                    db.NetworkInteractions.Add(new NetworkInteractionEntity
                    {
                        AccountEmail = account,
                        ContactId = contact.Id,
                        EmailId = mail.Id,
                        Direction = outbound ? "outbound" : "inbound",
                        OccurredAt = at,
                    });
                }
                // Every mail that passes the duplicate check is counted here, even if all of its
                // parties were skipped.
                folded++;
            }

            // Pages are sorted by ascending timestamp, so the last item holds the newest time,
            // which becomes both the checkpoint and the next lower bound.
            var last = page[^1].Timestamp!.Value;
            checkpoint.LastProcessedAt = last;
            checkpoint.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // 저장한 주고받음 행은 다시 만질 일이 없다 — 추적에서 빼 큰 메일함에서도 추적표가 불지 않게.
            foreach (var entry in db.ChangeTracker.Entries<NetworkInteractionEntity>().ToList())
                entry.State = EntityState.Detached;
            // A page shorter than PageSize means nothing newer remains, which saves one more
            // query.
            if (page.Count < PageSize) break;
            since = last;
        }

        // This catches changes made when the loop stops on an empty first page, such as a newly
        // created checkpoint.
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return folded;
    }

    private static NetworkContactEntity ContactFor(EmailDbContext db, Dictionary<string, NetworkContactEntity> byEmail,
        string account, string address, string? name, DateTime at)
    {
        // An unknown address becomes a contact right away and is added to the index, so later mail
        // in this run reuses the same entity.
        if (!byEmail.TryGetValue(address, out var contact))
        {
            contact = new NetworkContactEntity
            {
                AccountEmail = account,
                PrimaryEmail = address,
                DisplayName = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
                FirstSeenAt = at,
                LastSeenAt = at,
            };
            db.NetworkContacts.Add(contact);
            byEmail[address] = contact;
            return contact;
        }
        // 이름은 비어 있을 때만 채운다 — 아는 이름을 덮지 않는다.
        if (string.IsNullOrEmpty(contact.DisplayName) && !string.IsNullOrWhiteSpace(name))
            contact.DisplayName = name.Trim();
        // The seen range only ever widens, so mail processed out of order cannot shrink it.
        if (at < contact.FirstSeenAt) contact.FirstSeenAt = at;
        if (at > contact.LastSeenAt) contact.LastSeenAt = at;
        return contact;
    }

    private static void Count(EmailDbContext db, Dictionary<(Guid, string, DateTime), NetworkContactMetricEntity> map,
        Guid contactId, string periodType, DateTime periodStart, bool outbound, bool isReply)
    {
        // A missing bucket is created with zero counts and added both to the context and to the
        // map, so the next hit increments it in memory.
        if (!map.TryGetValue((contactId, periodType, periodStart), out var metric))
        {
            metric = new NetworkContactMetricEntity { ContactId = contactId, PeriodType = periodType, PeriodStart = periodStart };
            db.NetworkContactMetrics.Add(metric);
            map[(contactId, periodType, periodStart)] = metric;
        }
        if (outbound) metric.SentCount++;
        else metric.ReceivedCount++;
        // A reply counts as a reply in addition to being counted as sent.
        if (isReply) metric.ReplyCount++;
    }

    // 받은 메일의 상대 — 헤더의 From(없으면 Sender), 헤더가 없으면 행의 보낸 사람.
    private static IEnumerable<(string Address, string? Name)> Senders(EmailEntity mail, Imap.EmailHeaderInfo? header)
    {
        // From is preferred over Sender; when the header has no display name, the row's Sender
        // text is used instead.
        var from = header?.From ?? header?.Sender;
        if (from is not null) return [(NormalizeEmail(from.Mailbox), from.DisplayName ?? mail.Sender)];
        return [(NormalizeEmail(mail.Email), mail.Sender)];
    }

    // 보낸 메일의 상대 — 헤더의 To·Cc·Bcc, 헤더가 없으면 행의 쉼표 구분 To.
    private static IEnumerable<(string Address, string? Name)> Recipients(EmailEntity mail, Imap.EmailHeaderInfo? header)
    {
        // DistinctBy keeps the first name seen for each address, so someone listed in both To and
        // Cc counts once.
        if (header is not null && header.AllRecipients.Count > 0)
            return header.AllRecipients
                .Select(a => (NormalizeEmail(a.Mailbox), a.DisplayName))
                .DistinctBy(p => p.Item1);
        return (mail.ToRecipients ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => (NormalizeEmail(AddressOf(r)), (string?)null))
            .DistinctBy(p => p.Item1);
    }

    // "Name <a@b>" 꼴이면 꺾쇠 안의 주소.
    private static string AddressOf(string raw)
    {
        // LastIndexOf is used so a '<' inside the name does not cut the address; text without a
        // closing '>' after the '<' is returned whole.
        var lt = raw.LastIndexOf('<');
        var gt = raw.LastIndexOf('>');
        return lt >= 0 && gt > lt ? raw[(lt + 1)..gt] : raw;
    }
}
