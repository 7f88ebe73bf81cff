using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// AI 요약 세그먼트 문법 해석 — UI 비의존 순수 규약.
/// </summary>
public static class AiSummaryFormat
{
    /// <summary>`*#/N` 분절 추출 결과 — Main(#/0 본문)과 Details(#/1..) 그룹.</summary>
    public readonly record struct ParsedSummary(string Main, IReadOnlyList<string> Details)
    {
        /// <summary>
        /// Main counts only when non-empty; Details entries are never empty because AppendSegment
        /// drops blank values.
        /// </summary>
        public bool HasContent => !string.IsNullOrEmpty(Main) || Details.Count > 0;
    }

    private static readonly System.Collections.Generic.Dictionary<string, ParsedSummary> _cache =
        new System.Collections.Generic.Dictionary<string, ParsedSummary>(System.StringComparer.Ordinal);
    private static readonly object CacheLock = new();
    private static readonly System.Collections.Generic.Queue<string> _cacheOrder =
        new System.Collections.Generic.Queue<string>();
    internal const int CacheCountLimit = 500;

    /// <summary>
    /// `*#/<숫자>` 표지 단위 분절 — 표지 바로 뒤부터 다음 표지 앞까지가 한 세그먼트다. #/0이 여럿이면 마지막이 Main이 된다.
    /// 값은 trim. 빈 입력은 빈 ParsedSummary. 결과는 입력별로 최대 CacheCountLimit건까지 캐시한다.
    /// </summary>
    public static ParsedSummary Parse(string? summary)
    {
        // Empty input is not cached since it returns at once.
        if (string.IsNullOrEmpty(summary)) return new ParsedSummary(string.Empty, Array.Empty<string>());

        lock (CacheLock)
        {
            // The lock is released between lookup and insert, so two threads may parse the same
            // text; the second insert is skipped by the ContainsKey check.
            if (_cache.TryGetValue(summary, out var cached))
                return cached;
        }
        var main = string.Empty;
        var details = new List<string>();
        int? seg = null;
        int bufStart = -1;
        int i = 0;
        while (i < summary.Length)
        {
            // Only one digit is read, so "*#/12" is marker 1 with "2" leading the segment text.
            if (summary[i] == '*' && i + 3 < summary.Length && summary[i + 1] == '#' && summary[i + 2] == '/' && char.IsDigit(summary[i + 3]))
            {
                int n = summary[i + 3] - '0';
                // Text before the first marker has no segment number and is discarded.
                if (seg.HasValue && bufStart >= 0)
                    AppendSegment(summary[bufStart..i], seg.Value, ref main, details);
                seg = n;
                bufStart = i + 4;
                i = bufStart;
                continue;
            }
            i++;
        }
        if (seg.HasValue && bufStart >= 0)
            AppendSegment(summary[bufStart..], seg.Value, ref main, details);
        var result = new ParsedSummary(main, details);
        lock (CacheLock)
        {
            if (!_cache.ContainsKey(summary))
            {
                // First-in eviction by insertion order, not by use; a cache hit does not refresh
                // an entry's position.
                if (_cacheOrder.Count >= CacheCountLimit && _cacheOrder.TryDequeue(out var oldest))
                    _cache.Remove(oldest);
                _cache[summary] = result;
                _cacheOrder.Enqueue(summary);
            }
        }
        return result;
    }

    internal static int CacheCountForTests()
    {
        lock (CacheLock)
            return _cache.Count;
    }

    /// <summary>분절 세그먼트 하나를 Main/Details에 합친다(#/0 = Main, #/1.. = Details). 빈 value는 무시.</summary>
    private static void AppendSegment(string segment, int marker, ref string main, List<string> details)
    {
        var value = segment.Trim();
        if (value.Length == 0) return;
        if (marker == 0)
        {
            // A later #/0 overwrites an earlier one, so the last main wins.
            main = value;
            return;
        }
        if (marker >= 1)
            details.Add(value);
    }

    /// <summary>
    /// 본문의 `**강조구**`를 run으로 나눈다 — `**`를 만날 때마다 강조를 켜고 끄며, `**` 자체는 화면에 남기지 않는다.
    /// </summary>
    public static IReadOnlyList<EmphasisRun> HighlightEmphasis(string? text)
    {
        var runs = new System.Collections.Generic.List<EmphasisRun>();
        var buffer = string.Empty;
        var emphasizing = false;
        void Flush()
        {
            if (buffer.Length == 0) return;
            runs.Add(new EmphasisRun(buffer, emphasizing));
            buffer = string.Empty;
        }
        int i = 0;
        // A null text yields an empty run list.
        if (text is null) return runs;
        while (i < text.Length)
        {
            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var wasEmphasizing = emphasizing;
                Flush();
                // An odd number of "**" leaves the tail emphasized to the end; no unclosed-marker
                // fallback.
                emphasizing = !emphasizing;
                i += 2;
                // 강조가 닫히는 순간 뒤 텍스트가 바로 이어지면 단어가 붙어 보이지 않도록(again**Does) 공백 run을 끼운다.
                if (wasEmphasizing && !emphasizing && i < text.Length && char.IsLetterOrDigit(text[i]))
                    runs.Add(new EmphasisRun(" ", Emphasized: false));
                continue;
            }
            // String concatenation per char is quadratic in run length.
            buffer += text[i];
            i++;
        }
        Flush();
        return runs;
    }

    /// <summary>`HighlightEmphasis` 결과 run 하나 — `Emphasized`면 굵게.</summary>
    public sealed record EmphasisRun(string Text, bool Emphasized);
}
