/*
 * Reads and writes one account's stored mail rows through Entity Framework, opening a fresh
 * context from PersistenceController for each call and disposing it when the call ends. Read paths
 * come in three shapes: full rows with bodies, header-only rows built by the shared
 * HeaderProjection, and narrow body-text or AI-data lookups keyed by ID sets. Body search works in
 * two steps: GetIdsWithBodyContainingAsync finds matching IDs, then GetEmailHeadersByIdsAsync or
 * GetBodyTextsAsync fetches what the caller needs for those IDs. UpsertSummariesAsync turns IMAP
 * message summaries into rows and retries once after a save conflict. The remaining writers each
 * load one row by ID, change a few fields and save.
 */
using Microsoft.Extensions.Logging;
using MailKit;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Lanrera.Windows.Data;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.Imap;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.Repositories;
/// <summary>
/// EF 기반 메일 리포지토리 — 트랜잭션 쓰기·읽기 전용.
/// </summary>
public class EmailRepository : IEmailRepository
{
    /// <summary>
    /// Source of per-account stores. Every method calls OpenStoreFor(accountEmail).Create() and
    /// disposes the context with await using, so no context outlives a single call.
    /// </summary>
    private readonly PersistenceController _persistence;
    /// <summary>
    /// Optional logger. It is used only by UpsertSummariesAsync, and every use goes through ?. so a
    /// null logger just drops those messages.
    /// </summary>
    private readonly ILogger<EmailRepository>? _logger;
    // Q3.2 — headers 전용 쿼리가 이보다 느리면 감사 Info 1줄. 정상(수 ms)은 Verbose 후퇴(기본 무출력).
    private const long SlowHeaderQueryMs = 200;
    /// <summary>
    /// Optional event bus. It is used only to publish DraftDeleted when ApplyLocalFolderMoveAsync
    /// moves a draft into trash; when it is null, that signal is skipped.
    /// </summary>
    private readonly EventBus? _bus;
    // LIKE 패턴에서 리터럴로 취급될 메타문자(와일드카드 2 + 이스케이프 1)의 백슬래시 이스케이프.
    private const string LikeEscape = "\\";

    public EmailRepository(PersistenceController persistence, ILogger<EmailRepository>? logger = null, EventBus? bus = null)
    {
        _persistence = persistence;
        _logger = logger;
        _bus = bus;
    }

    /// <summary>
    /// Reports whether persistence teardown or logout is under way. If reading either flag throws,
    /// this answers false, so failure reporting goes ahead rather than being silently suppressed.
    /// </summary>
    private static bool IsTeardownInProgress()
    {
        try { return Data.PersistenceTeardownGate.IsTearingDown || AppStatus.AppErrorSender.IsLoggingOut; }
        catch { return false; }
    }

