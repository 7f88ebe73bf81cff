/*
 * Builds organization suggestions from received mail and returns them without storing them.
 * CollectAsync pages headers for each account and drops outgoing, trash/spam/draft and unjoinable
 * mail. It then samples bodies per address and gives each mail a purpose. ProposeRunAsync turns
 * those mails into a sender grid of lanes with positional refs and freezes the lanes that belong
 * to confirmed organizations. PlaceIntoExistingAsync tries to fit the free lanes into those
 * organizations, first by rule and then with one AI call. The remaining lanes go to a single
 * grouping AI call, whose answer is filtered by size and past rejections and topped up with
 * senders nobody covered. In diagnostic mode each run leaves a JSON trace in the log folder, and
 * the trace is pruned by retention.
 */
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 조직 추천을 만든다 — 받은 메일의 발신처를 격자로 묶어 AI에 보내고, 답을 조직 제안으로 낸다.
/// 확정된 조직에 넣을 칸은 먼저 회사·바닥글 규칙과 AI로 고르고, 남은 칸만 새 조직 묶기에 보낸다.
/// 결과는 제안일 뿐이며 여기서 저장하지 않는다.
/// </summary>
public sealed class OrgProposalService
{
    /// <summary>
    /// Number of headers requested per repository call. A page shorter than this ends the paging
    /// loop for that account.
    /// </summary>
    private const int HeaderPageSize = 1000;

    /// <summary>격자에 넣을 최대 발신처(그룹) 수.</summary>
    private const int MaxGroups = 60;

    /// <summary>조직으로 추천할 최소 메일 수 — AI가 묶어도 이보다 작으면 새 조직으로 제안하지 않는다.</summary>
    private const int MinOrgMails = 4;

    /// <summary>조직으로 추천할 최소 주소 수.</summary>
    private const int MinOrgLanes = 3;

    /// <summary>새 조직 묶기 입력의 글자 수 예산.</summary>
    private const int GridBudget = 120000;

