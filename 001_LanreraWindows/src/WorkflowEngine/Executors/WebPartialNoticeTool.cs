/*
 * For a "partial" status, Prepend builds a localized notice from the reason token, the collected
 * and target counts, and the number pruned, then puts it in front of the content as a Markdown
 * quote. Any other status returns the content unchanged with no banner.
 */
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>부분완료(partial) 결과 본문 앞에 사유와 수집 건수를 담은 고지 문구를 붙인다.</summary>
internal static class WebPartialNoticeTool
{
	/// <summary>partial 이면 인용 상단 고지 + 본문 앞을 만든다. 아니면 (null, content) 그대로.</summary>
	public static (string? Banner, string Content) Prepend(string content, string status, string reasonToken, int collected, int target, int pruned)
	{
		// The comparison is exact and case-sensitive, so "Partial" is not treated as partial.
		if (status != "partial")
			return (null, content);
		// A null token is treated as budget_exhausted, and an unrecognized token maps to the
		// unspecified reason.
		var reason = ReasonText(reasonToken ?? "budget_exhausted");
		// A target of 0 or less switches to the notice without counts.
		var banner = target > 0 ? InsightLocalizer.L("wf.webcrawl.partial.notice", collected, target, reason)
		                        : InsightLocalizer.L("wf.webcrawl.partial.noticeNoCount", reason);
		if (pruned > 0)
			banner += InsightLocalizer.L("wf.webcrawl.partial.prunedSuffix", pruned);
		// The banner becomes a blockquote line and a blank line separates it from the original
		// content; the bare banner is also returned for separate display.
		return (banner, "> " + banner + "\n\n" + content);
	}

	private static string ReasonText(string reasonToken) => reasonToken switch
	{
		"cancelled" => InsightLocalizer.L("wf.webcrawl.partial.reason.cancelled"),
		"quota_reached" => InsightLocalizer.L("wf.webcrawl.partial.reason.quota"),
		"node_timeout" => InsightLocalizer.L("wf.webcrawl.partial.reason.timeout"),
		"fetch_failed" => InsightLocalizer.L("wf.webcrawl.partial.reason.fetchFailed"),
		"no_content" or "no_source_urls" => InsightLocalizer.L("wf.webcrawl.partial.reason.noContent"),
		"search_timeout" => InsightLocalizer.L("wf.webcrawl.partial.reason.searchTimeout"),
		"no_seeds" => InsightLocalizer.L("wf.webcrawl.partial.reason.noSeeds"),
		"column_extract_failed" => InsightLocalizer.L("wf.webcrawl.partial.reason.columnExtract"),
		"budget_exhausted" => InsightLocalizer.L("wf.webcrawl.partial.reason.budget"),
		_ => InsightLocalizer.L("wf.webcrawl.partial.reason.unspecified"),
	};
}
