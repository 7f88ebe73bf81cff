using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 응답 크기 가드.
/// ① <see cref="ClampLimit"/> — limit 요청값을 서버 상한으로 잘라낸다(=입력 측 폭주 차단).
/// ② <see cref="Apply"/> — 직렬화 토큰 추정치가 예산을 넘으면 배열 원소를 줄이고, 그래도 넘으면 긴 텍스트를 더 짧게 잘라
///    한도 이내로 수렴시킨다.
/// </summary>
public static class McpResultGuard
{
    // 예산 추정은 전송 형식과 같은 escape 규칙(UnsafeRelaxedJsonEscaping)으로 직렬화한 결과를 기준으로 센다.
    private static readonly JsonSerializerOptions EstimateJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // 비-BMP 문자(이모지)는 UnsafeRelaxedJsonEscaping 에서도 escape 된다 — \uD83D\uDE04 형태의 서로게이트 순서쌍을 찾는다.
    private static readonly Regex EscapedSurrogatePair = new(@"\\u[dD][89abAB][0-9a-fA-F]{2}\\u[dD][c-fC-F][0-9a-fA-F]{2}", RegexOptions.Compiled);

    /// <summary>limit 요청값을 [1, max] 로 강제하고, 요청이 상한을 넘었는지(<c>wasClamped</c>)를 돌려준다(누락 = 기본값).</summary>
    public static (int limit, bool wasClamped) ClampLimit(int? requested, int def, int max)
    {
        // A missing request takes the default without checking it against max, and zero or
        // negative requests are raised to 1 but not reported as clamped.
        if (requested is not { } r) return (def, false);
        // Example: requested 500, max 100 gives (100, true); requested 0 gives (1, false).
        var clamped = Math.Min(Math.Max(1, r), max);
        return (clamped, r > max);
    }

    /// <summary>
    /// payload 를 전송 형식으로 직렬화했을 때의 토큰 추정치(≈바이트/3).
    /// escape 된 비-BMP 순서쌍은 하나당 8바이트를 빼고, '/' 는 하나당 1바이트를 더해 센다. 직렬화 실패 시 0.
    /// </summary>
    public static int EstimateTokens(IDictionary<string, object?> payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(McpJson.Sanitize(payload), EstimateJson);
            // Example: 3000 counted bytes with two escaped emoji and ten slashes come to 3000 - 16
            // + 10 = 2994 bytes, or 998 tokens.
            var bytes = Encoding.UTF8.GetByteCount(json)
                      - 8 * EscapedSurrogatePair.Matches(json).Count   // escape 된 이모지: 12바이트 → 4바이트로 센다
                      + json.Count(c => c == '/');                     // '/' 는 2바이트로 센다
            // 3바이트/토큰: 한글 등 멀티바이트 텍스트는 글자당 ~3바이트가 1토큰에 가깝다.
            return bytes / 3;
        }
        catch { return 0; }
    }

    /// <summary>
    /// 배열 원소 수 삭감 → 긴 텍스트 단축 순으로 payload 를 토큰 예산 이하로 수렴시킨다. 잘라냈으면
    /// <c>_truncated</c> 와 <c>truncation_hint</c> 를 세우고 true 를 돌려준다.
    /// </summary>
    public static bool Apply(Dictionary<string, object?> payload, IReadOnlyList<string> arrayKeys, int hardLimit, int floor = 5)
    {
        // Each check re-serializes the whole payload, so every trimming step costs a full
        // estimate.
        bool Over() => EstimateTokens(payload) > hardLimit;
        // A payload already under budget is returned untouched, with no truncation flags added.
        if (!Over()) return false;

        var truncated = false;

        // 1) 배열 원소 수를 1/4 씩 줄인다(하한 floor) — 어느 배열이든 예산 이하가 될 때까지.
        foreach (var key in arrayKeys)
        {
            var list = AsList(payload.GetValueOrDefault(key));
            if (list is null || list.Count == 0) continue;
            // Each pass keeps three quarters of the list, so 100 rows go 75, 56, 42 and so on,
            // never below floor. A list already at or below floor is left as it is.
            while (Over() && list.Count > floor)
            {
                var next = Math.Max(floor, list.Count * 3 / 4);
                list = list.Take(next).ToList();
                payload[key] = list;
                truncated = true;
            }
            // This is written for every non-empty array visited, so after several arrays it holds
            // the count of the last one.
            payload["returned_count"] = list.Count;
            if (!Over()) break;
        }

        // 2) 원소를 floor 까지 줄였는데도 예산을 넘으면 긴 문자열을 1200자부터 300자씩 줄여 가며 자른다.
        if (Over())
        {
            // The caps are 1200, 900, 600 and 300; the next step, 0, fails the 200 test, so
            // strings are never cut below 300 characters.
            for (int cap = 1200; Over() && cap >= 200; cap -= 300)
            {
                foreach (var key in arrayKeys)
                {
                    var list = AsList(payload.GetValueOrDefault(key));
                    if (list is null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Only rows that are string-keyed dictionaries are clipped; strings at the
                        // top level or nested deeper keep their length.
                        if (list[i] is not Dictionary<string, object?> row) continue;
                        // The keys are copied first because assigning through the indexer while
                        // enumerating Keys would throw.
                        foreach (var k in row.Keys.ToList())
                        {
                            if (row[k] is string s && s.Length > cap)
                            {
                                var clipped = TextClip.Prefix(s, cap);
                                // The ellipsis is added only when the prefix is really shorter, so
                                // its extra character can push a string one past cap.
                                if (clipped.Length < s.Length) row[k] = clipped + "…";
                            }
                        }
                    }
                    payload[key] = list;
                    // This is set even when no string was cut, so reaching this phase with any
                    // array present marks the result truncated.
                    truncated = true;
                }
            }
        }

        if (truncated)
        {
            payload["_truncated"] = true;
            // Falls back to the length of the first array when returned_count is missing or not an
            // integer.
            var shown = McpParams.AsInt(payload.GetValueOrDefault("returned_count")) ?? (AsList(payload.GetValueOrDefault(arrayKeys.FirstOrDefault() ?? ""))?.Count ?? 0);
            // The total comes from whatever the caller stored under these keys, and "many" is used
            // when neither is present.
            var total = payload.GetValueOrDefault("total_matched") ?? payload.GetValueOrDefault("count") ?? "many";
            payload["truncation_hint"] =
                $"Result was truncated to fit the token budget — only {shown} of {total} items are shown. " +
                "Narrow with search_emails(sender/date/keyword) or a smaller scope instead of retrying with a bigger limit.";
        }
        return truncated;
    }

    /// <summary>
    /// Any other enumerable is copied into a new list, which is why each caller writes the list
    /// back into the payload. Strings are excluded so that text is never treated as a list of
    /// characters.
    /// </summary>
    private static List<object?>? AsList(object? value) => value switch
    {
        List<object?> l => l,
        IEnumerable<object?> e => e.ToList(),
        System.Collections.IEnumerable e when value is not string => e.Cast<object?>().ToList(),
        _ => null,
    };
}
