/*
 * Runs a web search through the AI client under a time cap and reports it as timed out if the cap
 * is reached first. It extracts readable text from raw HTML by trying a fixed series of stages,
 * and the first stage that yields at least MinBodyLength characters wins. It also builds fallback
 * workflow document bodies by document type, and picks a text encoding from a Content-Type header.
 * The classes share no mutable state, only static readonly patterns and the resolved EUC-KR
 * encoding.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Lanrera.Windows.Imap;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
using SmartReader;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>웹 검색을 상한 시간 안에서 실행하는 정적 도구.</summary>
internal static class WebSearchTool
{
	/// <summary>기본 안전 상한(초).</summary>
	internal const double DefaultCapSeconds = 60d;

	/// <summary>
	/// 검색을 실행한다. 상한 안에서 검색이 끝나면 그 결과로 확정하고, 상한을 넘기면 검색을 취소하고 타임아웃으로 본다.
	/// </summary>
	public static async Task<WebSearchOutcome> SearchAsync(
		IWorkflowAiClient ai, string query, int maxResults, bool latestOnly,
		double capSeconds, CancellationToken ct)
	{
		using var _obs = AiObservation.Use("web_search");
		// Linking to ct lets a caller cancellation reach both the search and the delay, and a
		// single Cancel on capCts stops whichever is still running.
		using var capCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var searchTask = ai.RequestNativeWebSearchAsync(query, maxResults, latestOnly, null, capCts.Token);
		// The cap is clamped to at least one second, so a capSeconds of 0 or -5 still waits 1
		// second.
		var capTask = Task.Delay(TimeSpan.FromSeconds(Math.Max(1d, capSeconds)), capCts.Token);
		// WhenAny does not throw for a cancelled delay, so a caller cancellation that ends the
		// delay before the search finishes also takes the timeout branch.
		if (await Task.WhenAny(searchTask, capTask) == searchTask)
		{
			// 검색이 상한 안에 끝남 — 남은 delay 는 멈추고 결과를 그대로 확정한다. 타임아웃이 아니다.
			capCts.Cancel();
			// The search task is already finished, so this returns at once, but it rethrows if the
			// search faulted or was cancelled.
			var done = await searchTask;
			return new WebSearchOutcome(false, done.Document, done.Sources, done.Queries, done.PiiMasked, done.FailureReason, done.Actions);
		}
		// 상한 도달 — 타임아웃. 진행 중 검색을 취소하고 끝날 때까지 기다린 뒤 그 결과는 버린다.
		capCts.Cancel();
		// Waiting for the search to finish keeps it from still using capCts.Token after the using
		// scope disposes the source; any exception from the abandoned search is discarded.
		try { await searchTask; } catch { /* 타임아웃된 검색의 예외는 버림 */ }
		// PiiMasked, FailureReason and Actions keep their record defaults here: false, null and
		// null.
		return new WebSearchOutcome(true, string.Empty, Array.Empty<WebSearchSource>(), Array.Empty<string>());
	}
}

/// <summary>HTML 본문 추출 — JSON-LD → 읽기 모드 → 시맨틱 컨테이너 → 문단 → 폴백 순으로 시도하고, 충분한 길이가 나온 첫 단계를 쓴다.</summary>
internal static class ContentExtractTool
{
	/// <summary>
	/// The minimum length in characters that every stage, including the final strip fallback, must
	/// reach; a stage with a shorter result hands over to the next one.
	/// </summary>
	private const int MinBodyLength = 200;

	private static readonly RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;

	/// <summary>
	/// The patterns are tried in this order, and the first one whose match strips down to
	/// MinBodyLength or more wins. Each capture is lazy, so it ends at the first matching closing
	/// tag, and a nested div cuts the capture short.
	/// </summary>
	private static readonly string[] ContainerPatterns =
	{
		"<article[^>]*>([\\s\\S]*?)</article>",
		"<main[^>]*>([\\s\\S]*?)</main>",
		"<[^>]+itemprop=[\"']articleBody[\"'][^>]*>([\\s\\S]*?)</(?:div|section)>",
		"<(?:div|section)[^>]+(?:id|class)=[\"'][^\"']*(?:article[-_]?body|articleBody|news[-_]?(?:content|body)|newsct_article|dic_area|post[-_]?content|entry[-_]?content)[^\"']*[\"'][^>]*>([\\s\\S]*?)</(?:div|section)>",
	};

