using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Search;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Holds short-lived request copies keyed by emailId and wraps MailKit fetches that open folders
/// read-only when needed.
/// </summary>
public sealed class SyncCacheManager
{
    private readonly FetchHelpers _fetcher;
    private readonly LanreraImapClientFactory _factory;
    private readonly ImapLogger _log;

    // ── SWAG 요청 사본: 송신 시 계정+이메일ID+요청언어를 저장, 응답 매칭 시 TakeSwagRequest로 1회 소비.
    //    TTL 10분 지난 사본은 정리되어 같은 키를 다시 찾아도 null.
    internal static readonly TimeSpan SwagRequestTtl = TimeSpan.FromMinutes(10);

    // ── TTL 지난 사본 정리 주기 — CacheSwagRequest·TakeSwagRequest 진입 시 1분 주기로 정리한다.
    private static readonly TimeSpan SwagPruneInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first cache or take call always prunes.
    /// </summary>
    private DateTime _swagPrunedAt;
    private readonly object _swagGate = new();

    // thread-safe: _swagGate(TTL 정리·제거 일체).
    private readonly Dictionary<string, List<(string Account, string Lang, DateTime CachedAt)>> _swagRequests =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Unlike the swag requests, these entries have no TTL and leave only by explicit removal or
    /// account close.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _preaiLang = new(); // emailId → lang
    private readonly ConcurrentDictionary<string, EmailEntityDto> _pendingSwag = new(); // emailId → PendingSwag entity

    public SyncCacheManager(FetchHelpers fetcher, LanreraImapClientFactory factory, ImapLogger log)
    {
        _fetcher = fetcher;
        _factory = factory;
        _log = log;
        // Any change in the account folder that leaves it closed drops all cached copies, so one
        // login's requests never answer another's.
        Lanrera.Windows.Core.AccountDataFolder.Subscribe(this, static s =>
        {
            if (!Lanrera.Windows.Core.AccountDataFolder.IsOpen) s.ClearOnAccountClosed();
        });
    }

    /// <summary>
    /// 송신 요청 사본 캐시 (account-scoped). <paramref name="accountEmail"/>은 소문자·trim으로 정규화해 저장하며,
    /// 같은 emailId·계정의 이전 사본은 새 사본으로 대체한다.
    /// </summary>
    public void CacheSwagRequest(string emailId, string accountEmail, string lang) =>
        CacheSwagRequest(emailId, accountEmail, lang, DateTime.UtcNow);
    /// <summary>시각 주입형 본체(기본 DateTime.UtcNow 주입).</summary>
    internal void CacheSwagRequest(string emailId, string accountEmail, string lang, DateTime nowUtc)
    { if (string.IsNullOrEmpty(emailId)) return; var account = NormalizeAccount(accountEmail); lock (_swagGate) { PruneSwagRequests(nowUtc); if (!_swagRequests.TryGetValue(emailId, out var list)) _swagRequests[emailId] = list = new(1); list.RemoveAll(e => e.Account == account); list.Add((account, lang, nowUtc)); } }

