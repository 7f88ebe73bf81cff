/*
 * Runs a bounded, concurrent link-following crawl. Seeds split into a traverse queue kept in seed
 * order and a collect queue sorted by Order. FillSlots starts branches through runBranch up to
 * MaxCrawlParallelism, and issues collect work only once no traverse work is queued or running.
 * Each finished BranchOutcome is folded back in the awaiting loop, which keeps the row, updates
 * the visited store, counts collected pages and queues fresh child links behind their parent's
 * Order. hasBudget gates every start, and when the downstream reserve runs short the loop cancels
 * the shared token and drains what is running before counts, depth, leftovers and store states are
 * reported through emit.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 웹검색 노드의 링크추적 프론티어 수확 루프.
/// 시드 중 traverse 항목을 먼저 발급하고, traverse가 모두 끝난 뒤 collect 큐를 순서(Order) 오름차순으로 동시 수집한다.
/// 동적 예산: 각 작업의 예상 소요(단필 캡 + LLM 예비 + 하류 예비)를 hasBudget으로 확인해 남아있을 때만 더 추진한다.
/// 재귀로 발견된 자식은 부모 순위 바로 뒤에 적재되고, 쿼터·예산으로 남은 항목은 pending으로 두어 다음 실행이 이어간다.
/// </summary>
internal static class WebCrawlFrontierTool
{
    /// <summary>
    /// Keys passed to emit; StatusKey and StatusReasonKey can be emitted several times in one run,
    /// so a run that starts as ok can end as partial with a later reason.
    /// </summary>
    public const string StatusKey = "web_status";
    public const string StatusReasonKey = "web_status_reason";
    public const string TargetCountKey = "web_target_count";
    public const string CollectedCountKey = "web_collected_count";
    public const string DepthReachedKey = "web_depth_reached";
    public const string FrontierPendingKey = "web_frontier_pending";
    public const string UrlStatesKey = "web_url_states";
    public const string MoreAvailableKey = "web_more_available";
    public const string ProgressCollectedKey = "web_progress_collected";

    /// <summary>
    /// 프론티어 수확. 쿼터 미달이면 partial+사유를 남기고 수집된 행을 그대로 반환한다.
    /// </summary>
    public static async Task<List<CrawlResultRow>> HarvestAsync(
        IReadOnlyList<FrontierItem> seeds,
        FrontierConfig config,
        IWebCrawlVisiting store,
        Func<TimeSpan, bool> hasBudget,
        Func<bool> isCancelled,
        Action<string, object> emit,
        Func<FrontierItem, bool, bool, TimeSpan, CancellationToken, Task<BranchOutcome>> runBranch,
        Action<string, Dictionary<string, string>> onDegraded,
        Action<string, Dictionary<string, string>> onFailed,
        CancellationToken ct = default)
    {
        // ==== 초기화 ====
        emit(StatusKey, "ok");
        // Status starts as ok and is overwritten with partial plus a reason on each degraded path
        // below.
        emit(StatusReasonKey, "");

        // No seeds or a non-positive quota ends the run before any branch starts; counts are
        // reported as zero and only the degraded callback fires, not onFailed.
        if (seeds.Count == 0 || config.PageQuota <= 0)
        {
            emit(TargetCountKey, 0);
            emit(CollectedCountKey, 0);
            emit(StatusKey, "partial");
            emit(StatusReasonKey, "no_seeds");
            onDegraded("crawl_no_seeds", new Dictionary<string, string>());
            return new List<CrawlResultRow>();
        }

        // Q_traverse는 시드 순서대로 유지한다.
        var traverseQ = seeds.Where(s => s.Role == WebCrawlRole.Traverse).ToList();
        // Q_collect는 Order 오름차순. 재귀로 신규 발견되는 항목은 부모 순위 바로 뒤에 삽입된다.
        var collectQ = seeds.Where(s => s.Role == WebCrawlRole.Collect).OrderBy(s => s.Order).ToList();
        // Only collect seeds are registered with the store, all at depth 0; traverse seeds never
        // pass through Enqueue or Claim here.
        store.Enqueue(collectQ.Select(s => s.Url).ToList(), 0);

        var rows = new List<CrawlResultRow>();
        int collected = 0;
        int inFlightCollect = 0;   // in-flight '수집(collect)' 작업 수
        int inFlightTraverse = 0;  // in-flight '탐색(traverse)' 작업 수
        int traverseStarted = 0;
        int attempted = 0;
        // discovered counts collect seeds plus queued children and is what FrontierTotalCap
        // limits; traverse seeds are not included.
        int discovered = collectQ.Count;
        int maxDepthSeen = 0;
        string degradedReason = null;
        // traversedThisRun drops a traverse URL repeated in the seeds, and attemptedThisRun keeps
        // any URL started in this run from being queued again as a child.
        var traversedThisRun = new HashSet<string>(StringComparer.Ordinal);
        var attemptedThisRun = new HashSet<string>(StringComparer.Ordinal);
        // 이미 처리 이력이 있는 URL 키(visited 기록)
        var known = new HashSet<string>(store.Visited(), StringComparer.Ordinal);
        int childRelevanceNone = 0;
        // collectAttempts counts successful Claims and is capped at PageQuota +
        // CollectAttemptSlack in FillOne.
        int collectAttempts = 0;
        // running holds the started branch tasks; WaitOne removes each as it completes, and an
        // empty list is what ends both the main and the drain loops.
        var running = new List<Task<BranchOutcome>>();

        // 하류 예산이 임박하면 이 소스를 취소해 진행 중 작업을 드레인한다.
        var groupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // groupCts is linked to ct, so either the caller's cancellation or the budget drain below
        // reaches every branch through its token.
        try
        {
            // ==== 기본 루프 ====
            FillSlots();
            while (true)
            {
                // WaitOne returns null only when nothing is running, which happens once FillSlots
                // could start nothing more; this is the normal exit.
                var outcome = await WaitOne().ConfigureAwait(false);
                if (outcome == null) break;
                // Counters are decremented by the item's original Role, matching how Start
                // incremented them, even when the branch reports a different EffectiveRole.
                if (outcome.Item.Role == WebCrawlRole.Collect) inFlightCollect--; else inFlightTraverse--;

                var row = outcome.Row;
                if (row != null)
                {
                    rows.Add(row);
                    bool ok = row.Error == null;
                    if (outcome.Item.Role == WebCrawlRole.Collect)
                    {
                        // A claimed collect item is finished in the store whether it succeeded or
                        // not, and its key joins known so it is not queued again as a child.
                        store.Finish(outcome.Item.Url, ok, row.Error);
                        known.Add(WebCrawlVisitedStore.UrlKey(outcome.Item.Url));
                    }
                    else if (outcome.EffectiveRole == WebCrawlRole.Collect && ok)
                    {
                        // A traverse item that the branch turned into a successful collect was
                        // never claimed, so it is recorded as visited instead of finished.
                        store.Record(new[] { outcome.Item.Url });
                        known.Add(WebCrawlVisitedStore.UrlKey(outcome.Item.Url));
                    }
                    // A success counts when the effective role is collect and either the item was
                    // a collect item or, for a demoted traverse item, it produced no children; a
                    // demoted traverse that still yielded links is not counted.
                    if (ok && outcome.EffectiveRole == WebCrawlRole.Collect
                        && (outcome.Item.Role == WebCrawlRole.Collect || outcome.Children.Count == 0))
                        CountCollected();
                }

                // 관련성 판정이 fail-open/예산 생략으로 끝났으면 사유를 남긴다.
                if (outcome.Discovery is LinkDiscoverySource source
                    && (source == LinkDiscoverySource.TopKFailOpen || source == LinkDiscoverySource.BudgetSkipped))
                {
                    onDegraded("relevance_failopen_topk", new Dictionary<string, string>
                    {
                        ["seed"] = outcome.Item.Url,
                        ["k"] = outcome.Children.Count.ToString(),
                        ["role"] = outcome.Item.Role == WebCrawlRole.Traverse ? "traverse" : "collect",
                        ["via"] = LinkDiscoverySourceRaw.Of(source)
                    });
                    // Only the budget-skipped variant changes status here, and the final reporting
                    // below can still overwrite it.
                    if (source == LinkDiscoverySource.BudgetSkipped)
                    {
                        emit(StatusKey, "partial");
                        emit(StatusReasonKey, "budget_exhausted");
                    }
                }

                // NoneRelevantCand carries the candidate count when relevance ranking kept
                // nothing; traverse items report it, while collect items only add to a tally
                // logged at the end.
                if (outcome.NoneRelevantCand is int noneCand)
                {
                    if (outcome.Item.Role == WebCrawlRole.Traverse)
                    {
                        Log.Warning("[WebSearch] 링크추적: {Seed} rerank 관련 기사 0/{Cand} — 자식 미전개, 사유 행만 남김(의미 기반)",
                            LogPrivacy.SafeUrl(outcome.Item.Url), noneCand);
                        onDegraded("relevance_llm_none", new Dictionary<string, string>
                        {
                            ["seed"] = outcome.Item.Url, ["cand"] = noneCand.ToString(), ["role"] = "traverse"
                        });
                    }
                    else
                    {
                        childRelevanceNone++;
                    }
                }

                // 재귀 발견 적재 — 이미 알려졌거나 큐에 있거나 이번 실행에서 시도한 URL은 제외, 총량 캡까지만.
                if (outcome.Children.Count > 0)
                {
                    // Children sit one level below their parent, whether the parent was a traverse
                    // seed or a collect page.
                    int childDepth = outcome.Item.Depth + 1;
                    // inQ is rebuilt from the current collect queue for every outcome, so the
                    // filter also sees children queued by earlier outcomes.
                    var inQ = new HashSet<string>(collectQ.Select(c => WebCrawlVisitedStore.UrlKey(c.Url)), StringComparer.Ordinal);
                    var fresh = outcome.Children.Where(c =>
                    {
                        string key = WebCrawlVisitedStore.UrlKey(c);
                        return !known.Contains(key) && !inQ.Contains(key) && !attemptedThisRun.Contains(key);
                    }).ToList();
                    // room caps total discovery; FrontierTotalCap 50 with discovered 48 takes only
                    // the first 2 fresh links, and at the cap nothing more is queued.
                    int room = Math.Max(0, config.FrontierTotalCap - discovered);
                    var batch = fresh.Take(room).ToList();
                    if (batch.Count > 0)
                    {
                        // Children are registered in the store at childDepth as well as added to
                        // the local queue.
                        store.Enqueue(batch, childDepth);
                        for (int u = 0; u < batch.Count; u++)
                            collectQ.Add(new FrontierItem(batch[u], WebCrawlRole.Collect, childDepth, outcome.Item.Order + u + 1));
                        collectQ = collectQ.OrderBy(c => c.Order).ToList();
                        discovered += batch.Count;
                        string viaRaw = LinkDiscoverySourceRaw.Of(outcome.Discovery);
                        string kind = outcome.Item.Role == WebCrawlRole.Traverse
                            ? $"시드해석 depth {outcome.Item.Depth}→{childDepth}"
                            : $"재귀 depth {outcome.Item.Depth}→{childDepth}";
                        Log.Verbose("[WebSearch] 링크발견({Kind}): {Url} → {Count}건 적재 (via {Via})",
                            kind, LogPrivacy.SafeUrl(outcome.Item.Url), batch.Count, viaRaw);
                    }
                }

                // 하류 예산 임박 — 취소 신호 후 진행분을 드레인하고 종료한다.
                if (!hasBudget(config.DownstreamReserve))
                {
                    // The first degraded reason sticks; later causes do not replace it.
                    if (degradedReason == null) degradedReason = "budget_exhausted";
                    // Cancelling ends stagger delays early and reaches every running runBranch
                    // through its token; branches that throw OperationCanceledException come back
                    // with a null row.
                    groupCts.Cancel();
                    while (true)
                    {
                        var late = await WaitOne().ConfigureAwait(false);
                        if (late == null) break;
                        if (late.Item.Role == WebCrawlRole.Collect) inFlightCollect--; else inFlightTraverse--;
                        var lateRow = late.Row;
                        if (lateRow != null)
                        {
                            rows.Add(lateRow);
                            bool lateOk = lateRow.Error == null;
                            // The drain mirrors the main loop's store bookkeeping and counting
                            // rule, but starts no new work.
                            if (late.Item.Role == WebCrawlRole.Collect)
                            {
                                store.Finish(late.Item.Url, lateOk, lateRow.Error);
                                known.Add(WebCrawlVisitedStore.UrlKey(late.Item.Url));
                                if (lateOk) CountCollected();
                            }
                            else if (late.EffectiveRole == WebCrawlRole.Collect && lateOk)
                            {
                                store.Record(new[] { late.Item.Url });
                                known.Add(WebCrawlVisitedStore.UrlKey(late.Item.Url));
                                if (late.Children.Count == 0) CountCollected();
                            }
                        }
                        else if (late.Item.Role == WebCrawlRole.Collect)
                        {
                            // A collect item cancelled before producing a row is handed back with
                            // Release instead of Finish.
                            store.Release(late.Item.Url);
                        }
                    }
                    Log.Warning("[WebSearch] 하류 예산 임박 — 진행분 드레인 완료, 수확 {Rows}행 확정", rows.Count);
                    // No FillSlots after the drain, so remaining queue entries stay pending.
                    break;
                }

                FillSlots();
            }

            // pending counts queued items never started; URLs refused by Claim were already
            // removed from collectQ and are not included.
            int pending = collectQ.Count + traverseQ.Count;
            // 후보 상태 집계 — url_states 힌트 라인의 원천
            var states = store.Stats();
            // max(1,…) — 실질 target이 없을 때의 방어.
            emit(TargetCountKey, Math.Max(1, Math.Max(collected, Math.Min(discovered == 0 ? collected : discovered, config.PageQuota))));
            emit(CollectedCountKey, collected);
            emit(DepthReachedKey, maxDepthSeen);
            emit(FrontierPendingKey, pending);
            // States are joined as key=value pairs sorted ordinally, so the same counts always
            // yield the same string.
            emit(UrlStatesKey, string.Join(",",
                states.Select(kv => $"{kv.Key}={kv.Value}").OrderBy(s => s, StringComparer.Ordinal)));
            Log.Verbose("[WebSearch] 프론티어 종료 — 수집 {Collected}/쿼터 {Quota}, 시도 {Attempted}(traverse {Traverse}), 발견 {Discovered}, 최대깊이 {Depth}, 잔여 {Leftover}, 자식무관 {ChildNone} | 상태 {@States}",
                collected, config.PageQuota, attempted, traverseStarted, discovered, maxDepthSeen, pending, childRelevanceNone, states);

            // 힌트 산식 — quota 도달=접미 '열람 가능 ~N건'. quota 미달+잔여=partial
            if (collected >= config.PageQuota)
                emit(MoreAvailableKey, Math.Max(0, pending));
            else if (collected > 0 && discovered > collected && pending > 0)
            {
                // The checks below can overwrite this reason when they apply.
                emit(StatusKey, "partial");
                emit(StatusReasonKey, "quota_reached");
                Log.Warning("[WebSearch] 부분 수집: 발견 {Discovered}건 중 {Collected}건만 수집(쿼터 {Quota}) — 나머지는 미수집",
                    discovered, collected, config.PageQuota);
            }

            // 실패 사유 보고
            if (collected == 0 && attempted > 0)
            {
                // Nothing collected after at least one attempt goes to onFailed, with the first
                // degraded reason or no_content when no limit was recorded.
                string zeroReason = degradedReason ?? "no_content";
                onFailed("crawl_partial", new Dictionary<string, string>
                {
                    ["quota"] = config.PageQuota.ToString(), ["collected"] = "0",
                    ["pending"] = pending.ToString(), ["depth"] = maxDepthSeen.ToString(),
                    ["reason"] = zeroReason
                });
                emit(StatusKey, "partial");
                emit(StatusReasonKey, zeroReason);
            }
            else if (collected < config.PageQuota && (degradedReason != null || pending > 0))
            {
                // Without a recorded reason, leftover work alone is reported as budget_exhausted.
                string reason = degradedReason ?? "budget_exhausted";
                Log.Warning("[WebSearch] 부분 수확: {Collected}/{Quota}p ({Reason}) — 잔여 {Leftover}건은 pending 유지(다음 실행이 이어감)",
                    collected, config.PageQuota, reason, pending);
                onDegraded("crawl_partial", new Dictionary<string, string>
                {
                    ["quota"] = config.PageQuota.ToString(), ["collected"] = collected.ToString(),
                    ["pending"] = pending.ToString(), ["depth"] = maxDepthSeen.ToString(),
                    ["reason"] = reason
                });
                emit(StatusKey, "partial");
                emit(StatusReasonKey, reason);
            }
            // Rows include failed pages, whose Error is set, alongside successes.
            return rows;
        }
        finally
        {
            groupCts.Dispose();
        }

        // ==== 지역 함수 ====

        // 예상 소요 = 단필 캡 + (수집/강등이면 요약 LLM 예비) + (발견이면 목표 LLM 예비)
        TimeSpan Cost(FrontierItem i, bool discovery, bool demote = false)
        {
            // FetchReserve 20s and LlmReserve 10s give 40s for a collect item with summary, goal
            // and discovery, but only 20s for a traverse item with neither demotion nor discovery.
            var t = config.FetchReserve;
            if (i.Role == WebCrawlRole.Collect || demote)
            {
                if (config.HasSummary) t += config.LlmReserve;
            }
            if (discovery && config.HasGoal) t += config.LlmReserve;
            return t;
        }
        // A start is allowed only if the branch cost and DownstreamReserve both fit the remaining
        // budget.
        TimeSpan Reserve(FrontierItem i, bool discovery, bool demote = false) => Cost(i, discovery, demote) + config.DownstreamReserve;
        // 성공 수집 카운트는 이 함수로만 증가시킨다.
        void CountCollected() { collected++; emit(ProgressCollectedKey, collected); }
        // 현재 진행 중인 전체 in-flight 수(collect+traverse 합산).
        int InFlight() => inFlightCollect + inFlightTraverse;
        // 완료된 작업 하나를 꺼낸다 — 진행 중 작업이 없으면 null
        async Task<BranchOutcome> WaitOne()
        {
            // Task.WhenAny does not fault, so awaiting done afterward is what surfaces an
            // exception from the branch; cancellation is already turned into an outcome inside the
            // task.
            if (running.Count == 0) return null;
            var done = await Task.WhenAny(running).ConfigureAwait(false);
            running.Remove(done);
            return await done.ConfigureAwait(false);
        }
        // 링크 발견 허용 여부 — 최대 깊이 미만이고, traverse이거나 collect 쿼터에 여유가 있을 때
        bool CanPromoteToTraverse(FrontierItem item)
        {
            // Discovery stops at MaxDepth; a collect item discovers only while quota remains after
            // collected, running and queued collect items, so quota 10 with 4, 3 and 3 gives 0 and
            // no discovery.
            if (item.Depth >= config.MaxDepth) return false;
            if (item.Role == WebCrawlRole.Traverse) return true;
            return config.PageQuota - (collected + inFlightCollect + collectQ.Count) > 0;
        }
        // traverse 항목의 수집 강등 허용 여부 — 쿼터 여유가 있고 처리 이력이 없는 URL만
        bool CollectAllowsTraverseDiscovery(FrontierItem item)
        {
            // Non-traverse items always pass; a traverse item may be demoted only while collected
            // plus running collect items is under the quota and its URL is not already known.
            if (item.Role != WebCrawlRole.Traverse) return true;
            if (collected + inFlightCollect >= config.PageQuota) return false;
            return !known.Contains(WebCrawlVisitedStore.UrlKey(item.Url));
        }
        void Start(FrontierItem item, bool allowDiscovery)
        {
            // The demotion flag and cost are computed from the counts at start time and passed to
            // runBranch unchanged.
            bool allowDemote = CollectAllowsTraverseDiscovery(item);
            attempted++;
            attemptedThisRun.Add(WebCrawlVisitedStore.UrlKey(item.Url));
            maxDepthSeen = Math.Max(maxDepthSeen, item.Depth);
            // Traverse starts also count toward traverseStarted, which TraversePageCap limits.
            if (item.Role == WebCrawlRole.Collect) inFlightCollect++; else { inFlightTraverse++; traverseStarted++; }
            // 발급 순번을 지역변수로 캡처해 작업 시작을 시차 지연한다.
            int staggerIndex = attempted;
            var cost = Cost(item, allowDiscovery, allowDemote);
            var token = groupCts.Token;
            // CancellationToken.None makes Task.Run always schedule the body, so each task in
            // running yields an outcome instead of ending as a cancelled task.
            running.Add(Task.Run(async () =>
            {
                // The first start never waits; later ones wait min(index, MaxCrawlParallelism) ×
                // Delay × 100 ms, so Delay 2 with parallelism 4 gives 600 ms for the third start
                // and 800 ms from the fourth on.
                if (config.Delay > 0 && staggerIndex > 1)
                {
                    int staggerMs = Math.Min(staggerIndex, config.MaxCrawlParallelism)
                                    * config.Delay * 100;
                    try
                    {
                        // A cancelled delay is swallowed, so runBranch still runs and receives the
                        // cancelled token.
                        await Task.Delay(staggerMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                try
                {
                    return await runBranch(item, allowDiscovery, allowDemote, cost, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation becomes an outcome with no row and no children under the item's
                    // own role, which both loops treat as not collected.
                    return new BranchOutcome(item, null, Array.Empty<string>(), item.Role, null, null);
                }
            }, CancellationToken.None));
        }
        void FillSlots()
        {
            // Filling stops as soon as FillOne declines, so one budget or quota refusal ends
            // filling until the next outcome arrives.
            while (InFlight() < config.MaxCrawlParallelism && FillOne()) { }
        }

        // 슬롯 하나 발급: traverse를 먼저, traverse가 모두 끝난 뒤에만 collect를 발급한다.
        bool FillOne()
        {
            if (InFlight() >= config.MaxCrawlParallelism) return false;
            // isCancelled stops only new starts; running branches continue and are still awaited.
            if (isCancelled()) { if (degradedReason == null) degradedReason = "cancelled"; return false; }
            // ① traverse 슬롯 발급 — Q_traverse 적재순
            while (traverseQ.Count > 0)
            {
                var cand = traverseQ[0];
                // TraversePageCap counts traverse starts, not queue entries; reaching it discards
                // the rest of the traverse queue for this run.
                if (traverseStarted >= config.TraversePageCap)
                {
                    Log.Warning("[WebSearch] traverse 상한({Cap}) 도달 — 잔여 목록 {Remaining}건 스킵", config.TraversePageCap, traverseQ.Count);
                    traverseQ.Clear();
                    break;
                }
                bool pk = CanPromoteToTraverse(cand);
                bool demote = CollectAllowsTraverseDiscovery(cand);
                // A traverse seed that doesn't fit the budget clears the whole traverse queue,
                // which also lets the collect phase begin once running traverses finish.
                if (!hasBudget(Reserve(cand, pk, demote)))
                {
                    if (degradedReason == null) degradedReason = "budget_exhausted";
                    traverseQ.Clear();
                    break;
                }
                traverseQ.RemoveAt(0);
                // A repeated traverse URL is dropped and the loop tries the next seed without
                // using a slot.
                if (!traversedThisRun.Add(WebCrawlVisitedStore.UrlKey(cand.Url))) continue;
                Start(cand, pk);
                return true;
            }
            // traverse가 남았거나 진행 중이면 collect는 아직 발급하지 않는다.
            if (traverseQ.Count > 0 || inFlightTraverse != 0) return false;
            // ② collect 슬롯 발급 — Q_collect 순서, 쿼터·시도 한도·예산 확인 후 claim
            while (collectQ.Count > 0)
            {
                // Each check below returns without removing the head, so it stays pending.
                var cand = collectQ[0];
                if (collected + inFlightCollect >= config.PageQuota) return false;
                // The cap counts claimed starts, so failed pages still use it: quota 10 with slack
                // 5 allows at most 15 claims per run.
                if (collectAttempts >= config.PageQuota + config.CollectAttemptSlack)
                {
                    if (degradedReason == null) degradedReason = "attempt_cap";
                    return false;
                }
                bool pk = CanPromoteToTraverse(cand);
                // Collect items are budgeted without the demotion flag; their Collect role already
                // adds the summary reserve.
                if (!hasBudget(Reserve(cand, pk)))
                {
                    if (degradedReason == null) degradedReason = "budget_exhausted";
                    return false;
                }
                collectQ.RemoveAt(0);
                // The head is removed before Claim, so a URL the store refuses is dropped for this
                // run and the loop moves to the next one.
                if (store.Claim(cand.Url, cand.Depth))
                {
                    collectAttempts++;
                    Start(cand, pk);
                    return true;
                }
            }
            return false;
        }
    }
}

/// <summary>visited 기록 줄 1건의 JSON 스키마.</summary>
internal sealed class WebCrawlUrlRecord
{
    [JsonPropertyName("url")] public string Url { get; set; }
    /// <summary>
    /// A record deserialized without a state field reads as pending.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "pending";
    [JsonPropertyName("ts")] public double Ts { get; set; }
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    [JsonPropertyName("depth")] public int Depth { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; }
}
