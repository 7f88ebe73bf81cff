namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 웹검색/크롤링 방문 URL 기록 저장소 (URL 단위 중복제거).
/// 워크플로/노드별 URL 방문 상태를 TTL·키별 상한·실패 재시도 2회 제한과 함께
/// 원자 쓰기 JSON 파일에 보관한다.
/// 방문 키 = DedupKey(URL 소문자화), 저장 키 = 워크플로ID:노드ID.
/// </summary>
internal static class WebCrawlVisitedStore
{
    /// <summary>
    /// One lock guards every load-modify-save cycle, so two calls in this process cannot interleave
    /// and lose each other's updates to the shared file.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>파일 읽기 실패 시 다음 저장에서 덮어씌우는 일 방지용 플래그.</summary>
    private static bool _saveRefused;

    /// <summary>
    /// An inProgress record older than 600 seconds is treated as abandoned by its owner and may be
    /// reclaimed, provided the attempt limit has not been reached.
    /// </summary>
    private const double StaleInProgressTtlSeconds = 600;
    private const int MaxAttempts = 2; // 실패/고착 진행중 재시도 한도 (초과 시 재수집 금지)
    // 키별 URL 기록 상한 (생성시각 최신순 유지)
    private const int CapPerKey = 2000;

    // 기록 보존 기간 — RetentionPolicy 에서 조정, 기본 7일.
    private static readonly double TtlSeconds =
        Lanrera.Windows.Utilities.RetentionPolicy.Keep("device.webcrawl_visited", TimeSpan.FromDays(7)).TotalSeconds;
    private const string FileName = "workflow-webcrawl-visited.json";

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string FilePath() => Lanrera.Windows.Core.AccountDataFolder.PathFor(FileName);

    /// <summary>URL 정규화 — 소문자화 후 DedupKey.</summary>
    public static string UrlKey(string url) => SERPExtractTool.DedupKey(url.ToLowerInvariant());

    // ── 파일 I/O ─────────────────────────────────────────────

