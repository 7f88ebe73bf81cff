/*
 * Keeps each signed-in account's consent decisions in memory and in a shared device file, answers
 * feature gates from that copy, and syncs it with the server. OnLoginAsync picks the account,
 * loads its cached records and fetches server state. Reads go through Check under _lock. A granted
 * read may start a background refresh. SetAsync applies a revoke on the device first, marked
 * PendingServer, but applies a grant only after the server accepts it. RefreshAsync resends
 * pending revokes, then merges the server's answer so pending or concurrently written records
 * survive.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Manager.Consent;

// 켜진 항목은 '물어본 뜻'(버전)이 지금도 같고 계정이 그대로일 때만 켜진 것으로 본다.
// 끄는 쪽은 서버에 닿지 못해도 기기에서 먼저 끄고, 켜는 쪽은 서버에 기록된 뒤에야 켠다.

public sealed class ConsentManager
{
    /// <summary>
    /// Used twice: OnLoginAsync compares it with _lastRefresh, and the background refresh compares
    /// it with _lastAttempt.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults read property names case-insensitively and write them camelCase, for both the
    /// cache file and ConsentRecord.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    // 동의가 바뀌면 따르는 화면이 듣는 static event.
    public static event System.Action? StateChanged;

    /// <summary>
    /// Each constructor call overwrites this, so the last instance built answers IsGranted. Before
    /// any instance exists, IsGranted returns false.
    /// </summary>
    public static ConsentManager? Shared { get; private set; }

    public event System.Action? Changed;

    /// <summary>
    /// Every caller raises this after releasing _lock, so handlers on other threads can call Check
    /// without waiting on the writer.
    /// </summary>
    private void RaiseChanged()
    {
        Changed?.Invoke();
        StateChanged?.Invoke();
    }

    private readonly ApiClient _api;
    private readonly object _lock = new();
    /// <summary>
    /// One file holds the records of every account, keyed by normalized account.
    /// </summary>
    private readonly string _cachePath = Path.Combine(ViewModels.AppDataFolder.Root, "consents.json");
    /// <summary>
    /// Never mutated in place. Writers build a new dictionary and swap the reference under _lock.
    /// That lets readers keep a snapshot, and lets RefreshAsync spot writes made during a fetch by
    /// reference comparison.
    /// </summary>
    private Dictionary<ConsentItem, ConsentRecord> _records = new();
    private string? _account;
    /// <summary>
    /// Moves only on a successful fetch, and is reset on account change. A failed fetch leaves it
    /// alone.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// Moves at the start of every RefreshAsync, even one that fails, so a server that can't be
    /// reached is still retried at most every five minutes.
    /// </summary>
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Allows at most one background refresh at a time. Explicit RefreshAsync calls don't check it.
    /// </summary>
    private bool _refreshRunning;

    public ConsentManager(ApiClient api)
    {
        _api = api;
        Shared = this;
    }

    // 시험용 — 결정을 넘겨받는 솔기.
    internal static Func<ConsentItem, bool>? DecisionForTests { get; set; }

    // 기능 쪽이 읽는 창구 — 아직 모름이면 꺼진 것이다.
    public static bool IsGranted(ConsentItem item)
    {
        var gate = DecisionForTests;
        // The test hook, when set, replaces every real decision.
        return gate is not null ? gate(item) : Shared?.GateCheck(item) ?? false;
    }

    internal bool GateCheck(ConsentItem item)
    {
        var granted = Check(item);
        // Only a granted answer schedules a refresh, so a grant served from the device copy is
        // rechecked against the server.
        if (granted) RefreshInBackgroundIfDue();
        return granted;
    }

    // 켜진 것을 읽을 때 마지막 시도에서 5분이 지났으면 뒤에서 서버 상태를 다시 받는다 — 진행 중이면 새로 맡지 않는다.
    private void RefreshInBackgroundIfDue()
    {
        lock (_lock)
        {
            // The flag and timestamp are set before the task starts, so a second reader in the
            // same moment returns here instead of starting another task.
            if (_account is null || _refreshRunning || DateTimeOffset.UtcNow - _lastAttempt < RefreshEvery) return;
            _refreshRunning = true;
            _lastAttempt = DateTimeOffset.UtcNow;
        }
        Task.Run(async () =>
        {
            // The finally clears the flag even if RefreshAsync throws, or no later background
            // refresh could run.
            try { await RefreshAsync().ConfigureAwait(false); }
            finally { lock (_lock) _refreshRunning = false; }
        });
    }

    // '물어본 뜻'이 지금도 같아야만 켠다. 메일 AI 에 딸린 항목은 메일 AI 동의도 켜져 있어야 한다.
    public bool Check(ConsentItem item)
    {
        // Example: OrgSuggest granted at its current version, but the AiMail record has Granted
        // false or an old version, so Check(OrgSuggest) is false.
        lock (_lock) return Decide(_records.GetValueOrDefault(item), ConsentVersions.For(item))
            && (!DependsOnAiMail(item) || Decide(_records.GetValueOrDefault(ConsentItem.AiMail), ConsentVersions.AiMail));
    }

    // 기록이 없거나 적힌 버전이 지금 것과 다르면 다시 묻는다.
    public bool NeedsAsk(ConsentItem item)
    {
        lock (_lock)
        {
            var record = _records.GetValueOrDefault(item);
            // Differs from Check: a record at the current version with Granted false does not need
            // asking. A record with a null Version always does.
            return record is null || !string.Equals(record.Version, ConsentVersions.For(item), StringComparison.Ordinal);
        }
    }

    // 계정이 잡혔는지
    public bool HasAccount { get { lock (_lock) return _account is not null; } }

    // 서버 상태를 한 번이라도 받았는가(로그인 불러오기·재물음)
    public bool HasServerState { get { lock (_lock) return _account is not null && _lastRefresh != DateTimeOffset.MinValue; } }

    // 적힌 기록을 그대로 내준다 — 버전이 맞는지는 보지 않는다.
    public ConsentRecord? RecordOf(ConsentItem item) { lock (_lock) return _records.GetValueOrDefault(item); }

    // 로그인이 나면 그 계정의 동의를 서버에서 받는다. 같은 계정으로 다시 나도, 받은 지 얼마 안 됐으면 받지 않는다.
    public async Task OnLoginAsync(string accountEmail, CancellationToken ct = default)
    {
        var account = (accountEmail ?? "").Trim().ToLowerInvariant();
        if (account.Length == 0) return;
        bool changed;
        lock (_lock)
        {
            // On a new account, records come from that account's cache and _lastRefresh is
            // cleared, so HasServerState is false until a fetch succeeds. The same account within
            // five minutes of a success skips the fetch.
            changed = !string.Equals(_account, account, StringComparison.Ordinal);
            if (changed)
            {
                _account = account;
                _records = LoadCache(account);
                _lastRefresh = DateTimeOffset.MinValue;
            }
            else if (DateTimeOffset.UtcNow - _lastRefresh < RefreshEvery) return;
        }
        if (changed) RaiseChanged();
        await RefreshAsync(ct).ConfigureAwait(false);
    }

    // 못 남긴 철회를 먼저 보내고, 서버 상태를 받아 기기 사본을 덮는다.
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        string? account;
        // Explicit calls also move _lastAttempt, which delays the next background refresh.
        lock (_lock) { account = _account; _lastAttempt = DateTimeOffset.UtcNow; }
        if (account is null) return false;

        // Sent before the fetch so the server's answer already includes any revoke it accepts.
        // This call clears the marks of accepted revokes, and the snapshot below is taken after
        // it.
        await SendPendingRevokesAsync(account, ct).ConfigureAwait(false);
        Dictionary<ConsentItem, ConsentRecord> before;
        // Records unchanged since this snapshot are the same objects at merge time. Any other
        // object was written locally while the GET was in flight.
        lock (_lock) before = _records;

        try
        {
            using var http = _api.CreateClient();
            using var resp = await http.GetAsync("/v1/consents", ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // On a non-success status, the device copy and _lastRefresh are left untouched.
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warning("[동의] 서버 상태 받기 실패 — 기기 사본 유지 status={Status}", (int)resp.StatusCode);
                return false;
            }
            // Items the server omits get no entry unless kept below. Example: the cache has age14
            // granted, the response lacks age14, so after the merge Check(Age14) is false.
            var server = ParseServer(text);
            lock (_lock)
            {
                // 서버 값으로 덮되, 기록하지 못한 결정(끔)은 남겨 둔다 — 계정이 이 사이 바뀌었으면 버린다
                if (!string.Equals(_account, account, StringComparison.Ordinal)) return false;
                foreach (var (item, record) in _records)
                {
                    // A withdrawal still marked PendingServer overrides the server's copy, so a
                    // revoke the server has not recorded yet is not turned back on by this fetch.
                    // A record written locally while the fetch was in flight also stays.
                    if (record.PendingServer == true || !ReferenceEquals(record, before.GetValueOrDefault(item))) server[item] = record;
                }
                _records = server;
                _lastRefresh = DateTimeOffset.UtcNow;
            }
            // The dictionary saved here is now _records. Because writers copy rather than mutate,
            // it can't change while being written.
            SaveCache(account, server);
            Log.Information("[동의] 서버 상태 받음 aiMail={AiMail} org={Org} style={Style} retention={Retention} age14={Age14} improvement={Improvement}",
                Check(ConsentItem.AiMail), Check(ConsentItem.OrgSuggest), Check(ConsentItem.WritingStyle), Check(ConsentItem.AccountRetention), Check(ConsentItem.Age14), Check(ConsentItem.ImprovementAnalysis));
            RaiseChanged();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[동의] 서버 상태 받기 실패 — 기기 사본 유지 kind={Kind}", ex.GetType().Name);
            return false;
        }
    }

    // 결정을 서버에 적고 사본에도 쓴다. 켬은 서버에 기록돼야 적용되고, 끔은 기기에서 먼저 적용한다.
    public async Task<bool> SetAsync(ConsentItem item, bool granted, CancellationToken ct = default)
    {
        string? account;
        lock (_lock) account = _account;
        if (account is null)
        {
            Log.Warning("[동의] 계정 모름 — 기록하지 않는다 item={Item}", WireName(item));
            return false;
        }
        var version = ConsentVersions.For(item);
        // A revoke fails only if the account changed since it was read above. Otherwise it is in
        // force on the device before any network call.
        if (!granted && !ApplyRevokeLocally(account, item, version)) return false;

        if (!await RecordOnServerAsync(item, granted, version, ct).ConfigureAwait(false))
        {
            // A failed grant changes nothing locally, so the item stays off.
            if (granted) return false;
            // 끔은 기기에서 이미 적용됐다(PendingServer) — 다음 상태 받기 때 다시 보낸다(SendPendingRevokesAsync)
            Log.Warning("[동의] 철회 서버 기록 실패 — 기기에서는 이미 껐고 다음 상태 받기 때 다시 보낸다 item={Item}", WireName(item));
            // Reported as success because the revoke already holds on the device.
            return true;
        }

        Dictionary<ConsentItem, ConsentRecord> snapshot;
        lock (_lock)
        {
            // If the account switched while posting, the result is not written into the new
            // account's records.
            if (!string.Equals(_account, account, StringComparison.Ordinal)) return false;
            // A fresh record without PendingServer replaces the marked one from
            // ApplyRevokeLocally. The timestamp is the local confirmation time in round-trip ISO
            // 8601.
            _records = new Dictionary<ConsentItem, ConsentRecord>(_records)
                { [item] = new ConsentRecord(granted, version, DateTimeOffset.UtcNow.ToString("o")) };
            snapshot = _records;
        }
        SaveCache(account, snapshot);
        Log.Information("[동의] 기록 item={Item} granted={Granted} version={Version}", WireName(item), granted, version);
        RaiseChanged();
        return true;
    }

    // 서버에 결정을 알린다. 닿지 못했거나 성공 응답이 아니면 false.
    private async Task<bool> RecordOnServerAsync(ConsentItem item, bool granted, string version, CancellationToken ct)
    {
        try
        {
            using var http = _api.CreateClient();
            // The app version keeps only the text before the first '+', so "1.2.3+abc" is sent as
            // "1.2.3".
            var body = new
            {
                item = WireName(item),
                granted,
                version,
                app = new
                {
                    name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "lanrera",
                    version = AppStatus.SessionLogHeader.AppVersion.Split('+')[0],
                },
            };
            using var confirmed = await ServerConfirm.SendAsync(http,
                () => new HttpRequestMessage(HttpMethod.Post, "/v1/consents") { Content = ApiClient.JsonBody(body) },
                "consent.change", ct: ct).ConfigureAwait(false);
            var resp = confirmed.Response;
            // Only a 2xx status counts. Exceptions, including cancellation, also yield false and
            // are logged by type name only.
            if (resp.IsSuccessStatusCode) return true;
            Log.Warning("[동의] 기록 실패 item={Item} granted={Granted} status={Status}", WireName(item), granted, (int)resp.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning("[동의] 기록 실패 item={Item} granted={Granted} kind={Kind}", WireName(item), granted, ex.GetType().Name);
            return false;
        }
    }

    // 끔은 서버에 닿기 전에 이 기기에서 먼저 적용한다
    private bool ApplyRevokeLocally(string account, ConsentItem item, string version)
    {
        Dictionary<ConsentItem, ConsentRecord> snapshot;
        lock (_lock)
        {
            if (!string.Equals(_account, account, StringComparison.Ordinal)) return false;
            _records = new Dictionary<ConsentItem, ConsentRecord>(_records)
                { [item] = new ConsentRecord(false, version, DateTimeOffset.UtcNow.ToString("o"), PendingServer: true) };
            snapshot = _records;
        }
        SaveCache(account, snapshot);
        RaiseChanged();
        return true;
    }

    // 서버에 아직 남기지 못한 끔을 보낸다 — 보내면 표시를 지우고, 못 보내면 다음 번을 위해 남긴다.
    private async Task SendPendingRevokesAsync(string account, CancellationToken ct)
    {
        List<KeyValuePair<ConsentItem, ConsentRecord>> pending;
        lock (_lock)
            pending = _records.Where(kv => kv.Value.PendingServer == true).ToList();
        foreach (var (item, record) in pending)
        {
            // Resends the version stored at revoke time, or the current version if none was
            // stored.
            if (await RecordOnServerAsync(item, false, record.Version ?? ConsentVersions.For(item),
                    ct).ConfigureAwait(false))
            {
                Dictionary<ConsentItem, ConsentRecord>? snapshot = null;
                lock (_lock)
                {
                    // The mark is cleared only if the account is unchanged and the record is still
                    // pending. A newer decision or an account switch made during the send is not
                    // overwritten. A failed send leaves the mark for next time.
                    if (string.Equals(_account, account, StringComparison.Ordinal)
                        && _records.TryGetValue(item, out var current)
                        && current.PendingServer == true)
                    {
                        _records = new Dictionary<ConsentItem, ConsentRecord>(_records)
                            { [item] = current with { PendingServer = null } };
                        snapshot = _records;
                    }
                }
                if (snapshot is not null)
                {
                    SaveCache(account, snapshot);
                    Log.Information("[동의] 못 남긴 철회를 서버에 남겼다 item={Item}", WireName(item));
                }
            }
        }
    }

    // ---- 기기 사본(계정별) ----

    private Dictionary<ConsentItem, ConsentRecord> LoadCache(string account)
    {
        try
        {
            if (!File.Exists(_cachePath)) return new();
            var all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, ConsentRecord>>>(File.ReadAllText(_cachePath), JsonOpts);
            if (all?.GetValueOrDefault(account) is not { } per) return new();
            var result = new Dictionary<ConsentItem, ConsentRecord>();
            foreach (var item in Enum.GetValues<ConsentItem>())
                if (per.TryGetValue(WireName(item), out var record) && record is not null) result[item] = record;
            return result;
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file yields no records, so every item reads as off until a
            // fetch succeeds.
            Log.Warning("[동의] 기기 사본 읽기 실패 — 기록 없음으로 본다 kind={Kind}", ex.GetType().Name);
            return new();
        }
    }

    private void SaveCache(string account, Dictionary<ConsentItem, ConsentRecord> records)
    {
        try
        {
            // Read-modify-write keeps other accounts' entries. If the existing file can't be
            // parsed, the exception skips the write, so those entries are not wiped.
            Dictionary<string, Dictionary<string, ConsentRecord>> all = new();
            if (File.Exists(_cachePath))
                all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, ConsentRecord>>>(File.ReadAllText(_cachePath), JsonOpts) ?? new();
            Dictionary<string, ConsentRecord> per = new();
            foreach (var (item, record) in records) per[WireName(item)] = record;
            all[account] = per;
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            AtomicFile.WriteAllText(_cachePath, JsonSerializer.Serialize(all, JsonOpts));
        }
        catch (Exception ex)
        {
            Log.Warning("[동의] 기기 사본 저장 실패 — 다음 실행 때 서버에서 다시 받는다 kind={Kind}", ex.GetType().Name);
        }
    }

    // ---- 서버와 맞는 이름, 판단 ----

    public static string WireName(ConsentItem item) => item switch
    {
        ConsentItem.AiMail => "ai_mail",
        ConsentItem.OrgSuggest => "org_suggest",
        ConsentItem.WritingStyle => "writing_style",
        ConsentItem.AccountRetention => "account_retention",
        ConsentItem.Age14 => "age14",
        ConsentItem.ImprovementAnalysis => "improvement_analysis",
        _ => throw new ArgumentOutOfRangeException(nameof(item), item, "unknown consent item"),
    };

    // 메일 AI 동의에 딸린 항목 — 메일 AI 동의가 꺼지면 함께 꺼진 것으로 본다
    internal static bool DependsOnAiMail(ConsentItem item) => item is ConsentItem.OrgSuggest or ConsentItem.WritingStyle;

    // '물어본 뜻'이 지금 것과 같을 때만 켬이 맞다(버전 판단).
    internal static bool Decide(ConsentRecord? record, string currentVersion)
        => record is not null && record.Granted && string.Equals(record.Version, currentVersion, StringComparison.Ordinal);

    // 서버 응답
    //{"consents":{"<항목>":{"granted":true,"version":"2026-07-v1","at":...}}}
    // 모르는 이름이나 모양이 다른 값은 그 항목을 버린다 — 버린 항목은 기록 없음(꺼짐)으로 읽힌다
    internal static Dictionary<ConsentItem, ConsentRecord> ParseServer(string json)
    {
        var result = new Dictionary<ConsentItem, ConsentRecord>();
        // Empty input, input that isn't JSON, or a root without a "consents" object all yield an
        // empty result. After the merge, that leaves only pending or concurrently written records.
        if (string.IsNullOrWhiteSpace(json)) return result;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex) { Log.Warning("[동의] 서버 응답이 JSON 이 아니다 — 기록 없음으로 본다 kind={Kind}", ex.GetType().Name); return result; }
        // Disposing the JsonDocument returns its pooled buffers.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("consents", out var consents)
                || consents.ValueKind != JsonValueKind.Object) return result;
            foreach (var item in Enum.GetValues<ConsentItem>())
            {
                if (!consents.TryGetProperty(WireName(item), out var el) || el.ValueKind != JsonValueKind.Object) continue;
                if (!el.TryGetProperty("granted", out var grantedEl)) continue;
                // "granted" must be a JSON boolean. A string such as "true" drops the item.
                if (grantedEl.ValueKind != JsonValueKind.True && grantedEl.ValueKind != JsonValueKind.False) continue;
                // A version or "at" value that is not a string becomes null, and a null version
                // makes Decide false and NeedsAsk true.
                var version = el.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                var at = el.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                result[item] = new ConsentRecord(grantedEl.ValueKind == JsonValueKind.True, version, at);
            }
            return result;
        }
    }
}
