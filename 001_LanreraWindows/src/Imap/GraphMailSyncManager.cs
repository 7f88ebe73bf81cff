/*
 * Mirrors a Microsoft Graph mailbox into the local per-account store. StartSyncAsync lets only one
 * sync run per account at a time. It then walks FoldersToSync in order, pages each folder newest
 * first, and upserts the messages through PersistAsync. PersistAsync maps each message with
 * Map/ApplyObservation, folds optimistic sent rows into server rows by client id, and then pulls
 * attachment metadata and small inline bytes. The public Persist*, DeleteMessagesAsync and
 * ResolveInboxRemovalsAsync methods take batches from a delta feed; for removals, each message is
 * probed on the server to tell a move from a deletion before one transaction applies the result.
 * Pending placement ops from MailRetryManager and recent local changes stop server observations
 * from overwriting local state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Instance state (the in-flight set, the attachment block list and the folder id cache) lives as
/// long as the object does, while the cast-rejection flag is static and shared by every instance in
/// the process.
/// </summary>
public sealed class GraphMailSyncManager
{
    private readonly AccessTokenManager _tokens;
    private readonly PersistenceController _persistence;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ImapLogger _log;
    private readonly EventBus _bus;
    private readonly MailRetryManager _retry;
    /// <summary>
    /// The recorder is optional; when it is null, messages that become read during a sync are
    /// simply not reported anywhere.
    /// </summary>
    private readonly Lanrera.Windows.Insights.ReadTrackingRecorder? _readTracking;

    private const string GraphBase = "https://graph.microsoft.com/v1.0";

    // MARK: - Public API

    public GraphMailSyncManager(AccessTokenManager tokens, PersistenceController persistence,
                                IHttpClientFactory httpFactory, ImapLogger log, EventBus bus,
                                MailRetryManager retry,
                                Lanrera.Windows.Insights.ReadTrackingRecorder? readTracking = null)
    { _readTracking = readTracking; _tokens = tokens; _persistence = persistence; _httpFactory = httpFactory; _log = log; _bus = bus; _retry = retry; }

    /// <summary>
    /// 폴더별 정책 조각 — 동기화 루프(FoldersToSync)와 @removed 처리(위치 변경 적용)가 같은 표에서 읽는다.
    /// </summary>
    internal sealed record FolderSpec(string WellKnownName, string InboxType, Role Role, int MaxCount);

    /// <summary>저장 역할 — `FolderRole` 토큰과 IsOutgoing/IsDraft 판정(Map)의 출처.</summary>
    internal enum Role
    {
        Received,
        Sent,
        Draft,
        Trash,
        Spam,
        Archive,
        /// <summary>well-known 폴더 어느 것도 아닌 사용자 폴더.</summary>
        Other,
    }

    /// <summary>동기화 대상 폴더.</summary>
    internal static readonly FolderSpec[] FoldersToSync =
    [
        // archive(All Mail)는 Received/Sent 폴더를 다 돈 뒤 마지막.
        new("inbox", "INBOX", Role.Received, 300),
        new("sentitems", "SENT", Role.Sent, 150),
        new("drafts", "Draft", Role.Draft, 100),
        new("deleteditems", "Trash", Role.Trash, 100),
        new("junkemail", "Spam", Role.Spam, 100),
        new("archive", "All Mail", Role.Archive, 100),
    ];

    /// <summary>사용자 폴더로 이동된 메시지에 쓰는 표기 전용 정책.</summary>
    private static readonly FolderSpec OtherFolderSpec = new("other", "Folder", Role.Other, 0);

    // MARK: - Sync

    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _lock guards _inFlight, a plain HashSet that isn't thread-safe. Keys are already trimmed and
    /// lower-cased, and the set also ignores case.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Graph 메일 재동기화 — 폴더당 $top=N + $orderby=receivedDateTime desc. Upsert 멱등.
    /// 반환: (완전 성공 여부, 새로 저장된 메시지 수). 폴더별 실패는 반환값에 그대로 반영한다(삼키지 않는다).
    /// 같은 계정이 이미 동기화 중이면 (false, -1).
    /// <paramref name="ct"/> 는 사이클 취소 토큰 — 폴더 경계에서 취소 검사하고 페이지 요청에 링크한다.
    /// </summary>
    public async Task<(bool Success, int NewCount)> StartSyncAsync(string email, CancellationToken ct = default)
    {
        // Normalizes the address so that different casing or surrounding spaces of one account map
        // to the same in-flight key and the same store. A null address becomes empty and is
        // rejected with (false, 0).
        var account = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(account)) return (false, 0);

        lock (_lock)
        {
            // A second call for an account already in the set returns (false, -1) at once. The -1
            // separates "blocked as a duplicate" from "failed before saving anything", which is
            // (false, 0).
            if (_inFlight.Contains(account)) { _log.Info("[Graph] {Account} already syncing — duplicate blocked", account); return (false, -1); }
            _inFlight.Add(account);
        }

        // The finally block removes the key even when RunSyncAsync throws, including on
        // cancellation, so a failed round never locks the account out of later syncs.
        try
        {
            return await RunSyncAsync(account, ct);
        }
        finally { lock (_lock) _inFlight.Remove(account); }
    }

    private async Task<(bool Success, int NewCount)> RunSyncAsync(string account, CancellationToken ct)
    {
        // The token is fetched once per round and passed to every folder. A 401 refresh inside
        // FetchMessagesAsync only changes that call's local copy, so the next folder starts again
        // from this token.
        var token = await _tokens.GetGraphAccessTokenAsync(account);
        if (string.IsNullOrEmpty(token))
        {
            _log.Error("[Graph] {Account} no Graph token — Mail.Read not granted or reauth needed", account);
            return (false, 0);
        }

        // RunWithTimeout yields null when 30 seconds pass first, and the lambda turns OpenStoreFor
        // exceptions into null, so both cases land in the same skip branch below.
        var store = await RunWithTimeout(TimeSpan.FromSeconds(30), () =>
        {
            try { return Task.FromResult<EmailDbContextFactory?>(_persistence.OpenStoreFor(account)); }
            catch (Exception ex) { _log.Warn("[Graph] {Account} store open failed: {Err}", account, ex.Message); return Task.FromResult<EmailDbContextFactory?>(null); }
        });
        if (store == null)
        {
            _log.Warn("[Graph] {Account} store unavailable (unlinked) or open timed out — sync skipped", account);
            return (false, 0);
        }

        int total = 0;
        var failures = new List<string>();

        foreach (var spec in FoldersToSync)
        {
            // Cancellation is checked here between folders and inside FetchMessagesAsync between
            // pages. OperationCanceledException reaches the caller instead of being recorded as a
            // folder failure.
            ct.ThrowIfCancellationRequested();
            // A failure can come back together with messages: pages read before the error are kept
            // and still persisted below, while the failure code still makes the round report
            // false.
            var (messages, failure) = await FetchMessagesAsync(spec.WellKnownName, token, account, spec.MaxCount, ct);
            if (failure != null) failures.Add($"{spec.WellKnownName}:{failure}");
            // An empty folder, including one that returned 404, skips persistence entirely, so no
            // DB context is opened for it.
            if (messages.Count == 0) continue;

            // persistFailed means SaveChangesAsync threw. folderNew is 0 in that case, so total
            // only counts rows that were actually written.
            var (folderNew, persistFailed) = await PersistAsync(messages, spec, account, store, ct);
            if (persistFailed) failures.Add($"{spec.WellKnownName}:persist");
            total += folderNew;
            _log.Info("[Graph] {Account} {Folder}: {Recv} received, {New} new", account, spec.WellKnownName, messages.Count, folderNew);
        }

        // 일부 폴더 실패는 "성공(빈 응답)"과 구별해 false 로 돌려준다. 부분 성공분은 남긴다(멱등 upsert).
        if (failures.Count > 0)
        {
            _log.Warn("[Graph] {Account} sync 일부 실패 {Failed}/{Folders}폴더 — {Codes} · new {Total} (실패로 돌려준다 — 다음 라운드가 같은 창을 다시 훑는다)",
                account, failures.Count, FoldersToSync.Length, string.Join(",", failures), total);
            // total still carries the rows saved by the folders that succeeded. Example: inbox
            // saves 5 new rows and junkemail returns http_503, so the result is (false, 5).
            return (false, total);
        }

        _log.Info("[Graph] {Account} inbox sync complete — new {Total}", account, total);
        return (true, total);
    }

    /// <summary>폴더 메시지 페이지 — "성공(빈 응답)"과 "실패"를 구별한다. 401 은 토큰을 다시 받아 1회 재시도하고,
    /// 그래도 안 되면 실패를 돌려준다. 404(계정에 없는 폴더)는 실패가 아니다. 전송 예외는 재시도 없이 실패로 돌려준다.</summary>
    private async Task<(List<GraphMessage>, string?)> FetchMessagesAsync(string wellKnownName, string token, string account, int maxCount, CancellationToken ct)
    {
        var results = new List<GraphMessage>();
        string? failure = null;
        // Only the sent-items request asks for internetMessageHeaders. PersistAsync reads the
        // client id header from them to merge optimistic sent rows, and Map passes the
        // Authentication-Results header on to SenderAuthResults.
        var select = wellKnownName == "sentitems"
            ? SelectFields + ",internetMessageHeaders"
            : SelectFields;
        // Pages come 50 at a time, newest first. maxCount is checked before each request, and a
        // whole page is added at once, so with inbox's 300 the loop ends after six full pages. A
        // short page just adds fewer rows and follows its nextLink if there is one.
        var nextUrl = $"{GraphBase}/me/mailFolders/{wellKnownName}/messages" +
                      $"?$top=50&$select={select}&$orderby=receivedDateTime%20desc";

        // bearer starts as the round's token and can be swapped once for a refreshed one.
        // didRefresh is reset after each successful page, so every page may use one refresh.
        var bearer = token;
        bool didRefresh = false;
        var client = _httpFactory.CreateClient();

        while (nextUrl != null && results.Count < maxCount)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, nextUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                GraphImmutableID.ApplyImmutableIdPreference(req);

                // The linked source ends the request after 30 seconds or when ct is cancelled. A
                // timeout alone throws an OperationCanceledException that the when-filter below
                // doesn't rethrow, so it is recorded as an error:<type> failure for this folder.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(30));
                using var resp = await client.SendAsync(req, cts.Token);

                if (resp.StatusCode == HttpStatusCode.Unauthorized && !didRefresh)
                {
                    didRefresh = true;
                    var refreshed = await _tokens.GetGraphAccessTokenAsync(account);
                    // continue retries the same nextUrl with the new token. If no token comes
                    // back, the folder fails with auth_refresh_failed and keeps any pages already
                    // read. A second 401 after the refresh falls into the non-OK branch and is
                    // recorded as http_401.
                    if (!string.IsNullOrEmpty(refreshed)) { bearer = refreshed; continue; }
                    _log.Error("[Graph] {Account} {Folder} 401 — token refresh failed (reauth needed)", account, wellKnownName);
                    failure = "auth_refresh_failed";
                    break;
                }

                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct);
                    // The response body is clipped to its first 200 characters for the log. The
                    // break keeps the pages gathered so far.
                    _log.Warn("[Graph] {Account} {Folder} HTTP {Code}: {Body}", account, wellKnownName, (int)resp.StatusCode, Lanrera.Windows.Utilities.TextClip.Prefix(body, 200));
                    // 404 = 이 계정에 없는 well-known 폴더 — 실패가 아니라 빈 집합으로 본다.
                    if (resp.StatusCode != HttpStatusCode.NotFound) failure = $"http_{(int)resp.StatusCode}";
                    break;
                }

                var json = await resp.Content.ReadAsStringAsync(ct);
                var pageResp = JsonSerializer.Deserialize<GraphMessageListResponse>(json);
                if (pageResp?.Value is { Count: > 0 } page)
                    results.AddRange(page);
                // A null page response or a missing nextLink ends the loop. An empty page that
                // still carries a nextLink just moves on to the next page.
                nextUrl = pageResp?.NextLink;
                didRefresh = false;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any exception other than caller cancellation, such as a per-request timeout, a
                // transport error or bad JSON, ends this folder with a failure named after the
                // exception type. No retry is made.
                _log.Warn("[Graph] {Account} {Folder} fetch error: {Err}", account, wellKnownName, ex.GetType().Name);
                failure = "error:" + ex.GetType().Name;
                break;
            }
        }

        return (results, failure);
    }

    private async Task<(int NewCount, bool Failed)> PersistAsync(List<GraphMessage> messages, FolderSpec spec,
        string account, EmailDbContextFactory store, CancellationToken ct)
    {
        // PersistAsync is also reached from the delta entry points. An empty list returns before
        // any context is created.
        if (messages.Count == 0) return (0, false);
        await using var ctx = store.Create();

        var ids = messages.Select(m => m.Id).ToList();
        // One query loads the rows already stored for this batch, together with their bodies, so
        // Map updates the loaded body instead of building a second one. Rows of other accounts
        // with the same id are not matched.
        var existing = await ctx.Emails.Where(e => e.AccountEmail == account && ids.Contains(e.Id))
            .Include(e => e.Body)
            .ToDictionaryAsync(e => e.Id, ct);

        // 낙관적 송신 행 합치기: 서버 행과 Client-ID 가 같은 로컬 송신 행(다른 id)을 찾아 둔다.
        Dictionary<string, EmailEntity>? mergeable = null;
        // Merge candidates are looked up only for the Sent role. They are local rows whose
        // DedupeKey is "cid:" plus a client id seen on the server messages, but whose id is not
        // among the incoming ids. If several local rows share a key, only the first one is kept
        // for merging.
        if (spec.Role == Role.Sent)
        {
            var mergeKeys = messages.Select(ClientIdOf).Where(c => !string.IsNullOrEmpty(c)).Select(c => "cid:" + c).Distinct(StringComparer.Ordinal).ToList();
            if (mergeKeys.Count > 0)
            {
                mergeable = (await ctx.Emails
                    .Where(e => e.AccountEmail == account && e.DedupeKey != null && mergeKeys.Contains(e.DedupeKey!) && !ids.Contains(e.Id))
                    .Include(e => e.Body).ToListAsync(ct))
                    .GroupBy(e => e.DedupeKey!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            }
        }

        // 보내는 중인 위치 변경이 있는 이메일은 이번 관측으로 덮어쓰지 않는다.
        var pendingPlacementIds = PendingPlacementIds(account);

        var newCount = 0;
        var syncReads = new List<string>();
        foreach (var msg in messages)
        {
            // isNew is decided by the preloaded dictionary. Because each processed row is written
            // back into it below, a message id repeated later in the same list updates the row
            // already added instead of inserting it twice.
            var isNew = !existing.TryGetValue(msg.Id, out var email);
            // Only existing rows are skipped for pending placement ops. A message that isn't
            // stored yet is still inserted, because there is no local placement to protect.
            if (!isNew && pendingPlacementIds.Contains(msg.Id))
            {
                _log.Debug("[Graph] {Account} {Folder} 보내는 중인 위치 변경이 있어 이번 관측 건너뜀: {Id}", account, spec.WellKnownName, msg.Id);
                continue;
            }
            // A new row takes the Graph id as its primary key and counts toward newCount before
            // any merge adjusts that count.
            if (isNew) { email = new EmailEntity { Id = msg.Id }; ctx.Emails.Add(email); newCount++; }
            // wasUnread is captured before ApplyObservation overwrites IsRead. A row that was
            // unread locally and now reads true on the server is queued for read tracking; new
            // rows never qualify.
            var wasUnread = !isNew && !email!.IsRead;
            // 최근 로컬 변경이 있는 기존 행은 폴더·읽음·플래그 등 로컬 상태를 유지한 채 관측을 적용한다.
            ApplyObservation(msg, email!, spec, account, isNew,
                !isNew && Sync.RecentLocalChangeRegistry.Shared.IsRecent(msg.Id));
            if (wasUnread && email!.IsRead) syncReads.Add(msg.Id);

            // 송신 낙관 행 ↔ 서버 행 합치기: Client-ID 가 일치하고 id 가 다르면 낙관 행은 버리고 서버 행만 남긴다.
            if (spec.Role == Role.Sent && mergeable != null)
            {
                var ownClientId = ClientIdOf(msg);
                // Merges only when this server message carries a client id that matches a
                // different local row. The optimistic row is deleted and its cid key moves onto
                // the server row, so the message isn't listed twice.
                if (!string.IsNullOrEmpty(ownClientId)
                    && mergeable.TryGetValue("cid:" + ownClientId, out var optimistic)
                    && !string.Equals(optimistic.Id, msg.Id, StringComparison.Ordinal))
                {
                    // newCount drops by one when the server row was new, because the message was
                    // already present locally. Removing the key from mergeable stops a second
                    // server row with the same client id from deleting anything more.
                    ctx.Emails.Remove(optimistic);
                    mergeable.Remove("cid:" + ownClientId);
                    email!.ClientID = ownClientId;
                    email.DedupeKey = "cid:" + ownClientId;
                    if (isNew) newCount--;
                    _log.Info("[Graph] {Account} optimistic Sent merged cid={Cid} → graphId={Id}", account,
                        ownClientId, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(msg.Id));
                }
            }
            // After the loop, existing holds every processed row (loaded, new or merged).
            // SyncAttachmentsAsync uses it to find each message's body without another query.
            existing[msg.Id] = email!;
        }

        // A save failure reports (0, true) and skips both read tracking and attachment metadata,
        // since both depend on the rows being stored.
        try { await ctx.SaveChangesAsync(ct); }
        catch (Exception ex) { _log.Error("[Graph] {Account} {Folder} save failed: {Err}", account, spec.WellKnownName, ex.Message); return (0, true); }
        // Reads are recorded only after a successful save, only when a recorder was supplied, and
        // they are tagged with the source "sync".
        if (syncReads.Count > 0 && _readTracking != null) await _readTracking.RecordReadsAsync(syncReads, account, "sync", ct);

        // 첨부 메타 — 실패해도 본문은 이미 저장됐으므로 동기화를 깨지 않는다.
        try
        {
            // Attachment work reuses the same context, so rows and bodies added above are still
            // tracked and visible to it.
            await SyncAttachmentsAsync(messages, existing, account, ctx, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} {Folder} 첨부 메타 동기화 실패(본문은 저장됨): {Err}",
                account, spec.WellKnownName, ex.Message);
        }

        return (newCount, false);
    }

    /// <summary>
    /// 본문 HTML 이 `cid:` 를 참조하는지 — `hasAttachments=false` 로 돌아온 메일 중 이 조건을 만족하는
    /// 것만 첨부 조회 예산을 쓴다.
    /// </summary>
    private static bool BodyReferencesCid(GraphMessage msg)
    {
        var content = msg.Body?.Content;
        // This is a case-insensitive substring test on the raw body. A plain-text body that merely
        // mentions "cid:" also qualifies and just spends one unit of the cid scan budget.
        return !string.IsNullOrEmpty(content) && content.Contains("cid:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>첨부 목록 `$select` — 파생 타입 캐스트로 fileAttachment 의 contentId 까지 받는다.</summary>
    private const string AttachmentSelectWithCast =
        "id,name,contentType,size,isInline,microsoft.graph.fileAttachment/contentId";

    /// <summary>
    /// These are the FolderRole values written for archive and user-folder placements; the other
    /// roles get their token from GraphFolderRole.PositionRole.
    /// </summary>
    internal const string ArchiveFolderRoleToken = "all_mail";
    internal const string OtherFolderRoleToken = "folder";

    /// <summary>
    /// These fields are requested for every folder page. The body is included so message text
    /// arrives in the same page as the headers, and Map can fill the body row without a second
    /// call.
    /// </summary>
    private const string SelectFields =
        "id,subject,bodyPreview,isRead,isDraft,hasAttachments,internetMessageId,conversationId," +
        "receivedDateTime,sentDateTime,from,sender,toRecipients,ccRecipients,bccRecipients,replyTo," +
        "flag,categories,body";

    /// <summary>파생 타입 캐스트 멤버를 `$select` 에서 400 으로 거부한 서버를 만난 뒤의 폴백 상태(프로세스당 1회 고정) —
    /// 이후 조회는 안전 셋으로 하고 contentId 는 필요한 첨부의 개별 GET 으로 확보한다.</summary>
    private static volatile bool s_attachmentSelectCastRejected;

    /// <summary>
    /// This fallback $select is used once the cast form has been rejected. It lacks contentId,
    /// which is then filled from FetchAttachmentDetailAsync for inline parts within budget.
    /// </summary>
    private const string AttachmentSelectSafe = "id,name,contentType,size,isInline";

    /// <summary>이 크기 이하의 인라인 첨부만 메타 순회에서 바이트를 선다운로드한다.</summary>
    private const long InlinePrefetchMaxBytes = 1024 * 1024;

    /// <summary>한 배치에서 실행할 인라인 상세 조회·선다운로드 상한.</summary>
    private const int InlinePrefetchBudgetPerBatch = 60;
    /// <summary>`hasAttachments=false` 이지만 본문이 cid 를 참조하는 메일의 첨부 조회 예산(배치당).</summary>
    private const int CidScanBudgetPerBatch = 40;

    /// <summary>재시도해도 소용없는 첨부 조회 실패로 퇴역시킨 메시지 키(인스턴스 수명 동안)의 상한.</summary>
    private const int AttachmentMetaBlockedCap = 4096;
    /// <summary>
    /// The dictionary is used as a concurrent set keyed by BlockKey, and entries are never removed.
    /// Once it holds 4096 keys, new permanent failures are no longer recorded, so those messages
    /// are tried again on every round.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _attachmentMetaBlocked
        = new(StringComparer.Ordinal);

    /// <summary>계정·well-known 폴더별 Graph 폴더 id 인메모리 캐시.</summary>
    private readonly ConcurrentDictionary<string, string> _wellKnownFolderIdCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 첨부 메타 동기화: (1) `hasAttachments=true` 인 메시지 전부와 (2) `hasAttachments=false` 이지만 본문 HTML 이
    /// `cid:` 를 참조하는 메시지(예산 한도 내)의 `/attachments` 목록을 조회해 EmailAttachments 행으로 만든다.
    /// 멱등 — PartID 로 키잉하고, PartID 없는 기존 행은 파일명+크기로 매칭해 PartID 를 붙인다.
    /// 이미 PartID 있는 행이 붙은 메시지는 건너뛴다.
    /// </summary>
    private async Task SyncAttachmentsAsync(List<GraphMessage> messages,
        Dictionary<string, EmailEntity> byId, string account, EmailDbContext ctx, CancellationToken ct)
    {
        // Splits candidates in one pass: messages flagged with attachments, and unflagged ones
        // whose body references cid:. candidateSeen drops empty and repeated ids, so no message is
        // listed twice.
        var withAttachments = new List<string>();
        var cidCandidates = new List<string>();
        var candidateSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var msg in messages)
        {
            if (string.IsNullOrEmpty(msg.Id) || !candidateSeen.Add(msg.Id)) continue;
            if (msg.HasAttachments == true) { withAttachments.Add(msg.Id); continue; }
            if (BodyReferencesCid(msg)) cidCandidates.Add(msg.Id);
        }
        // Returning here avoids the DB query and the token request when nothing in the batch can
        // have attachments.
        if (withAttachments.Count == 0 && cidCandidates.Count == 0) return;
        // Flagged messages are listed first, so the cid budget below only limits the unflagged
        // ones and never holds back messages that Graph reports as having attachments.
        var candidates = new List<string>(withAttachments.Count + cidCandidates.Count);
        candidates.AddRange(withAttachments);
        candidates.AddRange(cidCandidates);

        // Loads the existing attachment rows for every candidate in one query and groups them by
        // body id. These lists are later extended in place with new rows, so matching also sees
        // them.
        var existingRows = await ctx.EmailAttachments.Where(a => a.BodyId != null && candidates.Contains(a.BodyId!)).ToListAsync(ct);
        var rowsByBody = existingRows.GroupBy(a => a.BodyId!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var withAttachmentsSet = new HashSet<string>(withAttachments, StringComparer.Ordinal);

        // 인라인 상세 조회·선다운로드 예산(비용 가드).
        int inlineBudget = InlinePrefetchBudgetPerBatch;

        int cidScanBudget = CidScanBudgetPerBatch;
        var targets = new List<string>();
        foreach (var messageId in candidates)
        {
            if (_attachmentMetaBlocked.ContainsKey(BlockKey(account, messageId))) continue;   // 재시도해도 소용없는 실패로 퇴역
            // A message is skipped once any of its rows carries a PartID, since an earlier pass
            // already matched it with Graph; rows without a PartID alone don't count. Example: 10
            // flagged and 55 cid-only messages with no rows give 10 + 40 = 50 targets.
            if (rowsByBody.TryGetValue(messageId, out var cachedRows) && cachedRows.Any(r => !string.IsNullOrEmpty(r.PartID))) continue;   // 이미 확정 행이 있다
            if (!withAttachmentsSet.Contains(messageId))
            {
                if (cidScanBudget <= 0) continue;
                cidScanBudget--;
            }
            targets.Add(messageId);
        }
        if (targets.Count == 0) return;

        // The token is requested only when there is work. Without one, attachments wait for a
        // later round and nothing is blocked.
        var token = await _tokens.GetGraphAccessTokenAsync(account);
        if (string.IsNullOrEmpty(token))
        {
            _log.Warn("[Graph] {Account} 첨부 메타 동기화 보류 — Graph 토큰 없음 ({N}건)", account, targets.Count);
            return;
        }

        int added = 0, updated = 0, references = 0, inlined = 0, skipped = 0, blocked = 0;
        var client = _httpFactory.CreateClient();
        foreach (var messageId in targets)
        {
            ct.ThrowIfCancellationRequested();
            // One metadata call per target, made one after another. The same HttpClient is reused
            // for every call in the batch.
            var fetched = await FetchAttachmentMetadataAsync(client, messageId, account, token, ct);
            var metas = fetched.Items;
            if (metas == null)
            {
                skipped++;
                // Only failures that IsPermanentHttpFailure classes as permanent are blocked, per
                // account. Transient failures and exceptions just count as skipped and come back
                // next round.
                if (fetched.Permanent && _attachmentMetaBlocked.Count < AttachmentMetaBlockedCap
                    && _attachmentMetaBlocked.TryAdd(BlockKey(account, messageId), 0)) blocked++;
                continue;
            }

            // 본문 행: 이번 배치에서 추적 중인 행 우선, 없으면 DB 에서 찾는다. 둘 다 없으면 보류.
            var body = byId.TryGetValue(messageId, out var em) ? em.Body : null;
            // The body comes from the tracked row first, otherwise from a DB lookup. A message
            // whose body exists in neither place is skipped, and the metadata fetched for it this
            // round is dropped.
            body ??= await ctx.EmailBodies.FirstOrDefaultAsync(b => b.Id == messageId, ct);
            if (body is null) { skipped++; continue; }

            // New rows are appended to this list, so a later entry in the same response can match
            // them by PartID instead of creating a duplicate.
            if (!rowsByBody.TryGetValue(messageId, out var rows))
            {
                rows = [];
                rowsByBody[messageId] = rows;
            }
            foreach (var meta in metas)
            {
                var graphAttachmentId = meta.Id?.Trim();
                if (string.IsNullOrEmpty(graphAttachmentId)) continue;

                // Matches first by Graph attachment id, then by an untagged older row with the
                // same file name (case-insensitive) and size. Example: a row "Report.pdf" of 2048
                // bytes with no PartID is adopted by a meta named "report.pdf" of size 2048 and
                // takes its id. A missing meta size compares as 0.
                var row = rows.FirstOrDefault(r => string.Equals(r.PartID, graphAttachmentId, StringComparison.Ordinal))
                          ?? rows.FirstOrDefault(r =>
                              string.IsNullOrEmpty(r.PartID)
                              && string.Equals(r.Filename ?? string.Empty, meta.Name ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                              && r.Size == (meta.Size ?? 0));

                var isNew = row is null;
                if (isNew)
                {
                    row = new EmailAttachmentEntity { BodyId = messageId };
                    ctx.EmailAttachments.Add(row);
                    rows.Add(row);
                    added++;
                }
                else updated++;
                // Every matched or new row is re-tagged with the Graph id and gets a refreshed
                // name and type. An empty or blank name is stored as "attachment".
                row!.PartID = graphAttachmentId;
                row.Filename = string.IsNullOrWhiteSpace(meta.Name) ? "attachment" : meta.Name!.Trim();
                row.MimeType = meta.ContentType;
                var contentId = string.IsNullOrWhiteSpace(meta.ContentId) ? null : meta.ContentId!.Trim();
                var isReference = meta.IsReference;

                // needsBytes holds when the row has neither stored data nor a local path.
                // withinPrefetch needs a known size from 1 to 1,048,576 bytes: a null or zero size
                // never qualifies, and 1,048,577 is already too big.
                var hasBytes = row.Data is { Length: > 0 };
                bool needsBytes = !hasBytes && string.IsNullOrEmpty(row.LocalPath);
                bool withinPrefetch = meta.Size is > 0 and <= InlinePrefetchMaxBytes;
                byte[]? prefetched = null;

                // 인라인인데 목록에 contentId 가 없으면 개별 조회로 contentId(와 필요하면 바이트)를 확보한다.
                var detailTried = false;
                // The per-item detail GET runs only for inline parts whose list entry lacks a
                // contentId, which is always the case once the safe select is in use. References
                // and large or unsized parts are skipped, and each call spends one unit of the
                // shared 60-unit budget.
                if (meta.IsInline == true && contentId == null && !isReference
                    && withinPrefetch && inlineBudget > 0)
                {
                    inlineBudget--;
                    detailTried = true;
                    var detail = await FetchAttachmentDetailAsync(client, messageId, graphAttachmentId, token, _log, ct);
                    // A contentId from the detail replaces the missing one. The detail can also
                    // reveal a reference attachment the list didn't mark, and its bytes are kept
                    // only if the row still needs them.
                    if (!string.IsNullOrWhiteSpace(detail.ContentId)) contentId = detail.ContentId!.Trim();
                    if (detail.IsReference) isReference = true;
                    if (needsBytes) prefetched = detail.Bytes;
                }
                row.ContentID = contentId;
                // IsInline requires both the inline flag and a content id. An inline part without
                // any content id is therefore treated as a regular attachment and counted in
                // AttachmentsCount below.
                row.IsInline = meta.IsInline == true && !string.IsNullOrEmpty(row.ContentID);

                hasBytes = row.Data is { Length: > 0 };
                // The size from the list is applied only while no bytes are stored; once Data
                // exists, its real length stays. A null list size keeps the old value.
                if (!hasBytes) row.Size = meta.Size ?? row.Size;
                if (isReference) references++;

                // Bytes from the detail call are stored here. The separate download below runs
                // only when no detail call was made for this item, so a detail with no bytes
                // doesn't trigger a second request. Both draw on one budget: 40 detail calls leave
                // 20 downloads.
                if (prefetched is { Length: > 0 })
                { row.Data = prefetched; row.Size = prefetched.Length; inlined++; }
                else if (!detailTried && row.IsInline && !isReference && needsBytes
                         && withinPrefetch && inlineBudget > 0)
                {
                    inlineBudget--;
                    var bytes = await DownloadAttachmentBytesAsync(client, messageId, graphAttachmentId, token, _log, ct);
                    if (bytes is { Length: > 0 })
                    {
                        row.Data = bytes;
                        row.Size = bytes.Length;
                        inlined++;
                    }
                }

                prefetched = null;
            }

            // 첨부 수는 인라인이 아닌 행만 센다.
            var attachmentRows = rows.Where(r => !r.IsInline).ToList();
            // AttachmentsCount is clamped to short.MaxValue (32767) before the cast, so a very
            // large count can't wrap to a negative value.
            body.HasAttachmentsHint = attachmentRows.Count > 0;
            body.AttachmentsCount = (short)Math.Min(short.MaxValue, attachmentRows.Count);
        }

        // A failure here is only logged. PersistAsync has already saved the messages and still
        // returns success, so attachment metadata is simply tried again on a later round.
        try
        {
            await ctx.SaveChangesAsync(ct);
            _log.Info("[Graph] {Account} 첨부 메타 — 대상 {N}건 / 신규 {A} / 갱신 {U} / 인라인 선다운로드 {I} / 클라우드링크 {R} / 보류 {S} / 영구실패 {B}",
                account, targets.Count, added, updated, inlined, references, skipped, blocked);
        }
        catch (Exception ex)
        {
            _log.Error("[Graph] {Account} 첨부 메타 저장 실패: {Err}", account, ex.Message);
        }
    }

    /// <summary>첨부 조회 퇴역 집합의 계정별 키.</summary>
    private static string BlockKey(string account, string messageId) => account + "\n" + messageId;

    /// <summary>재시도해도 소용없는 확정 실패 — 4xx 중 401/403/408/429 를 뺀 것. 그 밖의 실패는 다음 라운드에 다시 시도한다.</summary>
    private static bool IsPermanentHttpFailure(int status) =>
        status is >= 400 and < 500 and not (401 or 403 or 408 or 429);

    // MARK: - 응답 본문 진단 요약

    /// <summary>오류 응답 본문을 한 줄로 접어 최대 500자까지 돌려준다.</summary>
    private static async Task<string> ReadErrorSnippetAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(body)) return "(본문 없음)";
            body = body.Replace("\r", " ").Replace("\n", " ").Trim();
            var cut = Lanrera.Windows.Utilities.TextClip.Prefix(body, 500);
            // Line breaks are flattened first so the snippet stays on one log line. The cut marker
            // is added only when the prefix is shorter than the flattened body, and a read failure
            // returns a description instead of throwing.
            return cut.Length < body.Length ? cut + "…(절단)" : body;
        }
        catch (Exception ex) { return "(본문 읽기 실패: " + ex.Message + ")"; }
    }

    /// <summary>로그용 링크 호스트 — URL 전체 대신 호스트만 남긴다.</summary>
    private static string LinkHostForLog(string? url)
    {
        // A null or empty URL and a non-absolute URL each get a fixed placeholder. Only a valid
        // absolute URL passes its host through LogPrivacy.SafeHost.
        if (string.IsNullOrEmpty(url)) return "(sourceUrl 미제공)";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "?";
        return Lanrera.Windows.ViewModels.LogPrivacy.SafeHost(u.Host);
    }

    /// <summary>첨부 메타 목록 조회(바이트 미포함). 캐스트 `$select` 가 400 이면 프로세스당 1회 안전 셋으로 고정하고 다시 조회한다.</summary>
    private async Task<AttachmentMetaResult> FetchAttachmentMetadataAsync(HttpClient client, string messageId, string account, string token, CancellationToken ct)
    {
        // The static flag picks the select form for every instance. After the first rejection, no
        // call in the process tries the cast again.
        var first = await FetchAttachmentMetadataOnceAsync(client, messageId, account, token,
            s_attachmentSelectCastRejected ? AttachmentSelectSafe : AttachmentSelectWithCast, ct);
        // Any result other than a 400 on the cast form is returned as it is. On that 400, the
        // first result, which IsPermanentHttpFailure would mark permanent, is discarded and the
        // message is fetched again, so the cast rejection never blocks a message.
        if (first.Items is not null || first.Status != 400 || s_attachmentSelectCastRejected) return first;
        s_attachmentSelectCastRejected = true;
        _log.Warn("[Graph] {Account} 첨부 목록 $select 파생타입 캐스트 거부(400) — 안전 필드로 폴백 고정. 이후 인라인 contentId 는 첨부 개별 GET 으로 확보한다", account);
        return await FetchAttachmentMetadataOnceAsync(client, messageId, account, token, AttachmentSelectSafe, ct);
    }

    private async Task<AttachmentMetaResult> FetchAttachmentMetadataOnceAsync(HttpClient client, string messageId, string account, string token, string select, CancellationToken ct)
    {
        // The message id is escaped into the path, while nextLink URLs from later pages are used
        // exactly as the server sends them.
        var escapedId = Uri.EscapeDataString(messageId);
        var nextUrl = $"{GraphBase}/me/messages/{escapedId}/attachments?$select={select}";
        var shortId = Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId);

        var result = new List<GraphAttachment>();
        int pageGuard = 0;
        // pageGuard caps the listing at 10 pages. If a nextLink is still present after that, the
        // items gathered so far are returned as a success with status 200.
        while (nextUrl != null && pageGuard++ < 10)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, nextUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                GraphImmutableID.ApplyImmutableIdPreference(req);

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(30));
                using var resp = await client.SendAsync(req, cts.Token);

                // A non-OK status returns null items along with the permanent verdict and the
                // status. Reading the error body shares this request's 30-second timer.
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    var status = (int)resp.StatusCode;
                    var permanent = IsPermanentHttpFailure(status);
                    var body = await ReadErrorSnippetAsync(resp, cts.Token);
                    _log.Warn("[Graph] {Account} 첨부 목록 HTTP {Code} [msg={Id}] [{Kind}] [select={Select}] body={Body}",
                        account, status, shortId, permanent ? "영구실패-재시도안함" : "일시실패-다음라운드재시도", select, body);
                    return new AttachmentMetaResult(null, permanent, status);
                }

                var json = await resp.Content.ReadAsStringAsync(cts.Token);
                var pageResp = JsonSerializer.Deserialize<GraphAttachmentListResponse>(json);
                if (pageResp?.Value is { Count: > 0 } page)
                    result.AddRange(page);
                nextUrl = pageResp?.NextLink;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _log.Warn("[Graph] {Account} 첨부 목록 조회 실패 [msg={Id}] [select={Select}]: {Err}", account, shortId, select, ex.Message);
                // Exceptions such as network errors, timeouts or bad JSON are treated as
                // transient: Permanent is false and the status is 0, so the message is skipped but
                // not blocked.
                return new AttachmentMetaResult(null, false, 0);
            }
        }
        return new AttachmentMetaResult(result, false, 200);
    }

    /// <summary>첨부 목록 조회 결과 — <paramref name="Items"/> null = 조회 실패. <paramref name="Permanent"/> = 재시도하지 않을 실패.
    /// <paramref name="Status"/> = HTTP 상태(예외는 0).</summary>
    private readonly record struct AttachmentMetaResult(List<GraphAttachment>? Items, bool Permanent, int Status);

    /// <summary>
    /// 첨부 단일 조회 — contentId, 참조 첨부 여부, contentBytes(있으면)를 돌려준다.
    /// 참조 첨부(공유물) 등 contentBytes 가 없는 응답은 Bytes null.
    /// </summary>
    private static async Task<GraphAttachmentDetail> FetchAttachmentDetailAsync(HttpClient client, string messageId, string attachmentId, string token, Lanrera.Windows.Logger.ImapLogger? log, CancellationToken ct)
    {
        // Empty ids return an empty detail straight away. Every failure path also returns (null,
        // null, false), so the caller keeps the list's values unchanged.
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(attachmentId))
            return new GraphAttachmentDetail(null, null, false);
        try
        {
            var escapedMessage = Uri.EscapeDataString(messageId);
            var escapedAttachment = Uri.EscapeDataString(attachmentId);
            var endpointBase = $"{GraphBase}/me/messages/{escapedMessage}/attachments/{escapedAttachment}";

            using (var jsonReq = new HttpRequestMessage(HttpMethod.Get, endpointBase))
            {
                jsonReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                GraphImmutableID.ApplyImmutableIdPreference(jsonReq);

                using var jsonCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Detail calls get 120 seconds, longer than list calls, because the response may
                // carry the attachment's content as base64.
                jsonCts.CancelAfter(TimeSpan.FromSeconds(120));
                using var jsonResp = await client.SendAsync(jsonReq, jsonCts.Token);

                if (jsonResp.StatusCode != HttpStatusCode.OK)
                {
                    var status = (int)jsonResp.StatusCode;
                    var body = await ReadErrorSnippetAsync(jsonResp, jsonCts.Token);
                    log?.Warn("[Graph] 첨부 개별 조회 HTTP {Code} — contentId 미확보 body={Body}", status, body);
                    return new GraphAttachmentDetail(null, null, false);
                }

                using var doc = System.Text.Json.JsonDocument.Parse(await jsonResp.Content.ReadAsStringAsync(jsonCts.Token));
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return new GraphAttachmentDetail(null, null, false);

                // contentId counts only when it is a JSON string; a JSON null or any other type
                // leaves it null.
                string? contentId = root.TryGetProperty("contentId", out var cidEl) && cidEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? cidEl.GetString() : null;
                var odataType = root.TryGetProperty("@odata.type", out var otEl) ? otEl.GetString() : null;
                // A reference attachment is recognized by an @odata.type containing
                // "referenceAttachment". For those, contentBytes is not read at all.
                bool isReference = odataType != null && odataType.Contains("referenceAttachment", StringComparison.OrdinalIgnoreCase);

                byte[]? bytes = null;
                if (!isReference && root.TryGetProperty("contentBytes", out var cbEl) && cbEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var b64 = cbEl.GetString();
                    if (!string.IsNullOrEmpty(b64))
                    {
                        // A bad base64 string only loses the bytes; the contentId and reference
                        // flag found above are still returned.
                        try { bytes = Convert.FromBase64String(b64); }
                        catch (FormatException ex) { log?.Warn("[Graph] 첨부 contentBytes base64 디코드 실패: {Err}", ex.Message); }
                    }
                }
                return new GraphAttachmentDetail(contentId, bytes, isReference);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log?.Warn("[Graph] 첨부 개별 조회 실패 — contentId 미확보: {Err}", ex.Message);
            return new GraphAttachmentDetail(null, null, false);
        }
    }

    private readonly record struct GraphAttachmentDetail(string? ContentId, byte[]? Bytes, bool IsReference);

    /// <summary>
    /// 첨부 본체 바이트 다운로드 — 먼저 `/$value` 를 받고, 실패하거나 비어 있으면 첨부 JSON 의 contentBytes 로 폴백한다.
    /// 참조 첨부(클라우드 링크)는 받을 바이트가 없어 null.
    /// </summary>
    internal static async Task<byte[]?> DownloadAttachmentBytesAsync(HttpClient client, string messageId, string attachmentId, string token, Lanrera.Windows.Logger.ImapLogger? log, CancellationToken ct)
    {
        // Being internal static, this can be called without an instance. It returns null for empty
        // ids and for every failure, and only a non-empty array counts as a download.
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(attachmentId)) return null;
        try
        {
            var escapedMessage = Uri.EscapeDataString(messageId);
            var escapedAttachment = Uri.EscapeDataString(attachmentId);
            var endpointBase = $"{GraphBase}/me/messages/{escapedMessage}/attachments/{escapedAttachment}";

            // (1) `/$value` 원본 바이트.
            using (var valueReq = new HttpRequestMessage(HttpMethod.Get, endpointBase + "/$value"))
            {
                valueReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                GraphImmutableID.ApplyImmutableIdPreference(valueReq);

                using var valueCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each of the two requests gets its own two-minute limit linked to ct.
                valueCts.CancelAfter(TimeSpan.FromMinutes(2));
                using var valueResp = await client.SendAsync(valueReq, valueCts.Token);

                // An OK response with an empty body also falls through to the JSON route, not only
                // a non-OK one.
                if (valueResp.StatusCode == HttpStatusCode.OK)
                {
                    var raw = await valueResp.Content.ReadAsByteArrayAsync(valueCts.Token);
                    if (raw.Length > 0) return raw;
                }
                else
                {
                    log?.Info("[Graph] 첨부 $value HTTP {Code} → contentBytes 폴백", (int)valueResp.StatusCode);
                }
            }

            // (2) contentBytes 폴백.
            using var jsonReq = new HttpRequestMessage(HttpMethod.Get, endpointBase);
            jsonReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            GraphImmutableID.ApplyImmutableIdPreference(jsonReq);

            using var jsonCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            jsonCts.CancelAfter(TimeSpan.FromMinutes(2));
            using var jsonResp = await client.SendAsync(jsonReq, jsonCts.Token);

            if (jsonResp.StatusCode != HttpStatusCode.OK)
            {
                var status = (int)jsonResp.StatusCode;
                var body = await ReadErrorSnippetAsync(jsonResp, jsonCts.Token);
                log?.Warn("[Graph] 첨부 본체 HTTP {Code} — 바이트 확보 실패 body={Body}", status, body);
                return null;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(await jsonResp.Content.ReadAsStringAsync(jsonCts.Token));
            var root = doc.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object
                && root.TryGetProperty("contentBytes", out var cb)
                && cb.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var b64 = cb.GetString();
                // The JSON fallback decodes contentBytes directly. A FormatException from a bad
                // string reaches the outer catch and returns null.
                if (!string.IsNullOrEmpty(b64)) return Convert.FromBase64String(b64);
            }

            // (3) 바이트가 없는 두 경우를 구분해 로그한다 — 참조 첨부(referenceAttachment)와 그 밖의 첨부.
            var odataType = root.ValueKind == System.Text.Json.JsonValueKind.Object
                && root.TryGetProperty("@odata.type", out var ot) ? ot.GetString() : null;
            // From here on, the code only chooses which message to log; both branches end in null.
            if (odataType != null && odataType.Contains("referenceAttachment", StringComparison.OrdinalIgnoreCase))
            {
                // 클라우드 링크 첨부는 다운로드할 바이트가 없다. 로그에는 URL 전체가 아닌 호스트만 남긴다.
                string? sourceUrl = root.ValueKind == System.Text.Json.JsonValueKind.Object
                    && root.TryGetProperty("sourceUrl", out var src) && src.ValueKind == System.Text.Json.JsonValueKind.String
                    ? src.GetString() : null;
                log?.Warn("[Graph] 클라우드 링크 첨부(referenceAttachment) — 다운로드할 바이트가 없다. 원본 host={Host} 길이={Len} msg={Mail}",
                    LinkHostForLog(sourceUrl), sourceUrl?.Length ?? 0,
                    Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId));
            }
            else
            {
                log?.Warn("[Graph] 첨부 본체에 contentBytes 가 없다 (odata={Type})", odataType ?? "(미제공)");
            }
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log?.Warn("[Graph] 첨부 바이트 다운로드 실패: {Err}", ex.Message);
            return null;
        }
    }

    /// <summary>증분(delta) 동기화로 받은 받은편지함 메시지를 저장한다. 반환: (새로 저장된 수, 실패 여부).</summary>
    public async Task<(int NewCount, bool Failed)> PersistInboxMessagesAsync(List<GraphMessage> messages, string account,
        CancellationToken ct = default)
    {
        // The delta entry points open the store without the 30-second guard that full sync uses.
        // An open failure is reported as (0, true).
        if (messages.Count == 0) return (0, false);
        EmailDbContextFactory store;
        try { store = _persistence.OpenStoreFor(account); }
        catch (Exception ex) { _log.Warn("[Graph] {Account} delta store open failed: {Err}", account, ex.Message); return (0, true); }
        // Builds the inbox spec inline with the same name, type and role as the inbox entry in the
        // table, with MaxCount set to the batch size.
        var spec = new FolderSpec("inbox", "INBOX", Role.Received, messages.Count);
        return await PersistAsync(messages, spec, account, store, ct);
    }

    /// <summary>증분(delta) 동기화로 받은 보낸편지함 메시지를 저장한다. 반환: (새로 저장된 수, 실패 여부).</summary>
    public async Task<(int NewCount, bool Failed)> PersistSentMessagesAsync(List<GraphMessage> messages, string account,
        CancellationToken ct = default)
    {
        if (messages.Count == 0) return (0, false);
        EmailDbContextFactory store;
        try { store = _persistence.OpenStoreFor(account); }
        catch (Exception ex) { _log.Warn("[Graph] {Account} sent delta store open failed: {Err}", account, ex.Message); return (0, true); }
        // Using the Sent role means delta batches also go through the client-id merge in
        // PersistAsync, provided the messages carry internetMessageHeaders.
        var spec = new FolderSpec("sentitems", "SENT", Role.Sent, messages.Count);
        return await PersistAsync(messages, spec, account, store, ct);
    }

    /// <summary>증분(delta) 동기화로 받은 well-known 폴더 메시지를 저장한다. 모르는 폴더면 (0, false).</summary>
    public async Task<(int NewCount, bool Failed)> PersistFolderMessagesAsync(string wellKnownName, List<GraphMessage> messages, string account,
        CancellationToken ct = default)
    {
        if (messages.Count == 0) return (0, false);
        // The lookup is exact and case-sensitive. An unknown name returns (0, false) without
        // opening the store, so it is not reported as a failure.
        var spec = FoldersToSync.FirstOrDefault(s => s.WellKnownName == wellKnownName);
        if (spec == null) return (0, false);
        EmailDbContextFactory store;
        try { store = _persistence.OpenStoreFor(account); }
        catch (Exception ex) { _log.Warn("[Graph] {Account} {Folder} delta store open failed: {Err}", account, wellKnownName, ex.Message); return (0, true); }
        // with makes a new record, so the shared FoldersToSync entry itself is left unchanged.
        return await PersistAsync(messages, spec with { MaxCount = messages.Count }, account, store, ct);
    }

    /// <summary>보내는 중인 위치 변경(이동·보관 계열 대기 작업)이 있는 이메일 id — 동기화 관측이 낙관 결과를 덮지 않게 한다.</summary>
    private System.Collections.Generic.HashSet<string> PendingPlacementIds(string account)
    {
        // Only move, delete, archive and restore ops are collected; other pending op types don't
        // hold a row. Ids compare ordinally.
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var pending in _retry.GetPendingOps(account))
        {
            switch (pending.OpType)
            {
                case MailRetryManager.PendingOpType.MoveToSpam:
                case MailRetryManager.PendingOpType.MoveToTrash:
                case MailRetryManager.PendingOpType.PermanentDelete:
                case MailRetryManager.PendingOpType.Archive:
                case MailRetryManager.PendingOpType.Unarchive:
                case MailRetryManager.PendingOpType.RestoreFromTrash:
                case MailRetryManager.PendingOpType.RestoreFromSpam:
                case MailRetryManager.PendingOpType.PermanentDeleteSpam:
                    ids.Add(pending.EmailId);
                    break;
            }
        }
        return ids;
    }

    /// <summary>증분 동기화에서 삭제로 확인된 메시지를 로컬 저장소에서 지운다.</summary>
    public async Task DeleteMessagesAsync(List<string> ids, string account, CancellationToken ct = default)
    {
        // Store-open and save failures are only logged and give the caller no failure signal. Ids
        // with no local row are ignored.
        if (ids.Count == 0) return;
        EmailDbContextFactory store;
        try { store = _persistence.OpenStoreFor(account); }
        catch (Exception ex) { _log.Warn("[Graph] {Account} delta delete store open failed: {Err}", account, ex.Message); return; }
        await using var ctx = store.Create();
        var rows = await ctx.Emails.Where(e => e.AccountEmail == account && ids.Contains(e.Id))
            .Include(e => e.Body).ToListAsync(ctx is null ? ct : ct);
        if (rows.Count == 0) return;
        ctx.Emails.RemoveRange(rows);
        try { await ctx.SaveChangesAsync(ct); }
        catch (Exception ex) { _log.Error("[Graph] {Account} delta delete save failed: {Err}", account, ex.Message); }
    }

    // MARK: - @removed 처리

    private enum GraphExistence { Found, NotFound, Error }
    private enum GraphParentFolder { Found, NotFound, Error }

    private readonly record struct GraphExistenceResult(GraphExistence Kind, string? NewId);
    private readonly record struct GraphParentFolderResult(GraphParentFolder Kind, string? ParentId);

    /// <summary>well-known 폴더 이름 → Graph 폴더 id (계정별 캐시). 조회에 실패한 폴더는 결과에서 빠진다.</summary>
    private async Task<Dictionary<string, string>> WellKnownFolderIdsAsync(string account, string token, CancellationToken ct)
    {
        // Cache keys have the form account|name. Only found ids are cached, so a folder whose
        // lookup failed is asked for again on the next call, and the result may lack some names,
        // which callers must check.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in FoldersToSync)
        {
            var key = account + "|" + spec.WellKnownName;
            if (_wellKnownFolderIdCache.TryGetValue(key, out var cached))
            {
                result[spec.WellKnownName] = cached;
                continue;
            }
            var id = await GraphWellKnownFolderIdAsync(spec.WellKnownName, account, token, ct);
            if (!string.IsNullOrEmpty(id))
            {
                _wellKnownFolderIdCache[key] = id!;
                result[spec.WellKnownName] = id!;
            }
        }
        return result;
    }

    /// <summary>
    /// internetMessageId 로 메시지가 폴더(또는 사서함 전체)에 있는지 `$filter` 로 확인한다.
    /// 조회 실패는 Error(보류)로 돌려준다.
    /// </summary>
    private async Task<GraphExistenceResult> GraphMessageExistsAsync(string? internetMessageId, string? wellKnownName,
        string account, string token, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(internetMessageId))
            return new GraphExistenceResult(GraphExistence.Error, null);

        // Without a folder, the whole mailbox is searched, parentFolderId is selected, and $top is
        // 2; with a folder, only the id and one match are requested. Example: the value ab'c
        // becomes the OData literal 'ab''c' before URL encoding.
        var baseUrl = wellKnownName == null
            ? "https://graph.microsoft.com/v1.0/me/messages"
            : "https://graph.microsoft.com/v1.0/me/mailFolders/" + wellKnownName + "/messages";
        var scope = wellKnownName ?? "mailbox(전체)";
        var escaped = internetMessageId.Replace("'", "''");
        var filter = Uri.EscapeDataString("internetMessageId eq '" + escaped + "'");
        var selector = wellKnownName == null ? "id,parentFolderId" : "id";
        var top = wellKnownName == null ? "2" : "1";
        var url = $"{baseUrl}?$filter={filter}&$select={selector}&$top={top}";

        var client = _httpFactory.CreateClient();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var resp = await client.SendAsync(req, cts.Token);

            if (resp.StatusCode != HttpStatusCode.OK)
            {
                _log.Warn("[Graph] {Account} $filter {Scope} HTTP {Code} → error(보류)",
                    account, scope, (int)resp.StatusCode);
                return new GraphExistenceResult(GraphExistence.Error, null);
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            var list = JsonSerializer.Deserialize<GraphMessageListResponse>(json);
            // Only the first match is used. An empty list means NotFound, while a non-OK status or
            // an exception means Error, so the caller can put off its decision.
            var match = list?.Value is { Count: > 0 } matched ? matched[0] : null;
            _log.Info("[Graph] {Account} $filter {Scope} → {Result} [imid={Imid}]",
                account, scope, match == null ? "notFound(0건)" : $"found({list!.Value.Count}건)",
                Lanrera.Windows.ViewModels.LogPrivacy.MailTag(internetMessageId));
            return match == null
                ? new GraphExistenceResult(GraphExistence.NotFound, null)
                : new GraphExistenceResult(GraphExistence.Found, match.Id);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} $filter {Scope} failed → error(보류): {Err}", account, scope, ex.Message);
            return new GraphExistenceResult(GraphExistence.Error, null);
        }
    }

    /// <summary>메시지 id 의 현재 상위 폴더 id — 404 는 NotFound, 그 밖의 실패는 Error(보류).</summary>
    private async Task<GraphParentFolderResult> GraphMessageParentFolderAsync(string id, string account, string token, CancellationToken ct)
    {
        // 404 is the only NotFound. An OK response without a parentFolderId counts as Error, not
        // as a location.
        if (string.IsNullOrEmpty(id)) return new GraphParentFolderResult(GraphParentFolder.Error, null);
        var escaped = Uri.EscapeDataString(id);
        var url = "https://graph.microsoft.com/v1.0/me/messages/" + escaped + "?$select=id,parentFolderId";
        var client = _httpFactory.CreateClient();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            GraphImmutableID.ApplyImmutableIdPreference(req);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var resp = await client.SendAsync(req, cts.Token);
            switch (resp.StatusCode)
            {
                case HttpStatusCode.OK:
                    var json = await resp.Content.ReadAsStringAsync(ct);
                    var parent = JsonSerializer.Deserialize<GraphMessage>(json)?.ParentFolderId;
                    return string.IsNullOrEmpty(parent)
                        ? new GraphParentFolderResult(GraphParentFolder.Error, null)
                        : new GraphParentFolderResult(GraphParentFolder.Found, parent);
                case HttpStatusCode.NotFound:
                    return new GraphParentFolderResult(GraphParentFolder.NotFound, null);
                default:
                    _log.Warn("[Graph] {Account} parentFolder GET HTTP {Code} → error(보류) [msg={Mail}]",
                        Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(account), (int)resp.StatusCode,
                        Lanrera.Windows.ViewModels.LogPrivacy.MailTag(id));
                    return new GraphParentFolderResult(GraphParentFolder.Error, null);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} parentFolder GET 실패 → error(보류): {Err}", account, ex.Message);
            return new GraphParentFolderResult(GraphParentFolder.Error, null);
        }
    }

    /// <summary>well-known 폴더 이름의 Graph 폴더 id — 실패하면 null.</summary>
    private async Task<string?> GraphWellKnownFolderIdAsync(string wellKnownName, string account, string token,
        CancellationToken ct)
    {
        // Returns the id string of the folder resource, or null for any non-OK status, a missing
        // property, or any exception other than caller cancellation.
        var url = "https://graph.microsoft.com/v1.0/me/mailFolders/" + wellKnownName + "?$select=id";
        var client = _httpFactory.CreateClient();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            GraphImmutableID.ApplyImmutableIdPreference(req);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var resp = await client.SendAsync(req, cts.Token);
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                _log.Warn("[Graph] {Account} well-known 폴더 id {Folder} HTTP {Code}",
                    account, wellKnownName, (int)resp.StatusCode);
                return null;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} well-known 폴더 id {Folder} 실패: {Err}", account, wellKnownName, ex.Message);
            return null;
        }
    }

    /// <summary>@removed 메시지 판정값.</summary>
    private enum RemovalDecisionKind
    {
        /// <summary>동기화 대상 well-known 폴더로 이동했다.</summary>
        MovedToFolder,
        /// <summary>사용자 폴더로 이동했다.</summary>
        MovedToOtherFolder,
        /// <summary>어디에도 없다(영구 삭제).</summary>
        NotFoundAnywhere,
        /// <summary>판정할 수 없다(조회 실패) — 보류.</summary>
        Unresolved,
    }

    private readonly record struct RemovalDecision(RemovalDecisionKind Kind, string? NewId, FolderSpec? Spec = null);

    /// <summary>
    /// 받은편지함 delta 의 @removed 항목을 판정해 적용한다 — 메시지의 현재 상위 폴더를 조회해 다른 폴더로의 이동은
    /// 로컬 행의 폴더 정보를 갱신하고, 어디에도 없으면 지우고, 판정할 수 없으면 보류한다.
    /// </summary>
    /// <returns>true = 보류·실패가 있어 커서를 소비하지 말아야 한다.</returns>
    public async Task<bool> ResolveInboxRemovalsAsync(List<string> removedIds, string account, CancellationToken ct = default)
    {
        // true tells the delta caller not to advance its cursor. An empty list, or no matching
        // local rows, returns false because nothing needs another try.
        if (removedIds.Count == 0) return false;
        EmailDbContextFactory store;
        try { store = _persistence.OpenStoreFor(account); }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} @removed store open failed: {Err}", account, ex.Message);
            return true;
        }
        // The context is created without a using block and disposed in finally, so it stays open
        // across the early returns and through the transaction in ApplyRemovalDecisionsAsync.
        var ctx = store.Create();
        try
        {
            var rows = await ctx.Emails.Where(e => e.AccountEmail == account && removedIds.Contains(e.Id))
                .Include(e => e.Body).ToListAsync(ct);
            if (rows.Count == 0) return false;   // 로컬에 해당 행이 없다 — 처리할 것이 없다

            var pendingIds = PendingPlacementIds(account);
            var token = await _tokens.GetGraphAccessTokenAsync(account);
            if (string.IsNullOrEmpty(token))
            {
                _log.Warn("[Graph] {Account} @removed 판정 전면 보류 — Graph 토큰 없음 ({N}건, 커서 미소비)",
                    account, rows.Count);
                return true;
            }
            var folderIds = await WellKnownFolderIdsAsync(account, token, ct);
            // 휴지통·스팸 폴더 id 를 모르면 이동과 삭제를 구별할 수 없어 전부 보류한다.
            if (!folderIds.ContainsKey("deleteditems") || !folderIds.ContainsKey("junkemail"))
            {
                _log.Warn("[Graph] {Account} well-known 폴더 id 조회 실패 → @removed 판정 전면 보류 ({N}건, 커서 미소비)",
                    account, rows.Count);
                return true;
            }
            // registry maps each resolved Graph folder id back to its FolderSpec, so a probed
            // parentFolderId becomes a local placement. A folder whose id wasn't resolved can't
            // match, and its messages fall into the user-folder case.
            var registry = new Dictionary<string, FolderSpec>(StringComparer.Ordinal);
            foreach (var spec in FoldersToSync)
            {
                if (folderIds.TryGetValue(spec.WellKnownName, out var fid)) registry[fid] = spec;
            }

            var unresolved = false;
            var decisions = new Dictionary<string, RemovalDecision>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // 보내는 중인 위치 변경이 있는 행은 판정하지 않는다.
                if (pendingIds.Contains(row.Id))
                {
                    _log.Debug("[Graph] {Account} @removed 보류: 보내는 중인 위치 변경 있음 [msg={Mail}]",
                        account, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(row.Id));
                    // A row held by a pending op gets no decision and doesn't set unresolved, so
                    // on its own it doesn't stop the cursor from advancing.
                    continue;
                }
                // One GET per row, one after another. Example: a parent matching junkemail gives
                // MovedToFolder with the Spam spec; a parent outside the registry gives the user
                // folder; 404 gives NotFoundAnywhere; anything else gives Unresolved, which makes
                // the method return true.
                var probe = await GraphMessageParentFolderAsync(row.Id, account, token, ct);
                RemovalDecision decision;
                // NewId is the row's own id, so moves decided here keep the primary key, and
                // PublishMoveChanges sends only a Deleted change for them.
                if (probe.Kind == GraphParentFolder.Found && probe.ParentId != null
                    && registry.TryGetValue(probe.ParentId, out var spec))
                    decision = new RemovalDecision(RemovalDecisionKind.MovedToFolder, row.Id, spec);
                else if (probe.Kind == GraphParentFolder.Found)
                    decision = new RemovalDecision(RemovalDecisionKind.MovedToOtherFolder, row.Id, OtherFolderSpec);
                else if (probe.Kind == GraphParentFolder.NotFound)
                    decision = new RemovalDecision(RemovalDecisionKind.NotFoundAnywhere, null);
                else
                    decision = new RemovalDecision(RemovalDecisionKind.Unresolved, null);
                if (decision.Kind == RemovalDecisionKind.Unresolved) unresolved = true;
                decisions[row.Id] = decision;
            }

            bool applyFailed = await ApplyRemovalDecisionsAsync(ctx, rows, decisions, account, ct);
            return unresolved || applyFailed;
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>
    /// 판정 결과를 한 트랜잭션으로 적용한다(외래 키 검사는 커밋까지 미룬다). 저장에 실패하면 되돌리고 true 를 돌려준다.
    /// 커밋된 이동만 EmailChanged 로 발행한다.
    /// </summary>
    private async Task<bool> ApplyRemovalDecisionsAsync(EmailDbContext ctx, List<Lanrera.Windows.Models.EmailEntity> rows,
        Dictionary<string, RemovalDecision> decisions, string account, CancellationToken ct)
    {
        // Rows without a decision, and decisions missing a spec or id, count as skipped. Deletions
        // are only staged on the context until SaveChangesAsync runs inside the transaction.
        int movedOther = 0, deleted = 0, skipped = 0;
        var movedByFolder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var plans = new List<(Lanrera.Windows.Models.EmailEntity Row, FolderSpec Spec, string NewGraphId)>();
        foreach (var row in rows)
        {
            if (!decisions.TryGetValue(row.Id, out var decision)) { skipped++; continue; }
            switch (decision.Kind)
            {
                case RemovalDecisionKind.MovedToFolder when decision.Spec != null && !string.IsNullOrEmpty(decision.NewId):
                    plans.Add((row, decision.Spec, decision.NewId!));
                    movedByFolder[decision.Spec.WellKnownName] = movedByFolder.GetValueOrDefault(decision.Spec.WellKnownName) + 1;
                    break;
                case RemovalDecisionKind.MovedToOtherFolder when decision.Spec != null && !string.IsNullOrEmpty(decision.NewId):
                    plans.Add((row, decision.Spec, decision.NewId!));
                    movedOther++;
                    break;
                case RemovalDecisionKind.NotFoundAnywhere:
                    ctx.Emails.Remove(row);
                    deleted++;
                    break;
                default:
                    skipped++;
                    break;
            }
        }

        bool failed = false;
        var committedMoves = new List<(string OldId, string NewId)>();   // 커밋에 성공한 이동만 남긴다
        // No transaction is opened when there is nothing to move or delete.
        if (plans.Count > 0 || deleted > 0)
        {
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            try
            {
                // SQLite's defer_foreign_keys postpones foreign-key checks until commit. The
                // Emails id change and the matching EmailBodies, EmailAttachments and EmailAIData
                // updates can therefore run one after another without failing in between.
                await ctx.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON;", ct);
                foreach (var (row, spec, newId) in plans)
                {
                    var oldId = row.Id;
                    // The raw SQL moves run before SaveChangesAsync writes the staged deletions.
                    // Both happen in the same transaction and commit together.
                    await ApplyFolderMoveAsync(ctx, row, spec, newId, account, ct);
                    committedMoves.Add((oldId, newId));
                }
                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch (Exception ex)
            {
                // On failure, every recorded move is forgotten so nothing is published, and a
                // rollback is attempted; a rollback error is only logged at debug level. The
                // caller then returns true and the cursor stays where it is.
                failed = true;
                committedMoves.Clear();
                _log.Error("[Graph] {Account} @removed 처리 저장 실패(커서 미소비 → 재처리): {Err}", account, ex.Message);
                try { await tx.RollbackAsync(ct); }
                catch (Exception rollbackEx)
                {
                    _log.Debug("[Graph] {Account} @removed 저장 되돌리기 실패 — 무시 code={Code}",
                        account, rollbackEx.GetType().Name);
                }
            }
        }

        _log.Info("[Graph] {Account} @removed 처리 — 이동 [{Moved}] / 사용자 폴더 {O} / 삭제 {D} / 판정 보류 {K}",
            account, string.Join(", ", movedByFolder.Select(kv => $"{kv.Key} {kv.Value}")), movedOther, deleted, skipped);
        // Publishing happens outside the transaction and only for moves that committed.
        PublishMoveChanges(committedMoves, account);
        return failed;
    }

    /// <summary>
    /// 커밋된 이동마다 EmailChanged 를 발행한다 — 옛 id 는 Deleted, id 가 바뀌었으면 새 id 는 HeaderUpdated.
    /// </summary>
    private void PublishMoveChanges(List<(string OldId, string NewId)> committedMoves, string account)
    {
        if (committedMoves.Count == 0) return;
        // Capacity is twice the move count, which is the most the list can hold. Example: two
        // moves, one keeping its id and one with a new id, produce three changes: two Deleted and
        // one HeaderUpdated.
        var changes = new List<(Lanrera.Windows.Core.EmailChangeKind Kind, string? EmailId)>(committedMoves.Count * 2);
        foreach (var (oldId, newId) in committedMoves)
        {
            changes.Add((Lanrera.Windows.Core.EmailChangeKind.Deleted, oldId));
            if (!string.Equals(oldId, newId, StringComparison.Ordinal))
                changes.Add((Lanrera.Windows.Core.EmailChangeKind.HeaderUpdated, newId));
        }
        _bus.ReportEmailChanges(account, changes);
        _log.Info("[Graph] {Account} @removed 이동 {N}건 EmailChanged 발행(Deleted+새 id 갱신) — 목록 자동 재적재 트리거",
            account, committedMoves.Count);
    }

    /// <summary>이동된 행의 폴더 정보와 id 를 갱신하고, id 가 바뀌었으면 본문·첨부·AI 데이터의 참조 id 도 옮긴다.</summary>
    private async Task ApplyFolderMoveAsync(EmailDbContext ctx, Lanrera.Windows.Models.EmailEntity row, FolderSpec spec,
        string newGraphId, string account, CancellationToken ct)
    {
        // Archive and user-folder moves use the fixed tokens; every other role goes through
        // PositionRoleOf and GraphFolderRole.PositionRole, the same way Map does.
        var folderRole = spec.Role == Role.Archive ? ArchiveFolderRoleToken
            : spec.Role == Role.Other ? OtherFolderRoleToken
            : GraphFolderRole.PositionRole(PositionRoleOf(spec.Role));
        var isArchived = spec.Role == Role.Archive ? 1 : 0;
        var isDraft = spec.Role == Role.Draft ? 1 : 0;
        var oldId = row.Id;
        // Placeholders are positional, and {6} is isDraft, listed last in the array. The update is
        // scoped by account, so another account's row with the same id is untouched. IsOutgoing,
        // IsRead and the other columns keep their stored values.
        await ctx.Database.ExecuteSqlRawAsync(
            "UPDATE Emails SET FolderRole = {0}, InboxType = {1}, IsDraft = {6}, IsArchived = {2}, Id = {3} WHERE Id = {4} AND AccountEmail = {5};",
            new object[] { folderRole, spec.InboxType, isArchived, newGraphId, oldId, account, isDraft }, ct);
        // The dependent tables are re-keyed only when the Graph id changes; with the same id, all
        // three updates are skipped.
        if (!string.Equals(oldId, newGraphId, StringComparison.Ordinal))
        {
            await ctx.Database.ExecuteSqlRawAsync(
                "UPDATE EmailBodies SET Id = {0} WHERE Id = {1};", new object[] { newGraphId, oldId }, ct);
            await ctx.Database.ExecuteSqlRawAsync(
                "UPDATE EmailAttachments SET BodyId = {0} WHERE BodyId = {1};", new object[] { newGraphId, oldId }, ct);
            await ctx.Database.ExecuteSqlRawAsync(
                "UPDATE EmailAIData SET EmailId = {0} WHERE EmailId = {1};", new object[] { newGraphId, oldId }, ct);
        }
    }

    /// <summary>이 폴더로 관측된 메시지는 로컬 보관 표시를 지운다.</summary>
    internal static bool ShouldClearLocalArchive(string wellKnownName) =>
        wellKnownName is "drafts" or "deleteditems" or "junkemail";

    /// <summary>FolderSpec 역할 → 위치 역할.</summary>
    private static GraphFolderRole.Role PositionRoleOf(Role role) => role switch
    {
        Role.Sent => GraphFolderRole.Role.Sent,
        Role.Draft => GraphFolderRole.Role.Draft,
        Role.Trash => GraphFolderRole.Role.Trash,
        Role.Spam => GraphFolderRole.Role.Spam,
        _ => GraphFolderRole.Role.Received,
    };

    // MARK: - 관측 적용

    /// <summary>
    /// 서버 관측을 행에 적용한다. <paramref name="holdLocalState"/> 이면 폴더·읽음·플래그·라벨 등 로컬 상태를 그대로 둔다.
    /// 기존 행이 보관 상태인데 받은편지함/보낸편지함에서 관측되면 보관 표시를 지운다.
    /// </summary>
    internal static void ApplyObservation(GraphMessage msg, EmailEntity entity, FolderSpec spec, string account, bool isNew, bool holdLocalState)
    {
        (string? FolderRole, string? InboxType, bool IsArchived, bool IsDraft, bool IsOutgoing, bool IsRead, bool IsFlagged, string? Labels) held =
            holdLocalState
                ? (entity.FolderRole, entity.InboxType, entity.IsArchived, entity.IsDraft, entity.IsOutgoing, entity.IsRead, entity.IsFlagged, entity.Labels)
                : default;
        // held is captured before Map runs, because Map overwrites every one of these fields from
        // the server message and the spec.
        Map(msg, entity, spec, account);
        if (holdLocalState)
        {
            // The early return means a held row is never un-archived below, even when it shows up
            // in inbox or sent items.
            entity.FolderRole = held.FolderRole!;
            entity.InboxType = held.InboxType!;
            entity.IsArchived = held.IsArchived;
            entity.IsDraft = held.IsDraft;
            entity.IsOutgoing = held.IsOutgoing;
            entity.IsRead = held.IsRead;
            entity.IsFlagged = held.IsFlagged;
            entity.Labels = held.Labels;
            return;
        }
        // An existing row that isn't held loses its local archive flag when the server shows it in
        // inbox or sent items. Map already cleared the flag for drafts, trash and spam, and set it
        // for archive.
        if (!isNew && entity.IsArchived && spec.Role is Role.Received or Role.Sent)
            entity.IsArchived = false;
    }

    /// <summary>Graph 메시지를 이메일 행과 본문 행으로 옮긴다.</summary>
    internal static void Map(GraphMessage msg, EmailEntity email, FolderSpec spec, string account)
    {
        // Received time is preferred and sent time is the fallback. Both can be null, and
        // ParseDate clamps future times to the current time.
        var date = ParseDate(msg.ReceivedDateTime ?? msg.SentDateTime);
        // From falls back to the sender when the from address is missing or blank.
        var from = Addr(msg.From) ?? Addr(msg.Sender);
        var header = new EmailHeaderInfo
        {
            From = from,
            Sender = Addr(msg.Sender),
            To = Addrs(msg.ToRecipients),
            Cc = Addrs(msg.CcRecipients),
            Bcc = Addrs(msg.BccRecipients),
            ReplyTo = Addrs(msg.ReplyTo),
            Subject = msg.Subject,
            Date = date.HasValue ? new DateTimeOffset(date.Value) : (DateTimeOffset?)null,
            MessageId = msg.InternetMessageId,
        };

        email.AccountEmail = account;
        // Uid keeps the low 31 bits of the FNV-1a hash of the Graph id, so it is never negative
        // and fits a signed 32-bit range. ThreadID clears only the sign bit of the hash of the
        // conversation id, or of the message id when that is absent, so messages in one
        // conversation share a ThreadID.
        email.Uid = (long)StableHash(msg.Id) & 0x7FFFFFFFL;
        email.ThreadID = (long)StableHash(msg.ConversationId ?? msg.Id) & long.MaxValue;
        // Headers are requested only on sent-items pages of the full sync, so for the other
        // folders on that path AuthResultsOf yields null, and that null is what gets noted.
        SenderAuthResults.Note(msg.InternetMessageId, AuthResultsOf(msg));
        email.HeaderInfoJSON = JsonSerializer.SerializeToUtf8Bytes(header);
        // Sender and Email keep their earlier values when the new header has no name or the row
        // already has an address. A row with no from address falls back to the account itself.
        email.Sender = header.PrimarySenderName ?? email.Sender;
        if (string.IsNullOrEmpty(email.Email)) email.Email = from?.Mailbox;
        if (string.IsNullOrEmpty(email.Email)) email.Email = account;
        // Timestamp falls back to the stored value, and then to the current time for a message
        // with neither date.
        email.Timestamp = date ?? email.Timestamp ?? DateTime.UtcNow;
        email.RfcMessageID = msg.InternetMessageId;
        // A missing isRead is treated as read.
        email.IsRead = msg.IsRead ?? true;
        email.IsFlagged = string.Equals(msg.Flag?.FlagStatus, "flagged", StringComparison.OrdinalIgnoreCase);
        email.InboxType = spec.InboxType;
        var categories = msg.Categories ?? new List<string>();
        email.Labels = categories.Count > 0 ? string.Join(",", categories) : null;
        var fromAddress = (msg.From?.EmailAddress?.Address ?? string.Empty).ToLowerInvariant();
        // A message counts as outgoing in the Sent role, or when its lower-cased from address
        // equals the normalized account. Drafts are forced back to not outgoing further down.
        email.IsOutgoing = spec.Role == Role.Sent || (fromAddress.Length > 0 && fromAddress == account);
        email.IsDraft = spec.Role == Role.Draft;
        // Archive handling runs in two steps: drafts, trash and spam clear IsArchived, then the
        // archive role sets it. Inbox and sent items leave the flag for ApplyObservation to
        // decide.
        if (ShouldClearLocalArchive(spec.WellKnownName)) email.IsArchived = false;
        email.FolderRole = spec.Role == Role.Archive ? ArchiveFolderRoleToken : GraphFolderRole.PositionRole(PositionRoleOf(spec.Role));
        if (spec.Role == Role.Archive) email.IsArchived = true;
        if (spec.Role == Role.Draft) email.IsOutgoing = false;

        // To is formatted as "Name <mailbox>" when a display name exists, and as the bare mailbox
        // otherwise. An empty list stores the account instead.
        var to = string.Join(", ", Addrs(msg.ToRecipients).Select(a =>
            string.IsNullOrEmpty(a.DisplayName) ? a.Mailbox : a.DisplayName + " <" + a.Mailbox + ">"));
        email.ToRecipients = string.IsNullOrEmpty(to) ? account : to;
        var subject = (msg.Subject ?? string.Empty).Trim();
        // The subject is wrapped in ** markers, with a placeholder for a blank subject. Below,
        // BodyFetcher may replace it with a version that includes a snippet.
        email.Subject = "**" + (subject.Length == 0 ? "(제목 없음)" : subject) + "**";

        // Reuses the loaded body when there is one, forces its id to the message id, and links the
        // email and body to each other.
        var body = email.Body ?? new EmailBodyEntity { Id = msg.Id };
        body.Id = msg.Id;
        body.Email = email;
        email.Body = body;
        var content = msg.Body?.Content ?? string.Empty;
        var isHtml = string.Equals(msg.Body?.ContentType, "html", StringComparison.OrdinalIgnoreCase);
        // A non-blank body replaces one text form and clears the other. A blank body leaves any
        // stored HTML or plain text in place but marks the body pending.
        if (!string.IsNullOrWhiteSpace(content))
        {
            if (isHtml)
            {
                body.ImapHtmlBody = content;
                body.ImapPlainBody = null;
            }
            else
            {
                body.ImapPlainBody = content;
                body.ImapHtmlBody = null;
            }
            body.HasBodyContent = true;
            body.BodyFetchStatus = null;
        }
        else
        {
            body.HasBodyContent = false;
            body.BodyFetchStatus = "pending";
        }
        // Content is reset to an empty array on every mapping, because the text lives in the
        // ImapHtmlBody and ImapPlainBody fields.
        body.Content = Array.Empty<byte>();
        body.MimeType = isHtml ? "text/html" : "text/plain";
        body.CcRecipients = string.Join(", ", Addrs(msg.CcRecipients).Select(a => a.Mailbox));
        body.BccRecipients = string.Join(", ", Addrs(msg.BccRecipients).Select(a => a.Mailbox));
        body.ReplyTo = Addrs(msg.ReplyTo).FirstOrDefault()?.Mailbox;
        if (body.HasBodyContent)
        {
            // The composed subject is applied only when there is body content and the helper
            // returns a non-null value.
            var composed = BodyFetcher.ComposeSubjectWithSnippet(email.Subject, body.ImapPlainBody, body.ImapHtmlBody);
            if (composed != null) email.Subject = composed;
        }
    }

    // MARK: - 발신 인증

    /// <summary>메시지 헤더의 Authentication-Results 값 — 없으면 null.</summary>
    internal static string? AuthResultsOf(GraphMessage msg) =>
        msg.InternetMessageHeaders?
            .FirstOrDefault(h => string.Equals(h.Name?.Trim(), "Authentication-Results", StringComparison.OrdinalIgnoreCase))?
            .Value;

    /// <summary>Microsoft 계정의 메시지 헤더에서 발신 인증 결과를 받아 기록한다.</summary>
    public async Task LookupSenderAuthAsync(string account, string messageId, string rfcMessageId, CancellationToken ct = default)
    {
        // All three ids are required. Accounts whose provider isn't "microsoft" return without
        // making a request.
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(rfcMessageId)) return;
        if (await _tokens.MailProviderForAsync(account) != "microsoft") return;
        var token = await _tokens.GetGraphAccessTokenAsync(account);
        if (string.IsNullOrEmpty(token))
        {
            _log.Warn("[Graph] {Account} 발신 인증 조회 건너뜀 — 토큰 없음 [msg={Mail}]",
                Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(account), Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId));
            return;
        }
        var results = await FetchAuthResultsAsync(account, messageId, token, ct);
        // The result is noted under the RFC message id even when it is null, whether from a
        // missing header, an HTTP error or an exception.
        SenderAuthResults.Note(rfcMessageId, results);
    }

    internal async Task<string?> FetchAuthResultsAsync(string account, string messageId, string token, CancellationToken ct)
    {
        // Requests only the headers. The timeout is 10 seconds, and any 2xx status is accepted,
        // unlike the OK-only checks elsewhere in this class.
        var url = "https://graph.microsoft.com/v1.0/me/messages/" + Uri.EscapeDataString(messageId) + "?$select=internetMessageHeaders";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            GraphImmutableID.ApplyImmutableIdPreference(req);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await _httpFactory.CreateClient().SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warn("[Graph] {Account} 발신 인증 조회 HTTP {Code} → 모름(종전대로) [msg={Mail}]",
                    Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(account), (int)resp.StatusCode,
                    Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId));
                return null;
            }
            var message = JsonSerializer.Deserialize<GraphMessage>(await resp.Content.ReadAsStringAsync(ct));
            return message == null ? null : AuthResultsOf(message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[Graph] {Account} 발신 인증 조회 실패 {Kind} → 모름(종전대로) [msg={Mail}]",
                Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(account), ex.GetType().Name,
                Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId));
            return null;
        }
    }

    // MARK: - Helpers

    /// <summary>송신 시 붙인 Client-ID 헤더 값 — 없으면 null.</summary>
    private static string? ClientIdOf(GraphMessage msg)
    {
        // The header name match trims and ignores case. The value is trimmed, and an empty value
        // counts as absent.
        var clientId = msg.InternetMessageHeaders?
            .FirstOrDefault(h => string.Equals(h.Name?.Trim(), "X-Lanrera-Client-ID", StringComparison.OrdinalIgnoreCase))?
            .Value?.Trim();
        return string.IsNullOrEmpty(clientId) ? null : clientId;
    }

    /// <summary>작업이 제한 시간 안에 끝나지 않으면 null.</summary>
    private static async Task<T?> RunWithTimeout<T>(TimeSpan timeout, Func<Task<T?>> op) where T : class
    {
        // op starts before the timer. When the delay wins, null is returned and opTask keeps
        // running unobserved; the delay itself is not cancelled when the op finishes first.
        var opTask = op();
        var delay = Task.Delay(timeout);
        if (await Task.WhenAny(opTask, delay) == opTask) return await opTask;
        return default;
    }

    private static EmailHeaderInfo.Address? Addr(GraphRecipient? r)
    {
        var email = r?.EmailAddress;
        var address = email?.Address?.Trim();
        if (string.IsNullOrEmpty(address)) return null;
        // The address is trimmed and required. The display name is passed as given and may be
        // null.
        return new EmailHeaderInfo.Address(email!.Name, address);
    }

    /// <summary>
    /// A null list becomes empty, and recipients without an address are dropped rather than kept as
    /// nulls.
    /// </summary>
    private static IList<EmailHeaderInfo.Address> Addrs(List<GraphRecipient>? list) =>
        (list ?? new List<GraphRecipient>()).Select(Addr).Where(a => a != null).Select(a => a!).ToList();

    /// <summary>ISO 날짜를 UTC 로 읽는다 — 미래 시각은 현재로 자른다.</summary>
    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // AssumeUniversal reads strings without an offset as UTC, and AdjustToUniversal converts
        // the ones that have an offset. Text that can't be parsed gives null.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            var utc = parsed.UtcDateTime;
            var now = DateTime.UtcNow;
            // Clamping to the current time stops a message whose sender's clock runs ahead from
            // sorting above mail received after it.
            return utc > now ? now : utc;
        }
        return null;
    }

    /// <summary>FNV-1a 64비트 해시.</summary>
    private static ulong StableHash(string s)
    {
        // The hash is the same in every process, unlike string.GetHashCode, which .NET randomizes
        // per process, so Uid and ThreadID stay stable between runs. The input is the UTF-8 bytes,
        // and the multiply wraps silently on overflow in the default unchecked context.
        ulong hash = 1469598103934665603UL;
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