	/// <summary>
	/// stripFallback is the caller's tag stripper; the semantic, paragraph and final stages all run
	/// their text through it.
	/// </summary>
	public static (string Text, ContentExtractMethod Method) Extract(string html, Func<string, string> stripFallback)
	{
		if (string.IsNullOrEmpty(html))
			return (string.Empty, ContentExtractMethod.NoContent);

		// When a page has several JSON-LD blocks, the longest articleBody among them is the one
		// checked against the threshold.
		var jsonLd = ExtractJsonLdBody(html);
		if (jsonLd is { Length: >= MinBodyLength })
			return (jsonLd, ContentExtractMethod.JsonLd);

		var readable = ExtractReadability(html);
		if (readable is { Length: >= MinBodyLength })
			return (readable, ContentExtractMethod.Readability);

		var semantic = ExtractSemanticBlock(html, stripFallback);
		if (semantic is { Length: >= MinBodyLength })
			return (semantic, ContentExtractMethod.Semantic);

		var paragraphs = ExtractParagraphs(html, stripFallback);
		if (paragraphs is { Length: >= MinBodyLength })
			return (paragraphs, ContentExtractMethod.Paragraphs);

		var stripped = stripFallback(html);
		if (stripped is { Length: >= MinBodyLength })
			return (stripped, ContentExtractMethod.Fallback);

		// Reached when the HTML is not empty but every stage came out shorter than 200 characters.
		return (string.Empty, ContentExtractMethod.NoContent);
	}

	internal static string? ExtractReadability(string html)
	{
		try
		{
			// SmartReader needs a URL, so "about:blank" is passed. An article that is not
			// Completed yields null, and the cascade moves on.
			var article = new Reader("about:blank", html).GetArticle();
			return article.Completed ? article.TextContent?.Trim() : null;
		}
		catch (Exception ex)
		{
			// Only the exception type and the HTML length are logged, never the page content.
			Log.Warning("[ContentExtractTool] 읽기 모드 추출 실패 — 다음 단으로 ({Kind}) html {Len}자", ex.GetType().Name, html.Length);
			return null;
		}
	}

