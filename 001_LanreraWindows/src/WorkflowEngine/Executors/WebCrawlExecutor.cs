/*
 * Runs a web-crawl workflow node: it picks seed URLs, crawls them in a single frontier pass, trims
 * the rows by relevance and quota, then publishes table rows and a document body to the execution
 * context. In search mode the seeds are the source URLs returned by an AI search step, whose draft
 * document becomes the overview. In URL mode the seeds come from configured URLs plus a data-sheet
 * column. ExecuteAsync drives the flow: MakePlanAsync, then CrawlAllUrlsAsync (seed building,
 * visited-skip, carry-over of pending URLs), then pruning, status and aggregate publishing,
 * document production and the outcome card. Later steps read context keys that earlier steps
 * store, so the order of Store calls matters.
 */
using System.Net.Http;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 웹 크롤링 노드 실행기.
///
/// 책임:
/// 1. 검색어 검색(모드 A) 또는 주소 목록(모드 B) 크롤링
/// 2. WebCrawlManager의 크롤러/문서작성기 활용
/// 3. 결과 저장 (web_results · web_rows, web_document_content)
/// </summary>
/// <remarks>
/// 주소 목록은 설정 URL과 데이터 시트의 URL 열에서 모은다(<see cref="ResolveUrls"/>).
///
/// <para><b>수확의 방식.</b> 주소마다 따로 돌지 않고 프론티어가 한 번에 모은다
/// (<see cref="WebCrawlFrontierTool"/>). 이미 수확한 기사 주소는 (워크플로 · 노드)별 방문 기록
/// (<see cref="WebCrawlVisitedStore"/>)으로 건너뛰고, 쿼터가 남으면 지난 실행의 미착수 후보를 이어받는다.</para>
///
/// <para>실행 결과는 표(<c>web_results</c>·<c>web_rows</c>)와 본문
/// (<c>web_document_content</c>·<c>web_content</c>·<c>web_title</c>·<c>web_url</c>)에 동시에 놓인다.</para>
///
/// <para><b>검색 → 소스 순서.</b> 모드 A는 검색기(<see cref="WebSearchTool"/>)로 문서 초안과 근거 소스 주소를 얻은 뒤
/// 그 주소를 크롤한다.</para>
///
/// 실행 시 메인 출력 연결 여부를 함께 검증한다.
/// </remarks>
public sealed class WebCrawlExecutor : INodeExecutor
{
    /// <summary>
    /// AI client used by the search step, the relevance-term expansion, each crawl branch and the
    /// optional AI-authored document.
    /// </summary>
    private readonly IWorkflowAiClient _ai;
    /// <summary>
    /// Optional sheet store. When it is null, a configured URL column is ignored with a warning and
    /// only configured URLs are used.
    /// </summary>
    private readonly IWorkflowDataSheetStore? _sheets;

    // 표 열 채움과 하류 처리를 위한 시간 예약.
    private static readonly TimeSpan FetchReserve = TimeSpan.FromSeconds(35);
    /// <summary>
    /// Also caps how long the background relevance-term expansion may run before the crawl falls
    /// back to plain keywords.
    /// </summary>
    private static readonly TimeSpan LlmReserve = TimeSpan.FromSeconds(55);
    private static readonly TimeSpan DownstreamReserve = TimeSpan.FromSeconds(30);

    /// <summary>프론티어 동시 처리 상한 — 8.</summary>
    private const int MaxCrawlParallelism = 8;

    /// <summary>traverse(내링크 방문) 상한 — 8.</summary>
    private const int TraversePageCap = 8;

    /// <summary>수집 시도 여유 슬롯(3).</summary>
    private const int CollectAttemptSlack = 3;

    /// <summary>프론티어 총건수 상한 — 60.</summary>
    private const int FrontierTotalCap = 60;

    /// <summary>fail-open 관련도 상위 통과 수 — 5.</summary>
    private const int FailOpenTopK = 5;

    /// <summary>크롤 깊이 기본값.</summary>
    private const int DefaultMaxDepth = 2;

    /// <summary>크롤 깊이 상한.</summary>
    private const int MaxDepthHardCap = 5;

    /// <summary>모드 A 검색의 시간 상한(초).</summary>
    private const double SearchCapSeconds = 60.0;

    /// <summary>검색 호출 실패 사유의 접두어.</summary>
    internal const string SearchReasonPrefix = "search_";

    /// <summary>검색 결과 없음 실패.</summary>
    internal const string SearchEmptyResultReason = "search_empty_result";

    private const int DefaultDiscoveredQuota = 5;

    /// <summary>
    /// Expansion cap used for search-engine result pages when the node sets no maximum result
    /// count.
    /// </summary>
    private const int SerpExpandDefaultCap = 20;

    /// <summary>
    /// Crawl delay passed to the frontier when the node sets none.
    /// </summary>
    private const int DefaultCrawlDelay = 1;

    /// <summary>시드 보관 길이 하한.</summary>
    private const int FrontierSeedCap = 30;

    /// <summary>
    /// Context key for the number of harvested successful rows that have neither text content nor
    /// blocks, counted before pruning.
    /// </summary>
    internal const string UnreadableCountKey = "web_unreadable_count";

    /// <summary>시드 순서 간격.</summary>
    private const int FrontierOrderStride = 10000;

    /// <summary>
    /// Context key holding the last partial-completion notice, so StrippingPartialNotice can later
    /// recognise and remove it from a body.
    /// </summary>
    internal const string PartialNoticeKey = "web_partial_notice";

    /// <summary>
    /// Every ASCII code point from 0 to 127 that is not a letter or digit, such as spaces,
    /// punctuation and control characters. Non-ASCII punctuation is not a separator, so Hangul
    /// tokens pass through whole.
    /// </summary>
    private static readonly char[] TokenSeparators = Enumerable.Range(0, 128)
        .Select(c => (char)c)
        .Where(c => !char.IsLetterOrDigit(c))
        .ToArray();

    /// <summary>
    /// Tried in array order before the one-character particles, so "에서" is removed as a unit before
    /// "에" alone could match.
    /// </summary>
    private static readonly string[] TwoCharParticles =
    {
        "에서", "으로", "에게", "한테", "처럼", "보다", "까지", "부터", "마다", "조차", "밖에", "이나", "이란", "이라",
    };

    /// <summary>
    /// Single trailing particles that StripKoreanParticle removes only when at least two syllables
    /// of stem remain.
    /// </summary>
    private static readonly HashSet<char> OneCharParticles = new()
    {
        '은', '는', '이', '가', '을', '를', '의', '에', '과', '와', '로', '도', '만', '나', '야',
    };

    /// <summary>
    /// The sheet store may be omitted. In that case URL-mode seeding relies on configured URLs
    /// alone.
    /// </summary>
    public WebCrawlExecutor(IWorkflowAiClient ai, IWorkflowDataSheetStore? sheets = null)
    {
        _ai = ai;
        _sheets = sheets;
    }

    /// <summary>
    /// Clamps depth to the range 1..5 and uses 2 when unset. For example, null gives 2, 0 gives 1
    /// and 9 gives 5.
    /// </summary>
    private static int ResolveMaxDepth(WorkflowNodeConfig config)
        => Math.Min(Math.Max(1, config.WebCrawlMaxDepth ?? DefaultMaxDepth), MaxDepthHardCap);