    private static Dictionary<string, Dictionary<string, WebCrawlUrlRecord>> LoadAll()
    {
        // Every public call re-reads the whole file under the lock, so each update starts from
        // disk rather than from a cached copy.
        string raw;
        try
        {
            var path = FilePath();
            if (!System.IO.File.Exists(path))
            {
                _saveRefused = false;
                return new(); // 없음은 정상(첫 실행) — 읽은 바가 없으니 쓰기도 허용
            }

            raw = System.IO.File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            // 못 읽었다 ≠ 비어 있다. 비운 채로 돌리고 다음 저장에서 덮으면 기록 전체가 날아가
            // 크롤이 끝없이 재수집한다. 저장을 멈춘다.
            _saveRefused = true;
            Serilog.Log.Warning(
            "[WebCrawlVisitedStore] 방문 기록을 못 읽음 — 덮지 않는다 code={Code}",
            ex.GetType().Name);
            return new();
        }

        // A successful read re-enables saving, even if an earlier read had failed.
        _saveRefused = false;

        // 정식 스키마 — 상태·생성 시각·시도 횟수가 있어야 "실패/고착 진행중 재시도" 가 산다
        try
        {
            var loaded = System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, Dictionary<string, WebCrawlUrlRecord>>>(raw, JsonOptions);
            // A JSON "null" document deserializes to null and falls through to the legacy attempt
            // below.
            if (loaded is not null) return loaded;
        }
        catch
        {
            /* 옛 스키마 — 아래 마이그레이션이 이어 받는다 */
        }

        // ── 이관: [워크플로 키 → {URL → 생성 epoch(초)}] (옛 형식).
        // 옛 형식은 성공만 기록했으므로 실패 재시도 판정이 불가능 → 전부 "succeeded" 로 들인다.
        try
        {
            var legacy = System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, Dictionary<string, double>>>(raw, JsonOptions);

            // The legacy shape mapped each URL to an epoch in seconds. Every entry is imported as
            // succeeded with one attempt, because the old format only recorded successes.
            if (legacy is null)
                return PreserveCorruptAndStartEmpty();

            return legacy.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.ToDictionary(
                    e => e.Key,
                    e => new WebCrawlUrlRecord { State = "succeeded", Ts = e.Value, Attempts = 1 }));
        }
        catch
        {
            // 손상된 이력은 보존 대상이다 — GuardedJsonFile 에 맡기고 이번엔 비운 채로 간다.
            return PreserveCorruptAndStartEmpty();
        }
    }

    /// <summary>
    /// 손상된 파일을 GuardedJsonFile 로 불러 처리를 맡긴 뒤, 이력 없이 빈 기록으로 간다.
    /// 파일이 붙잡혀 있으면 저장을 멈춰 덮어쓰지 않는다.
    /// </summary>
    private static Dictionary<string, Dictionary<string, WebCrawlUrlRecord>> PreserveCorruptAndStartEmpty()
    {
        var guarded = new Lanrera.Windows.EmailControl.GuardedJsonFile<
            Dictionary<string, Dictionary<string, WebCrawlUrlRecord>>>(
            FilePath, "[WebCrawlVisitedStore]", JsonOptions,
            " — 이번 크롤은 방문 기록 없이 돈다");
        guarded.Load();

        // 파일이 붙잡혀 있으면 덮어쓰지 않는다.
        _saveRefused = guarded.IsHeld;
        // The empty result means this crawl runs without any history. Saving stays allowed only
        // when the guarded loader does not report the file as held.
        return new();
    }

    private static void SaveAll(Dictionary<string, Dictionary<string, WebCrawlUrlRecord>> all)
    {
        // While the last read failed, any save would replace unread history with the in-memory
        // empty map.
        if (_saveRefused)
        {
            // 못 읽은 파일 위에 쓰지 않는다. 비워진 메모리를 저장하면 손실이 파일에까지 박힌다.
            Serilog.Log.Debug("[WebCrawlVisitedStore] 저장 건너뜀 — 못 읽은 파일 위에 쓰지 않는다");
            return;
        }

        try
        {
            Lanrera.Windows.Utilities.AtomicFile.WriteAllText(
                FilePath(),
                System.Text.Json.JsonSerializer.Serialize(all, JsonOptions));
        }
        catch (Exception ex)
        {
            // 방문 기록 저장 실패가 본처리(본문 수집) 자체를 실패시키지 않는다 — 다음에 재방문할 뿐.
            Serilog.Log.Verbose(ex, "[WebCrawlVisitedStore] 방문 기록 저장 실패(무시)");
        }
    }

    private static string StoreKey(string workflowId, string nodeId) => $"{workflowId}:{nodeId}";

    // 만료된 기록 제거 + 고유키 상한 유지 (생성시각 최신순 CapPerKey)
    private static Dictionary<string, WebCrawlUrlRecord> Prune(Dictionary<string, WebCrawlUrlRecord> entries, double now)
    {
        // Records at or past the TTL are dropped on every access, so an expired succeeded or
        // failed URL becomes claimable again.
        var kept = entries
            .Where(kv => now - kv.Value.Ts < TtlSeconds)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        if (kept.Count > CapPerKey)
        {
            // When more than CapPerKey records remain, only the newest by Ts are kept. A pending
            // URL from a large Enqueue can therefore be evicted before it is ever visited.
            kept = kept.OrderByDescending(kv => kv.Value.Ts)
                .Take(CapPerKey)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        return kept;
    }

    private static Dictionary<string, WebCrawlUrlRecord> EntriesFor(
        Dictionary<string, Dictionary<string, WebCrawlUrlRecord>> all, string key, double now)
    {
        return Prune(all.TryGetValue(key, out var e) ? e : new(), now);
    }

    /// <summary>
    /// The epoch is in seconds with millisecond precision, for example 1,700,000,000.123. Ts
    /// comparisons depend on this unit.
    /// </summary>
    private static double NowEpoch() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // ── 공개 API ──────────────────────────────────────────────

    /// <summary>
    /// 방문 선점(Claim). URL 을 방문 시작할 때 호출해 진행중으로 기록.
    /// 반환값: true=선점 성공(방문해도 됨), false=이미 완료·처리중이거나 재시도 한도 초과(스킵해야 함).
    /// 진행중 기록은 StaleInProgressTtlSeconds 가 지나면 고착으로 보고 한도 이하일 때 재선점한다.
    /// depth 는 더 얕은 경로의 깊이로 갱신.
    /// </summary>
    public static bool Claim(string workflowId, string nodeId, string url, int depth)
    {
        var key = UrlKey(url);
        // A URL whose key normalizes to empty is refused rather than stored under an empty key.
        if (key.Length == 0) return false;

        lock (Lock)
        {
            var all = LoadAll();
            var sKey = StoreKey(workflowId, nodeId);
            var now = NowEpoch();
            var entries = EntriesFor(all, sKey, now);

            if (entries.TryGetValue(key, out var existing))
            {
                switch (existing.State)
                {
                    case "succeeded":
                        return false; // 중복방지(웹, URL 단위) — 다른 노드/잡이 방문 완료
                    case "inProgress":
                        // A fresh inProgress record belongs to another worker. A stale one is
                        // reclaimed only while Attempts < 2, so a worker that hangs twice blocks
                        // the URL until the TTL expires.
                        if (now - existing.Ts <= StaleInProgressTtlSeconds || existing.Attempts >= MaxAttempts)
                            return false; // 다른 노드/잡이 처리중 / 재시도 한도
                        break;            // 고착 진행중(죽은 소유자) + 한도 이하 → 재선점
                    case "failed":
                        if (existing.Attempts >= MaxAttempts) return false; // 재수집 금지
                        break;
                }

                // A reclaim increments Attempts and keeps the shallowest depth seen. For example,
                // an existing depth of 3 claimed again at depth 1 is stored as 1.
                entries[key] = new WebCrawlUrlRecord
                {
                    State = "inProgress", Ts = now, Attempts = existing.Attempts + 1,
                    Depth = Math.Min(existing.Depth, depth), Error = existing.Error, Url = existing.Url ?? url,
                };
            }
            else
            {
                // An unknown URL, or one that expired out of the store, starts fresh with Attempts
                // = 1.
                entries[key] = new WebCrawlUrlRecord
                {
                    State = "inProgress", Ts = now, Attempts = 1, Depth = depth, Url = url,
                };
            }

            all[sKey] = entries;
            SaveAll(all);
            return true;
        }
    }

    /// <summary>방문 완료 기록(성공 → succeeded / 실패 → failed). 시각은 지금으로 갱신, Attempts/Depth 는 보존.</summary>
    public static void Finish(string workflowId, string nodeId, string url, bool success, string? error = null)
    {
        var key = UrlKey(url);
        if (key.Length == 0) return;

        lock (Lock)
        {
            var all = LoadAll();
            var sKey = StoreKey(workflowId, nodeId);
            var now = NowEpoch();
            var entries = EntriesFor(all, sKey, now);
            // Finish without a prior Claim still writes a record, with defaults of Attempts 1 and
            // Depth 0.
            entries.TryGetValue(key, out var existing);

            entries[key] = new WebCrawlUrlRecord
            {
                State = success ? "succeeded" : "failed",
                Ts = now,
                Attempts = existing?.Attempts ?? 1,
                Depth = existing?.Depth ?? 0,
                Error = success ? null : error,
                Url = existing?.Url ?? url,
            };

            all[sKey] = entries;
            SaveAll(all);
        }
    }

    /// <summary>선점 반환 — 처리중→대기중(pending) 전환, Attempts 1 차감(하한 0).
    /// 반환한 쪽이 시도 1회를 태우지 않도록 한다.
    /// </summary>
    public static void Release(string workflowId, string nodeId, string url)
    {
        var key = UrlKey(url);
        if (key.Length == 0) return;

        lock (Lock)
        {
            var all = LoadAll();
            var sKey = StoreKey(workflowId, nodeId);
            var entries = EntriesFor(all, sKey, NowEpoch());

            // Only an inProgress claim can be released; finished or pending records are left
            // untouched.
            if (!entries.TryGetValue(key, out var existing) || existing.State != "inProgress") return;

            entries[key] = new WebCrawlUrlRecord
            {
                State = "pending", Ts = NowEpoch(),
                Attempts = Math.Max(0, existing.Attempts - 1),
                Depth = existing.Depth, Error = null, Url = existing.Url ?? url,
            };
            all[sKey] = entries;
            SaveAll(all);
        }
    }

    /// <summary>미확보 URL 을 **대기중(pending)** 으로 적재(이미 있는 키는 덮지 않음).</summary>
    public static void Enqueue(string workflowId, string nodeId, IEnumerable<string> urls, int depth)
    {
        var keyed = urls.Select(u => (Key: UrlKey(u), Url: u)).Where(p => p.Key.Length > 0).ToList();
        if (keyed.Count == 0) return;

        lock (Lock)
        {
            var all = LoadAll();
            var sKey = StoreKey(workflowId, nodeId);
            var now = NowEpoch();
            var entries = EntriesFor(all, sKey, now);

            foreach (var p in keyed)
            {
                // Existing keys, whatever their state, are never overwritten. Re-enqueuing a
                // failed or succeeded URL therefore does not reset it.
                if (!entries.ContainsKey(p.Key))
                    entries[p.Key] = new WebCrawlUrlRecord
                    {
                        State = "pending", Ts = now, Attempts = 0, Depth = depth, Url = p.Url,
                    };
            }

            all[sKey] = entries;
            SaveAll(all);
        }
    }

    /// <summary>대기중 URL 최대 limit개([URL, 깊이], depth 오름차순 = BFS 우선순위).</summary>
    public static List<(string Url, int Depth)> PendingUrls(string workflowId, string nodeId, int limit)
    {
        if (limit <= 0) return new List<(string, int)>();

        lock (Lock)
        {
            var all = LoadAll();
            // Unlike the other readers, this one does not prune, so expired pending records can
            // still be returned here.
            var entries = all.TryGetValue(StoreKey(workflowId, nodeId), out var e) ? e : new();

            // Shallowest depth comes first, and the ordinal key breaks ties so the order is stable
            // across calls.
            return entries
                .Where(kv => kv.Value.State == "pending" && kv.Value.Url is not null)
                .OrderBy(kv => kv.Value.Depth).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(limit)
                .Select(kv => (Url: kv.Value.Url!, Depth: kv.Value.Depth))
                .ToList();
        }
    }

    /// <summary>상태별 개수(히스토리 표시용).</summary>
    public static Dictionary<string, int> Stats(string workflowId, string nodeId)
    {
        lock (Lock)
        {
            var now = NowEpoch();
            var entries = EntriesFor(LoadAll(), StoreKey(workflowId, nodeId), now);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var e in entries.Values)
                counts[e.State] = counts.TryGetValue(e.State, out var c) ? c + 1 : 1;
            return counts;
        }
    }

    /// <summary>
    /// 이번 크롤에서 건너뛸 URL 집합(중복방지).
    /// succeeded 전부 + 재시도 한도(MaxAttempts)에 이른 failed + 아직 고착되지 않은 inProgress(타 잡 처리중).
    /// 한도 미만 failed 와 고착 inProgress 는 제외해 재시도를 허용한다.
    /// </summary>
    public static HashSet<string> Visited(string workflowId, string nodeId)
    {
        lock (Lock)
        {
            var now = NowEpoch();
            var entries = EntriesFor(LoadAll(), StoreKey(workflowId, nodeId), now);
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in entries)
            {
                var rec = kv.Value;
                switch (rec.State)
                {
                    case "succeeded":
                        set.Add(kv.Key);
                        break;
                    case "failed":
                        if (rec.Attempts >= MaxAttempts) set.Add(kv.Key); // 재시도 한도 초과 — 건너뜀
                        break;
                    case "inProgress":
                        // The comparison uses <=, which matches Claim: at exactly 600 seconds a
                        // record is still fresh, both when it is skipped here and when Claim
                        // refuses it.
                        if (now - rec.Ts <= StaleInProgressTtlSeconds) set.Add(kv.Key); // 신선진행중만 스킵
                        // 고착 진행중은 건너뛰지 않음 — 재선점(Claim)에서 경합 해소
                        break;
                }
            }
            return set;
        }
    }

    /// <summary>
    /// 주어진 URL 들을 즉시 성공(succeeded)으로 기록한다(시도 횟수 +1, 깊이·URL 보존).
    /// </summary>
    public static void Record(string workflowId, string nodeId, IEnumerable<string> urls)
    {
        var keys = urls.Select(UrlKey).Where(u => u.Length > 0).ToList();
        if (keys.Count == 0) return;

        lock (Lock)
        {
            var all = LoadAll();
            var sKey = StoreKey(workflowId, nodeId);
            var now = NowEpoch();
            var entries = EntriesFor(all, sKey, now);

            foreach (var key in keys)
            {
                entries.TryGetValue(key, out var existing);
                entries[key] = new WebCrawlUrlRecord
                {
                    State = "succeeded", Ts = now,
                    Attempts = (existing?.Attempts ?? 0) + 1,
                    Depth = existing?.Depth ?? 0,
                    Url = existing?.Url,
                };
            }

            all[sKey] = entries;
            SaveAll(all);
        }
    }

}