    /// <summary>
    /// 수신 SWAG 분석 응답에 대응하는 송신 사본을 1회 소비한다(소비 후 제거).
    ///   - 키 없음(또는 TTL 지나 정리됨): `(null, null)`.
    ///   - <paramref name="serverAccount"/>와 계정이 일치하는 사본이 있으면 그 사본.
    ///   - 일치하는 사본이 없고 사본이 1개뿐이면 그 사본, 2개 이상이면 `(null, null)`.
    ///   - 사본의 계정이 빈 문자열이면 Account는 null.
    /// </summary>
    public (string? Account, string? Lang) TakeSwagRequest(string emailId, string serverAccount) =>
        TakeSwagRequest(emailId, serverAccount, DateTime.UtcNow);
    /// <summary>시각 주입형 본체(기본 DateTime.UtcNow 주입).</summary>
    internal (string? Account, string? Lang) TakeSwagRequest(string emailId, string serverAccount, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(emailId)) return (null, null); var wanted = NormalizeAccount(serverAccount);
        // Pruning and removal share one lock so a copy cannot expire between lookup and RemoveAt.
        lock (_swagGate) {
            // 소비 전 TTL 정리(1분 주기).
            PruneSwagRequests(nowUtc); if (!_swagRequests.TryGetValue(emailId, out var list) || list.Count == 0) return (null, null);
            { var i = list.FindIndex(e => e.Account == wanted); if (i < 0 && list.Count == 1) i = 0; if (i < 0) return (null, null); var e = list[i]; list.RemoveAt(i); if (list.Count == 0) _swagRequests.Remove(emailId); return (e.Account.Length == 0 ? null : e.Account, e.Lang); }
        }
    }

    /// <summary>
    /// Null becomes an empty account; TakeSwagRequest turns that empty value back into a null
    /// Account.
    /// </summary>
    private static string NormalizeAccount(string? account) => (account ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>주기(<see cref="SwagPruneInterval"/>)가 지났으면 TTL 지난 사본을 걷는다. _swagGate 안에서 호출한다.</summary>
    private void PruneSwagRequests(DateTime nowUtc)
    {
        // Pruning runs at most once a minute, so an expired copy can survive up to a minute past
        // the TTL until the next sweep.
        if (nowUtc - _swagPrunedAt < SwagPruneInterval) return;
        _swagPrunedAt = nowUtc;
        var removed = 0;
        List<string>? emptyKeys = null;
        foreach (var (id, list) in _swagRequests)
        {
            // Age exactly equal to the TTL counts as expired: a copy cached at 12:00 is removed by
            // a prune at 12:10.
            removed += list.RemoveAll(e => nowUtc - e.CachedAt >= SwagRequestTtl);
            // Empty keys are gathered and removed after the loop because the dictionary cannot
            // change while enumerated.
            if (list.Count == 0) (emptyKeys ??= new()).Add(id);
        }
        if (emptyKeys is not null) foreach (var id in emptyKeys) _swagRequests.Remove(id);
        if (removed > 0) Serilog.Log.Information("[SwagCache] 응답 없이 {Ttl}분 지난 요청 사본 걷음 removed={Removed} left={Left}", (int)SwagRequestTtl.TotalMinutes, removed, _swagRequests.Count);
    }

    // 사본을 가진 emailId 키 수(진단·테스트용).
    internal int SwagRequestCount { get { lock (_swagGate) return _swagRequests.Count; } }

    /// <summary>로그인 계정이 닫히면 요청 사본·preai 언어·pending 사본을 모두 비운다.</summary>
    internal void ClearOnAccountClosed()
    { int n; int p; int q; lock (_swagGate) { n = _swagRequests.Count; _swagRequests.Clear(); } p = _preaiLang.Count; q = _pendingSwag.Count; _preaiLang.Clear(); _pendingSwag.Clear(); if (n + p + q > 0) Serilog.Log.Information("[SwagCache] 로그인 계정 닫힘 — 요청 사본 비움 requests={Requests} preai={Preai} pending={Pending}", n, p, q); }

    // ── preai_* 경로 요청 사본 ──
    public void CachePreaiLang(string emailId, string lang) => _preaiLang[emailId] = lang;
    public string? GetPreaiLang(string emailId) => _preaiLang.TryGetValue(emailId, out var l) ? l : null;
    public void RemovePreaiLang(string emailId) => _preaiLang.TryRemove(emailId, out _);

    // ── pending SWAG email_data 사본 ──
    public void CachePendingSwagEmails(IEnumerable<EmailEntityDto> dtos)
    {
        // A later DTO with the same Id replaces the earlier one.
        foreach (var dto in dtos) _pendingSwag[dto.Id] = dto;
    }

    public EmailEntityDto? ConsumePendingSwagEmail(string emailId)
    {
        // Removal and read are one atomic step, so two consumers never both get the same DTO.
        _pendingSwag.TryRemove(emailId, out var dto);
        return dto;
    }

    // ── 앱 재시작 시 pending SWAG 상태 기록 ──
    public void RestorePendingSwagEmails()
    {
        // Only logs the current count; nothing is reloaded here.
        _log.Info("PendingSwag restored: {N}", new object[] { _pendingSwag.Count });
    }

    // ── Indexer 헬퍼 ──

    /// <summary>날짜 구간 페이지 반환. <paramref name="accountEmail"/> 자리표시용(호환 유지).</summary>
    public async Task<IList<IMessageSummary>> FetchFolderByDateRangeAsync(
        string accountEmail, string host, int port, IMailFolder folder,
        DateTime since, DateTime? before, CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        return await _fetcher.FetchByDateRangeAsync(folder, since, before, ct);
    }

    /// <summary>스팸/휴지통 폴더 — 50건 이하면 전체, 그보다 많으면 최근 <paramref name="recentDays"/>일치 반환. <paramref name="accountEmail"/> 자리표시용(호환 유지).</summary>
    public async Task<IList<IMessageSummary>> FetchSpecialFolderAsync(
        string accountEmail, IMailFolder folder, int recentDays = 30, CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        var count = folder.Count;
        // Small folders are fetched whole so older mail is not lost to the date window.
        if (count <= 50)
        {
            var uids = await folder.SearchAsync(SearchQuery.All, ct);
            return await folder.FetchAsync(uids,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
                MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.References |
                MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels, ct);
        }

        // With recentDays = 30, a folder of 51+ messages returns only mail from the last 30 days.
        var since = DateTime.UtcNow.AddDays(-recentDays);
        return await _fetcher.FetchByDateRangeAsync(folder, since, null, ct);
    }

    // ── WebSocket 증분 업데이트 헬퍼 ──

    public async Task<IMessageSummary?> FetchByWebSocketUidAsync(IMailFolder folder, uint uid, CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        var uniqueId = new UniqueId(uid);
        var results = await folder.FetchAsync(new[] { uniqueId },
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.References |
            MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels, ct);
        return results.FirstOrDefault();
    }

    /// <summary>WebSocket messageId 기준 1건 SEARCH + FETCH (폴백 경로). 못 찾으면 null.</summary>
    public async Task<IMessageSummary?> FetchByWebSocketMessageIdAsync(IMailFolder folder, string messageId, CancellationToken ct = default)
    {
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        var uids = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId), ct);
        // No match returns null without a FETCH round trip.
        if (uids.Count == 0) return null;
        var results = await folder.FetchAsync(uids,
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.References |
            MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels, ct);
        // When several messages share the Message-ID, only the first summary returned is used.
        return results.FirstOrDefault();
    }


    /// <summary>Message-ID 헤더 SEARCH로 여러 메일을 찾아 중복 제거 후 한 번에 FETCH. 개별 검색 실패는 경고만 남긴다.</summary>
    public async Task<IList<IMessageSummary>> FetchByWebSocketMessageIdsAsync(IMailFolder folder, IList<string> messageIds, CancellationToken ct = default)
    {
        // Early return avoids opening the folder when there is nothing to search.
        if (messageIds.Count == 0) return Array.Empty<IMessageSummary>();
        if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        var allUids = new List<UniqueId>();
        foreach (var id in messageIds)
        {
            try
            {
                var found = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", id), ct);
                allUids.AddRange(found);
            }
            catch (Exception ex)
            {
                // One failed search is logged with a privacy tag and skipped, so the others still
                // get fetched.
                _log.Warn("WS msg id {Id} search failed: {Err}", new object[] { ViewModels.LogPrivacy.MailTag(id), ex.Message });
            }
        }
        if (allUids.Count == 0) return Array.Empty<IMessageSummary>();
        // Distinct keeps a message matched by two ids from being fetched twice.
        return await folder.FetchAsync(allUids.Distinct().ToList(),
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.References |
            MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels, ct);
    }

    /// <summary>Sent 폴더에서 Gmail 메시지 ID로 메일 검색.</summary>
    public async Task<IMessageSummary?> FetchSentEmailByGmailIdAsync(IMailFolder sentFolder, ulong gmailMessageId, CancellationToken ct = default)
    {
        if (!sentFolder.IsOpen) await sentFolder.OpenAsync(FolderAccess.ReadOnly, ct);
        var uid = await _fetcher.SearchGmailMessageIdAsync(sentFolder, gmailMessageId, ct);
        if (uid is null) return null;
        var results = await sentFolder.FetchAsync(new[] { uid.Value },
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.References |
            MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels, ct);
        return results.FirstOrDefault();
    }

    /// <summary>엔티티 저장에 필요한 필드만 남긴 DTO (MimeMessage는 저장하지 않음).</summary>
    public sealed record EmailEntityDto(
        string Id, string AccountEmail, string FolderRole, long Uid,
        string Subject, DateTimeOffset? Date, string Sender);
}