    /// <summary>
    /// Sets the partial status and reason first so that PrependPartialNotice sees them. It then
    /// writes every entry of the empty search contract for downstream nodes.
    /// </summary>
    private static void StoreEmptySearchContract(string reason, string query, string overview, WorkflowExecutionContext context)
    {
        context.Store("web_status", "partial");
        context.Store("web_status_reason", reason);

        // The notice is computed from the status just stored, and the prefixed overview is passed
        // into the contract entries.
        var content = PrependPartialNotice(context, overview);
        foreach (var entry in WebSearchEmptyContractTool.Empty(reason, query, content))
        {
            context.Store(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// 노드를 실행한다 — 크롤 대상 결정 → 수확 → 관련도 정리 · 쿼터 → 결과 저장 · 본문 생산.
    /// </summary>
    public async Task<NodeExecutionResult> ExecuteAsync(
        WorkflowNode node,
        WorkflowExecutionContext context,
        CancellationToken ct = default)
    {
        // Holds the AI observation scope open for the whole run, tagged with the AI prompt or,
        // failing that, the search query.
        var config = node.Config;

        using var _obs = AiObservation.Use(
            "web_extract",
            config.WebCrawlAiPrompt ?? config.WebCrawlSearchQuery,
            null,
            null,
            context.RunId);

        // Crawler and document composer are shared per workflow id through a registry rather than
        // created per run.
        var manager = WebCrawlManagerRegistry.Shared.Manager(context.Workflow.Id);
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);

        // 수집 결과를 하류로 넘길 output 연결이 있어야 한다.
        if (context.NextNode(node) is null)
        {
            Log.Warning("[WebCrawlExecutor] {Node} 메인 출력 뒤에 연결된 노드가 없다 — 설정 오류로 실패 (run {Run})", nodeLabel, runTag);
            throw WorkflowExecutionException.InvalidConfiguration(
                node.Id, InsightLocalizer.L("wf.webcrawl.error.connectOutputNode"));
        }

        // A null plan only happens in search mode when no source URLs came back. Empty table
        // outputs are still stored so downstream nodes find the keys.
        var plan = await MakePlanAsync(manager, node, config, context, ct);
        if (plan is null)
        {
            StoreResultTriples(new List<CrawlResultRow>(), context);
            return NodeExecutionResult.ContinueResult;
        }

        // 수확은 한 번으로 끝난다 — 프론티어가 크롤 예산 전체를 시드 사이로 넘기며 쓴다.
        context.AggregateBegin(plan.Quota.GetValueOrDefault());
        // Quota from MakePlanAsync is never null, so the aggregate starts with the real target
        // count.
        var (rows, seedCount, visitedSkipped) = await CrawlAllUrlsAsync(manager, node, config, context, plan, ct);

        // 관련도 정리.
        context.Store("web_relevance_pruned", 0);
        // Reset to 0 first so the key exists even when nothing is dropped. At most
        // FrontierTotalCap (60) rows survive relevance pruning.
        var (pruned, dropped) = RelevancePruneTool.Prune(rows, FrontierTotalCap);
        if (dropped > 0)
        {
            context.Store("web_relevance_pruned", dropped);
        }

        // 목표 건수만큼만 하류로 넘긴다.
        var final = RelevancePruneTool.EnforceQuota(pruned, plan.Quota);

        // Counted on all harvested rows before pruning, unlike the success and fail counts below,
        // which use the final rows.
        context.Store(UnreadableCountKey, rows.Count(r => r.Error == null && IsBodyless(r)));

        // 성공 행이 모두 빈 본문이면 성공으로 세지 않는다.
        if (final.Any(r => r.Error == null)
            && final.Where(r => r.Error == null).All(IsBodyless))
        {
            Log.Information("[WebCrawlExecutor] {Node} 살아남은 행이 모두 빈 본문 — 성공으로 세지 않음 {Count}행 (run {Run})",
                nodeLabel, final.Count(r => r.Error == null), runTag);
            // Keeps only failed rows. The no_content reason is stored before PublishWebAggregate,
            // which then leaves that existing reason in place.
            final = final.Where(r => r.Error != null).ToList();
            context.Store("web_status", "partial");
            context.Store("web_status_reason", "no_content");
        }

        // For example, 6 final rows with 2 errors give success 2 and fail 4. The collected and
        // success keys get the same value.
        var success = final.Count(r => r.Error == null);
        var fail = final.Count - success;

        context.Store("web_collected_count", success);
        context.Store("web_total_count", final.Count);
        context.Store("web_success_count", success);
        context.Store("web_fail_count", fail);

        // Counts are stored before this call and before PublishWebAggregate and
        // ProduceDocumentContentAsync, because the partial notice reads web_collected_count from
        // the context.
        context.Aggregate(new NodeAggregateMutator((ref NodeAggregate agg) =>
            WebCrawlAggregateTool.Apply(ref agg, success, fail, final.Count)));

        // Must run before document production so the notice sees the final web_status and
        // web_status_reason.
        PublishWebAggregate(context);
        StoreResultTriples(final, context);
        // Runs after the table outputs are stored. Its body and title are what EmitWebOutcome
        // reads next.
        await ProduceDocumentContentAsync(manager, final, config, context, plan, ct);

        // 노드 결과 카드(실행 기록)에 출력 계약값을 내보낸다.
        EmitWebOutcome(node, config, context, plan, final.Count);

        Log.Information(
            "[WebCrawlExecutor] {Node} 크롤 완료 모드={Mode} — 시드 {Seeds} · 수확 {Rows}행 → 관련도 탈락 {Dropped} → 최종 {Final}행(수집 {Success} · 실패 {Fail}) / 쿼터 {Quota} · 방문 제외 {Visited} · 상태 {Status} (run {Run})",
            nodeLabel, plan.SeedsFromSearch ? "search" : "url",
            seedCount, rows.Count, dropped, final.Count, success, fail, plan.Quota?.ToString() ?? "-",
            visitedSkipped, context.Retrieve("web_status") as string ?? "-", runTag);

        // The node continues even on partial or empty results. Only configuration or search
        // failures throw.
        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>
    /// 크롤 대상(주소) + 모드를 정한다.
    /// 모드 A(검색어)는 검색기로 문서 초안 + 근거 소스를 먼저 얻고,
    /// 모드 B(실제 주소)는 명시된 주소와 시트의 URL 열을 쓴다.
    /// 검색 소스가 없으면 <c>null</c> — 정상 빈 결과로 끝낸다.
    /// </summary>
    private async Task<CrawlPlan?> MakePlanAsync(
        WebCrawlManager manager, WorkflowNode node, WorkflowNodeConfig config,
        WorkflowExecutionContext context, CancellationToken ct)
    {
        var runTag = WorkflowRunTrace.RunShort(context.RunId);

        // An unset mode is treated as the enum default. The search branch runs only when the mode
        // is explicitly Search.
        if (config.WebCrawlMode.GetValueOrDefault() == WebCrawlMode.Search)
        {
            // Null means there was no query text at all, which is a configuration error. A timeout
            // or no-source result returns an empty source list instead.
            var assured = await RunLLMSearchAsync(node, config, context, ct);
            if (assured is null)
            {
                Log.Warning("[WebCrawlExecutor] {Node} 검색 모드인데 검색어 · AI 지시가 비었다 — 설정 오류로 실패 (run {Run})", WorkflowRunTrace.NodeLabel(node), runTag);
                throw WorkflowExecutionException.InvalidConfiguration(
                    node.Id, InsightLocalizer.L("wf.webcrawl.error.noURL"));
            }
            // Ends the crawl with an empty result. The partial contract was already written inside
            // RunLLMSearchAsync.
            if (assured.Value.Sources.Count == 0)
            {
                Log.Information("[WebCrawlExecutor] {Node} 검색 결과 소스 URL 0개 — 크롤 없이 빈 결과로 종료 query={Query} (run {Run})",
                    WorkflowRunTrace.NodeLabel(node), LogPrivacy.Shape(assured.Value.Query), runTag);
                return null;
            }
            // The quota is bounded by the number of sources. For example, 3 sources with the
            // default maximum of 10 give a quota of 3, and 12 sources with a maximum of 5 give 5.
            return new CrawlPlan(
                assured.Value.Sources, SeedsFromSearch: true,
                Quota: Math.Min(assured.Value.Sources.Count, config.WebCrawlMaxResults ?? 10),
                SearchOverview: assured.Value.Document);
        }

        // URL mode with no usable seeds fails the node rather than producing empty output.
        var urls = ResolveUrls(config, context);
        if (urls.Count == 0)
        {
            Log.Warning("[WebCrawlExecutor] {Node} 크롤할 URL 0개 — 설정 오류로 실패 설정URL {CfgCount}개 · URL 열 {Sheet} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), config.WebCrawlUrls?.Count ?? 0,
                config.WebCrawlUrlSheetId == null ? "없음" : "있음", runTag);
            throw WorkflowExecutionException.InvalidConfiguration(
                node.Id, InsightLocalizer.L("wf.webcrawl.error.noURL"));
        }
        // URL mode uses the node's maximum, default 5, and has no search overview.
        return new CrawlPlan(urls, SeedsFromSearch: false, Quota: config.WebCrawlMaxResults ?? 5, SearchOverview: string.Empty);
    }

    /// <summary>
    /// 검색 모드에서 시드가 검색엔진 결과 주소면 수확 전에 펼친다.
    /// 펼치기에 실패하면 원본 시드를 그대로 쓴다.
    /// </summary>
    private static async Task<List<string>> ExpandSearchResultUrlsAsync(
        WebCrawlManager manager,
        List<string> urls,
        WorkflowNodeConfig config,
        CancellationToken ct)
    {
        // Expansion happens only in search mode and only when at least one seed is recognised as a
        // search-engine URL. Otherwise the list is returned unchanged.
        if (config.WebCrawlMode.GetValueOrDefault() != WebCrawlMode.Search || !urls.Any(manager.IsSearchEngineUrl))
        {
            return urls;
        }
        try
        {
            // Caps expansion at the node maximum or 20.
            return await manager.ExpandSearchResultUrlsAsync(urls, config.WebCrawlMaxResults ?? SerpExpandDefaultCap, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 취소는 그대로 전파하고, 그 밖의 실패는 원본 주소로 이어간다.
            Log.Warning("[WebCrawlExecutor] 검색엔진 결과 주소 펼치기 실패 — 원본 주소 유지 ({Kind})", ex.GetType().Name);
            return urls;
        }
    }

    /// <summary>
    /// 주소들을 한 번에 수확한다 — 시드를 구성하고 프론티어에 넘긴다.
    /// 이미 수확한 기사 주소는 건너뛰고, 쿼터가 남으면 지난 실행의 미착수 후보로 채운다.
    /// </summary>
    private async Task<(List<CrawlResultRow> Results, int SeedCount, int VisitedSkipped)> CrawlAllUrlsAsync(
        WebCrawlManager manager,
        WorkflowNode node,
        WorkflowNodeConfig config,
        WorkflowExecutionContext context,
        CrawlPlan plan,
        CancellationToken ct)
    {
        // Never below 1. For example, a quota of 0 from a node maximum of 0 becomes 1.
        var pageQuota = Math.Max(1, plan.Quota ?? config.WebCrawlMaxResults ?? 1);

        // Expansion runs before de-duplication, so expanded result URLs are de-duplicated together
        // with the original seeds.
        var urls = await ExpandSearchResultUrlsAsync(manager, plan.Seeds, config, ct);

        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        // De-duplicates by visited-store key while keeping first-seen order, so two spellings of
        // the same key yield one seed.
        var orderedUrls = urls.Where(u => seenKeys.Add(WebCrawlVisitedStore.UrlKey(u))).ToList();

        var workflowId = context.Workflow.Id;
        // Visited record scoped to this workflow and node pair, so another node's history does not
        // suppress these seeds.
        var visited = WebCrawlVisitedStore.Visited(workflowId, node.Id);

        var maxDepth = ResolveMaxDepth(config);

        var frontier = new List<FrontierItem>();
        var visitedSkipped = 0;

        for (var i = 0; i < orderedUrls.Count; i++)
        {
            var url = orderedUrls[i];
            // Article-like URLs are harvested directly. Any other URL is only traversed for links.
            var role = SERPExtractTool.IsLikelyArticleUrl(url) ? WebCrawlRole.Collect : WebCrawlRole.Traverse;
            // Only collect seeds are skipped when already visited. Traverse seeds are always
            // re-added so their links can be rediscovered.
            if (role == WebCrawlRole.Collect && visited.Contains(WebCrawlVisitedStore.UrlKey(url)))
            {
                visitedSkipped++;
                continue;
            }
            // Seeds start at depth 0 with order spaced by 10000 per index in orderedUrls. For
            // example, the third URL gets order 20000 even if an earlier URL was skipped.
            frontier.Add(new FrontierItem(url, role, 0, i * FrontierOrderStride));
        }

        // Keeps the first max(quota, 30) seeds. A quota of 5 keeps up to 30, and a quota of 50
        // keeps up to 50.
        if (frontier.Count > Math.Max(pageQuota, FrontierSeedCap))
        {
            frontier = frontier.Take(Math.Max(pageQuota, FrontierSeedCap)).ToList();
        }
        // Keys of the seeds actually kept, used to exclude them from the carried-over pending
        // list.
        var seedKeys = new HashSet<string>(frontier.Select(x => WebCrawlVisitedStore.UrlKey(x.Url)), StringComparer.Ordinal);

        // 쿼터 여유(목표건수 − 수집 시드)만큼 지난 실행의 미착수 후보를 이어받는다.
        var room = Math.Max(0, pageQuota - frontier.Count(x => x.Role == WebCrawlRole.Collect));
        if (room > 0)
        {
            // Fetches extra candidates, room plus seed count, because matches against seeds and
            // entries deeper than maxDepth are filtered out before taking room. For example, a
            // quota of 10 with 4 collect seeds gives room 6.
            var pending = WebCrawlVisitedStore.PendingUrls(workflowId, node.Id, room + frontier.Count)
                .Where(c => !seedKeys.Contains(WebCrawlVisitedStore.UrlKey(c.Item1)) && c.Item2 <= maxDepth)
                .Take(room)
                .ToList();
            // Pending entries get orders starting at frontier count × 10000, in the same stride.
            // Item1 is the URL and Item2 is the stored depth, which is kept.
            var pendingOrder = frontier.Count * FrontierOrderStride;
            for (var i = 0; i < pending.Count; i++)
            {
                frontier.Add(new FrontierItem(pending[i].Item1, WebCrawlRole.Collect, pending[i].Item2, pendingOrder + i * FrontierOrderStride));
            }
            if (pending.Count > 0)
            {
                Log.Information("[WebCrawlExecutor] 지난 실행의 미착수 후보 {N}건 이어받음(여유 {Room})",
                    pending.Count, room);
            }
        }

        Log.Debug("[WebCrawlExecutor] {Node} 시드 구성 — 주소 {Raw}개 → 시드 {Seeds}개(수확 {Collect} · 해석 {Traverse}) · 이미 방문해 제외 {Visited}개 · 쿼터 {Quota} · 깊이 상한 {Depth} 호스트=[{Hosts}] (run {Run})",
            WorkflowRunTrace.NodeLabelDetail(node), urls.Count, frontier.Count,
            frontier.Count(x => x.Role == WebCrawlRole.Collect),
            frontier.Count(x => x.Role == WebCrawlRole.Traverse), visitedSkipped,
            pageQuota, maxDepth,
            string.Join(", ", frontier.Take(10).Select(x => Uri.TryCreate(x.Url, UriKind.Absolute, out var u) ? u.Host : "?")),
            WorkflowRunTrace.RunShort(context.RunId));
        // Only logs. The harvest still runs with an empty frontier and returns whatever the
        // frontier tool yields for no seeds.
        if (frontier.Count == 0 && visitedSkipped > 0)
        {
            Log.Information("[WebCrawlExecutor] {Node} 시드 {Visited}개가 전부 이미 수확한 주소 — 이번 실행은 새로 수집할 것이 없다(방문 기록 7일) (run {Run})",
                WorkflowRunTrace.NodeLabel(node), visitedSkipped, WorkflowRunTrace.RunShort(context.RunId));
        }

        var results = await HarvestCrawlAsync(
            manager, node, config, context, frontier, pageQuota, plan.SearchOverview, ct);

        // The seed count returned includes the carried-over pending entries, not just configured
        // or search seeds.
        return (results, frontier.Count, visitedSkipped);
    }

    /// <summary>
    /// A row is bodyless only when its content is blank and it has no blocks. Either one counts as
    /// a body.
    /// </summary>
    private static bool IsBodyless(CrawlResultRow row)
        => string.IsNullOrWhiteSpace(row.Content) && !(row.Blocks is { Count: > 0 });

    /// <summary>
    /// 프론티어를 돌려 주소들을 수확한다.
    /// 목표가 있고 링크 발견이 가능하면 관련도 확장어를 백그라운드에서 만들어 분기에 넘긴다.
    /// </summary>
    private async Task<List<CrawlResultRow>> HarvestCrawlAsync(
        WebCrawlManager manager,
        WorkflowNode node,
        WorkflowNodeConfig config,
        WorkflowExecutionContext context,
        IReadOnlyList<FrontierItem> seeds,
        int pageQuota,
        string overview,
        CancellationToken ct)
    {
        // Resolved once here and shared by every branch. A non-empty prompt also turns on a
        // frontier flag in FrontierConfig.
        var searchPrompt = SummaryPrompt(config, context);

        // 관련도 재순위 — 노드의 목표(검색어 또는 AI 지시)에서 관심사와 어휘를 한 번만 만든다.
        var goal = RelevanceGoal(config);
        // Both are derived from the same source text: the search query first, else the AI prompt.
        var keywords = RelevanceKeywords(config);

        var maxDepth = ResolveMaxDepth(config);
        var collectSeeds = seeds.Count(s => s.Role == WebCrawlRole.Collect);
        var traverseSeeds = seeds.Count - collectSeeds;
        // Discovery is wanted when traverse seeds exist or the quota exceeds the collect seeds.
        // For example, a quota of 5 with 5 collect seeds and no traverse seeds gives false, so no
        // expansion call is made.
        var wantsDiscovery = maxDepth > 0 && (traverseSeeds > 0 || pageQuota - collectSeeds > 0);

        // 확장어 LLM 호출은 LlmReserve 안에서만 기다리고, 넘기면 키워드로 폴백한다.
        Task<List<string>>? aspectsTask = null;
        // Linked to the run token so cancelling the run also stops the expansion. It is disposed
        // in the finally block.
        var aspectsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!string.IsNullOrEmpty(goal) && wantsDiscovery)
        {
            var capCt = aspectsCts.Token;
            // Started without awaiting. The task itself is handed to each branch, which can use
            // the terms once they are ready.
            aspectsTask = Task.Run(async () =>
            {
                // Asks for up to 12 relevance terms derived from the goal.
                var work = WebColumnExtractTool.ExpandRelevanceGoalAsync(_ai, goal, 12, capCt);
                var delay = Task.Delay(LlmReserve, capCt);
                // Races the expansion against the 55-second reserve. If the delay finishes first,
                // the linked source is cancelled and an empty list makes branches fall back to
                // keywords.
                if (await Task.WhenAny(work, delay).ConfigureAwait(false) != work)
                {
                    try
                    {
                        // The finally block may already have disposed the source when this timeout
                        // path runs, so ObjectDisposedException is swallowed.
                        aspectsCts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    Log.Warning("[WebCrawlExecutor] 확장어 생성이 캡({Cap}s)을 넘겨 생략 — 키워드로 폴백", (int)LlmReserve.TotalSeconds);
                    // An empty list is the fallback signal both here and on failure. The task
                    // never faults from these paths.
                    return new List<string>();
                }
                try
                {
                    var terms = await work.ConfigureAwait(false);
                    Log.Debug("[WebCrawlExecutor] 확장어 {N}건 — {Terms}", terms.Count, string.Join(", ", terms.Take(8)));
                    return terms;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[WebCrawlExecutor] 확장어 생성 실패 — 키워드로 폴백");
                    return new List<string>();
                }
            }, capCt);
        }
        else if (!string.IsNullOrEmpty(goal))
        {
            Log.Debug("[WebCrawlExecutor] 링크발견 불가 구성(깊이 {Depth}, 시드 collect {Collect}/traverse {Traverse}, 쿼터 {Quota}) — 확장어 LLM 생략",
                maxDepth, collectSeeds, traverseSeeds, pageQuota);
        }

        // 재귀가 꺼져 있으면 traverse 상한을 시드 수로 연다.
        var traverseCap = maxDepth > 0 ? TraversePageCap : Math.Max(TraversePageCap, traverseSeeds);
        // The cap can only exceed 8 in the branch where maxDepth is not positive and there are
        // more than 8 traverse seeds.
        if (traverseCap > TraversePageCap)
        {
            Log.Information("[WebCrawlExecutor] 재귀 꺼짐 — traverse 상한을 시드 수({Cap})로 연다(종전 {Default} 는 링크 잠식 방지용)",
                traverseCap, TraversePageCap);
        }

        // Arguments are positional, so their order must match FrontierConfig's constructor. The
        // two bool flags report whether a summary prompt and a relevance goal exist.
        var frontierConfig = new FrontierConfig(
            pageQuota,
            maxDepth,
            config.WebCrawlCrawlDelay ?? DefaultCrawlDelay,
            !string.IsNullOrEmpty(searchPrompt),
            !string.IsNullOrEmpty(goal),
            FetchReserve,
            LlmReserve,
            DownstreamReserve,
            MaxCrawlParallelism,
            traverseCap,
            CollectAttemptSlack,
            FrontierTotalCap);

        try
        {
            return await WebCrawlFrontierTool.HarvestAsync(
                seeds,
                frontierConfig,
                new LiveWebCrawlVisiting(context.Workflow.Id, node.Id),
                context.HasBudget,
                () => context.IsCancelled,
                (key, value) =>
                {
                    // 프론티어는 키+값으로만 말하므로 값의 타입으로 저장 방식을 고른다.
                    if (key == "web_progress_collected" && value is int progressCollected)
                    {
                        // Uses Math.Max, so progress can only raise Succeeded and Attempted, never
                        // lower them, whatever order progress reports arrive in.
                        context.Aggregate(new NodeAggregateMutator((ref NodeAggregate agg) =>
                        {
                            agg.Succeeded = Math.Max(agg.Succeeded, progressCollected);
                            agg.Attempted = Math.Max(agg.Attempted, progressCollected);
                        }));
                    }
                    else if (value is int count)
                    {
                        // Any other int or string value is stored under the frontier's key as is.
                        // Values of other types are dropped with a warning.
                        context.Store(key, count);
                    }
                    else if (value is string text)
                    {
                        context.Store(key, text);
                    }
                    else
                    {
                        Log.Warning("[WebCrawlExecutor] 프론티어 emit 계약 밖 타입 — 키 {Key} 무시 ({Type})", key, value?.GetType().Name ?? "null");
                    }
                },
                async (item, allowDiscovery, allowDemote, cap, branchCt) =>
                {
                    try
                    {
                        // 분기 단위로 크롤 권한 한도를 소비한다.
                        context.PermissionEnforcer.RecordAndCheckLimit(PermissionScope.WebCrawl, 1);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[WebCrawlExecutor] 크롤 권한 한도 — 분기 스킵: {Url}", LogPrivacy.SafeUrl(item.Url));
                        // A permission-limit failure becomes a failed collect row carrying the
                        // exception message, so the harvest continues instead of aborting.
                        return new BranchOutcome(item,
                            new CrawlResultRow { Url = item.Url, Error = ex.Message },
                            Array.Empty<string>(), WebCrawlRole.Collect, null, null);
                    }

                    // Each branch gets the shared goal, keywords and aspects task plus the budget
                    // check and reserves. Branch-level values go straight into the context.
                    return await manager.CrawlOneBranchAsync(
                        _ai, item, allowDiscovery, allowDemote, cap, config, searchPrompt, overview,
                        goal, keywords, aspectsTask, context.HasBudget,
                        LlmReserve, DownstreamReserve, FailOpenTopK,
                        (key, value) => context.Store(key, value), branchCt);
                },
                (op, tags) => Log.Warning("[WebCrawlExecutor] 부분 수확 — {Op} {Tags}", op, string.Join(" ", tags.Select(kv => $"{kv.Key}={kv.Value}"))),
                (op, tags) => Log.Error("[WebCrawlExecutor] 수확 실패 — {Op} {Tags}", op, string.Join(" ", tags.Select(kv => $"{kv.Key}={kv.Value}"))),
                ct);
        }
        finally
        {
            // 백그라운드 확장어 작업을 멈추고, 관찰되지 않은 예외가 남지 않게 한다.
            aspectsCts.Cancel();
            // Reads the task's exception after completion so a faulted or cancelled expansion does
            // not leave an unobserved exception. Cancel runs before Dispose.
            aspectsTask?.ContinueWith(
                t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            aspectsCts.Dispose();
        }
    }

    /// <summary>
    /// 관련도 재순위의 목표 문장 — 검색어, 없으면 AI 지시.
    /// 비면 빈 문자열이다.
    /// </summary>
    private static string RelevanceGoal(WorkflowNodeConfig config)
    {
        // Trimmed query wins. Whitespace-only input yields an empty string, which disables
        // expansion in HarvestCrawlAsync.
        var search = config.WebCrawlSearchQuery?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            return search;
        }
        var prompt = config.WebCrawlAiPrompt?.Trim();
        return !string.IsNullOrEmpty(prompt) ? prompt : string.Empty;
    }

    /// <summary>
    /// 목표 문장에서 재순위용 어휘 토큰을 뽑는다.
    /// 용도형 불용어(기사·찾아줘 등)를 걸러 내고,
    /// 한국어 조사는 떼어 낸 어간을 둔다("관련주를"→관련주).
    /// </summary>
    private static List<string> RelevanceKeywords(WorkflowNodeConfig config)
    {
        // Uses the raw query, not a template-resolved one, and falls back to the prompt when the
        // query is blank.
        var goal = config.WebCrawlSearchQuery;
        if (string.IsNullOrWhiteSpace(goal))
        {
            goal = config.WebCrawlAiPrompt;
        }
        if (string.IsNullOrWhiteSpace(goal))
        {
            return new List<string>();
        }

        // Compared after lower-casing, and checked both before and after particle stripping so
        // "기사를" is dropped as "기사".
        var stopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "관련", "관련된", "관한", "중요", "중요한", "기사", "뉴스", "찾아줘", "찾아", "찾아서", "수집", "대한",
            "오늘", "최신", "요약", "정리", "그리고", "내용", "정보", "주요", "동향", "소식",
            "the", "a", "an", "of", "and", "or", "in", "on", "for", "to", "news", "article", "articles",
            "important", "about", "please", "find", "latest", "today", "summary", "list", "search",
        };

        var keywords = new List<string>();
        // Example: "삼성 관련주를 찾아줘" splits into "삼성", "관련주를" and "찾아줘". The last is a stop word and
        // "관련주를" loses "를", giving ["삼성", "관련주"].
        foreach (var token in goal.ToLowerInvariant().Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens shorter than 2 characters are skipped, including single-letter English words.
            if (token.Length < 2 || stopWords.Contains(token))
            {
                continue;
            }
            var stem = StripKoreanParticle(token);
            // Keeps stems of at least 2 characters, first occurrence only.
            if (stem.Length >= 2 && !stopWords.Contains(stem) && !keywords.Contains(stem, StringComparer.Ordinal))
            {
                keywords.Add(stem);
            }
        }
        return keywords;
    }

    /// <summary>
    /// 한글로만 된 토큰에서 끝 조사를 뗀다(어간이 두 글자 이상 남을 때만).
    /// </summary>
    private static string StripKoreanParticle(string token)
    {
        // Tokens containing any character outside the Hangul syllable range are returned
        // untouched, so mixed tokens like "ai에서" keep their ending.
        foreach (var ch in token)
        {
            if (ch < '\uAC00' || ch > '\uD7A3')
            {
                return token;
            }
        }
        foreach (var particle in TwoCharParticles)
        {
            // Example: "서울에서" becomes "서울", but "에서" alone is not stripped because no 2-character
            // stem would remain.
            if (token.EndsWith(particle, StringComparison.Ordinal) && token.Length - particle.Length >= 2)
            {
                return token.Substring(0, token.Length - particle.Length);
            }
        }
        // Example: "부산에" becomes "부산", while "사과" stays as it is because removing "과" would leave
        // one syllable.
        if (token.Length - 1 >= 2 && OneCharParticles.Contains(token[token.Length - 1]))
        {
            return token.Substring(0, token.Length - 1);
        }
        return token;
    }

    /// <summary>
    /// 크롤 단계의 요약·추출 지시 — 노드의 AI 지시와 검색어에서 정한다.
    /// </summary>
    private static string SummaryPrompt(WorkflowNodeConfig config, WorkflowExecutionContext context)
        => SummaryPromptResolveTool.ResolveTask(
            config.WebCrawlAiPrompt, config.WebCrawlSearchQuery, context.ResolveTemplate);

    /// <summary>
    /// 수집 결과를 표 출력(<c>web_results</c> · <c>web_rows</c>)에 놓는다.
    /// 실패한 URL 행까지 포함한다.
    /// </summary>
    private static void StoreResultTriples(List<CrawlResultRow> results, WorkflowExecutionContext context)
    {
        // Rows are stamped with local time. Failed rows are included in both the record list and
        // the row list.
        var (recordList, rowsList) = WebColumnAutoFillTool.Build(results, DateTime.Now);

        context.Store("web_results", recordList);
        context.Store("web_rows", rowsList);
        Log.Debug("[WebCrawlExecutor] 출력 계약: 결과 {Count}건 → web_results · web_rows {Rows}행",
            recordList.Count, rowsList.Count);
    }

    /// <summary>
    /// 이어받는 노드가 쓸 본문(<c>web_document_content</c>)을 생산한다.
    /// • 성공 행이 있으면 문서를 합성하고, 문서 형식 지시가 있으면 AI 작성 본문으로 바꾼다(비면 합성 본문 유지).
    /// • 전량 실패여도 검색 개요가 있으면 그 개요를 본문으로 낸다.
    /// • 둘 다 없으면 본문을 세우지 않는다.
    /// </summary>
    private async Task ProduceDocumentContentAsync(
        WebCrawlManager manager,
        List<CrawlResultRow> results,
        WorkflowNodeConfig config,
        WorkflowExecutionContext context,
        CrawlPlan plan,
        CancellationToken ct)
    {
        // A blank configured title falls back to a localized default containing the current
        // formatted time.
        var title = !string.IsNullOrWhiteSpace(config.WebCrawlDocTitle)
            ? config.WebCrawlDocTitle
            : InsightLocalizer.L("wf.webcrawl.doc.defaultTitle", NodeExecutorHelpers.FormattedNow());

        var successful = results.Where(r => r.Error == null).ToList();

        // 전량 실패여도 검색 개요가 살아 있으면 본문으로 낸다.
        if (successful.Count == 0)
        {
            // Only search-mode runs with a non-blank overview reach this branch. web_content gets
            // the raw overview, and only web_document_content gets the notice prefix.
            if (plan.SeedsFromSearch && plan.SearchOverview.Trim().Length > 0)
            {
                Log.Warning("[WebCrawlExecutor] 크롤 전량 실패 — 검색 개요만이라도 내보낸다(원문 없음) 개요 {Len}자", plan.SearchOverview.Length);
                context.Store("web_content", plan.SearchOverview);
                context.Store("web_document_content", PrependPartialNotice(context, plan.SearchOverview));
                context.Store("web_document_title", title);
                context.Store("web_status", "partial");
                context.Store("web_status_reason", "fetch_failed");
                return;
            }
            // With no successes and no overview, none of the document keys are written, so
            // downstream nodes see whatever earlier steps stored.
            Log.Warning("[WebCrawlExecutor] 문서 본문 생산 생략 — 성공한 크롤 결과도, 이 노드의 검색 개요도 없음 (결과 {Rows}행)", results.Count);
            return;
        }

        var query = SummaryPrompt(config, context);

        // Composition gets only successful rows plus the quota and the search overview. In URL
        // mode the overview is empty.
        var doc = manager.ComposeDocument(successful, title, plan.SearchOverview, plan.Quota, query);
        var body = doc.Body;
        var firstTitle = doc.FirstTitle;
        var firstUrl = doc.FirstUrl;

        // The AI-authored body replaces the composed body only when non-empty. The first title and
        // URL still come from the composed document.
        if (!string.IsNullOrWhiteSpace(config.WebCrawlDocFormatPrompt))
        {
            var authored = await manager.ComposeDocumentWithAIAsync(
                _ai, successful, config.WebCrawlDocFormatPrompt, query, ct);
            if (!string.IsNullOrEmpty(authored))
            {
                body = authored;
            }
            else
            {
                Log.Warning("[WebCrawlExecutor] 문서 AI 작성 결과가 비어 결정론 합성 본문을 사용");
            }
        }

        // 수확 부족은 본문 첫머리 안내로 명시한다.
        body = PrependPartialNotice(context, body);

        // Unlike the failure branch, here web_content gets the same notice-prefixed body as
        // web_document_content.
        context.Store("web_document_title", title);
        context.Store("web_document_content", body);

        // 다운스트림은 한 종류만 이어받아도 모든 웹 수집값을 소비할 수 있다.
        context.Store("web_content", body);
        // In search mode these overwrite the first-source title and URL that RunLLMSearchAsync
        // stored earlier.
        context.Store("web_title", firstTitle);
        context.Store("web_url", firstUrl);
    }

    /// <summary>
    /// 노드 집계를 웹 상태(<c>web_status</c> · <c>web_status_reason</c>)로 옮기고 게시한다.
    /// 성공이 아니면 partial, 상태가 아직 없으면 ok.
    /// </summary>
    private static void PublishWebAggregate(WorkflowExecutionContext context)
    {
        var agg = context.AggregateSnapshot;
        // Does nothing, including no publish, when the aggregate was never engaged.
        if (!agg.Engaged)
        {
            return;
        }

        var status = context.Retrieve("web_status") as string;
        // Any non-success outcome forces partial. The aggregate's reason is used only when no
        // reason is already stored, so no_content or a search reason survives.
        if (agg.Result != NodeAggregate.Outcome.Success)
        {
            context.Store("web_status", "partial");
            var existingReason = context.Retrieve("web_status_reason") as string;
            if (!string.IsNullOrEmpty(agg.Reason) && string.IsNullOrEmpty(existingReason))
            {
                context.Store("web_status_reason", agg.Reason);
            }
        }
        else if (status is null)
        {
            context.Store("web_status", "ok");
        }

        // Publishes even when the status keys were left unchanged.
        WorkflowOrchestrator.PublishAggregate(context, "WebCrawlExecutor", "crawl");
    }

    private static string PrependPartialNotice(WorkflowExecutionContext context, string content)
    {
        // Reads the status and counts from the context, treating missing or non-int counts as 0,
        // so it must run after those keys are stored.
        var (notice, prefixed) = WebPartialNoticeTool.Prepend(
            content,
            context.Retrieve("web_status") as string,
            context.Retrieve("web_status_reason") as string,
            (context.Retrieve("web_collected_count") as int?).GetValueOrDefault(),
            (context.Retrieve("web_target_count") as int?).GetValueOrDefault(),
            (context.Retrieve("web_relevance_pruned") as int?).GetValueOrDefault());
        if (notice is null)
        {
            return content;
        }

        // Remembers the exact notice so StrippingPartialNotice can match the same prefix later.
        context.Store(PartialNoticeKey, notice);
        return prefixed;
    }

    /// <summary>
    /// 본문 첫머리에 붙은 부분 완료 안내(<c>&gt; 안내</c> + 빈 줄)를 떼어 낸다.
    /// 안내가 없거나 본문이 그것으로 시작하지 않으면 그대로 돌려준다.
    /// </summary>
    internal static string StrippingPartialNotice(string content, WorkflowExecutionContext context)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content;
        }
        // Without a stored string notice there is nothing to match, so content is returned
        // unchanged.
        if (context.Retrieve(PartialNoticeKey) is not string notice)
        {
            return content;
        }
        var trimmed = notice.Trim();
        if (trimmed.Length == 0)
        {
            return content;
        }
        // Matches the prefix form "> " + notice + blank line. For example, with notice "note", ">
        // note\n\nbody" becomes "body".
        var prefix = "> " + trimmed + "\n\n";
        if (!content.StartsWith(prefix, StringComparison.Ordinal))
        {
            return content;
        }
        return content.Substring(prefix.Length);
    }

    /// <summary>
    /// 모드 A 검색 단계 결과(검색어 · 실행 검색어 · 작업 궤적 · 소스 · 요약)를 노드 결과 카드에 낸다.
    /// 이미 붙어 있던 경고 항목은 유지한다.
    /// </summary>
    private static void EmitSearchStageOutcome(WorkflowNode node, WorkflowExecutionContext context, string query, WebSearchOutcome outcome)
    {
        var fields = new List<NodeOutcomeField>();
        // Only warning fields of an existing outcome for this node are carried over, such as the
        // masking warning emitted just before this call.
        var existing = context.NodeOutcomes.FirstOrDefault(o => o.NodeId == node.Id);
        if (existing is not null)
        {
            fields.AddRange(existing.Fields.Where(f => f.LabelKey == "wf.outcome.web.warning"));
        }

        fields.Add(new NodeOutcomeField("wf.outcome.web.query", new NodeOutcomeValue.Text(query)));
        if (outcome.Queries.Count > 0)
        {
            // 제공자가 실제로 실행한 검색어.
            fields.Add(new NodeOutcomeField("wf.outcome.web.searchQueries",
                new NodeOutcomeValue.StringList(outcome.Queries.ToList())));
        }

        // Built from the provider's recorded actions. The field is omitted when the list is empty.
        var actions = ActionTrail(outcome.Actions);
        if (actions.Count > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.web.actions", new NodeOutcomeValue.StringList(actions)));
        }

        // Raw source URLs, in provider order. Unlike the crawl seed list, these are not
        // de-duplicated.
        var sources = outcome.Sources.Select(s => s.Url).ToList();
        if (sources.Count > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.web.sources", new NodeOutcomeValue.StringList(sources)));
        }

        // The trace field is always added, pointing to a localized note rather than raw data.
        fields.Add(new NodeOutcomeField(
            "wf.outcome.web.trace",
            new NodeOutcomeValue.LocalizedKey("wf.outcome.web.traceNote.llm")));
        if (outcome.Document.Length > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.web.summary", new NodeOutcomeValue.Markdown(outcome.Document)));
        }

        context.EmitOutcome(node, NodeOutcomeKind.WebContent, fields);
    }

    /// <summary>
    /// 검색 작업 궤적 → 보기 목록.
    /// 검색 질의는 🔍, 방문 주소는 📄, 페이지 내 찾기는 🔎, 그 밖의 작업은 •.
    /// </summary>
    internal static List<string> ActionTrail(IReadOnlyList<WebSearchAction> actions)
        => (actions ?? Array.Empty<WebSearchAction>())
            .Select(a =>
            {
                // An empty detail is shown as an em dash, so every action still yields a visible
                // entry.
                var detail = a.Detail.Length == 0 ? "—" : a.Detail;
                // Unknown action types fall into the bullet case, so new types are never dropped.
                return a.Type switch
                {
                    "search" => $"🔍 {detail}",
                    "open_page" => $"📄 {detail}",
                    "find_in_page" => $"🔎 {detail}",
                    _ => $"• {detail}",
                };
            })
            .ToList();

    /// <summary>
    /// Emitted after document production so the summary reflects the final body. As in the
    /// search-stage outcome, only warning fields are carried over.
    /// </summary>
    private static void EmitWebOutcome(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, CrawlPlan plan, int resultCount)
    {
        var fields = new List<NodeOutcomeField>();

        // 기존에 붙어 있는 경고 항목은 유지한다.
        var existing = context.NodeOutcomes.FirstOrDefault(o => o.NodeId == node.Id);
        if (existing is not null)
        {
            fields.AddRange(existing.Fields.Where(f => f.LabelKey == "wf.outcome.web.warning"));
        }

        // query: 수행한 쿼리, 없으면 첫 시드
        var rawQuery = config.WebCrawlSearchQuery?.Trim();
        // A configured query is template-resolved. Otherwise the first seed URL is shown as the
        // query.
        var query = rawQuery is { Length: > 0 }
            ? context.ResolveTemplate(rawQuery)
            : plan.Seeds.FirstOrDefault() ?? string.Empty;
        if (query.Length > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.web.query", new NodeOutcomeValue.Text(query)));
        }

        // sources: 시드 URL 목록, 없으면 결과 건수
        if (plan.Seeds.Count > 0)
        {
            // Shows the plan seeds, which in search mode are the source URLs before expansion.
            fields.Add(new NodeOutcomeField(
                "wf.outcome.web.sources",
                new NodeOutcomeValue.StringList(plan.Seeds)));
        }
        else if (resultCount > 0)
        {
            // Used only when there are no seeds but rows exist. It shows a count instead of a
            // list.
            fields.Add(new NodeOutcomeField("wf.outcome.web.sources", new NodeOutcomeValue.Count(resultCount)));
        }

        // summary: 문서 본문, 없으면 문서 제목
        var content = context.Retrieve("web_document_content") as string;
        // Prefers the body, including any partial notice, and falls back to the document title.
        var summary = content is { Length: > 0 }
            ? content
            : context.Retrieve("web_document_title") as string ?? string.Empty;
        if (summary.Length > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.web.summary", new NodeOutcomeValue.Markdown(summary)));
        }

        // Emits nothing when no field was produced, so an existing outcome is not replaced by an
        // empty one.
        if (fields.Count > 0)
        {
            context.EmitOutcome(node, NodeOutcomeKind.WebContent, fields);
        }
    }

    /// <summary>
    /// 모드 A — 검색기로 문서 초안과 근거 소스 주소를 얻는다.
    /// 검색어와 AI 지시가 모두 비거나 치환 결과가 비면 <c>null</c>.
    /// 시간 초과와 소스 주소 없음은 partial 계약으로 채워 이어 가고,
    /// 호출 실패와 빈 결과는 노드 실패로 끝낸다.
    /// </summary>
    private async Task<(string Document, List<string> Sources, string? Query)?> RunLLMSearchAsync(
        WorkflowNode node,
        WorkflowNodeConfig config,
        WorkflowExecutionContext context,
        CancellationToken ct)
    {
        var ownQuery = (config.WebCrawlSearchQuery ?? string.Empty).Trim();
        var aiPrompt = (config.WebCrawlAiPrompt ?? string.Empty).Trim();
        // The node's own query takes priority. The AI prompt is used as the search text only when
        // the query is blank.
        var rawQuery = ownQuery.Length > 0 ? ownQuery : aiPrompt;
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        if (rawQuery.Length == 0)
        {
            Log.Debug("[WebCrawlExecutor] 검색어·AI 지시문 둘 다 없음 — 모드 A 검색 생략(레거시 경로) (run {Run})", runTag);
            return null;
        }

        // Template resolution can empty the text, which is treated like a missing query and
        // returns null.
        var query = context.ResolveTemplate(rawQuery);
        if (string.IsNullOrWhiteSpace(query))
        {
            Log.Debug("[WebCrawlExecutor] 검색어 치환 결과가 빔 원문={Raw} — 모드 A 검색 생략 (run {Run})",
                AiObservation.Peek(rawQuery, 120), runTag);
            return null;
        }

        // Defaults to 10 results, not latest-only, with a 60-second search cap.
        var maxResults = config.WebCrawlMaxResults ?? 10;
        var latestOnly = config.WebCrawlLatestOnly ?? false;

        Log.Debug("[WebCrawlExecutor] 모드 A 검색 요청 query={Query} 출처={Src} max={Max} latest={Latest} cap={Cap}s (run {Run})",
            AiObservation.Peek(query, 200), ownQuery.Length > 0 ? "검색어" : "AI 지시문",
            maxResults, latestOnly, SearchCapSeconds, runTag);

        // The outcome reports masking, timeout and failure as flags or fields rather than
        // exceptions, and they are checked in the order below.
        var outcome = await WebSearchTool.SearchAsync(_ai, query, maxResults, latestOnly, SearchCapSeconds, ct);

        if (outcome.PiiMasked)
        {
            // 검색어의 개인정보를 가리고 검색했다 — 노드 결과에도 알린다.
            Log.Information("[WebCrawlExecutor] {Node} 검색어 속 개인정보를 가린 채 검색함 — 노드 결과에 경고 (run {Run})",
                WorkflowRunTrace.NodeLabel(node), runTag);
            context.EmitOutcome(node, NodeOutcomeKind.WebContent, new[]
            {
                new NodeOutcomeField("wf.outcome.web.warning", new NodeOutcomeValue.LocalizedKey("wf.outcome.web.piiMasked")),
            });
        }

        // A timeout returns an empty source list, so MakePlanAsync ends the run with empty results
        // instead of failing the node.
        if (outcome.TimedOut)
        {
            Log.Warning("[WebCrawlExecutor] 검색 캡({Cap}s) 초과 — 예산을 지키기 위해 종료 query={Query} (run {Run})",
                SearchCapSeconds, LogPrivacy.Shape(query), runTag);
            // partial 계약을 채워 하류 계약을 이어 준다(재시도 없음).
            StoreEmptySearchContract("search_timeout", query, string.Empty, context);
            return (string.Empty, new List<string>(), query);
        }

        // 검색 호출 실패: partial 계약은 채우되 노드는 실패로 끝낸다.
        var callFailure = outcome.FailureReason;
        // Any failure reason fails the node after the partial contract is stored, so downstream
        // keys exist even on failure.
        if (callFailure is not null)
        {
            Log.Warning("[WebCrawlExecutor] {Node} 검색 호출 실패 reason={Reason} — 예비 검색 없이 노드 실패 query={Query} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), callFailure, LogPrivacy.Shape(query), runTag);
            StoreEmptySearchContract(callFailure, query, string.Empty, context);
            // The error code is "search_" followed by the reason, and the second argument is false
            // only when the reason is "cancelled".
            throw WorkflowExecutionException.AiRequestFailed(
                node.Id, new LlmCallError(SearchReasonPrefix + callFailure, callFailure != "cancelled", "wf.webcrawl.error.searchFailed", callFailure));
        }

        // Fails only when both the document and the source list are empty. A document without
        // sources continues.
        if (string.IsNullOrEmpty(outcome.Document) && outcome.Sources.Count == 0)
        {
            Log.Warning("[WebCrawlExecutor] {Node} 검색 결과 없음(문서 · 소스 0) — 노드 실패 query={Query} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), LogPrivacy.Shape(query), runTag);
            throw WorkflowExecutionException.AiRequestFailed(
                node.Id, new LlmCallError(SearchEmptyResultReason, true, "wf.webcrawl.error.searchNoResults", null));
        }

        Log.Debug("[WebCrawlExecutor] 모드 A 검색 결과 — 문서 {Len}자 · 소스 {Sources}개 · 실행 검색어 [{Ran}] (run {Run})",
            outcome.Document.Length, outcome.Sources.Count,
            AiObservation.Peek(string.Join(" | ", outcome.Queries), 300), runTag);

        // The first source supplies the title and URL. The title falls back to the resolved query
        // when the source has none.
        var source = outcome.Sources.Count > 0 ? outcome.Sources[0] : null;
        context.Store("web_content", outcome.Document);
        context.Store("web_title", !string.IsNullOrEmpty(source?.Title) ? source.Title : query);
        context.Store("web_url", source?.Url ?? string.Empty);

        // 모드 A의 요약은 검색기가 낸 초안이다.
        context.Store("web_search_summary", outcome.Document);

        EmitSearchStageOutcome(node, context, query, outcome);

        var urlList = new List<string>();
        var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var src in outcome.Sources)
        {
            if (!string.IsNullOrEmpty(src.Url) && seenUrls.Add(src.Url))
            {
                urlList.Add(src.Url);
            }
        }

        // Sources existed but none had a usable URL. The document becomes the overview in a
        // partial no_source_urls contract, and MakePlanAsync then ends the crawl.
        if (urlList.Count == 0)
        {
            StoreEmptySearchContract("no_source_urls", query, outcome.Document, context);
            return (outcome.Document, urlList, query);
        }

        return (outcome.Document, urlList, query);
    }

    /// <summary>
    /// 모드 B 시드 해석 — 설정 URL과 데이터 시트의 URL 열 값을 템플릿 치환과 함께 모은다.
    /// 시트를 읽지 못하면 설정 URL만 쓴다.
    /// </summary>
    private List<string> ResolveUrls(WorkflowNodeConfig config, WorkflowExecutionContext context)
    {
        List<string>? sheetUrls = null;
        // Both the sheet id and the column id are required before the sheet is consulted.
        if (config.WebCrawlUrlSheetId is { } sheetId && config.WebCrawlUrlColumnId is { } urlColumnId)
        {
            // Null either when no store is wired or when the store returns no sheet. Both cases
            // fall back to configured URLs.
            var sheet = _sheets?.LoadSheet(context.Workflow.Id, sheetId);
            if (sheet is null)
            {
                Log.Warning("[WebCrawlExecutor] URL 열 출처 시트를 못 읽음(저장소 {Store}) — 설정 URL 만 쓴다 (run {Run})",
                    _sheets == null ? "미배선" : "시트 없음", WorkflowRunTrace.RunShort(context.RunId));
            }
            else
            {
                // Rows lacking the column or holding an empty cell are skipped. Values keep sheet
                // row order.
                sheetUrls = sheet.Rows
                    .Select(r => r.Cells.TryGetValue(urlColumnId, out var value) ? value : null)
                    .Where(v => !string.IsNullOrEmpty(v))
                    .Select(v => v!)
                    .ToList();
            }
        }

        // The merge, template resolution and any filtering of configured and sheet URLs happen
        // inside WebSeedResolveTool.
        return WebSeedResolveTool.Resolve(config.WebCrawlUrls, sheetUrls, context.ResolveTemplate);
    }

    /// <summary>
    /// Quota is always set when built by MakePlanAsync. SearchOverview is empty in URL mode and
    /// holds the search draft in search mode.
    /// </summary>
    private sealed record CrawlPlan(List<string> Seeds, bool SeedsFromSearch, int? Quota, string SearchOverview);
}