	/// <summary>JSON-LD 의 datePublished/dateModified, 없으면 article:published_time 메타 태그에서 게시일 문자열을 찾는다.</summary>
	public static string? ExtractPublishedDate(string html)
	{
		// datePublished is tried before dateModified; the first non-empty value is returned as raw
		// text and is not parsed.
		foreach (var keyPattern in new[] { "\"datePublished\"\\s*:\\s*\"", "\"dateModified\"\\s*:\\s*\"" })
		{
			var value = ScanQuotedValue(html, keyPattern);
			if (!string.IsNullOrEmpty(value))
				return value;
		}

		// This pattern only matches when property comes before content inside the meta tag.
		var meta = Regex.Match(html, "property=[\"']article:published_time[\"'][^>]*content=[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
		if (meta.Success && meta.Groups.Count > 1)
		{
			var published = meta.Groups[1].Value;
			if (!string.IsNullOrEmpty(published))
				return published;
		}
		return null;
	}

	private static string? ScanQuotedValue(string html, string afterPattern)
	{
		var match = Regex.Match(html, afterPattern, RegexOptions.IgnoreCase);
		if (!match.Success)
			return null;

		var sb = new StringBuilder();
		var escaped = false;
		for (var i = match.Index + match.Length; i < html.Length; i++)
		{
			var ch = html[i];
			if (escaped)
			{
				sb.Append(ch);
				escaped = false;
			}
			else if (ch == '\\')
			{
				escaped = true;
			}
			else if (ch == '"')
			{
				break;
			}
			else
			{
				sb.Append(ch);
				if (sb.Length > 64)
					break;
			}
		}
		// An empty value such as "datePublished":"" returns null, so the caller goes on to the
		// next key.
		return sb.Length == 0 ? null : sb.ToString();
	}

	private static string? ExtractJsonLdBody(string html)
	{
		// The strict > comparison means that when two bodies have equal length, the earlier block
		// is kept.
		string? longest = null;
		foreach (var block in JsonLdBlocks(html))
		{
			var body = ScanArticleBody(block);
			if (body != null && body.Length > (longest?.Length ?? 0))
				longest = body;
		}
		return longest;
	}

	private static List<string> JsonLdBlocks(string html)
	{
		var blocks = new List<string>();
		MatchCollection matches;
		try
		{
			// The match ends at "</script" without needing '>', and the Ci options make the type
			// attribute match in any case. If the regex throws, the result is simply no blocks.
			matches = Regex.Matches(html, "<script[^>]*type\\s*=\\s*[\"']application/ld\\+json[\"'][^>]*>([\\s\\S]*?)</script", Ci);
		}
		catch
		{
			return blocks;
		}
		foreach (Match m in matches)
		{
			if (m.Groups.Count > 1)
				blocks.Add(m.Groups[1].Value);
		}
		return blocks;
	}

	/// <summary>JSON 블록에서 "articleBody" 문자열 값을 이스케이프(\uXXXX·서로게이트 쌍 포함)를 풀어 읽는다.</summary>
	private static string? ScanArticleBody(string block)
	{
		// Only the first articleBody key in a block is read.
		var start = Regex.Match(block, "\"articleBody\"\\s*:\\s*\"", RegexOptions.IgnoreCase);
		if (!start.Success)
			return null;

		var sb = new StringBuilder();
		char? pendingHighSurrogate = null;

		// A pending high surrogate that no low surrogate follows is written as U+FFFD, so the
		// result never holds an unpaired high surrogate.
		void FlushLoneSurrogate()
		{
			if (pendingHighSurrogate is null)
				return;
			sb.Append('\uFFFD');
			pendingHighSurrogate = null;
		}

		int? Hex4(int at)
		{
			// At least four characters must remain. If not, or if any of them is not hex, this
			// returns null, and the escape falls through to the generic path, which appends a
			// literal 'u'.
			if (at + 3 >= block.Length)
				return null;
			var value = 0;
			for (var k = at; k <= at + 3; k++)
			{
				var digit = HexDigitValue(block[k]);
				if (digit < 0)
					return null;
				value = (value << 4) | digit;
			}
			return value;
		}

		var pos = start.Index + start.Length;
		while (pos < block.Length)
		{
			var ch = block[pos];
			if (ch != '\\')
			{
				FlushLoneSurrogate();
				if (ch == '"')
					break;
				sb.Append(ch);
				pos++;
				continue;
			}

			// A backslash as the last character of the block ends the scan.
			if (pos + 1 >= block.Length)
				break;
			var next = block[pos + 1];
			if (next == 'u' && Hex4(pos + 2) is { } code)
			{
				pos += 6;
				var unit = (char)code;
				if (char.IsHighSurrogate(unit))
				{
					FlushLoneSurrogate();
					pendingHighSurrogate = unit;
				}
				else if (char.IsLowSurrogate(unit))
				{
					if (pendingHighSurrogate is { } high)
					{
						sb.Append(high).Append(unit);
						pendingHighSurrogate = null;
					}
					else
					{
						sb.Append('\uFFFD');
					}
				}
				else
				{
					FlushLoneSurrogate();
					sb.Append(unit);
				}
				continue;
			}

			FlushLoneSurrogate();
			// Escapes not listed here keep the character that follows, so \" appends a quote
			// without ending the string, and \\ and \/ append the bare character.
			sb.Append(next switch
			{
				'n' => '\n',
				't' => '\t',
				'r' => '\r',
				'b' => '\b',
				'f' => '\f',
				_ => next,
			});
			pos += 2;
		}
		FlushLoneSurrogate();

		// A body that is empty or only whitespace returns null, so it never wins in
		// ExtractJsonLdBody.
		var text = sb.ToString().Trim();
		return text.Length == 0 ? null : text;
	}

	private static int HexDigitValue(char c)
	{
		if (c >= '0' && c <= '9') return c - '0';
		if (c >= 'a' && c <= 'f') return c - 'a' + 10;
		if (c >= 'A' && c <= 'F') return c - 'A' + 10;
		return -1;
	}

	internal static string? ExtractSemanticBlock(string html, Func<string, string> strip)
	{
		foreach (var pattern in ContainerPatterns)
		{
			Match match;
			try
			{
				// A regex exception skips only this pattern.
				match = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
			}
			catch
			{
				continue;
			}
			if (!match.Success || match.Groups.Count <= 1)
				continue;
			// Junk elements are removed before the markup is stripped. The text of this one
			// container must itself reach MinBodyLength, or the next pattern is tried.
			var text = strip(RemoveJunkTags(match.Groups[1].Value));
			if (text.Length >= MinBodyLength)
				return text;
		}
		return null;
	}

	internal static string? ExtractParagraphs(string html, Func<string, string> strip)
	{
		var cleaned = RemoveJunkTags(html);
		MatchCollection matches;
		try
		{
			matches = Regex.Matches(cleaned, "<p[^>]*>([\\s\\S]*?)</p>", RegexOptions.IgnoreCase);
		}
		catch
		{
			return null;
		}

		var paragraphs = new List<string>();
		foreach (Match m in matches)
		{
			if (m.Groups.Count <= 1)
				continue;
			var text = strip(m.Groups[1].Value);
			// Paragraphs shorter than 30 characters after stripping are dropped, for example short
			// captions or bylines.
			if (text.Length >= 30)
				paragraphs.Add(text);
		}
		if (paragraphs.Count == 0)
			return null;

		var joined = string.Join("\n\n", paragraphs);
		return joined.Length == 0 ? null : joined;
	}

	private static string RemoveJunkTags(string html)
	{
		var result = html;
		// Each listed element is removed together with its content. The lazy match ends at the
		// first closing tag, so a nested element of the same type can leave a fragment behind.
		foreach (var tag in new[] { "aside", "iframe", "form", "button", "figcaption", "noscript" })
			result = Regex.Replace(result, $"<{tag}[^>]*>[\\s\\S]*?</{tag}>", string.Empty, Ci);
		return result;
	}
}

/// <summary>워크플로 기본 문서 본문을 문서 유형별로 만든다.</summary>
public static class DefaultDocumentContentTool
{
	/// <summary>
	/// A document type that is neither TaskStatus nor File falls through to the report body. The
	/// run counts are only used for TaskStatus.
	/// </summary>
	public static string Build(WorkflowDocumentType docType, string workflowName, int executionCount = 0, int successCount = 0, int failureCount = 0, DateTime? now = null)
	{
		var stamp = FormattedNow(now);
		return docType switch
		{
			WorkflowDocumentType.TaskStatus => TaskStatusBody(workflowName, stamp, executionCount, successCount, failureCount),
			WorkflowDocumentType.File => FileBody(workflowName, stamp),
			_ => ReportBody(workflowName, stamp),
		};
	}