    /// <summary>
    /// Sends a read failure to PersistenceGuardSensor with a hashed account value, not the raw
    /// address. Callers rethrow the original exception afterwards, so this only adds telemetry and
    /// never changes what the caller sees.
    /// </summary>
    private static void ReportFetchFailed(string op, string function, string? accountEmail, Exception ex)
    {
        // Failures while the store is being torn down or the user is logging out are expected, so
        // they are logged at Verbose and not escalated.
        if (IsTeardownInProgress())
        {
            Log.Verbose(ex, "[EmailRepository] teardown 중 조회 실패 — escalate 생략 (op={Op}, fn={Fn})", op, function);
            return;
        }

        // Any exception from the sensor or from hashing is swallowed so that it cannot replace the
        // exception the caller is about to rethrow.
        try { PersistenceGuardSensor.FetchFailed("EmailRepository", op, function, ex, AppStatus.TelemetryRuntime.ComputeAccountHash(accountEmail)); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns full rows with their Body loaded, newest Timestamp first, paged by skip and take.
    /// For example, skip=500 with take=500 gives rows 501 to 1000 of that order. Exceptions other
    /// than cancellation are reported and then rethrown.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> GetEmailsAsync(
        string accountEmail, string folderRole,
        int skip = 0, int take = 500,
        CancellationToken ct = default)
    {
        // user.db(계정별 원장) open-on-query 정책 — 이 메서드는 호출 말미에 Dispose 한다(장기 보유 시
        // WAL 이 끝나지 않아 쓰기 상주).
        try
        {
        // The context is disposed when the try block exits, on success or failure, before the
        // catch reports the error.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var q = ctx.Emails
            .AsNoTracking()
            .Include(e => e.Body)
            .Where(e => e.AccountEmail == accountEmail);

        // A null or empty folderRole adds no folder filter, so the result covers every folder of
        // the account.
        if (!string.IsNullOrEmpty(folderRole))
            q = q.Where(e => e.FolderRole == folderRole);

        // The order must be applied before Skip and Take. Without it, the rows that fall on each
        // page would not be defined.
        return await q
            .OrderByDescending(e => e.Timestamp)
            .Skip(skip)
            .Take(take)
            .ToListAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("list", nameof(GetEmailsAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// Lists the distinct non-empty FolderRole values stored for the account. Null and empty roles
    /// are filtered out in SQL, so they never appear in the list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetLocalScopeFolderRolesAsync(string accountEmail, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails
            .AsNoTracking()
            .Where(e => e.AccountEmail == accountEmail && e.FolderRole != null && e.FolderRole != "")
            .Select(e => e.FolderRole!)
            .Distinct()
            .ToListAsync(ct);
    }

    /// <summary>
    /// Loads every row of one folder, with no page limit, through the same path as GetEmailsAsync.
    /// </summary>
    public Task<IReadOnlyList<EmailEntity>> GetEmailsForScopedFolderAsync(string accountEmail, string folderRole, CancellationToken ct = default)
        => GetEmailsAsync(accountEmail, folderRole, 0, int.MaxValue, ct);

    /// <summary>
    /// A scope of "inbox", in any letter case, becomes a null role, which removes the folder
    /// filter. Any other scope string is used as the role itself.
    /// </summary>
    public Task<IReadOnlyList<EmailEntity>> GetEmailsForLocalFolderAsync(string accountEmail, string folderScope, int take = 500, CancellationToken ct = default)
        => GetEmailsAsync(accountEmail,
            string.Equals(folderScope, "inbox", StringComparison.OrdinalIgnoreCase) ? null! : folderScope,
            0, take, ct);

    /// <summary>
    /// Finds the IDs of the account's rows whose plain or HTML body contains term as a literal
    /// substring. The IDs feed the header and body-text lookups below.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetIdsWithBodyContainingAsync(
        string accountEmail, string term, CancellationToken ct = default)
    {
        // An empty term returns no IDs, rather than a pattern of "%%" that would match every body.
        if (string.IsNullOrEmpty(term)) return Array.Empty<string>();
        // LIKE 와일드카드·이스케이프 문자(%,_,\)는 리터럴로 무력화 — 그대로 보간하면 입력에 따라 전수 매치됨.
        var pattern = "%" + EscapeLike(term) + "%";
        try
        {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // Rows with no Body are skipped. Either body column may match, and LikeEscape is passed to
        // SQL so that the escaped metacharacters are read as literals.
        return await ctx.Emails
            .AsNoTracking()
            .Where(e => e.AccountEmail == accountEmail
                     && e.Body != null
                     && (EF.Functions.Like(e.Body.ImapPlainBody, pattern, LikeEscape)
                      || EF.Functions.Like(e.Body.ImapHtmlBody, pattern, LikeEscape)))
            .Select(e => e.Id)
            .ToListAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("body_match", nameof(GetIdsWithBodyContainingAsync), accountEmail, ex); throw; }
    }

    /// <summary>LIKE 메타문자(%,_,LikeEscape)를 이스케이프한 리터럴 검색어. 이스케이프 문자 자체를 먼저 치환.</summary>
    internal static string EscapeLike(string term) =>
        term.Replace(LikeEscape, LikeEscape + LikeEscape)
            .Replace("%", LikeEscape + "%")
            .Replace("_", LikeEscape + "_");

    /// <summary>
    /// 수신함 목록 첫 페인트용 — 본문 2컬럼(ImapPlainBody/ImapHtmlBody)을 SQL 투영에서 제외한
    /// 헤더 전용 행을 Take N 한다(HeaderProjection 사용, AsNoTracking).
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> GetEmailHeadersAsync(
        string accountEmail, string folderRole,
        int skip = 0, int take = 500,
        CancellationToken ct = default)
    {
        // user.db(계정별 원장) open-on-query 정책 — GetEmailsAsync와 동일하게 호출 말미 Dispose.
        // Q3.2 — headers-only 쿼리 소요를 측정한다. 구간 = Open+Create+ToListAsync.
        // 감사 Info은 >200ms 느린 경우만(정상은 Verbose).
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
        // The stopwatch started before this line, so the measured time includes opening the store
        // and creating the context as well as the query.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var q = ctx.Emails.AsNoTracking().Where(e => e.AccountEmail == accountEmail);
        // As in GetEmailsAsync, an empty role means all folders. The log lines below show such a
        // role as "(전체)" only when it is null.
        if (!string.IsNullOrEmpty(folderRole)) q = q.Where(e => e.FolderRole == folderRole);
        // Paging happens in SQL before the projection, so only `take` header rows are
        // materialized. The body text columns are never selected; only their lengths are.
        var rows = await q.OrderByDescending(e => e.Timestamp).Skip(skip).Take(take)
            .Select(HeaderProjection).ToListAsync(ct);
        // The clock is stopped before logging, so the time spent logging is not counted.
        sw.Stop();
        try
        {
            // Only queries slower than 200 ms are logged at Information. For example, 350 ms
            // produces an Information line, while 40 ms produces a Verbose line that is normally
            // not written.
            if (sw.ElapsedMilliseconds > SlowHeaderQueryMs)
                Serilog.Log.Information(
                    "[EmailRepository] 헤더 조회 느림 계정={Acct} 역할={Role} 행={Rows} 소요={Ms}ms (> {Limit}ms · 본문 2컬럼·BLOB 2종 제외)",
                    accountEmail, folderRole ?? "(전체)", rows.Count, sw.ElapsedMilliseconds, SlowHeaderQueryMs);
            else
                Serilog.Log.Verbose(
                    "[EmailRepository] 헤더 조회 완료 계정={Acct} 역할={Role} 행={Rows} 소요={Ms}ms (본문 2컬럼·BLOB 2종 제외)",
                    accountEmail, folderRole ?? "(전체)", rows.Count, sw.ElapsedMilliseconds);
        }
        catch { /* 로그 실패는 기능 영향 0 */ }
        // The rows are returned even if logging threw, because the inner catch swallows any
        // logging failure.
        return rows;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("list_headers", nameof(GetEmailHeadersAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// ids 로 지정한 행들의 헤더 전용 결과를 조회한다. GetIdsWithBodyContainingAsync(본문 LIKE) 매치 ID의
    /// 경량 헤더 재조회용이며 프로젝션(HeaderProjection)은 GetEmailHeadersAsync와 동일하다.
    /// DB에 없는 ID는 결과에서 자연히 빠진다.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> GetEmailHeadersByIdsAsync(
        string accountEmail, IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        // An empty ID set returns at once without opening the store.
        if (ids.Count == 0) return Array.Empty<EmailEntity>();
        // Duplicate IDs are removed with ordinal comparison before they go into the SQL IN list.
        // The query has no OrderBy, so the order of the results is not tied to the order of ids.
        var idList = ids.Distinct(StringComparer.Ordinal).ToList();
        // Unlike the other reads, a failure here is not reported to the sensor; it simply
        // propagates to the caller.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails.AsNoTracking()
            .Where(e => e.AccountEmail == accountEmail && idList.Contains(e.Id))
            .Select(HeaderProjection)
            .ToListAsync(ct);
    }

    /// <summary>
    /// GetEmailHeadersAsync/GetEmailHeadersByIdsAsync가 공유하는 단일 프로젝션 — 본문 2컬럼
    /// (ImapPlainBody/ImapHtmlBody)과 Content를 투영에서 제외하고 그 길이만 힌트로 노출한다
    /// (HtmlLenHint/PlainLenHint/ContentLenHint, 원본이 null이면 null). 본문 스켈레톤에는
    /// IsHeaderStub=true를 표시해 호출부가 헤더 전용 행임을 구분할 수 있게 한다.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<EmailEntity, EmailEntity>> HeaderProjection =
        e => new EmailEntity
        {
            Id = e.Id,
            RfcMessageID = e.RfcMessageID,
            Action = e.Action,
            AiSummary = e.AiSummary,
            Email = e.Email,
            AccountEmail = e.AccountEmail,
            Inbox = e.Inbox,
            InboxType = e.InboxType,
            Sender = e.Sender,
            Status = e.Status,
            Subject = e.Subject,
            Timestamp = e.Timestamp,
            Uid = e.Uid,
            ThreadID = e.ThreadID,
            IsOutgoing = e.IsOutgoing,
            FolderRole = e.FolderRole,
            IsRead = e.IsRead,
            IsDraft = e.IsDraft,
            IsFlagged = e.IsFlagged,
            IsArchived = e.IsArchived,
            DraftOrigin = e.DraftOrigin,
            EmailColorTag = e.EmailColorTag,
            Labels = e.Labels,
            ToRecipients = e.ToRecipients,
            HeaderInfoJSON = e.HeaderInfoJSON,
            ClientID = e.ClientID,
            DedupeKey = e.DedupeKey,
            LastViewedAt = e.LastViewedAt,
            ProcessedBy = e.ProcessedBy,
            ReferenceToken = e.ReferenceToken,
            AnchorURI = e.AnchorURI,
            Body = e.Body == null ? null : new EmailBodyEntity
            {
                Id = e.Body.Id,
                InReplyToID = e.Body.InReplyToID,
                HasBodyContent = e.Body.HasBodyContent,
                BodyFetchStatus = e.Body.BodyFetchStatus,
                HasAttachmentsHint = e.Body.HasAttachmentsHint,
                AttachmentsCount = e.Body.AttachmentsCount,
                MimeType = e.Body.MimeType,
                Subject = e.Body.Subject,
                CcRecipients = e.Body.CcRecipients,
                BccRecipients = e.Body.BccRecipients,
                ReplyTo = e.Body.ReplyTo,
                AttachmentIDs = e.Body.AttachmentIDs,
                IsHeaderStub = true,
                HtmlLenHint = e.Body.ImapHtmlBody == null ? (int?)null : e.Body.ImapHtmlBody.Length,
                PlainLenHint = e.Body.ImapPlainBody == null ? (int?)null : e.Body.ImapPlainBody.Length,
                ContentLenHint = e.Body.Content == null ? (int?)null : e.Body.Content.Length,
            },
        };

    /// <summary>
    /// 검색 merge 전용 — 주어진 ID들의 본문 2컬럼(ImapPlainBody/ImapHtmlBody)만 (id,plain,html)로
    /// 투영해 조회한다. 전체 본문 풀로드를 피한다.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, (string? TextBody, string? HtmlBody)>> GetBodyTextsAsync(
        string accountEmail, IReadOnlyCollection<string> emailIds, CancellationToken ct = default)
    {
        // The keys use ordinal comparison, matching how the IDs are deduplicated. IDs with no
        // stored row or no Body are left out of the map rather than given null entries.
        var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        // An empty input returns an empty map without opening the store.
        if (emailIds.Count == 0) return map;
        try
        {
            // One context serves every chunk, so all chunk queries run against the same open
            // store.
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();

            // SQLite parameter limit is 999. Chunk IDs so each query stays under the limit.
            foreach (var chunk in emailIds.Distinct(StringComparer.Ordinal).Chunk(500))
            {
                // Only the ID and the two body columns are selected. For example, 1,200 distinct
                // IDs run as three queries with 500, 500 and 200 IDs.
                var rows = await ctx.Emails
                    .AsNoTracking()
                    .Where(e => e.AccountEmail == accountEmail
                             && chunk.Contains(e.Id)
                             && e.Body != null)
                    .Select(e => new { e.Id, Plain = e.Body!.ImapPlainBody, Html = e.Body!.ImapHtmlBody })
                    .ToListAsync(ct);

                // Because the IDs were deduplicated first, no key is written twice across chunks;
                // the indexer would simply overwrite one if it were.
                foreach (var r in rows)
                    map[r.Id] = (r.Plain, r.Html);
            }
            return map;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("body_texts", nameof(GetBodyTextsAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// Returns the AI data rows for each email ID, newest UpdatedAt first. This query filters by
    /// EmailId only; the account is used just to pick the store and for error reporting.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<EmailAIDataEntity>>> GetAiDataEntriesAsync(
        string accountEmail, IReadOnlyCollection<string> emailIds, CancellationToken ct = default)
    {
        // IDs that have no AI data get no key in the result, so callers must use TryGetValue
        // instead of the indexer.
        var result = new Dictionary<string, IReadOnlyList<EmailAIDataEntity>>(StringComparer.Ordinal);
        if (emailIds.Count == 0) return result;

        try
        {
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();

            var rows = new List<EmailAIDataEntity>();
            // The same 500-ID chunking as GetBodyTextsAsync. Rows from all chunks are collected
            // before grouping, so each group sees every row for its email.
            foreach (var chunk in emailIds.Distinct(StringComparer.Ordinal).Chunk(500))
            {
                rows.AddRange(await ctx.EmailAIData
                    .AsNoTracking()
                    .Where(a => a.EmailId != null && chunk.Contains(a.EmailId))
                    .ToListAsync(ct));
            }

            // The query excludes null EmailId, so every group key is a real ID. Sorting inside
            // each group puts the latest entry at index 0.
            foreach (var group in rows.GroupBy(a => a.EmailId, StringComparer.Ordinal))
                result[group.Key] = group.OrderByDescending(a => a.UpdatedAt).ToList();

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("ai_entries", nameof(GetAiDataEntriesAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// Counts rows in SQL without loading them. Errors are not reported to the sensor.
    /// </summary>
    public async Task<int> CountForAccountAsync(string accountEmail, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails
            .AsNoTracking()
            .Where(e => e.AccountEmail == accountEmail)
            .CountAsync(ct);
    }

    /// <summary>
    /// Looks up a row by the composite account, folder and UID triple, because an IMAP UID is only
    /// unique within one folder. The query is tracked, but the context is disposed on return, so
    /// edits made to the result are never saved.
    /// </summary>
    public async Task<EmailEntity?> GetByUidAsync(
        string accountEmail, string folderRole, long uid, CancellationToken ct = default)
    {
        try
        {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails
            .FirstOrDefaultAsync(e =>
                e.AccountEmail == accountEmail &&
                e.FolderRole  == folderRole &&
                e.Uid         == uid, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("by_uid", nameof(GetByUidAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// Matches on Id alone, inside the store opened for the account, and loads Body with its
    /// Attachments. Returns null when no row has that Id.
    /// </summary>
    public async Task<EmailEntity?> GetByIdAsync(
        string accountEmail, string emailId, CancellationToken ct = default)
    {
        try
        {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails
            .Include(e => e.Body).ThenInclude(b => b!.Attachments)
            .FirstOrDefaultAsync(e => e.Id == emailId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { ReportFetchFailed("by_id", nameof(GetByIdAsync), accountEmail, ex); throw; }
    }

    /// <summary>
    /// Turns IMAP summaries into rows in one context and one batch. Known IDs update the existing
    /// row; unknown IDs insert a new one. An empty input returns before any store is opened.
    /// </summary>
    public async Task UpsertSummariesAsync(
        string accountEmail, string folderRole,
        IEnumerable<IMessageSummary> summaries,
        CancellationToken ct = default)
    {
        // user.db(계정별 원장) open-on-query 정책 — 호출 말미에 Dispose.
        var list = summaries as IList<IMessageSummary> ?? summaries.ToList();
        // Materializing the input once lets it be enumerated twice below, without running a lazy
        // source two times.
        if (list.Count == 0) return;

        // The context is kept for the whole upsert so that rows loaded in step 2 stay tracked and
        // their changes are saved in step 4.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();

        // 1) 후보 ID 계산
        var byMessage = new Dictionary<IMessageSummary, string>();
        foreach (var s in list)
            byMessage[s] = ComputeEmailId(s, folderRole);

        // Distinct IDs keep the IN list free of repeats when several summaries map to the same ID.
        var allIds = byMessage.Values.Distinct().ToList();

        // 2) 이미 저장된 행을 추적 상태로 조회
        var existing = await ctx.Emails
        .Where(e => e.AccountEmail == accountEmail && allIds.Contains(e.Id))
        .ToDictionaryAsync(e => e.Id, ct);

        // 3) 매핑
        foreach (var s in list)
        {
            // The ID comes from IMAPStorageManager.ComputeEmailId for this summary and folderRole,
            // so the same message in another folder can produce a different ID.
            var emailId = byMessage[s];
            // UniqueId.Id is the folder-scoped IMAP UID.
            var uid = s.UniqueId.Id;

            var subject = s.Envelope?.Subject;
            // Only the first From mailbox is used. Its Name becomes Sender and its Address becomes
            // Email.
            var fromMailbox = s.Envelope?.From?.Mailboxes?.FirstOrDefault();
            var sender = fromMailbox?.Address;
            var senderName = fromMailbox?.Name;
            // See ResolveTimestamp: an out-of-range date falls back to the other source or to the
            // current time.
            var ts = ResolveTimestamp(s);

            // Missing flags count as unset, so a summary fetched without flags marks the row
            // unread, unflagged and not a draft.
            var isRead = s.Flags?.HasFlag(MessageFlags.Seen) ?? false;
            var isFlag = s.Flags?.HasFlag(MessageFlags.Flagged) ?? false;
            var isDraft = s.Flags?.HasFlag(MessageFlags.Draft) ?? false;

            // existing holds both the tracked rows loaded from the database and the entities added
            // earlier in this loop.
            if (existing.TryGetValue(emailId, out var row))
            {
                // 기존 행 갱신 — 비어 있는 필드만 채우고 상태값은 덮어쓴다
                row.Subject = row.Subject ?? subject;
                // Fields taken from the message envelope keep any stored value and are filled only
                // when empty.
                row.Sender = row.Sender ?? senderName;
                row.Email = row.Email ?? sender;
                // The UID, timestamp and the three flags always take the server's current values.
                row.Uid = uid;
                row.Timestamp = ts;
                row.IsRead = isRead;
                row.IsFlagged = isFlag;
                row.IsDraft = isDraft;
                row.RfcMessageID = row.RfcMessageID ?? s.Envelope?.MessageId;
                // The current ThreadID is passed in, so a stored thread survives unless the
                // summary carries a non-zero Gmail thread ID.
                row.ThreadID = ResolveThreadId(s, row.ThreadID);
                // Both role fields keep an existing value. An update therefore never moves a row
                // to another folder; ApplyLocalFolderMoveAsync does that.
                row.InboxType = row.InboxType ?? folderRole;
                row.FolderRole = row.FolderRole ?? folderRole;
            }
            else
            {
                // 신규 행 삽입
                var entity = new EmailEntity
                {
                    Id = emailId,
                    AccountEmail = accountEmail,
                    FolderRole = folderRole,
                    InboxType = folderRole,
                    Uid = uid,
                    ThreadID = ResolveThreadId(s, 0),
                    Subject = subject,
                    Sender = senderName,
                    Email = sender,
                    Timestamp = ts,
                    IsRead = isRead,
                    IsFlagged = isFlag,
                    IsDraft = isDraft,
                    RfcMessageID = s.Envelope?.MessageId,
                    IsOutgoing = string.Equals(folderRole, "sent", StringComparison.OrdinalIgnoreCase),
                };

                // Only Sent counts as outgoing. The check is case-insensitive, so "Sent" and
                // "SENT" also set IsOutgoing.
                ctx.Emails.Add(entity);
                // Registering the new entity means a later summary with the same ID takes the
                // update branch instead of adding a second entity with the same key.
                existing[emailId] = entity; // 현재 세션 내 중복 감지
            }
        }

        // 4) 저장 + 충돌 시 해소
        try
        {
            // A single save commits both the updates and the inserts of the batch.
            await ctx.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            // A conflict here means another writer inserted some of these IDs between the lookup
            // in step 2 and this save.
            _logger?.LogWarning("Upsert batch conflict (resolve duplicates): {Err}", ex.Message);

            // 내가 Added한 항목 중 "이미 DB에 존재하는 ID"는 Added 상태를 해제하고 건드리지 않습니다.
            var addedThisRound = ctx.ChangeTracker.Entries<EmailEntity>()
                .Where(e => e.State == EntityState.Added)
                .Select(e => e.Entity)
                .ToList();

            // Modified rows are not collected here; they stay in their modified state and are
            // saved again by the retry below.
            if (addedThisRound.Count > 0)
            {
                var addedIds = addedThisRound.Select(a => a.Id).ToList();

                // DB 조회는 즉시 실행
                var existingNow = await ctx.Emails
                    .AsNoTracking()
                    .Where(e => e.AccountEmail == accountEmail && addedIds.Contains(e.Id))
                    .Select(e => e.Id)
                    .ToListAsync(ct);

                // The set uses ordinal comparison, the same rule used for IDs elsewhere in this
                // class.
                var existingSet = existingNow.ToHashSet(StringComparer.Ordinal);

                foreach (var a in addedThisRound)
                {
                    // Detaching only the conflicting inserts keeps the row the other writer stored
                    // and avoids inserting the same key a second time.
                    if (existingSet.Contains(a.Id))
                    {
                        // 이미 존재 → 삽입 무효화
                        ctx.Entry(a).State = EntityState.Detached;
                    }
                    // 존재하지 않으면 그대로 Added 유지
                }
            }

            // 남은 Added 항목만 재저장
            try
            {
                // The retry saves the remaining inserts and the modified rows together.
                await ctx.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex2)
            {
                // SQLite 1차 사유 코드(손상 11 / 비DB 파일 26)만 escalate(PII 无).
                var sqliteStatus = PersistenceGuardSensor.SqliteStatusOf(ex2);
                // Any other status, or a failure during teardown, is only logged. A failed retry
                // does not throw, so the caller carries on without the batch being saved.
                if ((sqliteStatus == "sqlite_11" || sqliteStatus == "sqlite_26") && !IsTeardownInProgress())
                    try { PersistenceGuardSensor.SaveFailed("EmailRepository", nameof(UpsertSummariesAsync),
                            AppStatus.TelemetryRuntime.ComputeAccountHash(accountEmail), ex2); }
                    catch { /* best-effort */ }
                // 충돌 해소 후 재시도마저 실패 — 경고만 남기고 넘어감
                _logger?.LogWarning("Upsert retry still failing — skipped: {Err}", ex2.Message);
            }
        }

        // Count is the number of summaries received, not the number of rows actually saved.
        _logger?.LogDebug("Upserted {Count} headers for {Account}/{Folder}", list.Count, accountEmail, folderRole);
    }

    /// <summary>
    /// Priority: a non-zero Gmail thread ID, then the current value, then the computed fallback.
    /// For example, with a Gmail ID of 0 and a current value of 77, the result is 77.
    /// </summary>
    private static long ResolveThreadId(IMessageSummary s, long current)
    {
        // A missing Gmail thread ID becomes 0, so the checks below treat it as absent.
        long gmail = (long)s.GMailThreadId.GetValueOrDefault();
        if (gmail != 0) return gmail;
        if (current != 0) return current;
        return IMAPStorageManager.ComputeFallbackThreadId(s);
    }

    /// <summary>
    /// Routing through IMAPStorageManager keeps these IDs the same as the IDs it computes itself.
    /// </summary>
    private static string ComputeEmailId(IMessageSummary m, string folderKey)
        => IMAPStorageManager.ComputeEmailId(m, folderKey);

    /// <summary>
    /// Returns a UTC time. The envelope date is preferred over the server's internal date, and any
    /// value outside the allowed window is ignored.
    /// </summary>
    private static DateTime ResolveTimestamp(IMessageSummary m)
    {
        // 유효 범위: 1990-01-01 ~ 현재 + 1시간
        var now = DateTime.UtcNow;
        // The one-hour margin accepts small clock skew. A date two hours ahead of now is rejected.
        var maxAllowed = now.AddHours(1);
        var minAllowed = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Null or out-of-range values become null. For example, an envelope date in 1970 is
        // dropped and the internal date is tried next.
        DateTime? Valid(DateTime? d) =>
            d.HasValue && d.Value >= minAllowed && d.Value <= maxAllowed ? d : null;

        // 후보 수집
        var candidates = new[]
        {
        m.Envelope?.Date?.UtcDateTime,
        m.InternalDate?.UtcDateTime,
        };

        // The candidates are tried in array order, and the first one inside the window wins.
        foreach (var raw in candidates)
        {
            var valid = Valid(raw);
            if (valid.HasValue)
                return valid.Value;
        }

        // 모두 실패하면 현재 시각으로 보정
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Does nothing when no row has that Id. processedBy is written only if the row has none yet.
    /// </summary>
    public async Task MarkReadAsync(
        string accountEmail,
        string emailId,
        bool isRead,
        CancellationToken ct = default,
        string? processedBy = null)
    {
        // Each call opens its own context, so this save commits only this one change.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var row = await ctx.Emails
            .FirstOrDefaultAsync(e => e.Id == emailId, ct);

        if (row is not null)
        {
            // The value is saved even when it is unchanged, unlike MarkFlaggedAsync.
            row.IsRead = isRead;
            if (processedBy != null)
                row.SetProcessedByIfNil(processedBy);
            await ctx.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Returns false only when the row is missing. True means the stored flag now equals flagged.
    /// </summary>
    public async Task<bool> MarkFlaggedAsync(
        string accountEmail,
        string emailId,
        bool flagged,
        CancellationToken ct = default,
        string? processedBy = null)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var row = await ctx.Emails
            .FirstOrDefaultAsync(e => e.Id == emailId, ct);

        if (row is null) return false;
        // When the stored flag already matches, the method returns without saving, so processedBy
        // is not recorded either.
        if (row.IsFlagged == flagged) return true;   // DB가 이미 원하는 값

        row.IsFlagged = flagged;
        if (processedBy != null)
            row.SetProcessedByIfNil(processedBy);
        await ctx.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Removes the row when it exists and does nothing otherwise. The method does not tell the
    /// caller which case happened.
    /// </summary>
    public async Task DeleteAsync(
        string accountEmail,
        string emailId,
        CancellationToken ct = default)
    {
        // The row is loaded first because Remove needs a tracked entity.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var row = await ctx.Emails
            .FirstOrDefaultAsync(e => e.Id == emailId, ct);

        if (row is not null)
        {
            ctx.Emails.Remove(row);
            await ctx.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Moves the row locally by setting its role and inbox type, optionally setting the archive
    /// state. Returns false when the row is missing.
    /// </summary>
    public async Task<bool> ApplyLocalFolderMoveAsync(
        string accountEmail,
        string emailId,
        string folderRole,
        string inboxType,
        bool? isArchived = null,
        CancellationToken ct = default,
        string? processedBy = null)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var row = await ctx.Emails.FirstOrDefaultAsync(e => e.Id == emailId, ct);
        if (row is null) return false;

        // This must be computed before FolderRole is overwritten, because the check needs the old
        // role.
        var draftToTrash = IsDraftToTrash(row.IsDraft, row.FolderRole, folderRole);

        row.FolderRole = folderRole;
        row.InboxType = inboxType;
        // A trashed draft is no draft: the sync keeps any row flagged as a draft under Draft.
        if (draftToTrash) row.IsDraft = false;
        // A null isArchived leaves the stored archive state unchanged.
        if (isArchived.HasValue)
            row.IsArchived = isArchived.Value;
        if (processedBy != null)
            row.SetProcessedByIfNil(processedBy);
        // The save happens before the event is published, so subscribers see the moved row.
        await ctx.SaveChangesAsync(ct);

        // 초안→휴지통: 삭제와 같은 신호여야 저장된 스냅샷이 정리됨 — 구독자 예외가 이동 호출자에게
        // 번지지 않도록 격리(이동은 SaveChangesAsync로 이미 저장됨).
        if (draftToTrash && _bus != null)
        {
            // The event carries the row's Id and UID and the reason "trash".
            try { _bus.Publish(new DraftDeleted(accountEmail, row.Id, row.Uid, "trash")); }
            catch (Exception ex) { Log.Warning("[EmailRepository] 초안 삭제 신호 구독자 예외 — 무시(이동은 저장됨) code={Code}", ex.GetType().Name); }
        }
        // true means the move was saved, even if a subscriber threw.
        return true;
    }

    /// <summary>
    /// True when the target role contains the trash token, the source role does not, and the row is
    /// a draft or comes from a draft role. For example, (false, "drafts", "trash") gives true, and
    /// (true, "trash", "trash") gives false.
    /// </summary>
    internal static bool IsDraftToTrash(bool isDraft, string? fromRole, string? toRole)
        => ContainsToken(toRole, "trash")
        && !ContainsToken(fromRole, "trash")
        && (isDraft || ContainsToken(fromRole, "draft", "drafts"));

    /// <summary>
    /// Treats the role as a comma-separated list and compares trimmed, non-empty items
    /// case-insensitively. For example, "inbox, Trash" contains "trash", while null or "" contains
    /// nothing.
    /// </summary>
    internal static bool ContainsToken(string? csv, params string[] tokens)
        => (csv ?? string.Empty)
           .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
           .Any(t => tokens.Any(k => string.Equals(t, k, StringComparison.OrdinalIgnoreCase)));

    // ── (Q9.5 최소) 로컬 저장분만 덮어쓰기 — 서버 상태 불변 ──
    public async Task<bool> ApplyLocalLabelsAsync(
        string accountEmail,
        string emailId,
        string? labelsCsv,
        CancellationToken ct = default,
        string? processedBy = null)
    {
        // Replaces the row's labels only in local storage. Returns false when the row is missing.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var row = await ctx.Emails.FirstOrDefaultAsync(e => e.Id == emailId, ct);
        if (row is null) return false;

        // An empty string is stored as null, so an empty label list has only one stored form.
        var newLabels = string.IsNullOrEmpty(labelsCsv) ? null : labelsCsv;
        // 라벨이 실제로 바뀐 경우에만 처리 주체를 기록한다.
        if (processedBy != null && !string.Equals(row.Labels ?? "", newLabels ?? "", StringComparison.Ordinal))
            row.SetProcessedByIfNil(processedBy);
        // Labels are written whether or not they changed. The comparison above treats null and ""
        // as equal, so clearing already-empty labels does not record processedBy.
        row.Labels = newLabels;
        await ctx.SaveChangesAsync(ct);
        return true;
    }
}
