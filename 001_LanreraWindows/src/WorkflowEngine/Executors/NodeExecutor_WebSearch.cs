using System.Text;
using System.Globalization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>합성 결과 — 저장하기 전의 본문과 부분완료 판정. 저장(파일 쓰기)과 분리해 순수함수로 둔다.</summary>
internal sealed class ComposedWebDocument
{
	public string Body { get; init; } = string.Empty;
	public string Title { get; init; } = string.Empty;
	public string FirstTitle { get; init; } = string.Empty;
	public string FirstUrl { get; init; } = string.Empty;

	/// <summary>회수된 문건(건). 에러 행을 제외한 결과 수.</summary>
	public int Collected { get; init; }

	/// <summary>요구 문건 수. 부분완료가 아니면 0.</summary>
	public int Target { get; init; }

	/// <summary>요구량(Target>0) 대비 충족되지 못하면 true.</summary>
	public bool IsPartial { get; init; }
}

/// <summary>검색 결과(CrawlResultRow)를 문서 본문으로 합성. 네트워크·파일 I/O 없음 — executor 에서 캡처해 둔 결과 묶음을 순수 가공.</summary>
internal static class WebSearchDocumentComposeTool
{
	/// <summary>
	/// 검색 결과로 문서를 조립한다. 에러 없는 결과가 있으면 BuildDefaultMarkdown 로 본문을 만들고, 없으면 overview 를 본문으로 쓴다.
	/// docTitle 이 비어 있으면 기본 제목.
	/// target 이 양수인데 회수 건수가 그보다 적으면 IsPartial=true.
	/// </summary>
	public static ComposedWebDocument Compose(
		IReadOnlyList<CrawlResultRow> results,
		string? docTitle,
		string overview,
		int? target,
		string searchPrompt = "")
	{
		// Rows with an Error are dropped before anything else. Counts, first title and partial
		// status all come from successful rows only.
		var successful = results.Where(r => r.Error is null).ToList();
		var body = successful.Count > 0
			? BuildDefaultMarkdown(successful, searchPrompt)
			: overview;
		// A whitespace-only title counts as missing and falls back to a timestamped default.
		var title = !string.IsNullOrWhiteSpace(docTitle)
			? docTitle!
			: "웹 검색 결과 (" + NodeExecutorHelpers.FormattedNow() + ")";
		// If the first successful row has no title, the document title is reused so FirstTitle is
		// never empty.
		var firstTitle = successful.Count > 0 && !string.IsNullOrEmpty(successful[0].Title)
			? successful[0].Title! : title;
		var firstUrl = successful.Count > 0 ? successful[0].Url : string.Empty;

		// A null or non-positive target never marks the result partial. For example, target 5 with
		// 3 successful rows gives IsPartial=true, Target=5, Collected=3.
		var isPartial = target is > 0 && successful.Count < target.Value;
		return new ComposedWebDocument
		{
			Body = body,
			Title = title,
			FirstTitle = firstTitle,
			FirstUrl = firstUrl,
			Collected = successful.Count,
			Target = isPartial ? target!.Value : 0,
			IsPartial = isPartial,
		};
	}

	public static string BuildDefaultMarkdown(IReadOnlyList<CrawlResultRow> rows, string searchPrompt, DateTime? collectedAt = null)
	{
		var collected = collectedAt ?? DateTime.Now;
		// UTC input is converted so the printed stamp is always local time, matching DateTime.Now
		// when no value is given.
		if (collected.Kind == DateTimeKind.Utc) collected = collected.ToLocalTime();

		var sb = new StringBuilder();
		sb.Append("# Web Search Results\n\n");
		sb.Append("**Search Instruction:** ").Append(string.IsNullOrEmpty(searchPrompt) ? "(none)" : searchPrompt).Append('\n');
		sb.Append("**Collected At:** ").Append(collected.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('\n');
		sb.Append("**URLs Collected:** ").Append(rows.Count).Append("\n\n---\n\n");
		for (var i = 0; i < rows.Count; i++)
		{
			var row = rows[i];
			sb.Append("## [").Append(i + 1).Append("] ").Append(row.Title ?? "Untitled").Append('\n');
			sb.Append("URL: ").Append(row.Url).Append("\n\n");
			var content = row.Content?.Trim();
			// A summary takes precedence over raw content. Content is used only when there is no
			// summary, and then it is clipped to 6000 characters.
			if (!string.IsNullOrEmpty(row.Summary))
				sb.Append(row.Summary).Append("\n\n");
			else if (!string.IsNullOrEmpty(content))
				sb.Append(TextClip.Prefix(content, 6000)).Append("\n\n");
			else
				sb.Append("(No relevant content was extracted from this page.)\n\n");
			sb.Append("---\n\n");
		}
		return sb.ToString();
	}
}

/// <summary>웹 검색 파이프라인 한 번의 결과.</summary>
internal readonly record struct WebSearchOutcome(
	bool TimedOut,
	/// <summary>합성된 검색 결과 문서.</summary>
	string Document,
	IReadOnlyList<WebSearchSource> Sources,
	IReadOnlyList<string> Queries,
	bool PiiMasked = false,
	string? FailureReason = null,
	IReadOnlyList<WebSearchAction>? Actions = null);
