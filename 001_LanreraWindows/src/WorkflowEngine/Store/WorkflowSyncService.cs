/*
 * Keeps local workflows and the server in step. Each local save or delete is first recorded as
 * pending in WorkflowSyncQueue under the open account, then handed to a coordinator that sends it;
 * only a 2xx reply clears the entry. A login or email-link event starts a background pass. That
 * pass waits for an account key, then downloads and reconciles the server list by UpdatedAt,
 * resends what is still pending, and finally runs a one-time migration of local-only workflows.
 * The _applying set links the download and push paths: ids being written from server data are
 * skipped by the push handlers, so they are not echoed back. Interlocked flags let only one login
 * sync, one retry and one migration run at a time.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 워크플로 서버 동기화 — 저장·삭제된 워크플로를 <c>POST /workflow/sync</c> · <c>DELETE /workflow/{id}</c> 로 올리고,
/// 로그인 완료 때 <c>GET /workflow/list</c> 로 서버 목록을 받아 로컬에 반영한다(최근 수정이 이긴다).
/// 못 보낸 것은 <see cref="WorkflowSyncQueue"/> 에 남아 다음 재시도·로그아웃 직전 flush 가 보낸다.
/// </summary>
public sealed class WorkflowSyncService
{
    /// <summary>로그아웃 시 flush 대기 상한.</summary>
    private static readonly TimeSpan LogoutFlushTimeout = TimeSpan.FromSeconds(5);
    /// <summary>로그아웃 시 in-flight push 드레인 대기 상한.</summary>
    private static readonly TimeSpan LogoutDrainTimeout = TimeSpan.FromSeconds(3);

    private readonly ApiClient _api;
    private readonly SessionTokenManager _tokens;
    private readonly EventBus _bus;
    private readonly WorkflowPersistenceController _persistence;
    private readonly AccountWorkflowDbFactory? _accounts;
    private readonly WorkflowGraphSerializer _serializer = new();
    /// <summary>
    /// Each push is submitted here with a sequence number from NextSeq; FlushBeforeHardLogoutAsync
    /// polls its InFlightCount before flushing.
    /// </summary>
    private readonly WorkflowSyncCoordinator _coordinator = new();
    /// <summary>서버에서 받아 로컬에 쓰는 중인 id — 그 저장이 다시 올라가지 않게 한다.</summary>
    private readonly ConcurrentDictionary<string, byte> _applying = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays 0 until the first EnsureStarted call sets it to 1; it is never reset.
    /// </summary>
    private int _started;
    private long _seqCounter;
    /// <summary>
    /// Like _retrying and _migrating, this is 0 when idle and 1 while running. A second caller that
    /// finds 1 returns at once instead of waiting.
    /// </summary>
    private int _loginSyncRunning;
    private int _retrying;
    private int _migrating;

    public WorkflowSyncService(ApiClient api, SessionTokenManager tokens, EventBus bus,
        WorkflowPersistenceController persistence, AccountWorkflowDbFactory? accounts = null)
    {
        _api = api;
        _tokens = tokens;
        _bus = bus;
        _persistence = persistence;
        _accounts = accounts;
    }

    /// <summary>The definition JSON the sync sends: the graph serializer's output of the workflow.</summary>
    public static string OutgoingDefinitionJson(WorkflowGraphSerializer serializer, WorkflowDefinition workflow, out bool hadNativeEnvelope)
    {
        // The flag is computed from the workflow before serializing; ToWire discards it.
        hadNativeEnvelope = WorkflowGraphSerializer.HasNativeEnvelope(workflow);
        return serializer.Serialize(workflow);
    }

    /// <summary>
    /// 배선: 저장소의 저장·삭제 → push, 로그인 완료 · 메일 계정 연결 → 다운로드 + 재시도 + 마이그레이션. 두 번 불려도 한 번만 잇는다.
    /// 이미 로그인된 채로 불리면 바로 한 번 동기화한다.
    /// </summary>
    public void EnsureStarted()
    {
        // Exchange returns the previous value, so only the first call gets 0 and goes on; later
        // calls return without subscribing twice.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _bus.On<LoginCompleted>().Subscribe(_ => OnLoginCompleted());
        _bus.On<EmailLinkCompleted>().Subscribe(_ => OnLoginCompleted());
        _persistence.WorkflowSaved += PushUpsert;
        _persistence.WorkflowDeleted += PushDelete;
        Log.Information("[WorkflowSync] 시작 — 저장·삭제 push + LoginCompleted 구독");
        // If a token already exists, the login event may have fired before these subscriptions, so
        // one sync is started here.
        if (!string.IsNullOrEmpty(_tokens.CurrentToken)) OnLoginCompleted();
    }

    /// <summary>
    /// Null when no account store is open; retry, migration and download all stop on null.
    /// </summary>
    private string? AccountKey() => _accounts?.OpenAccountKey;

    /// <summary>
    /// Increment returns the new value, so the first sequence number is 1.
    /// </summary>
    private ulong NextSeq() => (ulong)Interlocked.Increment(ref _seqCounter);

    /// <summary>저장된 워크플로를 올린다 — 먼저 큐에 적고, 서버가 받으면 지운다.</summary>
    public void PushUpsert(string id)
    {
        // Saves made by DownloadAllAsync carry server data and must not be uploaded again.
        if (_applying.ContainsKey(id)) return;
        // The key is captured now, so the later send and the queue clear use the same account even
        // if the open account changes meanwhile.
        var acct = AccountKey();
        // Recording the entry before sending means a failed or lost send leaves it for
        // RetryPendingAsync or the logout flush.
        WorkflowSyncQueue.MarkPending(id, WorkflowSyncQueue.Op.Upsert, acct);
        _ = _coordinator.Submit(id, NextSeq(), () => SendUpsertAsync(id, acct));
    }

    /// <summary>지운 워크플로를 서버에서도 지운다.</summary>
    public void PushDelete(string id)
    {
        if (_applying.ContainsKey(id)) return;
        var acct = AccountKey();
        WorkflowSyncQueue.MarkPending(id, WorkflowSyncQueue.Op.Delete, acct);
        _ = _coordinator.Submit(id, NextSeq(), () => SendDeleteAsync(id, acct));
    }

    private async Task<bool> SendUpsertAsync(string id, string? acct)
    {
        // The workflow is read at send time, so the latest local state goes up, not the state at
        // the moment of the save.
        var workflow = await _persistence.FetchWorkflowAsync(id).ConfigureAwait(false);
        if (workflow is null)
        {
            // 로컬에 없으면 올릴 것이 없다(뒤따르는 삭제가 큐를 맡는다).
            Log.Information("[WorkflowSync] upsert 대상 로컬 부재 — 건너뜀 wf={Id}", Short(id));
            // When a delete is also pending, the entry is kept; otherwise it is cleared so an
            // upsert for a missing workflow is not retried forever.
            if (!WorkflowSyncQueue.HasPendingDelete(id, acct)) WorkflowSyncQueue.ClearPending(id, acct);
            return false;
        }
        var body = new JsonObject { ["workflow"] = ToWire(workflow) };
        return await SendAsync(HttpMethod.Post, "/workflow/sync", id, body, acct).ConfigureAwait(false);
    }

    private Task<bool> SendDeleteAsync(string id, string? acct)
        => SendAsync(HttpMethod.Delete, $"/workflow/{Uri.EscapeDataString(id)}", id, null, acct);

    /// <summary>토큰→HTTP→상태코드. 2xx 면 큐에서 지우고, 아니면(동기화 꺼짐·토큰 없음·예외·비-2xx) 큐에 남긴 채 false.</summary>
    private async Task<bool> SendAsync(HttpMethod method, string path, string id, JsonObject? body, string? acct)
    {
        // This label is used only in sensor reports for failed sends.
        var op = method == HttpMethod.Delete ? "workflow.sync.push.delete" : "workflow.sync.push.upsert";
        // The settings check and the token check return false without a sensor report, and the
        // queue entry stays.
        if (!Views.Settings.GeneralSettingsViewModel.WorkflowSyncEnabledSetting)
        {
            Log.Information("[WorkflowSync] 워크플로 동기화 꺼짐 — 큐에 남김 wf={Id}", Short(id));
            return false;
        }
        if (string.IsNullOrEmpty(_tokens.CurrentToken))
        {
            Log.Information("[WorkflowSync] 세션 토큰 없음 — 큐에 남김 wf={Id}", Short(id));
            return false;
        }
        try
        {
            using var http = _api.CreateClient();
            using var req = new HttpRequestMessage(method, path);
            if (body is not null)
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // Any 2xx counts as success, including 204 with no body.
            if (code is >= 200 and < 300)
            {
                WorkflowSyncQueue.ClearPending(id, acct);
                Log.Information("[WorkflowSync] 서버 반영 wf={Id} ({Method})", Short(id), method.Method);
                return true;
            }
            Log.Warning("[WorkflowSync] HTTP {Code} wf={Id} — 큐에 남김", code, Short(id));
            // A non-2xx reply is reported with its code; a 409 reply, for example, becomes
            // "http_409".
            WorkflowSensor.SyncFailed(op, $"http_{code}");
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowSync] 송신 실패 ({Method}) wf={Id} — 큐에 남김 {Kind}", method.Method, Short(id), ex.GetType().Name);
            // Every exception from the request, not only connection errors, is reported as
            // "network".
            WorkflowSensor.SyncFailed(op, "network", ex);
            return false;
        }
    }

    /// <summary>큐에 남은 것을 다시 보낸다. 다운로드가 밀려 있으면(<see cref="WorkflowSyncQueue.HasNeedsDownload"/>) 먼저 받는다.</summary>
    public async Task RetryPendingAsync()
    {
        var acct = AccountKey();
        if (acct is null || string.IsNullOrEmpty(_tokens.CurrentToken)) return;
        if (Interlocked.CompareExchange(ref _retrying, 1, 0) != 0) return;
        try
        {
            // The needs-download flag is cleared only when the download returns true, so a failed
            // download stays flagged for the next retry.
            if (WorkflowSyncQueue.HasNeedsDownload(acct) && await DownloadAllAsync().ConfigureAwait(false))
                WorkflowSyncQueue.ClearNeedsDownload(acct);
            // Entries are sent one after another, bypassing the coordinator. Results are ignored
            // because a failed send leaves its entry in the queue.
            foreach (var (id, op) in WorkflowSyncQueue.Pending(acct))
            {
                if (op == WorkflowSyncQueue.Op.Delete) await SendDeleteAsync(id, acct).ConfigureAwait(false);
                else await SendUpsertAsync(id, acct).ConfigureAwait(false);
            }
        }
        finally { Interlocked.Exchange(ref _retrying, 0); }
    }

    /// <summary>
    /// 기존 로컬 워크플로 서버 이주 — 계정당 한 번, 서버 목록에 아직 없는 로컬 워크플로를 올린다.
    /// 서버 목록을 못 받으면 미룬다(플래그 미설정). 실패분은 큐가 이어 보낸다.
    /// </summary>
    public async Task MigrateExistingWorkflowsToServerIfNeededAsync()
    {
        var acct = AccountKey();
        if (acct is null || string.IsNullOrEmpty(_tokens.CurrentToken) || WorkflowSyncQueue.HasMigrated(acct)) return;
        if (Interlocked.CompareExchange(ref _migrating, 1, 0) != 0) return;
        try
        {
            // When the list cannot be fetched, the method returns before SetMigrated, so migration
            // runs again on the next login.
            var server = await FetchServerAsync().ConfigureAwait(false);
            if (server is null) return;
            var onServer = server.Value.Workflows.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
            var candidates = (await _persistence.FetchAllWorkflowsAsync().ConfigureAwait(false))
                .Where(w => !onServer.Contains(w.Id)).ToList();
            var ok = 0;
            foreach (var wf in candidates)
            {
                // Stopping here also skips SetMigrated; entries already marked stay queued.
                if (AppErrorSender.IsLoggingOut) return;
                WorkflowSyncQueue.MarkPending(wf.Id, WorkflowSyncQueue.Op.Upsert, acct);
                if (await SendUpsertAsync(wf.Id, acct).ConfigureAwait(false)) ok++;
            }
            // The flag is set even when some sends failed. For example, with 5 candidates and 3
            // successes, ok is 3 and the 2 failures remain pending for RetryPendingAsync.
            WorkflowSyncQueue.SetMigrated(acct);
            WorkflowSensor.SyncMigrationDone(ok);
            Log.Information("[WorkflowSync] 기존 워크플로 서버 이주 끝(1회) — 후보 {All} · 올림 {Ok}", candidates.Count, ok);
        }
        finally { Interlocked.Exchange(ref _migrating, 0); }
    }

    /// <summary>영구 로그아웃 직전 — 띄운 push 를 기다리고(3초), 큐에 남은 것을 5초 안에서 보낸다.</summary>
    public async Task FlushBeforeHardLogoutAsync()
    {
        var deadline = DateTimeOffset.UtcNow + LogoutDrainTimeout;
        // Polls every 50 ms for at most 3 seconds, so pushes already in flight can clear their
        // entries before the queue snapshot is taken.
        while (_coordinator.InFlightCount() > 0 && DateTimeOffset.UtcNow < deadline)
            await Task.Delay(50).ConfigureAwait(false);

        var acct = AccountKey();
        // This is a snapshot, so entries added after this point are not flushed.
        var entries = WorkflowSyncQueue.Pending(acct);
        if (entries.Count == 0) return;
        Log.Information("[WorkflowSync] 로그아웃 전 미동기화 {Count}건 flush (캡 5s)", entries.Count);
        async Task FlushAllAsync()
        {
            foreach (var (id, op) in entries)
            {
                if (op == WorkflowSyncQueue.Op.Delete) await SendDeleteAsync(id, acct).ConfigureAwait(false);
                else await SendUpsertAsync(id, acct).ConfigureAwait(false);
            }
        }
        var work = FlushAllAsync();
        // On timeout, only the waiting stops; the flush task is not cancelled and keeps running.
        if (await Task.WhenAny(work, Task.Delay(LogoutFlushTimeout)).ConfigureAwait(false) != work)
            Log.Warning("[WorkflowSync] 로그아웃 flush 5s 캡 초과 — 대기 중단");
        // The queue is read again to count what the flush did not clear.
        var remaining = WorkflowSyncQueue.Pending(acct).Count;
        if (remaining > 0)
            Log.Warning("[WorkflowSync] 로그아웃 flush 잔여 {Count}건 — 서버 미도달", remaining);
    }

    /// <summary>GET /workflow/list 의 한 행.</summary>
    public readonly record struct ServerList(IReadOnlyList<WorkflowDefinition> Workflows,
        IReadOnlyList<(string Id, DateTime DeletedAt)> Tombstones);

    /// <summary>서버 목록을 받는다. 토큰 없음·동기화 꺼짐·비-2xx·예외는 null.</summary>
    public async Task<ServerList?> FetchServerAsync()
    {
        if (string.IsNullOrEmpty(_tokens.CurrentToken) || !Views.Settings.GeneralSettingsViewModel.WorkflowSyncEnabledSetting) return null;
        try
        {
            using var http = _api.CreateClient();
            using var resp = await http.GetAsync("/workflow/list").ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            if (code is < 200 or >= 300)
            {
                Log.Warning("[WorkflowSync] 서버 목록 HTTP {Code} — 건너뜀", code);
                WorkflowSensor.SyncFailed("workflow.sync.download", $"http_{code}");
                return null;
            }
            // A malformed body makes Decode throw inside this try, so it also ends as null, with a
            // "network" report.
            return Decode(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowSync] 서버 목록 실패 {Kind}", ex.GetType().Name);
            WorkflowSensor.SyncFailed("workflow.sync.download", "network", ex);
            return null;
        }
    }

    /// <summary>
    /// 서버 목록을 로컬에 반영한다 — 없는 것은 만들고, 서버 쪽이 더 최근이면 덮고, 서버에서 지워진 것은 지운다.
    /// 아직 올리지 못한(큐에 있는) 워크플로는 로컬 것이 이긴다. 받았으면 true.
    /// </summary>
    public async Task<bool> DownloadAllAsync()
    {
        var acct = AccountKey();
        var server = await FetchServerAsync().ConfigureAwait(false);
        // The key is read again after the await. If the account changed during the fetch (A at the
        // start, B after), the result is discarded and the method returns false.
        if (server is null || acct is null || !string.Equals(acct, AccountKey(), StringComparison.Ordinal)) return false;
        var applied = 0;
        foreach (var wf in server.Value.Workflows)
        {
            // A workflow with an unsent local change keeps the local version.
            if (WorkflowSyncQueue.HasPending(wf.Id, acct)) continue;
            var local = await _persistence.FetchWorkflowAsync(wf.Id).ConfigureAwait(false);
            // Equal timestamps keep the local copy; only a strictly newer server copy is written.
            if (local is not null && local.UpdatedAt >= wf.UpdatedAt) continue;
            // The id is marked before the write and unmarked in finally, even if the write throws,
            // so save and delete events for it are not pushed while the write runs.
            _applying[wf.Id] = 0;
            try
            {
                var ok = local is null
                    ? await _persistence.CreateWorkflowAsync(wf).ConfigureAwait(false)
                    : await _persistence.UpdateWorkflowAsync(wf, noBump: true).ConfigureAwait(false);
                if (ok) applied++;
            }
            finally { _applying.TryRemove(wf.Id, out _); }
        }
        foreach (var (id, deletedAt) in server.Value.Tombstones)
        {
            if (WorkflowSyncQueue.HasPending(id, acct)) continue;
            var local = await _persistence.FetchWorkflowAsync(id).ConfigureAwait(false);
            // A local copy edited after the deletion time survives; at equal times the delete
            // applies.
            if (local is null || local.UpdatedAt > deletedAt) continue;
            _applying[id] = 0;
            try { if (await _persistence.DeleteWorkflowAsync(id).ConfigureAwait(false)) applied++; }
            finally { _applying.TryRemove(id, out _); }
        }
        // Listeners are notified only when at least one create, update or delete succeeded.
        if (applied > 0) _bus.Publish(new McpWorkflowListChangedEvent());
        Log.Information("[WorkflowSync] 서버 목록 {Total}개 · tombstone {Tomb} 중 {Applied}건 로컬 반영",
            server.Value.Workflows.Count, server.Value.Tombstones.Count, applied);
        // Returns true once the list was received, even when nothing was applied.
        return true;
    }

    private void OnLoginCompleted()
    {
        if (AppErrorSender.IsLoggingOut) return;
        if (Interlocked.CompareExchange(ref _loginSyncRunning, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // 로그인 직후엔 계정 저장소가 아직 안 열렸을 수 있다 — 열릴 때까지 잠깐 기다린다.
                for (var i = 0; i < 100 && AccountKey() is null; i++)
                    await Task.Delay(150).ConfigureAwait(false);
                if (AccountKey() is null || AppErrorSender.IsLoggingOut)
                {
                    Log.Information("[WorkflowSync] LoginCompleted — 계정 저장소가 열리지 않아 이번 동기화 건너뜀");
                    return;
                }
                // Download runs first so local state is reconciled before the pending entries are
                // resent; migration comes last and fetches the list again.
                if (await DownloadAllAsync().ConfigureAwait(false))
                    WorkflowSyncQueue.ClearNeedsDownload(AccountKey());
                await RetryPendingAsync().ConfigureAwait(false);
                await MigrateExistingWorkflowsToServerIfNeededAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure ends this pass; the flag is reset in finally so the next login can
                // sync again.
                Log.Warning("[WorkflowSync] 로그인 동기화 실패 {Kind}", ex.GetType().Name);
            }
            finally { Interlocked.Exchange(ref _loginSyncRunning, 0); }
        });
    }

    /// <summary>워크플로 → 서버 행: id · 이름 · 켜짐 · 시각(ISO 8601 UTC) · 정의(그래프 JSON).</summary>
    private JsonObject ToWire(WorkflowDefinition wf) => new()
    {
        ["workflow_id"] = wf.Id,
        ["name"] = wf.Name,
        ["is_enabled"] = wf.IsEnabled,
        ["created_at"] = Iso(wf.CreatedAt),
        ["updated_at"] = Iso(wf.UpdatedAt),
        ["definition"] = JsonNode.Parse(OutgoingDefinitionJson(_serializer, wf, out _)),
    };

    /// <summary>GET /workflow/list 응답 → 워크플로 · tombstone. 정의가 없거나 깨진 행은 건너뛴다.</summary>
    public ServerList Decode(string json)
    {
        // A root that is not an object yields empty workflow and tombstone lists.
        var root = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        var workflows = new List<WorkflowDefinition>();
        foreach (var row in root["workflows"] as JsonArray ?? new JsonArray())
        {
            try
            {
                // Rows without a non-empty string id or an object definition are skipped. A
                // non-string id throws InvalidOperationException, which the catch below handles.
                if (row?["workflow_id"]?.GetValue<string>() is not { Length: > 0 } id || row["definition"] is not JsonObject def)
                    continue;
                // The definition is turned back into text for the serializer; row fields then
                // override the deserialized values.
                var wf = _serializer.Deserialize(def.ToJsonString());
                wf.Id = id;
                wf.Name = row["name"]?.GetValue<string>() ?? wf.Name;
                wf.IsEnabled = row["is_enabled"]?.GetValue<bool>() ?? wf.IsEnabled;
                if (ReadDate(row["created_at"]) is { } c) wf.CreatedAt = c;
                if (ReadDate(row["updated_at"]) is { } u) wf.UpdatedAt = u;
                workflows.Add(wf);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                Log.Warning("[WorkflowSync] 서버 행 디코드 건너뜀 {Kind}", ex.GetType().Name);
            }
        }
        var tombs = new List<(string, DateTime)>();
        foreach (var t in root["tombstones"] as JsonArray ?? new JsonArray())
        {
            // Tombstones without a string id or a parsable deleted_at are dropped without logging.
            if (t?["workflow_id"] is JsonValue idv && idv.TryGetValue<string>(out var id) && ReadDate(t["deleted_at"]) is { } at)
                tombs.Add((id, at));
        }
        return new ServerList(workflows, tombs);
    }

    /// <summary>저장소가 돌려주는 시각은 종류 없는 UTC 값이다 — 지역 시각만 바꾸고 나머지는 UTC 로 적는다.</summary>
    private static string Iso(DateTime d) =>
        (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToString("O");

    /// <summary>
    /// Strings without an offset are read as UTC. Non-string or unparsable values give null, so
    /// Decode keeps the deserialized date.
    /// </summary>
    private static DateTime? ReadDate(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s)
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.UtcDateTime
            : null;

    /// <summary>
    /// Logs show at most the first 8 characters of an id; shorter ids are shown whole.
    /// </summary>
    private static string Short(string id) => id.Length < 8 ? id : id[..8];
}
