/*
 * Checks whether a message just sent with a given client ID has a stored copy in the account's
 * server-side Sent folder, answering Found, NotFound, or Error when the answer can't be known.
 * LookupAsync loads the account once, then sends microsoft/outlook providers to the Graph path and
 * every other provider to the IMAP path. Both paths compare the X-Lanrera-Client-ID header value
 * with cid. An optional since narrows either search to messages from one day before it onward;
 * without it, only the newest RecentScan messages are checked. Failures other than the caller's
 * own cancellation are logged and returned as Error instead of being thrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Http;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 발송 직후 <c>X-Lanrera-Client-ID</c>({cid})로 서버 Sent 폴더에 저장본이 있는지 조회한다.
///
/// <para>provider 분기: <c>microsoft</c>/<c>outlook</c> 은 Graph Sent Items 를, 그 외(빈값은 <c>google</c> 취급)는
/// IMAP Sent 폴더를 조회한다. 계정 조회 실패·서버 미응답·토큰 실패 등 판정할 수 없으면
/// <see cref="SentLookupResult.Error"/>(모름)를 돌려준다.</para>
/// </summary>
public sealed class SentLookupService : ISentLookupService
{
    /// <summary>
    /// Used twice: as the IMAP tail-scan size when since is absent, and as the Graph $top for the
    /// single page read in that case.
    /// </summary>
    private const int RecentScan = 50;
    /// <summary>
    /// With $top=100 per page, a since scan reads at most 50 × 100 = 5000 Graph messages before
    /// giving up with Error.
    /// </summary>
    private const int GraphMaxPages = 50;
    private const string GraphBase = "https://graph.microsoft.com/v1.0";

    private readonly UserManager _users;
    private readonly LanreraImapClientFactory _imapFactory;
    private readonly AccessTokenManager _tokens;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ImapLogger _log;

    public SentLookupService(
        UserManager users,
        LanreraImapClientFactory imapFactory,
        AccessTokenManager tokens,
        IHttpClientFactory httpFactory,
        ImapLogger log)
    {
        _users = users;
        _imapFactory = imapFactory;
        _tokens = tokens;
        _httpFactory = httpFactory;
        _log = log;
    }

    /// <summary>
    /// 서버가 발송분을 자체 Sent 폴더에 남기는 provider(google/gmail/microsoft/outlook)인지 —
    /// 이 경우 서버 Sent 조회 결과는 true·false 둘 다 의미가 있다.
    /// </summary>
    internal static bool ServerSavesSentCopy(string? provider)
    {
        var p = provider?.Trim().ToLowerInvariant();
        return p is "google" or "gmail" or "microsoft" or "outlook";
    }

    /// <summary>
    /// Returns Error for blank input, a missing or unreadable account, or any path failure. Only
    /// cancellation of ct escapes as an exception.
    /// </summary>
    public async Task<SentLookupResult> LookupAsync(
        string account,
        string clientId,
        DateTime? since = null,
        CancellationToken ct = default)
    {
        // Null inputs become empty strings, so a blank account or cid returns Error before the
        // account store is touched.
        var cid = (clientId ?? string.Empty).Trim();
        var acc = (account ?? string.Empty).Trim();
        if (cid.Length == 0 || acc.Length == 0) return SentLookupResult.Error;

        // 계정 provider 1회 조회해 분기한다.
        Models.UserEntity? user;
        try { user = await _users.GetAsync(acc, ct); }
        catch (Exception ex)
        {
            _log.Warn("[SentLookup] {Acc} 계정 조회 실패 → error(모름): {Err}", acc, ex.Message);
            return SentLookupResult.Error;
        }
        // An unknown account gives Error, not NotFound, because no folder was actually searched.
        if (user == null) return SentLookupResult.Error;

        // A null provider becomes "google", while a blank one becomes "". Both take the IMAP
        // branch, since only "microsoft" and "outlook" go to Graph.
        var provider = user.Provider?.Trim().ToLowerInvariant() ?? "google";
        try
        {
            return (provider == "microsoft" || provider == "outlook")
                ? await GraphExistsAsync(acc, cid, since, ct).ConfigureAwait(false)
                : await ImapExistsAsync(user, acc, cid, since, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown. A cancellation not caused by ct
            // falls through to the general handler and becomes Error.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn("[SentLookup] {Acc} cid={Cid} 조회 예외 → error(모름): {Err}", acc, cid, ex.Message);
            return SentLookupResult.Error;
        }
    }

    // ===== IMAP: Sent 폴더 X-Lanrera-Client-ID 헤더 조회 =====

    private async Task<SentLookupResult> ImapExistsAsync(
        Models.UserEntity user,
        string account,
        string cid,
        DateTime? since,
        CancellationToken ct)
    {
        // AccountCenter 표시값(ImapHost/ImapPort 저장값) 우선 → 비면 ResolveHosts 기본값으로 fallback.
        var host = string.IsNullOrEmpty(user.ImapHost)
            ? MailProviderPolicy.ResolveHosts(user.Provider).Item1
            : user.ImapHost;
        // This is reached when the stored host is empty and the provider default is empty too.
        if (string.IsNullOrEmpty(host))
        {
            _log.Warn("[SentLookup] {Acc} IMAP host 미해석 → error(모름)", account);
            return SentLookupResult.Error;
        }
        // A stored port of zero or less falls back to 993, the usual IMAPS port.
        var port = user.ImapPort > 0 ? user.ImapPort : 993;
        // The connection is disposed when the method returns, on every exit path below.
        using var client = await _imapFactory.ConnectAsync(account, host, port, ct).ConfigureAwait(false);

        IMailFolder? sent;
        try
        {
            // The Sent folder is first found by role among the personal-namespace subfolders, then
            // by the server's special-folder lookup. Any exception during either lookup is treated
            // like no folder found.
            var subs = await ImapNamespaces.PersonalRoot(client)
                .GetSubfoldersAsync(StatusItems.None, false, ct).ConfigureAwait(false);
            sent = subs.FirstOrDefault(f => FolderRoleMapper.FromMailFolder(f) == "sent")
                ?? client.GetFolder(SpecialFolder.Sent);
        }
        catch { sent = null; }
        if (sent == null)
        {
            _log.Warn("[SentLookup] {Acc} Sent 폴더 미해석 → error(모름)", account);
            return SentLookupResult.Error;
        }

        // Read-only access is enough here, because the folder is only searched and fetched.
        await sent.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);

        // Only the UID and the one client-ID header are fetched per message, which keeps the scan
        // cheap.
        var req = new FetchRequest(MessageSummaryItems.UniqueId, new[] { "X-Lanrera-Client-ID" });

        // HEADER 매칭 — since 로 좁히고(SEARCH SINCE), 없으면 최근 RecentScan 개로 fallback.
        IList<IMessageSummary> summaries;
        if (since.HasValue)
        {
            // 타임존 경계를 감안해 하루 여유(day-floor)를 둔다.
            var from = since.Value.AddDays(-1);
            IList<UniqueId> uids;
            try
            {
                // IMAP SINCE compares dates only. Together with the extra day, a since at noon
                // widens to the whole of the day before.
                uids = await sent.SearchAsync(SearchQuery.DeliveredAfter(from), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn("[SentLookup] {Acc} SEARCH SINCE 실패 → error(모름): {Err}", account, ex.Message);
                return SentLookupResult.Error;
            }
            // An empty search result is a completed answer, so it returns NotFound without
            // fetching anything.
            if (uids.Count == 0) return SentLookupResult.NotFound;
            summaries = await sent.FetchAsync(uids, req, ct).ConfigureAwait(false);
        }
        else
        {
            var total = sent.Count;
            if (total == 0) return SentLookupResult.NotFound;
            // For example, a folder of 120 messages gives start 70, and FetchAsync(70, -1) reads
            // indexes 70 through 119, which is 50 messages. A folder of 30 starts at 0 and reads
            // all of them.
            var start = total > RecentScan ? total - RecentScan : 0;
            summaries = await sent.FetchAsync(start, -1, req, ct).ConfigureAwait(false);
        }

        // The comparison is exact and case-sensitive, with no trimming applied here.
        var found = summaries.Any(s =>
            string.Equals(CIDHeaderExtractor.Extract(s), cid, StringComparison.Ordinal));
        _log.Info("[SentLookup] {Acc} IMAP cid={Cid} → {Result} (scan {N}통, since={Since})",
            account, cid, found ? "found" : "notFound", summaries.Count,
            since.HasValue ? since.Value.ToString("o") : "nil");
        return found ? SentLookupResult.Found : SentLookupResult.NotFound;
    }

    // ===== Microsoft: Graph Sent Items $filter + internetMessageHeaders =====

    private async Task<SentLookupResult> GraphExistsAsync(
        string account,
        string cid,
        DateTime? since,
        CancellationToken ct)
    {
        // A null or empty token gives Error, because without a token the folder can't be read at
        // all.
        var token = await _tokens.GetGraphAccessTokenAsync(account).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
        {
            _log.Warn("[SentLookup] {Acc} Graph 토큰 없음 → error(모름)", LogPrivacy.MaskEmails(account));
            return SentLookupResult.Error;
        }

        var client = _httpFactory.CreateClient();
        return await ScanGraphSentAsync(client, token, cid, since, _log, account, ct).ConfigureAwait(false);
    }

    // Graph 네트워크·파싱 예외는 여기서 전부 흡수해 Error(모름)로 만든다 —
    // 내부 타임아웃 CTS 의 OperationCanceledException 도 여기서 Error(모름).
    // 외부 취소(ct)는 예외를 삼키지 않고 그대로 전파한다.
    internal static async Task<SentLookupResult> ScanGraphSentAsync(
        HttpClient client,
        string token,
        string cid,
        DateTime? since,
        ImapLogger log,
        string account,
        CancellationToken ct)
    {
        var acc = LogPrivacy.MaskEmails(account);   // Graph 스캔 경로 전체의 PII 마스킹
        try
        {
            return await ScanGraphSentCoreAsync(client, token, cid, since, log, acc, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.Warn("[SentLookup] {Acc} Graph cid={Cid} 조회 예외 → error(모름) kind={Kind}",
                acc, cid, ex.GetType().Name);
            return SentLookupResult.Error;
        }
    }

    private static async Task<SentLookupResult> ScanGraphSentCoreAsync(
        HttpClient client,
        string token,
        string cid,
        DateTime? since,
        ImapLogger log,
        string acc,
        CancellationToken ct)
    {
        int maxPages;
        string url;
        // With since, pages of 100 are followed through nextLink up to GraphMaxPages. Without it,
        // one page of the newest RecentScan messages is read.
        if (since.HasValue)
        {
            // 타임존 경계·Graph 필터 시계 오차를 감안해 하루 여유(day-floor)를 둔다.
            // since 케이스는 RecentScan 한도 대신 최대 GraphMaxPages 페이지까지 훑는다.
            var from = since.Value.AddDays(-1).ToUniversalTime()
                .ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            // The filter is escaped because its spaces and colons can't appear raw in the query
            // string.
            var filter = Uri.EscapeDataString($"sentDateTime ge {from}");
            url = $"{GraphBase}/me/mailFolders/sentitems/messages" +
                  $"?$select=id,internetMessageHeaders&$filter={filter}&$orderby=sentDateTime%20desc&$top=100";
            maxPages = GraphMaxPages;
        }
        else
        {
            url = $"{GraphBase}/me/mailFolders/sentitems/messages" +
                  $"?$select=id,internetMessageHeaders&$orderby=sentDateTime%20desc&$top={RecentScan}";
            maxPages = 1;
        }

        var pageCount = 0;
        // The loop stops when a page has no nextLink or the page budget is used up. Which of the
        // two happened is checked after the loop.
        while (url != null && pageCount < maxPages)
        {
            pageCount++;
            ct.ThrowIfCancellationRequested();

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            GraphImmutableID.ApplyImmutableIdPreference(req);

            // The 30-second timeout covers only SendAsync. Reading the body below uses ct alone.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            using var resp = await client.SendAsync(req, cts.Token).ConfigureAwait(false);
            // Any status other than 200, including throttling or auth failures, is reported as
            // Error rather than retried.
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                log.Warn("[SentLookup] {Acc} Graph SentItems HTTP {Code} → error(모름)", acc, (int)resp.StatusCode);
                return SentLookupResult.Error;
            }

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            SentHeaderListResponse? payload;
            try { payload = JsonSerializer.Deserialize<SentHeaderListResponse>(json); }
            catch (Exception ex)
            {
                log.Warn("[SentLookup] {Acc} Graph 디코드 실패 → error(모름) kind={Kind}", acc, ex.GetType().Name);
                return SentLookupResult.Error;
            }

            // A missing value array counts as an empty page. Header names match case-insensitively
            // after trimming, while the value must equal cid exactly after trimming.
            var found = (payload?.Value ?? new List<SentHeaderMessage>()).Any(m =>
                (m.InternetMessageHeaders ?? new List<GraphInternetHeader>()).Any(h =>
                    string.Equals(h.Name?.Trim(), "X-Lanrera-Client-ID", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(h.Value?.Trim(), cid, StringComparison.Ordinal)));

            if (found)
            {
                log.Info("[SentLookup] {Acc} Graph cid={Cid} → found (page {P})", acc, cid, pageCount);
                return SentLookupResult.Found;
            }
            // A null NextLink ends the loop on the next check, meaning Graph has no more pages.
            url = payload?.NextLink;
        }

        // Without since, maxPages is 1, so a leftover nextLink is ignored. Not finding cid among
        // the newest RecentScan messages then counts as NotFound.
        if (since.HasValue && url != null)
        {
            // since 케이스인데 @odata.nextLink 가 남았다 = maxPages 부족으로 미완성 스캔.
            // 부재가 증명된 것이 아니므로 notFound 대신 판정 불가(error·모름)로 돌려준다.
            log.Warn("[SentLookup] {Acc} Graph cid={Cid} — maxPages({Max}) 초과 미완 스캔 → error(모름)",
                acc, cid, maxPages);
            return SentLookupResult.Error;
        }

        // NotFound is returned here after either all pages were read for since or the single
        // recent page was read.
        log.Info("[SentLookup] {Acc} Graph cid={Cid} → notFound (scanned {P} page)", acc, cid, pageCount);
        return SentLookupResult.NotFound;
    }

    // Graph sentitems internetMessageHeaders 전용 DTO — 도메인 모델에 섞지 않는다.
    private sealed record SentHeaderListResponse(
        [property: JsonPropertyName("value")] List<SentHeaderMessage>? Value,
        [property: JsonPropertyName("@odata.nextLink")] string? NextLink);

    /// <summary>
    /// One Sent Items message as returned by the $select of id and internetMessageHeaders.
    /// </summary>
    private sealed record SentHeaderMessage(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("internetMessageHeaders")] List<GraphInternetHeader>? InternetMessageHeaders);

    /// <summary>
    /// One name/value pair from internetMessageHeaders. Both fields are nullable, and the matcher
    /// trims them before comparing.
    /// </summary>
    private sealed record GraphInternetHeader(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("value")] string? Value);
}
