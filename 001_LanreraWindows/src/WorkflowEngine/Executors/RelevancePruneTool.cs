using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 웹 검색 수집결과 추리기 — 관련도 임계 미만을 탈락시킨다.
/// 폴백(전부 미만이면 최고점 1건 유지)·쿼터 정산.
/// </summary>
internal static class RelevancePruneTool
{
    /// <summary>관련도 탈락 임계(0~100).</summary>
    public const int Threshold = 60;

    /// <summary>
    /// 추리기 본체. 성공 + 점수 있음만 판정 대상 — 실패 행(Error)과 무점수
    /// 항목은 건드리지 않고 그대로 통과시킨다.
    /// 전부 미만일 때 최고 점수에 동률이면 먼저 나온 항목이 선출된다.
    /// </summary>
    /// <returns>추리기된 표본 + 탈락 건수(기록은 Verbose 진단).</returns>
    public static (List<CrawlResultRow> Kept, int Dropped) Prune(List<CrawlResultRow> results, int threshold = Threshold)
    {
        // Only rows with no error and a score are judged; if none exist, the original list is
        // returned unchanged with zero drops.
        List<CrawlResultRow> scored = results.Where(r => r.Error is null && r.Relevance is not null).ToList();
        if (scored.Count == 0)
        {
            return (results, 0);   // 판정자료 없음 — 무분석 경로는 추리기 대상 아님
        }

        List<CrawlResultRow> keep = scored.Where(r => r.Relevance >= threshold).ToList();
        HashSet<string> keepUrls;
        if (keep.Count == 0)
        {
            // Ties keep the earlier row because the comparison uses >=, which favours the
            // accumulator.
            CrawlResultRow best = scored.Aggregate((a, b) => (a.Relevance ?? 0) >= (b.Relevance ?? 0) ? a : b);
            // Keeping is decided by URL, so every scored row sharing a kept URL survives,
            // including duplicates scoring below the threshold.
            keepUrls = [best.Url];
            Log.Warning("[WebSearch] 추리기: 전부 임계({Threshold}) 미만 — 최고 {Score}점 1건만 유지: {Url}",
                threshold, best.Relevance ?? 0, LogPrivacy.SafeUrl(best.Url));
        }
        else
        {
            keepUrls = keep.Select(r => r.Url).ToHashSet();
        }

        var dropped = 0;
        // Error rows and unscored rows always pass through; the dropped count is incremented as a
        // side effect inside the filter, so the list must be materialised before reading it.
        List<CrawlResultRow> kept = results.Where(r =>
        {
            if (r.Error is not null || r.Relevance is null || keepUrls.Contains(r.Url))
            {
                return true;
            }
            dropped++;
            Log.Verbose("[WebSearch] 추리기 탈락(관련도 {Score} < {Threshold}): {Url}",
                r.Relevance ?? 0, threshold, LogPrivacy.SafeUrl(r.Url));
            return false;
        }).ToList();
        if (dropped > 0)
        {
            Log.Verbose("[WebSearch] 추리기: {In}건 → {Out}건 ({Dropped}건 탈락 — 기록됨, 재방문 없음)",
                results.Count, kept.Count, dropped);
        }
        return (kept, dropped);
    }

    /// <summary>
    /// 쿼터 정산 — 성공 행 수가 쿼터를 넘으면 점수 상위 N건만 남긴다.
    /// 실패 행은 항상 유지(기록 목적). 점수 내림차순(동률은 먼저 나온 순)이며,
    /// 무점수 행은 임계 점수로 취급한다.
    /// </summary>
    public static List<CrawlResultRow> EnforceQuota(List<CrawlResultRow> results, int? quota)
    {
        // A null, zero or negative quota means no limit, and the same list instance is returned.
        if (quota is null or <= 0)
        {
            return results;
        }
        // Original indices are carried along so ties order by first appearance and rows are
        // matched by position rather than URL.
        List<(CrawlResultRow Row, int Idx)> success = results
            .Select((r, i) => (r, i)).Where(t => t.Item1.Error is null).ToList();
        if (success.Count <= quota.Value)
        {
            return results;
        }
        List<(CrawlResultRow, int)> ranked = success
            .OrderByDescending(t => t.Item1.Relevance ?? Threshold)   // 무점수(분석 OFF)는 기본 통과점으로 동순위
            .ThenBy(t => t.Idx).ToList();
        // Example: quota 2 with scores 90, none, 40 gives ranks 90, 60, 40, so the first two
        // success rows are kept and the 40 row is dropped.
        HashSet<int> keepIdx = ranked.Take(quota.Value).Select(t => t.Item2).ToHashSet();
        var droppedCount = 0;
        List<CrawlResultRow> kept = results
            .Select((r, i) => (r, i))
            .Where(t =>
            {
                // Error rows are never counted against the quota and are always kept.
                if (t.r.Error is not null || keepIdx.Contains(t.i))
                {
                    return true;
                }
                droppedCount++;
                return false;
            })
            .Select(t => t.r)
            .ToList();
        Log.Verbose("[WebSearch] 쿼터 정산: 성공 {Success}건 → {Quota}건 (초과 {Dropped}건 제외)",
            success.Count, quota.Value, droppedCount);
        return kept;
    }
}
