/*
 * Polls Microsoft Graph mail delta for each started account. StartDeltaSync registers one
 * cancellation source per address, compared without case, and runs LoopAsync, which runs a round
 * and then waits 60 seconds. Each round gets a Graph token and loads the saved per-folder delta
 * links from a JSON file. For each of five lanes it then reads delta pages to the end, persists
 * changed messages through GraphMailSyncManager and applies removals. It saves the lane's new link
 * only when nothing failed. FileGate serialises every read, write and delete of link files across
 * instances.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// Microsoft 계정의 실시간 갱신 — 폴더별 Graph delta 를 주기적으로 읽어 바뀐 메시지를 저장하고
/// 지워진·옮겨진 메시지를 반영한다. 폴더별 deltaLink 는 RootDir 의 graph-delta-{저장소}.json 에 남긴다.
/// </summary>
public sealed class GraphMailDeltaSyncManager
{
    private const string GraphBase = "https://graph.microsoft.com/v1.0";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Requested only when a lane has no saved link; later reads follow the saved link as it is.
    /// </summary>
    private const string SelectFields =
        "id,subject,bodyPreview,isRead,isDraft,hasAttachments,internetMessageId,conversationId," +
        "receivedDateTime,sentDateTime,from,sender,toRecipients,ccRecipients,bccRecipients,replyTo," +
        "flag,categories,body";

    /// <summary>delta 를 읽는 well-known 폴더(레인).</summary>
    private static readonly string[] Lanes = ["inbox", "sentitems", "drafts", "deleteditems", "junkemail"];

    private readonly GraphMailSyncManager _sync;
    private readonly AccessTokenManager _tokens;
    private readonly IHttpClientFactory _httpFactory;
    private readonly AppPaths _paths;
    private readonly ImapLogger _log;
    /// <summary>
    /// A key's presence means a loop for that address is running; StopAll removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _loops = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so the static ForgetLinksOfStore and every instance share one lock over the link
    /// files.
    /// </summary>
    private static readonly object FileGate = new();

    public GraphMailDeltaSyncManager(GraphMailSyncManager sync, AccessTokenManager tokens, IHttpClientFactory httpFactory,
        AppPaths paths, ImapLogger log)
    {
        _sync = sync;
        _tokens = tokens;
        _httpFactory = httpFactory;
        _paths = paths;
        _log = log;
    }

    private static string LinkFile(string rootDir, string safeStoreName)
        => Path.Combine(rootDir, "graph-delta-" + safeStoreName + ".json");

    /// <summary>
    /// The address is normalized and then made file-safe, giving the store name that
    /// ForgetLinksOfStore takes.
    /// </summary>
    private string LinkFileFor(string email)
        => LinkFile(_paths.RootDir, AppPaths.SafeEmailFileName(AppPaths.NormalizeAccountKey(email)));

    /// <summary>지운 저장소의 delta 링크를 잊는다 — 다음 시작은 처음부터 읽는다.</summary>
    public static void ForgetLinksOfStore(string rootDir, string safeStoreName)
    {
        lock (FileGate)
        {
            var file = LinkFile(rootDir, safeStoreName);
            if (File.Exists(file)) File.Delete(file);
        }
    }

    private Dictionary<string, string> LoadLinks(string email)
    {
        lock (FileGate)
        {
            try
            {
                var file = LinkFileFor(email);
                if (File.Exists(file))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
            }
            catch (Exception ex)
            {
                _log.Warn("[GraphDelta] 링크 파일 읽기 실패 — 처음부터 읽는다: {Err}", ex.GetType().Name);
            }
            return new();
        }
    }

    private void SaveLinks(string email, Dictionary<string, string> links)
    {
        lock (FileGate)
        {
            var file = LinkFileFor(email);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The whole map is rewritten on each lane's save.
            File.WriteAllText(file, JsonSerializer.Serialize(links));
        }
    }

    /// <summary>계정의 delta 폴링을 시작한다(이미 돌고 있으면 그대로).</summary>
    public void StartDeltaSync(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        var cts = new CancellationTokenSource();
        // A second start for the same address, in any case, disposes the new source and leaves the
        // running loop alone.
        if (!_loops.TryAdd(email, cts))
        {
            cts.Dispose();
            return;
        }
        _log.Info("[GraphDelta] {Email} delta 폴링 시작", email);
        _ = Task.Run(() => LoopAsync(email, cts.Token));
    }

    /// <summary>모든 계정의 delta 폴링을 멈춘다.</summary>
    public void StopAll()
    {
        foreach (var key in _loops.Keys.ToList())
        {
            if (_loops.TryRemove(key, out var cts))
            {
                // The loop ends at its next cancellation check or during its delay.
                cts.Cancel();
                cts.Dispose();
            }
        }
    }

    private async Task LoopAsync(string email, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failed round is logged and the loop carries on after the normal delay.
            try { await RunRoundAsync(email, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.Warn("[GraphDelta] {Email} 라운드 실패: {Err}", email, ex.GetType().Name); }
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task RunRoundAsync(string email, CancellationToken ct)
    {
        var token = await _tokens.GetGraphAccessTokenAsync(email);
        // With no token the round is skipped and tried again after 60 seconds.
        if (string.IsNullOrEmpty(token))
        {
            _log.Debug("[GraphDelta] {Email} 토큰 없음 — 이번 라운드 건너뜀", email);
            return;
        }
        var links = LoadLinks(email);
        foreach (var lane in Lanes)
        {
            ct.ThrowIfCancellationRequested();
            links.TryGetValue(lane, out var link);
            var (changed, removed, deltaLink) = await ReadDeltaAsync(lane, link, token, email, ct);
            // A null link means the read failed; nothing is persisted for the lane and its old
            // link is kept.
            if (deltaLink == null) continue;

            bool keepCursor = false;
            var (_, failed) = lane switch
            {
                "inbox" => await _sync.PersistInboxMessagesAsync(changed, email, ct),
                "sentitems" => await _sync.PersistSentMessagesAsync(changed, email, ct),
                _ => await _sync.PersistFolderMessagesAsync(lane, changed, email, ct),
            };
            keepCursor |= failed;
            if (removed.Count > 0)
            {
                if (lane == "inbox")
                    keepCursor |= await _sync.ResolveInboxRemovalsAsync(removed.Select(r => r.Id!).ToList(), email, ct);
                else
                    await _sync.DeleteMessagesAsync(removed.Where(r => r.Removed?.Reason == "deleted").Select(r => r.Id!).ToList(), email, ct);
            }
            // A failed store write keeps the old cursor, so the same changes are read again next round.
            if (keepCursor) continue;
            // Saving after each lane keeps earlier lanes' progress if a later lane fails or the
            // round is cancelled.
            links[lane] = deltaLink;
            SaveLinks(email, links);
        }
    }

    /// <summary>한 폴더의 delta 를 끝까지(deltaLink 까지) 읽는다. 실패하면 deltaLink 가 null.</summary>
    private async Task<(List<GraphMessage> Changed, List<GraphMessage> Removed, string? DeltaLink)> ReadDeltaAsync(
        string lane, string? link, string token, string email, CancellationToken ct)
    {
        var changed = new List<GraphMessage>();
        var removed = new List<GraphMessage>();
        var url = link ?? $"{GraphBase}/me/mailFolders/{lane}/messages/delta?$select={SelectFields}";
        var client = _httpFactory.CreateClient();
        while (url != null)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Asks Graph for at most 50 messages per page.
            req.Headers.TryAddWithoutValidation("Prefer", "odata.maxpagesize=50");
            req.ApplyImmutableIdPreference();
            using var resp = await client.SendAsync(req, ct);
            // A 410 on a saved-link read restarts the lane from scratch and drops the pages
            // gathered so far; a 410 with no saved link is handled like any other failure status.
            if (resp.StatusCode == HttpStatusCode.Gone && link != null)
            {
                // An expired cursor restarts the lane from the beginning.
                _log.Info("[GraphDelta] {Email} {Lane} 커서 만료(410) — 처음부터 다시 읽는다", email, lane);
                return await ReadDeltaAsync(lane, null, token, email, ct);
            }
            // A 404 ends the lane's read quietly, without a warning.
            if (resp.StatusCode == HttpStatusCode.NotFound) return (changed, removed, null);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warn("[GraphDelta] {Email} {Lane} HTTP {Code}", email, lane, (int)resp.StatusCode);
                return (changed, removed, null);
            }
            var page = JsonSerializer.Deserialize<GraphDeltaResponse>(await resp.Content.ReadAsStringAsync(ct));
            foreach (var m in page?.Value ?? [])
            {
                // Entries without an id are skipped; entries marked removed go to the removal
                // list.
                if (string.IsNullOrEmpty(m.Id)) continue;
                if (m.Removed != null) removed.Add(m);
                else changed.Add(m);
            }
            // A deltaLink ends the read; otherwise nextLink is followed, and a page with neither
            // ends the loop with a null link.
            if (page?.DeltaLink != null) return (changed, removed, page.DeltaLink);
            url = page?.NextLink;
        }
        return (changed, removed, null);
    }
}