    /// <summary>추천 근거에 쓰지 않는 폴더 역할.</summary>
    private static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "trash", "spam", "draft",
    };

    /// <summary>
    /// AI에 보낸 질문과 답을 담은 추적 파일을 로그 폴더에 두는 기간 — 보관 정책 키 device.org_trace(기본 24시간).
    /// 추적 파일에는 메일 원문에서 온 본문 줄이 들어 있어 오래 두지 않는다.
    /// </summary>
    internal static readonly TimeSpan TraceRetention = RetentionPolicy.Keep("device.org_trace", TimeSpan.FromHours(24));

    // 앱 이름을 딴 파일 이름 패턴은 앱이 만든 파일만 건드리도록 가려내기 위함이다 — 이름을
    // 바꾸면 그 버전의 파일을 정리하지 않는다.
    internal const string TraceFilePattern = "org-proposal-*.json";

    /// <summary>
    /// Source of headers and body texts, always queried with the owning account's address.
    /// </summary>
    private readonly IEmailRepository _emails;
    /// <summary>
    /// Serves at most two calls per run: the placement call into existing organizations and the
    /// new-organization grouping call.
    /// </summary>
    private readonly IWorkflowAiClient _ai;
    /// <summary>
    /// When null, this instance neither prunes nor writes trace files.
    /// </summary>
    private readonly AppPaths? _paths;
    /// <summary>
    /// When null, DecidePurposesAsync returns the mails untouched, so no purpose is assigned at
    /// all.
    /// </summary>
    private readonly MailPurposeAiClient? _purposeAi;
    /// <summary>
    /// Optional store of earlier AI purpose answers, keyed by PurposeKey.
    /// </summary>
    private readonly MailPurposeAiCache? _purposeCache;

    public OrgProposalService(IEmailRepository emails, IWorkflowAiClient ai, AppPaths? paths = null,
        MailPurposeAiClient? purposeAi = null, MailPurposeAiCache? purposeCache = null)
    {
        // The purpose classifier and its cache are optional. Everything else in the pipeline runs
        // without them.
        _emails = emails;
        _ai = ai;
        _paths = paths;
        _purposeAi = purposeAi;
        _purposeCache = purposeCache;
        // Both the startup pass and the purge run on the thread pool, so the constructor does not
        // wait on log-folder I/O.
        if (paths != null)
        {
            // 시작할 때 한 번 정리하고, 진단 모드가 꺼지면 남은 추적 파일을 모두 지운다.
            var logDir = paths.LogDir;
            Task.Run(() => EnforceTraceRetention(logDir));
            // The handler only reacts to the off transition. Turning diagnostic mode on deletes
            // nothing.
            DiagnosticMode.Changed += on =>
            {
                // Clears every trace regardless of age, because traces hold body lines taken from
                // mail.
                if (!on) Task.Run(() => PurgeAllTraces(logDir));
            };
        }
    }

    // ---- 추적 파일 정리 --------------------------------------------------------

    internal static int PurgeOldTraces(string logDir, DateTime? nowUtc = null)
        => DeleteTraces(logDir, (nowUtc ?? DateTime.UtcNow) - TraceRetention, "보관 기간 지남");

    /// <summary>
    /// Passing a null cutoff makes DeleteTraces skip the age check, so every matching .json trace
    /// is deleted.
    /// </summary>
    internal static int PurgeAllTraces(string logDir) => DeleteTraces(logDir, null, "진단 모드 꺼짐");

    /// <summary>진단 모드가 꺼져 있으면 추적 파일을 모두 지우고, 켜져 있으면 보관 기간이 지난 것만 지운다.</summary>
    internal static int EnforceTraceRetention(string logDir, DateTime? nowUtc = null)
    {
        // With detail off, even a trace written a minute ago is removed. With detail on, only
        // files older than TraceRetention are removed.
        if (!AiObservation.DetailOn) return PurgeAllTraces(logDir);
        return PurgeOldTraces(logDir, nowUtc);
    }

    /// <param name="cutoffUtc">이 시각보다 오래된 것만 지운다. null이면 모두.</param>
    private static int DeleteTraces(string logDir, DateTime? cutoffUtc, string reason)
    {
        // Only the removed count is returned. Failures are counted just for the summary log.
        var removed = 0;
        var failed = 0;
        try
        {
            // A blank or missing folder is a normal case: it returns 0 without logging.
            if (string.IsNullOrWhiteSpace(logDir) || !Directory.Exists(logDir)) return 0;

            // The glob only preselects files. The extension check below still has to accept each
            // one.
            foreach (var file in Directory.EnumerateFiles(logDir, TraceFilePattern))
            {
                // 확장자는 문자 그대로 맞춘다 — 패턴만으로는 .json.old, .json.tmp 같은 옆 사본까지 걸려들 수 있다.
                if (!string.Equals(Path.GetExtension(file), ".json", StringComparison.OrdinalIgnoreCase)) continue;
                // Each file gets its own try, so one locked or vanished file does not stop the
                // rest of the sweep.
                try
                {
                    // Files written at or after the cutoff survive. With 24 hours of retention and
                    // now at 10:00, a file last written at 09:59 the previous day is deleted and
                    // one written at 10:00 the previous day is kept.
                    if (cutoffUtc.HasValue && File.GetLastWriteTimeUtc(file) >= cutoffUtc.Value) continue;
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex)
                {
                    // Counted rather than rethrown, so the warning below can report how many files
                    // still hold mail content.
                    failed++;
                    Log.Debug("[조직추천] 추적 파일 하나를 못 지움 — {Error}", ex.GetType().Name);
                }
            }

            // A warning here means mail-derived text is still on disk. A clean run only logs when
            // something was actually deleted.
            if (failed > 0)
                Log.Warning("[조직추천] 추적 파일 정리 — 지움 {N}개 · 못 지움 {Failed}개({Reason}) — 남은 파일에 메일 내용이 들어 있다",
                    removed, failed, reason);
            else if (removed > 0)
                Log.Information("[조직추천] 추적 파일 {N}개 정리({Reason} · 보관 {Hours}시간)",
                    removed, reason, (int)TraceRetention.TotalHours);
        }
        catch (Exception ex)
        {
            // Catches failures of the directory enumeration itself. Whatever was deleted before
            // the failure is still reported through the return value.
            Log.Debug("[조직추천] 추적 파일 정리 실패(무시) — {Error}", ex.GetType().Name);
        }

        return removed;
    }

    /// <param name="accountEmails">조회할 계정 주소들 — 계정마다 자기 저장소에서 모은다.</param>
    /// <param name="confirmed">이미 만든 조직의 이름과 그 조직 칸의 주소들.</param>
    /// <param name="granularity">제안 입도 기준.</param>
    /// <param name="scope">묶음 범위 기준.</param>
    /// <param name="rejected">사용자가 제거해 보낸 제안(칸 주소 묶음). 같은 목록을 다시 내지 않는다.</param>
    /// <param name="unjoinable">조직에 넣을 수 없는 주소 — 이 주소의 메일은 격자에서 뺀다.</param>
    public async Task<IReadOnlyList<OrganizationSuggestion>> ProposeAsync(
        IReadOnlyList<string> accountEmails,
        IReadOnlyList<(string Org, IReadOnlyList<string> Emails)>? confirmed = null,
        string? granularity = null,
        string? scope = null,
        IReadOnlyList<IReadOnlyList<string>>? rejected = null,
        IReadOnlySet<string>? unjoinable = null,
        CancellationToken ct = default)
        => (await ProposeRunAsync(accountEmails, confirmed, granularity, scope, rejected, unjoinable, ct)
            .ConfigureAwait(false)).Suggestions;

    /// <summary>추천 결과 — 제안 목록과, AI 답까지 받아 끝까지 처리했는지(Completed).</summary>
    public sealed record ProposalRun(IReadOnlyList<OrganizationSuggestion> Suggestions, bool Completed);

    /// <summary>
    /// Completed is false when no mail is collected, when no lane survives the grid, or when the
    /// grouping AI call fails and nothing can be added to existing organizations. Otherwise it is
    /// true, even if the list ends up empty.
    /// </summary>
    public async Task<ProposalRun> ProposeRunAsync(
        IReadOnlyList<string> accountEmails,
        IReadOnlyList<(string Org, IReadOnlyList<string> Emails)>? confirmed = null,
        string? granularity = null,
        string? scope = null,
        IReadOnlyList<IReadOnlyList<string>>? rejected = null,
        IReadOnlySet<string>? unjoinable = null,
        CancellationToken ct = default)
    {
        // Names maps each sender address to the first display name seen, and it is later used to
        // label grid lanes.
        var (mails, names) = await CollectAsync(accountEmails, unjoinable, ct).ConfigureAwait(false);
        // Everything was filtered out or there was no mail at all. This counts as an incomplete
        // run rather than an empty success.
        if (mails.Count == 0)
        {
            Log.Information("[조직추천] 격자에 넣을 메일이 0통 — 계정 {N}개", accountEmails.Count);
            return new ProposalRun(Array.Empty<OrganizationSuggestion>(), Completed: false);
        }

        // SenderGrid.Build groups the mails into sender groups with per-address lanes. LaneOrder
        // keeps at most MaxGroups groups and fixes the lane order whose positions become refs.
        var groups = SenderGrid.Build(mails, names);
        var laneOrder = SenderGrid.LaneOrder(groups, MaxGroups);
        // No lane survived, so the grid has nothing to place or group.
        if (laneOrder.Count == 0)
        {
            Log.Information("[조직추천] 묶을 수 있는 발신처가 없음 — 메일 {N}통", mails.Count);
            return new ProposalRun(Array.Empty<OrganizationSuggestion>(), Completed: false);
        }

        // 확정된 조직의 칸은 먼저 뽑아 둔다 — 새 조직 묶기에는 보내지 않는다.
        var frozen = FreezeRefs(laneOrder, confirmed);
        // This is the union of refs across all confirmed organizations. These lanes are excluded
        // from placement and from grouping.
        var frozenRefs = new HashSet<string>(frozen.SelectMany(f => f.Refs), StringComparer.OrdinalIgnoreCase);
        // Refs are positions within this run's laneOrder, so both maps are only meaningful for
        // this call. refByLaneId matches ordinally, while ref lookups ignore case.
        var refByLaneId = new Dictionary<string, string>(StringComparer.Ordinal);
        var laneByRef = new Dictionary<string, SenderLane>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < laneOrder.Count; i++)
        {
            // RefAt(i) is used for both maps, so each ref and lane id pair is consistent in both
            // directions.
            refByLaneId[laneOrder[i].Id] = SenderGrid.RefAt(i);
            laneByRef[SenderGrid.RefAt(i)] = laneOrder[i];
        }

        // 격자로 보낸 그룹의 칸 전부 — 칸에서 그 발신처 그룹을 찾는다.
        var taken = SenderGrid.TakenGroups(groups, MaxGroups);
        // ToDictionary throws on a repeated key, so each lane id must belong to exactly one taken
        // group.
        var groupOf = taken
            .SelectMany(g => g.Lanes.Select(l => (Lane: l.Id, Group: g)))
            .ToDictionary(x => x.Lane, x => x.Group, StringComparer.Ordinal);

        // 사용자가 제거해 보낸 제안 — 칸 주소 묶음이 다시 나오면 건너뛴다.
        var refusedSets = (rejected ?? Array.Empty<IReadOnlyList<string>>())
            .Where(r => r.Count > 0)
            .Select(r => new HashSet<string>(r.Select(NormalizeMail), StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Incremented by DropRefused as it removes lanes, and reported only in the candidate
        // summary log.
        var droppedRejected = 0;

        // ---- 기존 조직 먼저 --------------------------------------------------
        var freeRefs = laneOrder.Select((l, i) => SenderGrid.RefAt(i)).Where(r => !frozenRefs.Contains(r)).ToList();
        // A failure in this stage falls back to an empty result so the run continues with
        // grouping. Cancellation is not caught and propagates.
        PlacementResult placement;
        try
        {
            placement = await PlaceIntoExistingAsync(freeRefs, frozen, laneByRef, groupOf, granularity, scope, WasRejected, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[조직추천] 기존 조직 먼저 단계 실패 — 이 단계는 건너뛰고 새 조직 묶기로 간다 ({Error})", ex.GetType().Name);
            // This empty result has the same shape PlaceIntoExistingAsync returns when there is
            // nothing to place.
            placement = new PlacementResult(Array.Empty<PlacedLane>(), 0, 0, 0, 0, null, null);
        }
        // Placed lanes are removed from the grouping input below, so no lane is offered to both
        // stages.
        var placedRefs = new HashSet<string>(placement.Placed.Select(p => p.Ref), StringComparer.OrdinalIgnoreCase);

        // 기존 조직에 넣을 칸 — 조직마다 확정 칸과 새로 넣을 칸을 함께 묶는다.
        var additions = placement.Placed
            .GroupBy(p => p.OrgName, StringComparer.Ordinal)
            .Select(g =>
            {
                // Each target organization gets its confirmed lanes plus the newly placed ones.
                // Reasons are joined without duplicates, and the basis becomes "mixed" when the
                // placements disagree. For example, one "company" lane and one "ai" lane give
                // "mixed".
                var lanes = LanesOf(g.Key).Concat(g.Select(p => laneByRef[p.Ref])).ToList();
                var why = string.Join(" · ", g.Select(p => p.Why).Where(w => !string.IsNullOrWhiteSpace(w)).Distinct());
                return new ProposedOrg(g.Key, lanes, why.Length > 0 ? why : null)
                {
                    PlacementBasis = g.Select(p => p.Basis).Distinct(StringComparer.Ordinal).Count() == 1 ? g.First().Basis : "mixed",
                };
            })
            .ToList();

        // ---- 새 조직 묶기 ----------------------------------------------------
        var remaining = laneOrder
            .Where(l => !frozenRefs.Contains(refByLaneId[l.Id]) && !placedRefs.Contains(refByLaneId[l.Id]))
            .Select(l => l.Id)
            .ToHashSet(StringComparer.Ordinal);
        // 확정 조직이 있을 때 남은 칸이 조직 하한 미만이면 새 조직 묶기를 보내지 않는다.
        var needGrouping = frozen.Count == 0 ? remaining.Count > 0 : remaining.Count >= MinOrgLanes;
        // These stay empty when grouping is skipped, so the trace still has values to serialize.
        IReadOnlyList<ProposedOrg> proposed = Array.Empty<ProposedOrg>();
        var message = string.Empty;
        var prompt = string.Empty;
        var reply = string.Empty;
        // With no confirmed organizations, even one remaining lane is sent. With confirmed ones,
        // at least MinOrgLanes remaining lanes are needed. For example, one confirmed organization
        // and 2 leftover lanes skips grouping, while 3 leftover lanes sends them.
        if (needGrouping)
        {
            // Each taken group is trimmed to its remaining lanes and kept in the same order.
            // Groups left with no lanes are dropped.
            var restGroups = taken
                .Select(g => g with { Lanes = g.Lanes.Where(l => remaining.Contains(l.Id)).ToList() })
                .Where(g => g.Lanes.Count > 0)
                .ToList();
            // The remaining lanes are renumbered, so refs in this payload are positions in
            // restOrder, not in laneOrder. Parse and RejectedRefs therefore both use restOrder.
            var restOrder = SenderGrid.LaneOrder(restGroups, 0);
            // A positive cap means each lane's content and subjects were cut to that many items to
            // fit GridBudget. The payload can still exceed the budget even after that.
            var payload = SenderGrid.ToPayload(restGroups, 0, GridBudget, out var cap);
            if (cap > 0)
                Log.Information("[조직추천] 격자 입력이 예산 {Budget}자를 넘어 칸마다 내용·제목을 {Cap}개까지만 싣는다 — 칸은 하나도 안 뺐다({C}자)",
                    GridBudget, cap, payload.Length);
            // Even at one item per lane the payload is too long. The log records that trailing
            // lanes are cut off.
            if (payload.Length > GridBudget)
                Log.Warning("[조직추천] 격자 입력이 1개씩으로 줄여도 예산 {Budget}자를 넘는다({C}자) — 끝이 잘려 뒤쪽 칸이 빠진다",
                    GridBudget, payload.Length);

            // Past rejections are expressed as refs of this grid, so the model can see which
            // combinations to avoid.
            message = OrgProposal.BuildMessage(payload, null, RejectedRefs(restOrder, rejected));
            prompt = OrgProposal.SystemPromptFor(granularity, scope);
            Log.Information("[조직추천] 새 조직 묶기 — 발신처 {G}개 · 칸 {L}개(전체 {All} 중 확정 {F}·기존 조직에 넣음 {P} 제외) · 입력 {C}자 · 기준 {Gr}/{Sc} — LLM 1회",
                restGroups.Count, restOrder.Count, laneOrder.Count, frozenRefs.Count, placedRefs.Count, message.Length,
                granularity ?? "(기본)", scope ?? "(기본)");

            // Passed to the observation scope and to the answer checks, so rule failures can be
            // attributed to context truncation.
            var gridTruncated = cap > 0 || payload.Length > GridBudget;
            LlmCallOutcome ai;
            // The observation scope wraps only the AI request, so whatever it records is limited
            // to this call.
            using (AiObservation.Use("org_group", null, "org.group.system", prompt, null, gridTruncated, restOrder.Count))
            {
                ai = await _ai.SendWorkflowActionRequestOutcomeAsync(
                    message, "compose", new EmailEntitySnapshot(), prompt, ct)
                    .ConfigureAwait(false);
            }

            // A failed grouping call only ends the run when there is nothing to add to existing
            // organizations. Otherwise the placements are still returned.
            if (ai.IsFailure)
            {
                Log.Warning("[조직추천] LLM 호출 실패 — {Reason}", ai.FailureReason ?? "(사유 없음)");
                if (additions.Count == 0)
                    return new ProposalRun(Array.Empty<OrganizationSuggestion>(), Completed: false);
            }
            else
            {
                reply = ai.TextOrEmpty;
                // Parse resolves refs back to restOrder lanes and fills groupStats. The checks and
                // the empty-result warning below use those stats.
                proposed = OrgProposal.Parse(reply, restOrder, out var groupStats);
                ReportGroupChecks(groupStats, reply, restOrder.Count, gridTruncated);
                if (proposed.Count == 0)
                {
                    Log.Warning("[조직추천] 응답에서 조직을 하나도 못 건짐 — 응답 {Shape} · 형태 {Form}",
                        LogPrivacy.Shape(reply), groupStats.Form);
                    // The raw reply head is only logged in diagnostic detail mode, since it may
                    // quote mail content.
                    if (AiObservation.DetailOn)
                        Log.Debug("[조직추천] 못 건진 응답 상세 {Head}", AiObservation.Peek(reply, 200));
                }
            }
        }
        else if (frozen.Count > 0)
        {
            Log.Information("[조직추천] 새 조직 묶기 생략 — 남은 칸 {N}개(하한 {Min}칸 미만) · 기존 조직에 넣음 {P}칸",
                remaining.Count, MinOrgLanes, placedRefs.Count);
        }

        // ---- 후보 정리 --------------------------------------------------------
        var frozenNames = new HashSet<string>(frozen.Select(f => NetworkCanvasStore.OrgNameKey(f.Org)), StringComparer.Ordinal);

        // A proposal needs at least MinOrgMails mails and MinOrgLanes lanes unless its name
        // matches a confirmed organization. For example, 3 lanes with 5 mails is kept, and 2 lanes
        // with 10 mails is dropped. Refused sets only drop new-organization proposals; matching
        // names are trimmed later by DropRefused.
        var kept = proposed
            .Where(o => (o.MailCount >= MinOrgMails && o.Lanes.Count >= MinOrgLanes) || IsConfirmedName(o))
            .Where(o => IsConfirmedName(o) || !IsRefused(o))
            .ToList();

        // 누락 보완 — AI 답에도 기존 조직 배치에도 칸이 하나도 닿지 않은 발신처를 발신처째로 건진다.
        var coveredLaneIds = new HashSet<string>(proposed.SelectMany(o => o.Lanes).Select(l => l.Id), StringComparer.Ordinal);
        // Lanes placed into existing organizations also count as covered, so recovery never
        // re-proposes them.
        coveredLaneIds.UnionWith(placement.Placed.Select(p => laneByRef[p.Ref].Id));
        // Recovery only runs when grouping ran. Otherwise every lane was either frozen, placed or
        // deliberately left alone.
        IReadOnlyList<ProposedOrg> recovered = !needGrouping
            ? Array.Empty<ProposedOrg>()
            : RecoverMissedSenders(groups, coveredLaneIds, frozenRefs, refByLaneId);
        // Recovered senders go through the same rejection test as AI proposals.
        kept.AddRange(recovered.Where(o => !IsRefused(o)));

        // 이름이 확정 조직과 같은 제안은 그 조직에 넣는 제안으로 합친다.
        var toExisting = additions
            .Concat(kept.Where(IsConfirmedName))
            .GroupBy(o => NetworkCanvasStore.OrgNameKey(o.Name), StringComparer.Ordinal)
            .Select(g =>
            {
                // Proposals from the grouping call carry no basis, so they count as "ai".
                // Placement additions keep their own basis.
                var bases = g.Select(o => o.PlacementBasis ?? "ai").Distinct(StringComparer.Ordinal).ToList();
                var name = g.First().Name;
                // DistinctBy on the lane id keeps a lane once when both the placement stage and
                // the grouping answer put it into the same organization.
                var lanes = LanesOf(name).Concat(g.SelectMany(o => o.Lanes)).DistinctBy(l => l.Id).ToList();
                var why = string.Join(" · ", g.Select(o => o.Why).Where(w => w != null).Distinct());
                // After merging, only the newly added addresses that a past rejection covered are
                // removed.
                return DropRefused(new ProposedOrg(name, lanes, why.Length > 0 ? why : null)
                {
                    PlacementBasis = bases.Count == 1 ? bases[0] : "mixed",
                });
            })
            .ToList();
        // Everything whose name does not match a confirmed organization becomes a suggestion for a
        // new organization.
        var fresh = kept.Where(o => !IsConfirmedName(o)).ToList();

        Log.Information("[조직추천] 후보 — 기존 조직에 추가 {A}곳 · 새 조직 {N}개 (새 조직 LLM 응답 {M}개 · 누락 보완 {R}개 · 거절했던 새 사람 뺌 {D}칸)",
            toExisting.Count, fresh.Count, proposed.Count, recovered.Count, droppedRejected);
        // Called on every completed path. It enforces retention first, and writes only in
        // diagnostic detail mode.
        WriteTrace(message, prompt, granularity, scope, reply, frozen, proposed, fresh, refByLaneId, frozenRefs, placement);

        // Additions to existing organizations come first, ranked by the mail count of their new
        // lanes only, followed by new organizations ranked by MailCount, with name as the
        // tie-break. A suggestion whose member list ends up empty is removed, for example an
        // addition whose lanes were all confirmed already.
        return new ProposalRun(
            toExisting
                .OrderByDescending(o => o.Lanes.Where(l => !frozenRefs.Contains(refByLaneId[l.Id])).Sum(l => l.MailCount))
                .ThenBy(o => o.Name, StringComparer.Ordinal)
                .Concat(fresh.OrderByDescending(o => o.MailCount).ThenBy(o => o.Name, StringComparer.Ordinal))
                .Select(o => ToSuggestion(o, frozen, refByLaneId, frozenRefs))
                .Where(sg => sg.MemberEmails.Count > 0)
                .ToList(),
            Completed: true);

        // 이름이 같은 확정 조직들의 칸.
        IReadOnlyList<SenderLane> LanesOf(string name)
        {
            // Names are compared through OrgNameKey, so this matches the same way FreezeRefs
            // merged duplicate names.
            var key = NetworkCanvasStore.OrgNameKey(name);
            return frozen
                .Where(f => NetworkCanvasStore.OrgNameKey(f.Org) == key)
                .SelectMany(f => f.Refs)
                .Select(r => laneByRef[r])
                .DistinctBy(l => l.Id)
                .ToList();
        }

        // 사용자가 제거해 보낸 묶음을 통째로 품은 제안인가.
        bool IsRefused(ProposedOrg o)
        {
            // A proposal is refused when some rejected set is wholly inside its members. For
            // example, refused {a,b} blocks {a,b,c} but not {a,c}.
            if (refusedSets.Count == 0) return false;
            var mine = new HashSet<string>(o.MemberEmails.Select(NormalizeMail), StringComparer.OrdinalIgnoreCase);
            return refusedSets.Any(r => r.IsSubsetOf(mine));
        }

        // 기존 조직에 넣는 제안에서, 사용자가 제거했던 새 사람만 뺀다.
        ProposedOrg DropRefused(ProposedOrg o)
        {
            // Only rejected sets that overlap the organization's existing members and are fully
            // contained count here. Their non-existing addresses are dropped. For example, with
            // existing {x}, refused {x,y} and lanes x,y,z, lane y is removed, z stays, and
            // droppedRejected grows by 1.
            if (refusedSets.Count == 0) return o;
            var existing = new HashSet<string>(
                o.Lanes.Where(l => frozenRefs.Contains(refByLaneId[l.Id])).Select(l => NormalizeMail(l.Email)),
                StringComparer.OrdinalIgnoreCase);
            // With no confirmed lanes in the proposal there is nothing to anchor a rejection to,
            // so it is returned unchanged.
            if (existing.Count == 0) return o;

            var members = new HashSet<string>(o.MemberEmails.Select(NormalizeMail), StringComparer.OrdinalIgnoreCase);
            var drop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var refused in refusedSets)
            {
                if (refused.Overlaps(existing) && refused.IsSubsetOf(members))
                    drop.UnionWith(refused.Where(e => !existing.Contains(e)));
            }
            if (drop.Count == 0) return o;

            // Existing members are always kept, even when an address appears in a rejected set.
            var lanes = o.Lanes
                .Where(l => existing.Contains(NormalizeMail(l.Email)) || !drop.Contains(NormalizeMail(l.Email)))
                .ToList();
            // Counts the removed lanes, not the rejected sets, for the summary log.
            droppedRejected += o.Lanes.Count - lanes.Count;
            return o with { Lanes = lanes };
        }

        // Asks whether putting this one lane into the organization would recreate a rejected set,
        // given the organization's confirmed lanes.
        bool WasRejected(string org, SenderLane lane)
            => IsRefused(new ProposedOrg(org, LanesOf(org).Append(lane).ToList(), null));

        bool IsConfirmedName(ProposedOrg o) => frozenNames.Contains(NetworkCanvasStore.OrgNameKey(o.Name));
    }

    private async Task<PlacementResult> PlaceIntoExistingAsync(
        IReadOnlyList<string> freeRefs,
        IReadOnlyList<(string Org, IReadOnlyList<string> Refs)> frozen,
        IReadOnlyDictionary<string, SenderLane> laneByRef,
        IReadOnlyDictionary<string, SenderGroup> groupOf,
        string? granularity,
        string? scope,
        Func<string, SenderLane, bool> wasRejected,
        CancellationToken ct)
    {
        // With no confirmed organizations or no free lanes there is nothing to place, and no AI
        // call is made.
        if (frozen.Count == 0 || freeRefs.Count == 0)
            return new PlacementResult(Array.Empty<PlacedLane>(), 0, 0, 0, 0, null, null);

        // 회사 판정 단계가 채우고, AI 질문을 만들 때 다시 쓴다.
        var indexed = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        // Rule-based placement runs first, and its decisions are final. Only the lanes it leaves
        // undecided are sent to the AI.
        var byCode = OrgPlacement.PlaceByCompany(freeRefs, frozen, laneByRef, groupOf, granularity, indexed);
        var decided = new HashSet<string>(byCode.Select(p => p.Ref), StringComparer.OrdinalIgnoreCase);
        // Free refs keep their original order, and that order is what the AI is asked about.
        var rest = freeRefs.Where(r => !decided.Contains(r)).ToList();

        IReadOnlyList<PlacedLane> byAi = Array.Empty<PlacedLane>();
        string? aiMessage = null;
        string? aiReply = null;
        if (rest.Count > 0)
        {
            try
            {
                // Profiles describe each confirmed organization from its lanes. Parse reuses them
                // to validate organization names in the answer.
                var profiles = OrgPlacement.Profiles(frozen, laneByRef, groupOf);
                // prefCut works like the grouping cap: it is positive when per-lane subjects and
                // contents were cut. baseOver means the input still exceeds the budget at one item
                // each.
                aiMessage = OrgPlacement.BuildMessage(profiles, rest, laneByRef, groupOf, indexed, out var prefCut, out var baseOver);
                if (prefCut > 0) Log.Information("[조직추천] 기존 조직 배치 입력이 예산을 넘어 칸마다 제목·내용을 {Cap}개까지만 싣는다 — 칸 {N}개는 그대로", prefCut, rest.Count);
                if (baseOver) Log.Warning("[조직추천] 기존 조직 배치 입력이 1개씩으로 줄여도 예산을 넘는다 — 끝이 잘려 뒤쪽 칸은 새 조직 묶기로 넘어간다(칸 {N}개)", rest.Count);
                var placePrompt = OrgPlacement.SystemPromptFor(granularity, scope);
                var placeTruncated = prefCut > 0 | baseOver;
                LlmCallOutcome ai;
                using (AiObservation.Use("org_place", null, "org.place.system", placePrompt, null, placeTruncated, rest.Count))
                {
                    ai = await _ai.SendWorkflowActionRequestOutcomeAsync(
                        aiMessage, "compose", new EmailEntitySnapshot(), placePrompt, ct)
                        .ConfigureAwait(false);
                }
                // On failure only the rule-based placements are kept. The lanes that were asked
                // about fall through to grouping.
                if (ai.IsFailure)
                {
                    Log.Warning("[조직추천] 기존 조직 배치 LLM 실패 — {Reason} · 같은 회사로 정한 {N}칸만 쓴다", ai.FailureReason ?? "(사유 없음)", byCode.Count);
                }
                else
                {
                    aiReply = ai.TextOrEmpty;
                    // Parse only accepts refs from rest and organizations from profiles, and it
                    // reports unknown or duplicate entries in placeStats.
                    byAi = OrgPlacement.Parse(aiReply, rest, profiles, out var placeStats);
                    ReportPlaceChecks(placeStats, aiReply, rest.Count, profiles.Count, placeTruncated);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 이 단계의 실패가 제안 전체를 막지 않게 — 실패를 기록하고 남은 칸은 새 조직 묶기로 넘긴다.
                Log.Warning("[조직추천] 기존 조직 배치 AI 단계 실패 — 같은 회사로 정한 {N}칸만 쓴다 ({Error})", byCode.Count, ex.GetType().Name);
                // Discards any partial AI result so the outcome matches the failure log, which
                // reports rule-based placements only.
                byAi = Array.Empty<PlacedLane>();
            }
        }

        // 회사로 정한 것을 AI 답보다 앞에 둔다. 사용자가 거절했던 제안으로 돌아가는 배치는 뺀다.
        var all = byCode.Concat(byAi).ToList();
        // Rule-based placements stay ahead of AI ones. Any placement that would reproduce a
        // rejected set is removed and counted in Rejected.
        var kept = all.Where(p => !wasRejected(p.OrgName, laneByRef[p.Ref])).ToList();
        // The three basis counts tally the kept placements by the strings "company", "identity"
        // and "ai". These are the counts the log and the trace report.
        var result = new PlacementResult(
            kept,
            kept.Count(p => p.Basis == "company"),
            kept.Count(p => p.Basis == "identity"),
            kept.Count(p => p.Basis == "ai"),
            all.Count - kept.Count,
            aiMessage,
            aiReply);
        // The last figure counts every free lane that ended up in no existing organization,
        // whatever the reason.
        Log.Information("[조직추천] 기존 조직 먼저 — 빈 칸 {Free}개 · 같은 회사 {C} · 같은 바닥글 {I} · AI {A}(물은 칸 {Asked}) · 거절했던 것 {Rej} · 못 넣음 {Left}",
            freeRefs.Count, result.ByCompany, result.ByIdentity, result.ByAi, rest.Count, result.Rejected, freeRefs.Count - kept.Count);
        return result;
    }

    private static OrganizationSuggestion ToSuggestion(
        ProposedOrg o,
        IReadOnlyList<(string Org, IReadOnlyList<string> Refs)> frozen,
        IReadOnlyDictionary<string, string> refByLaneId,
        IReadOnlySet<string> frozenRefs)
    {
        // A default tuple has a null Org, which is how the lookup signals that no confirmed
        // organization has this name.
        var key = NetworkCanvasStore.OrgNameKey(o.Name);
        var target = frozen.FirstOrDefault(f => NetworkCanvasStore.OrgNameKey(f.Org) == key);
        if (target.Org == null)
        {
            // A new organization lists every lane address as a member and gets a fresh id on each
            // call.
            return new OrganizationSuggestion(Guid.NewGuid().ToString(), o.Name, o.Why ?? string.Empty, o.MemberEmails)
            {
                CategorizationReason = o.Why,
                Kind = "organization",
                PlacementBasis = o.PlacementBasis,
            };
        }

        // New members are lanes that have no ref or whose ref is not frozen. Existing members are
        // the target's own refs. The suggestion is named after the target's stored name.
        var newMembers = Emails(o.Lanes.Where(l => RefOf(l) is not { } r || !frozenRefs.Contains(r)));
        var existingMembers = Emails(o.Lanes.Where(l => RefOf(l) is { } r && target.Refs.Contains(r)));
        return new OrganizationSuggestion(Guid.NewGuid().ToString(), target.Org, o.Why ?? string.Empty, newMembers)
        {
            CategorizationReason = o.Why,
            Kind = "organization",
            TargetOrganizationName = target.Org,
            ExistingMemberEmails = existingMembers,
            PlacementBasis = o.PlacementBasis,
        };

        // A lane with no ref in this grid is treated as new in the membership split.
        string? RefOf(SenderLane l) => refByLaneId.TryGetValue(l.Id, out var r) ? r : null;

        // Addresses are compared case-insensitively, so one address with two spellings is listed
        // once.
        static IReadOnlyList<string> Emails(IEnumerable<SenderLane> lanes)
            => lanes.Select(l => l.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---- 메일 수집 -------------------------------------------------------------

    private async Task<(IReadOnlyList<SenderMail> Mails, IReadOnlyDictionary<string, string> Names)> CollectAsync(
        IReadOnlyList<string> accountEmails, IReadOnlySet<string>? unjoinable, CancellationToken ct)
    {
        // Outgoing mail only feeds repliedThreads. Only received mail becomes heads, and names
        // keeps the first display name seen per address.
        var heads = new List<MailHead>();
        var repliedThreads = new HashSet<long>();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var account in accountEmails)
        {
            // Blank account entries are skipped, but they still count in accountEmails.Count for
            // the multi-account sort below.
            if (string.IsNullOrWhiteSpace(account)) continue;
            var skip = 0;
            while (true)
            {
                // Cancellation is checked before each page, so a large mailbox can be stopped
                // between calls.
                ct.ThrowIfCancellationRequested();
                var page = await _emails.GetEmailHeadersAsync(account, null, skip, HeaderPageSize, ct).ConfigureAwait(false);
                if (page.Count == 0) break;

                foreach (var mail in page)
                {
                    // Thread 0 means no thread, so it never marks anything as replied.
                    if (mail.IsOutgoing)
                    {
                        // 내가 답한 스레드 — 받은 메일에 「답장함」 표시를 단다.
                        if (mail.ThreadID != 0) repliedThreads.Add(mail.ThreadID);
                        continue;
                    }

                    var role = mail.FolderRole;
                    // A null folder role is kept. Only the listed roles are skipped, compared
                    // without regard to case.
                    if (role != null && SkipFolders.Contains(role)) continue;
                    if (string.IsNullOrWhiteSpace(mail.Email)) continue;

                    heads.Add(new MailHead(account, mail.Id, mail.Email, mail.Subject, mail.ThreadID, mail.Timestamp));
                    // The first display name seen for an address wins. With several accounts, that
                    // name comes from whichever account was read first.
                    if (!names.ContainsKey(mail.Email)) names[mail.Email] = mail.Sender;
                }

                // A short page means the end of the account's headers. A page of exactly
                // HeaderPageSize costs one extra empty request.
                if (page.Count < HeaderPageSize) break;
                skip += HeaderPageSize;
            }
        }

        // Addresses are normalized before the check, so the unjoinable set must hold normalized
        // addresses. The address count only feeds the log.
        if (unjoinable != null && unjoinable.Count > 0 && heads.Count > 0)
        {
            var before = heads.Count;
            var addresses = heads
                .Select(h => NormalizeMail(h.Email))
                .Where(unjoinable.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            heads = heads.Where(h => !unjoinable.Contains(NormalizeMail(h.Email))).ToList();
            if (before != heads.Count)
                Log.Information("[조직추천] 조직에 넣을 수 없는 주소 {A}곳(다른 계정 저장소에만 연락처)의 메일 {M}통은 격자에서 뺀다",
                    addresses, before - heads.Count);
        }

        // 계정이 여럿이면 최신 메일부터 섞는다(같은 시각은 모은 순서대로).
        if (accountEmails.Count > 1)
        {
            // The sort is made stable by carrying the original index. Mails without a timestamp
            // sort last.
            heads = heads
                .Select((h, index) => (Head: h, Index: index))
                .OrderByDescending(x => x.Head.Timestamp ?? DateTime.MinValue)
                .ThenBy(x => x.Index)
                .Select(x => x.Head)
                .ToList();
        }

        // 주소마다 본문 표본을 고른다.
        var sampled = new bool[heads.Count];
        // Lanes are keyed by the trimmed, lowercased address. Addresses that SenderIdentity.KeyOf
        // rejects get no body sample.
        var byAddress = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < heads.Count; i++)
        {
            var address = heads[i].Email.Trim().ToLowerInvariant();
            if (SenderIdentity.KeyOf(address) == null) continue;
            if (!byAddress.TryGetValue(address, out var indices))
                byAddress[address] = indices = new List<int>();
            indices.Add(i);
        }
        foreach (var indices in byAddress.Values)
        {
            // The first SampleSize(n) mails of each address are sampled. After the multi-account
            // sort these are the newest ones; with one account, repository order decides.
            foreach (var index in indices.Take(SenderGrid.SampleSize(indices.Count)))
                sampled[index] = true;
        }

        // Entries stay null for unsampled mails and become empty lists when the SenderMail values
        // are built.
        var lines = new IReadOnlyList<string>[heads.Count];
        var withBody = 0;
        var withoutBody = 0;
        // Sampled mails are grouped by owning account, so there is one body request per account.
        foreach (var byOwner in Enumerable.Range(0, heads.Count).Where(ix => sampled[ix]).GroupBy(ix => heads[ix].Account))
        {
            var bodies = await _emails.GetBodyTextsAsync(byOwner.Key, byOwner.Select(ix => heads[ix].Id).ToList(), ct)
                .ConfigureAwait(false);
            foreach (var index in byOwner)
            {
                // A sampled mail whose body is not available yet gets empty lines and counts as
                // withoutBody.
                lines[index] = bodies.TryGetValue(heads[index].Id, out var body)
                    ? SenderDigestBuilder.Lines(body.Item1, body.Item2, null)
                    : Array.Empty<string>();
                if (lines[index].Count > 0) withBody++;
                else withoutBody++;
            }
        }

        var mails = new List<SenderMail>(heads.Count);
        for (var i = 0; i < heads.Count; i++)
        {
            var head = heads[i];
            // Purpose and its flag are left unset here; DecidePurposesAsync fills them in.
            mails.Add(new SenderMail(head.Email, head.Subject, lines[i] ?? Array.Empty<string>(),
                head.ThreadID != 0 && repliedThreads.Contains(head.ThreadID), null, false));
        }

        Log.Information("[조직추천] 메일 수집 — 받은 메일 {N}통(전부 · 헤더) · 격자 대상 주소 {A}곳 · 본문 표본 {S}통(본문 있음 {B} · 아직 없음 {M})",
            heads.Count, byAddress.Count, withBody + withoutBody, withBody, withoutBody);

        // Ids and owners line up with mails by index, which DecidePurposesAsync relies on for its
        // cache keys.
        var decided = await DecidePurposesAsync(
            mails,
            heads.Select(h => h.Id).ToList(),
            heads.Select(h => h.Account).ToList(),
            sampled,
            names,
            ct).ConfigureAwait(false);
        return (decided, names);
    }

    /// <summary>
    /// The suffix separates body-based answers from any other use of the same cache key.
    /// </summary>
    private static string PurposeKey(string account, string mailId, string subject)
        => MailPurposeAiCache.KeyOf(account, mailId, subject) + "|본문";

    /// <summary>메일마다 목적을 정한다 — 헤더 규칙, 저장된 답, AI, 본문 규칙 순.</summary>
    private async Task<List<SenderMail>> DecidePurposesAsync(
        List<SenderMail> mails,
        List<string> ids,
        List<string> owners,
        IReadOnlyList<bool> sampled,
        IReadOnlyDictionary<string, string> names,
        CancellationToken ct)
    {
        // Without a classifier the mails come back as built, and PurposeDecided stays unset.
        if (_purposeAi == null) return mails;

        var purposes = new string?[mails.Count];
        var need = new List<int>();
        for (var i = 0; i < mails.Count; i++)
        {
            var mail = mails[i];
            // The first pass uses headers only. The empty line list keeps body text out of this
            // pass.
            purposes[i] = MailPurpose.Classify(mail.Subject, Array.Empty<string>(), mail.Email, mail.RepliedByMe);
            if (purposes[i] == null) need.Add(i);
        }

        var hits = 0;
        var answered = 0;
        var fallback = 0;
        var unsampled = 0;
        PurposeAiUsage? usage = null;
        var ask = new List<int>();
        if (_purposeAi != null && need.Count > 0)
        {
            foreach (var i in need)
            {
                // Mails without a body sample are never sent to the AI. Only the body rule pass
                // below can still label them.
                if (!sampled[i])
                {
                    unsampled++;
                    continue;
                }
                // A cached answer counts as decided and skips the AI for that mail.
                if (_purposeCache != null && _purposeCache.TryGet(PurposeKey(owners[i], ids[i], mails[i].Subject), out var cached))
                {
                    purposes[i] = cached;
                    hits++;
                    continue;
                }
                ask.Add(i);
            }

            if (ask.Count > 0)
            {
                // The mail index is used as the request id, so the returned labels map straight
                // back to positions in purposes.
                var outcome = await _purposeAi.ClassifyAsync(
                    ask.Select(ix => new PurposeAiMail(ix, mails[ix].Email, names.GetValueOrDefault(mails[ix].Email),
                        mails[ix].Subject, mails[ix].Lines, mails[ix].RepliedByMe)).ToList(),
                    true, ct).ConfigureAwait(false);
                usage = outcome.Usage;
                foreach (var i in ask)
                {
                    // A mail the AI did not label stays null and moves on to the body rule pass.
                    if (!outcome.Labels.TryGetValue(i, out var label)) continue;
                    purposes[i] = label;
                    answered++;
                    // 본문을 보고 정한 답만 저장한다.
                    if (mails[i].Lines.Count > 0)
                        _purposeCache?.Put(PurposeKey(owners[i], ids[i], mails[i].Subject), label);
                }
                // The cache is saved once per batch, after every answer has been added.
                _purposeCache?.Save();
            }
        }

        // This pass only fills mails still undecided, and it now classifies them with their body
        // lines.
        foreach (var i in need)
        {
            if (purposes[i] != null) continue;
            var mail = mails[i];
            purposes[i] = MailPurpose.Classify(mail.Subject, mail.Lines, mail.Email, mail.RepliedByMe);
            if (purposes[i] != null) fallback++;
        }

        Log.Information("[조직추천] 목적 판정 — 메일 {N}통 · 헤더 규칙 {H} · AI 대상 {Need}(표본 밖 {Out} · 저장된 답 {Hit} · 새로 물음 {Ask} · 답 {Ans}) · 본문 규칙 보완 {Fb} · 모름 {Unk} · 토큰 입력 {Pin} 출력 {Pout}(추론 {Pr}) · 실패 묶음 {Fail}",
            mails.Count, mails.Count - need.Count, need.Count, unsampled, hits, ask.Count, answered, fallback,
            purposes.Count(p => p == null),
            usage?.PromptTokens ?? 0L, usage?.CompletionTokens ?? 0L, usage?.ReasoningTokens ?? 0L, usage?.FailedCalls ?? 0);

        // Every mail is marked PurposeDecided, including those whose purpose is still null.
        return mails.Select((m, i) =>
        {
            var copy = m;
            copy.Purpose = purposes[i];
            copy.PurposeDecided = true;
            return copy;
        }).ToList();
    }

    /// <summary>
    /// A null address becomes an empty string before normalization, so this never passes null on.
    /// </summary>
    private static string NormalizeMail(string e) => NetworkCanvasStore.NormalizeEmail(e ?? string.Empty);

    /// <summary>사용자가 제거해 보낸 주소 묶음을 이번 격자의 칸 참조로 바꾼다.</summary>
    private static IReadOnlyList<IReadOnlyList<string>> RejectedRefs(
        IReadOnlyList<SenderLane> laneOrder, IReadOnlyList<IReadOnlyList<string>>? rejected)
    {
        // Addresses not in this grid are ignored. A rejected set with no address left in the grid
        // is dropped completely.
        if (rejected == null || rejected.Count == 0) return Array.Empty<IReadOnlyList<string>>();

        var refByEmail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // This uses normalized addresses, and a later lane with the same normalized address
        // overwrites the earlier ref.
        for (var i = 0; i < laneOrder.Count; i++)
            refByEmail[NormalizeMail(laneOrder[i].Email)] = SenderGrid.RefAt(i);

        var result = new List<IReadOnlyList<string>>();
        foreach (var set in rejected)
        {
            var refs = set
                .Select(m => refByEmail.TryGetValue(NormalizeMail(m), out var r) ? r : null)
                .Where(r => r != null)
                .Select(r => r!)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (refs.Count > 0) result.Add(refs);
        }
        return result;
    }

    /// <summary>확정 조직의 주소를 칸 참조로 바꾼다. 이름이 같은 조직은 앞 조직으로 합친다.</summary>
    private static IReadOnlyList<(string Org, IReadOnlyList<string> Refs)> FreezeRefs(
        IReadOnlyList<SenderLane> laneOrder, IReadOnlyList<(string Org, IReadOnlyList<string> Emails)>? confirmed)
    {
        // No confirmed organizations means nothing is frozen and the placement stage is skipped.
        if (confirmed == null || confirmed.Count == 0) return Array.Empty<(string, IReadOnlyList<string>)>();

        // Unlike RejectedRefs, lookup uses the raw lane address, matched without regard to case
        // but not normalized.
        var refByEmail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < laneOrder.Count; i++)
            refByEmail[laneOrder[i].Email] = SenderGrid.RefAt(i);

        var merged = new List<(string Org, List<string> Refs)>();
        var indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        var duplicates = 0;
        // Blank names and organizations with no address in this grid are skipped. Entries whose
        // OrgNameKey matches an earlier one are merged into it, and the earlier name is kept. For
        // example, two entries with refs [A] and [A,B] become one organization with [A,B].
        foreach (var (org, emails) in confirmed)
        {
            if (string.IsNullOrWhiteSpace(org)) continue;
            var refs = emails
                .Select(m => refByEmail.TryGetValue(m ?? string.Empty, out var r) ? r : null)
                .Where(r => r != null)
                .Select(r => r!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (refs.Count == 0) continue;

            var key = NetworkCanvasStore.OrgNameKey(org);
            if (indexByKey.TryGetValue(key, out var index))
            {
                duplicates++;
                foreach (var r in refs)
                {
                    if (!merged[index].Refs.Contains(r, StringComparer.OrdinalIgnoreCase))
                        merged[index].Refs.Add(r);
                }
                continue;
            }
            // The index points into merged, so later duplicates can append refs to the first
            // entry.
            indexByKey[key] = merged.Count;
            merged.Add((org, refs));
        }

        if (duplicates > 0)
            Log.Warning("[조직추천] 이름이 같은 확정 조직 {N}곳을 앞 조직과 하나로 본다 — 「추가」 제안은 그중 처음 조직으로 간다", duplicates);

        return merged.Select(x => (x.Org, (IReadOnlyList<string>)x.Refs)).ToList();
    }

    /// <summary>AI 답과 기존 조직 배치 어디에도 칸이 닿지 않은 발신처를 발신처째로 제안한다.</summary>
    private static IReadOnlyList<ProposedOrg> RecoverMissedSenders(
        IReadOnlyList<SenderGroup> groups,
        IReadOnlySet<string> placedLaneIds,
        IReadOnlySet<string> frozenRefs,
        IReadOnlyDictionary<string, string> refByLaneId)
    {
        // Only groups with no covered lane are recovered, as whole senders. For example, a group
        // of 4 uncovered lanes with 6 mails is proposed, while a group with any covered lane is
        // skipped.
        var recovered = new List<ProposedOrg>();
        foreach (var group in SenderGrid.TakenGroups(groups, MaxGroups))
        {
            var lanes = group.Lanes.Where(l => !placedLaneIds.Contains(l.Id)).ToList();
            if (lanes.Count != group.Lanes.Count) continue;
            // Any frozen lane rules the whole sender out, since part of it already belongs to a
            // confirmed organization.
            if (lanes.Any(l => refByLaneId.TryGetValue(l.Id, out var r) && frozenRefs.Contains(r))) continue;
            if (lanes.Count < MinOrgLanes) continue;

            var mailCount = lanes.Sum(l => l.MailCount);
            if (mailCount < MinOrgMails) continue;

            // The name comes from the sender key. A sender with no usable display name is not
            // proposed.
            var name = SenderIdentity.DisplayFor(group.SenderKey);
            if (string.IsNullOrWhiteSpace(name)) continue;

            recovered.Add(new ProposedOrg(name, lanes, null));
            Log.Information("[조직추천] 누락 보완 — {Name} ({Lanes}칸 {Mails}통)", name, lanes.Count, mailCount);
        }
        return recovered;
    }

    // ---- AI 답 점검 기록 -------------------------------------------------------

    private static void ReportGroupChecks(OrgProposal.ParseStats st, string reply, int sentLanes, bool truncated = false)
    {
        // Truncation marks every failed rule with a context cause, so the failures read as effects
        // of a cut input.
        try
        {
            var cause = truncated ? "ai.context" : null;
            var basis = truncated ? "입력 잘림" : null;
            var shape = AiObservation.JsonShapeOf(reply);
            // When the schema check fails, the dependent rules are recorded as skipped rather than
            // failed.
            if (st.Form != "ok")
            {
                AiObservation.CheckFailed("org_group", "json.schema", "{orgs:[…]}", st.Form + " · " + shape, cause, basis, null);
                foreach (var rule in new[] { "json.only", "refs.known", "refs.unique", AiRule.LenMaxOf(20) })
                    AiObservation.CheckSkipped("org_group", rule);
                return;
            }

            AiObservation.CheckPassed("org_group", "json.schema");
            // A reply shaped as leading_prose fails json.only even when the JSON after the prose
            // parsed.
            Mark("org_group", "json.only", shape != "leading_prose", "json", "leading_prose", cause, basis);
            Mark("org_group", "refs.known", st.UnknownRefs == 0, $"보낸 칸 {sentLanes}개", $"모르는 참조 {st.UnknownRefs}개", cause, basis);
            Mark("org_group", "refs.unique", st.DupRefs == 0, "칸마다 1조직", $"중복 {st.DupRefs}개", cause, basis);
            Mark("org_group", AiRule.LenMaxOf(20), st.BadNames == 0, "이름 1~20자", $"빈·긴 이름 {st.BadNames}개", cause, basis);
        }
        catch
        {
            // 점검 기록 실패는 추천에 영향을 주지 않는다.
        }
    }

    /// <summary>
    /// A passing check records no expected or actual values. A failing one records both, with the
    /// optional cause.
    /// </summary>
    private static void Mark(string feature, string rule, bool passed, string expected, string got, string? cause, string? basis)
    {
        if (passed)
        {
            AiObservation.CheckPassed(feature, rule);
            return;
        }
        AiObservation.CheckFailed(feature, rule, expected, got, cause, basis, null);
    }

    /// <summary>
    /// Mirrors ReportGroupChecks for the placement answer. refs.known fails on either unknown lanes
    /// or unknown organizations.
    /// </summary>
    private static void ReportPlaceChecks(OrgPlacement.PlaceParseStats st, string reply, int askedLanes, int orgs, bool truncated = false)
    {
        try
        {
            var cause = truncated ? "ai.context" : null;
            var basis = truncated ? "입력 잘림" : null;
            var shape = AiObservation.JsonShapeOf(reply);
            if (st.Form != "ok")
            {
                AiObservation.CheckFailed("org_place", "json.schema", "{placements:[…]}", st.Form + " · " + shape, cause, basis, null);
                foreach (var rule in new[] { "json.only", "refs.known", "refs.unique" })
                    AiObservation.CheckSkipped("org_place", rule);
                return;
            }

            AiObservation.CheckPassed("org_place", "json.schema");
            Mark("org_place", "json.only", shape != "leading_prose", "json", "leading_prose", cause, basis);
            Mark("org_place", "refs.known", st.UnknownLanes == 0 && st.UnknownOrgs == 0,
                $"물은 칸 {askedLanes}개 · 조직 {orgs}곳", $"모르는 칸 {st.UnknownLanes}개 · 모르는 조직 {st.UnknownOrgs}개", cause, basis);
            Mark("org_place", "refs.unique", st.DupLanes == 0, "칸마다 1답", $"중복 {st.DupLanes}개", cause, basis);
        }
        catch
        {
            // 점검 기록 실패는 추천에 영향을 주지 않는다.
        }
    }

    // ---- 추적 기록 ---------------------------------------------------------------

    /// <summary>추천 추적 기록(진단 전용) — 진단 모드일 때만 이번 질문과 답을 로그 폴더에 남긴다.</summary>
    private void WriteTrace(
        string message,
        string prompt,
        string? granularity,
        string? scope,
        string reply,
        IReadOnlyList<(string Org, IReadOnlyList<string> Refs)> frozen,
        IReadOnlyList<ProposedOrg> proposed,
        IReadOnlyList<ProposedOrg> fresh,
        IReadOnlyDictionary<string, string> refByLaneId,
        IReadOnlySet<string> frozenRefs,
        PlacementResult placement)
    {
        // Retention is enforced on every run, so old traces are cleared even when nothing new is
        // written.
        var paths = _paths;
        if (paths == null) return;
        EnforceTraceRetention(paths.LogDir);
        if (!AiObservation.DetailOn) return;

        try
        {
            // Any proposal not in the kept names gets a Dropped reason from the first size
            // threshold it misses, and the fallback text otherwise.
            var keptNames = new HashSet<string>(fresh.Select(f => f.Name), StringComparer.Ordinal);
            var trace = new
            {
                MessageLength = message.Length,
                Granularity = granularity ?? "(기본)",
                Scope = scope ?? "(기본)",
                SystemPrompt = prompt,
                Confirmed = frozen.Select(f => new { f.Org, f.Refs }).ToList(),
                Placement = new
                {
                    placement.ByCompany,
                    placement.ByIdentity,
                    placement.ByAi,
                    placement.Rejected,
                    Placed = placement.Placed.Select(p => new { p.Ref, p.OrgName, p.Basis, p.Why }).ToList(),
                    placement.AiMessage,
                    placement.AiReply,
                },
                Reply = reply,
                Proposed = proposed.Select(o => new
                {
                    o.Name,
                    o.Why,
                    o.MailCount,
                    Lanes = o.Lanes.Select(l => new
                    {
                        Ref = refByLaneId.TryGetValue(l.Id, out var r) ? r : "?",
                        l.Email,
                        l.MailCount,
                        Frozen = refByLaneId.TryGetValue(l.Id, out var fr) && frozenRefs.Contains(fr),
                    }).ToList(),
                    Dropped = keptNames.Contains(o.Name)
                        ? (string?)null
                        : o.MailCount < MinOrgMails
                            ? $"메일 {o.MailCount}통 — 최소 {MinOrgMails}통 미만이라 무소속으로 남김"
                            : o.Lanes.Count < MinOrgLanes
                                ? $"주소 {o.Lanes.Count}개 — 혼자는 조직이 아니라 무소속으로 남김"
                                : "확정 조직의 칸만으로 이루어져 이미 존재함",
                }).ToList(),
                Kept = fresh.Select(f => f.Name).ToList(),
                Message = message,
            };

            // The folder is created in case it was removed after the constructor's retention pass.
            Directory.CreateDirectory(paths.LogDir);
            // The local-time stamp has second precision and fits TraceFilePattern, so the
            // retention sweep can find the file.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            File.WriteAllText(
                Path.Combine(paths.LogDir, "org-proposal-" + stamp + ".json"),
                JsonSerializer.Serialize(trace, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }));
            Log.Information("[조직추천] 추적 기록 — 로그 폴더의 org-proposal-{Stamp}.json", stamp);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, keeping mail content out of the regular log.
            Log.Warning("[조직추천] 추적 기록 실패(추천에는 영향 없음) — {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Carries the kept placements, the per-basis counts, the number removed as rejected, and the
    /// placement AI input and reply for the trace.
    /// </summary>
    private sealed record PlacementResult(
        IReadOnlyList<PlacedLane> Placed,
        int ByCompany,
        int ByIdentity,
        int ByAi,
        int Rejected,
        string? AiMessage,
        string? AiReply);

    /// <summary>
    /// Keeps the owning account and mail id alongside the header fields, so body fetches and cache
    /// keys go to the right account's store.
    /// </summary>
    private readonly record struct MailHead(
        string Account,
        string Id,
        string Email,
        string Subject,
        long ThreadID,
        DateTime? Timestamp);
}