	/// <summary>
	/// 기본 생성 문서의 시각 표기(yyyy-MM-dd HH:mm). <paramref name="now"/> 생략 시 NodeExecutorHelpers.FormattedNow() 와 같은 값.
	/// </summary>
	public static string FormattedNow(DateTime? now = null)
		=> now is { } t ? t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : NodeExecutorHelpers.FormattedNow();

	private static string ReportBody(string workflowName, string stamp)
		=> "# Workflow Execution Report\n\n**Workflow:** " + workflowName
		 + "\n**Executed at:** " + stamp
		 + "\n\n## Execution Result\n\nThe workflow ran successfully.";

	private static string TaskStatusBody(string workflowName, string stamp, int executionCount, int successCount, int failureCount)
		=> "# Task Status\n\n**Workflow:** " + workflowName
		 + "\n**Checked at:** " + stamp
		 + "\n\n## Current Status\n\n| Item | Status |\n|------|------|\n| Total runs | " + executionCount.ToString(CultureInfo.InvariantCulture)
		 + " |\n| Succeeded | " + successCount.ToString(CultureInfo.InvariantCulture)
		 + " |\n| Failed | " + failureCount.ToString(CultureInfo.InvariantCulture) + " |";

	private static string FileBody(string workflowName, string stamp)
		=> "Execution result of workflow \"" + workflowName + "\".\n\nCreated at: " + stamp;
}

/// <summary>콘텐츠 타입의 charset 파라미터로 텍스트 인코딩을 고른다. 알 수 없으면 euc-kr 언급 여부를 보고, 그 외엔 UTF-8.</summary>
internal static class EncodingTool
{
	/// <summary>
	/// This is resolved once, when the type is first used. If EUC-KR is unavailable, it is UTF-8.
	/// </summary>
	private static readonly System.Text.Encoding EucKr
		= MIMEBodyExtractor.TryGetEncoding("euc-kr") ?? System.Text.Encoding.UTF8;
	/// <summary>콘텐츠 타입의 charset 파라미터로 인코딩을 고른다(없으면 UTF-8).</summary>
	public static System.Text.Encoding Detect(string? contentType)
	{
		// A Content-Type that is null or blank gives UTF-8.
		if (string.IsNullOrWhiteSpace(contentType)) return System.Text.Encoding.UTF8;
		var charset = CharsetOf(contentType);
		if (charset is not null)
		{
			var encoding = MIMEBodyExtractor.TryGetEncoding(charset);
			if (encoding is not null) return encoding;
		}
		// When the charset is missing or cannot be resolved, "euc-kr" anywhere in the header still
		// selects EUC-KR.
		return contentType.Contains("euc-kr", StringComparison.OrdinalIgnoreCase)
			? EucKr : System.Text.Encoding.UTF8;
	}

	/// <summary>
	/// For "text/html; charset=\"EUC-KR\"" this returns EUC-KR. Only the first charset parameter is
	/// read, and an empty one returns null without checking any later parameters.
	/// </summary>
	internal static string? CharsetOf(string contentType)
	{
		foreach (var raw in contentType.Split(';'))
		{
			var part = raw.Trim();
			if (!part.StartsWith("charset=", StringComparison.OrdinalIgnoreCase)) continue;
			var name = part["charset=".Length..].Trim().Trim('"', '\'');
			return name.Length == 0 ? null : name;
		}
		return null;
	}
}
