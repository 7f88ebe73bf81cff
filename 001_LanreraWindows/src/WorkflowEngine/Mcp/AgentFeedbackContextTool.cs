using System.Text;
using Lanrera.Windows.Utilities;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// One entry per tool call on the rated reply; Count is null when the result JSON names no count or
/// cannot be parsed.
/// </summary>
public sealed record AgentFeedbackToolOutcome(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("count")] int? Count);

/// <summary>
/// Only calls the user answered in a confirmation dialog become one of these; Approved false means
/// the user refused.
/// </summary>
public sealed record AgentFeedbackConfirmation(
    [property: System.Text.Json.Serialization.JsonPropertyName("tool")] string Tool,
    [property: System.Text.Json.Serialization.JsonPropertyName("approved")] bool Approved);

/// <summary>에이전트 피드백에 싣는 대화 묶음(`docs/FEEDBACK_PROTOCOL.md` §3.2의 단계 2)을 고르고 다듬는다.</summary>
public static class AgentFeedbackContextTool
{
    /// <summary>끝에서부터 세어 이만큼은 싣는다(본문 §3.2).</summary>
    public const int MaxTurns = 12;

    /// <summary>
    /// Caps both the outcome list and the confirmation list separately, so up to 30 of each can be
    /// sent.
    /// </summary>
    public const int MaxTools = 30;
    /// <summary>
    /// Each turn's text is cut to this many UTF-16 units before packing; the name check later runs
    /// against the cut text, so a name past this point is dropped.
    /// </summary>
    public const int MaxText = 2000;

    /// <summary>피드백 창이 받는 이름 상한(`docs/FEEDBACK_PROTOCOL.md` §3.1). 넘치면 앞에서부터.</summary>
    public const int MaxKnownNames = 50;

    /// <summary>이름 하나의 상한. 본문이나 주소가 그 모양일 일은 거의 없다.</summary>
    public const int MaxNameLength = 100;

    /// <summary>주소록을 읽는 상한(기기 주소록이 클 수 있다).</summary>
    public const int MaxContactScan = 5000;

    /// <summary>이름을 모으는 데 쓰는 도구 결과의 글자 수 상한(묶음은 빌 뿐이지 실패하지 않는다).</summary>
    internal const int MaxResultScanChars = 2_000_000;

    /// <summary>
    /// Returned when the user message after the rated reply repeats the one before it, ignoring
    /// whitespace runs and case.
    /// </summary>
    public const string AfterRetry = "retry";
    public const string AfterNone = "none";

    // MARK: - 대화 묶음

    /// <summary>
    /// 채운 사람이 보고 있던 흐름을 싸서 돌려준다(`docs/FEEDBACK_PROTOCOL.md` §3.2 단계 2). 없으면 null.
    /// </summary>
    public static AgentFeedbackContext Build(IReadOnlyList<WorkflowChatMessage> messages, string messageId)
    {
        // Returns null when the id is missing or belongs to a non-assistant message, so only agent
        // replies can be rated.
        var ratedIndex = -1;
        for (var i = 0; i < messages.Count; i++)
            if (messages[i].Id == messageId) { ratedIndex = i; break; }
        if (ratedIndex < 0 || messages[ratedIndex].Role != ChatRole.Assistant) return null;
        var rated = messages[ratedIndex];

        // Turns are gathered up to and including the rated reply; anything the user said
        // afterwards is never packed.
        var turns = messages.Take(ratedIndex + 1)
            .Where(IsConversationTurn)
            .Select(m => new AgentFeedbackTurn(
                m.Role == ChatRole.User ? "user" : "assistant",
                Utilities.TextClip.PrefixUtf16(m.Content, MaxText)))
            .ToList();
        // Keeps the last MaxTurns turns; e.g. 15 turns become turns 4 to 15.
        if (turns.Count > MaxTurns) turns = turns.Skip(turns.Count - MaxTurns).ToList();

        // Calls with no tool name are dropped before Take, so MaxTools counts only named calls.
        var calls = rated.ToolCalls ?? new List<McpToolCallDisplay>();
        var outcomes = calls.Where(c => !string.IsNullOrEmpty(c.ToolName))
            .Take(MaxTools)
            .Select(c => new AgentFeedbackToolOutcome(c.ToolName, c.Success, CountOf(c.ResultJson)))
            .ToList();

        // 채운 사람이 확인 창에서 답한(허락·거절) 호출만 싣는다.
        var confirmations = calls.Where(c => c.Confirmed.HasValue && !string.IsNullOrEmpty(c.ToolName))
            .Take(MaxTools)
            .Select(c => new AgentFeedbackConfirmation(c.ToolName, c.Confirmed!.Value))
            .ToList();

        return new AgentFeedbackContext(
            turns,
            outcomes,
            confirmations,
            AfterOf(messages, ratedIndex),
            rated.AgentModel ?? string.Empty,
            ConversationNames(messages, ratedIndex, turns));
    }

    /// <summary>사람의 말과, 생각·진행 표시·인사가 아닌 에이전트의 답만 대화 턴으로 친다.</summary>
    internal static bool IsConversationTurn(WorkflowChatMessage m)
    {
        if (m.Role == ChatRole.User) return true;
        return m.Role == ChatRole.Assistant
            && m.IsThinking != true
            && m.IsToolProgress != true
            && m.IsGreeting != true;
    }

    /// <summary>평가한 답 앞뒤의 사람 말이 (공백을 빼고) 같으면 다시 시킨 것으로 본다.</summary>
    internal static string AfterOf(IReadOnlyList<WorkflowChatMessage> messages, int ratedIndex)
    {
        // Only the nearest user message on each side counts; assistant messages in between are
        // passed over.
        string before = null;
        for (var i = ratedIndex - 1; i >= 0; i--)
            if (messages[i].Role == ChatRole.User) { before = messages[i].Content; break; }

        string after = null;
        for (var i = ratedIndex + 1; i < messages.Count; i++)
            if (messages[i].Role == ChatRole.User) { after = messages[i].Content; break; }

        // A rated reply with no user message before or after it is never a retry.
        if (before == null || after == null) return AfterNone;
        var normalized = Normalize(before);
        // An empty or all-whitespace prompt repeated is not treated as a retry.
        if (normalized.Length <= 0 || !string.Equals(normalized, Normalize(after), StringComparison.OrdinalIgnoreCase))
            return AfterNone;
        return AfterRetry;
    }

    /// <summary>
    /// Splitting on an empty separator array splits on any whitespace, so "a  b\n" and "a b"
    /// normalize alike.
    /// </summary>
    private static string Normalize(string text) =>
        string.Join(' ', text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// 각 도구 결과((<c>query_sqlite</c>)·<c>get_email_by_id</c>·<c>read_resource</c> 등)에서 사람 이름처럼 보이는 값을 모은다. 만드는 이에게 넣는 목록이 손을 타지 않도록 계산해서 담는다
    /// (`docs/FEEDBACK_PROTOCOL.md` §3.1).
    /// </summary>
    internal static IReadOnlyList<string> ConversationNames(
        IReadOnlyList<WorkflowChatMessage> messages, int ratedIndex, IReadOnlyList<AgentFeedbackTurn> turns)
    {
        // Candidates may repeat here; AddAppearing removes duplicates and applies the cap.
        var found = new List<string>();
        // Shared character budget across all results; a result longer than what is left is skipped
        // whole, but smaller later ones may still fit.
        var scanned = MaxResultScanChars;
        // Walks from the rated message backwards, so newer results use the budget first and take
        // earlier places in the capped list.
        for (var i = Math.Min(ratedIndex, messages.Count - 1); i >= 0; i--)
        {
            foreach (var c in messages[i].ToolCalls ?? Enumerable.Empty<McpToolCallDisplay>())
            {
                var json = c.ResultJson;
                if (string.IsNullOrEmpty(json) || json.Length > scanned) continue;
                scanned -= json.Length;
                NamesInResult(json, found);
            }
        }

        // 대화 글의 「이름 <주소>」 머리말에서도 이름을 모은다. 주소는 싣지 않는다.
        foreach (var t in turns) HeaderNames(t.Text, found);

        // Names are kept only if they appear in the packed turn text, so a name seen only in a
        // tool result is never sent.
        return AddAppearing(new List<string>(), found, turns);
    }

    /// <summary>한 도구 결과에서 이름처럼 보이는 값을 뽑는다.</summary>
    internal static void NamesInResult(string resultJson, List<string> into)
    {
        try
        {
            // A malformed result only loses its names; the package is still built.
            using var doc = JsonDocument.Parse(resultJson);
            Walk(doc.RootElement, into, 0);
        }
        catch (JsonException)
        {
            // 세서(counts)와 같은 이유 — 이름만 못 읽는 것이지 답이 틀려진 것이 아니다.
            Log.Debug("[피드백묶음] 도구 결과 JSON 이 깨져 이름을 못 읽음 — 그 결과는 건너뛴다 len={Len}", resultJson.Length);
        }
    }

    private static void Walk(JsonElement e, List<string> into, int depth)
    {
        // Depth guard keeps deeply nested results from recursing without limit.
        if (depth > 8) return;
        if (e.ValueKind == JsonValueKind.Object)
        {
            // 주소가 함께 적힌 객체의 이름 — 「이름 <주소>」의 JSON 쪽과 같은 모양.
            var hasAddress = false;
            // First pass only decides whether a sibling address field holds an '@'; a plain "name"
            // key counts as a person name only then.
            foreach (var p in e.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String && AddressKeys.Contains(KeyOf(p.Name)))
                {
                    var v = p.Value.GetString() ?? string.Empty;
                    if (v.Contains('@')) { hasAddress = true; break; }
                }
            }
            foreach (var p in e.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String)
                {
                    var v = p.Value.GetString() ?? string.Empty;
                    var key = KeyOf(p.Name);
                    // Other string values are still scanned for "Name <address>" headers.
                    if (PersonNameKeys.Contains(key) || (hasAddress && key == "name")) into.Add(v);
                    else HeaderNames(v, into);
                }
                else Walk(p.Value, into, depth + 1);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in e.EnumerateArray())
            {
                if (x.ValueKind == JsonValueKind.String) HeaderNames(x.GetString(), into);
                else Walk(x, into, depth + 1);
            }
        }
    }

    /// <summary>
    /// Lets "display_name", "Display-Name" and "displayName" all match "displayname".
    /// </summary>
    private static string KeyOf(string name) => name.Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();

    /// <summary>
    /// The 100 ms timeout bounds matching on untrusted text; HeaderNames catches the timeout and
    /// skips that text.
    /// </summary>
    private static readonly Regex HeaderName = new(
        @"(?:""([^""<>@\n]{2,40})""|([^\s""<>@,;:()\[\]]{2,20}(?: [^\s""<>@,;:()\[\]]{1,20}){0,2}))\s*<[^<>@\s]+@[^<>\s]+>",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>「이름 <주소>」 머리말의 이름. 안 맞으면 per-input 정규식의 시간 초과를 흘려보내지 않고 건너뛴다.</summary>
    internal static void HeaderNames(string text, List<string> into)
    {
        // Cheap pre-check: a header needs both '<' and '@', so most text never reaches the regex.
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0 || text.IndexOf('@') < 0) return;
        try
        {
            foreach (Match m in HeaderName.Matches(text))
                into.Add((m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim());
        }
        catch (RegexMatchTimeoutException)
        {
            Log.Debug("[피드백묶음] 「이름 <주소>」 찾기 시간 초과 — 그 글은 건너뛴다 len={Len}", text.Length);
        }
    }

    /// <summary>
    /// 적어 준 이름(`docs/FEEDBACK_PROTOCOL.md` §3.1 단계 3)을 싣는다. 채운 사람이 본 글에 그 이름이
    /// 그대로 있어야 한다 — 없는 이름을 만드는 이의 답에 실으면 훈련 글이 사람이 주지 않은 사실로 물든다.
    /// 한도 안에서 앞에서부터.
    /// </summary>
    public static AgentFeedbackContext WithContactNames(
        AgentFeedbackContext context, IEnumerable<string> displayNames)
    {
        // 이미 한도에 찼으면 후보를 훑지 않는다.
        if (context.KnownNames.Count >= MaxKnownNames) return context;

        // Works on a copy, so the caller's context is not changed; a new record is returned only
        // when names were added.
        var took = AddAppearing(new List<string>(context.KnownNames), displayNames, context.Turns);
        if (took.Count != context.KnownNames.Count) return context with { KnownNames = took };
        return context;
    }

    /// <summary>
    /// 「이 흐름」에서 건네줄 이름(`docs/FEEDBACK_PROTOCOL.md` §3.1). 대화 턴의 글에 실제로 나타난 이름만,
    /// 겹치지 않게 한도까지 담는다.
    /// </summary>
    internal static List<string> AddAppearing(
        List<string> into, IEnumerable<string> candidates, IReadOnlyList<AgentFeedbackTurn> turns)
    {
        // Seeded with names already held, so case-only variants of existing names are skipped.
        var seen = new HashSet<string>(into, StringComparer.OrdinalIgnoreCase);
        foreach (var raw in candidates)
        {
            // Stops at the cap even when later candidates would match; earlier candidates win.
            if (into.Count >= MaxKnownNames) break;
            var name = raw?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length < 2 || name.Length > MaxNameLength)
                continue;
            // Anything with '@' is dropped so addresses never enter the name list.
            if (name.Contains('@')) continue;
            // A name counts as seen even if it then fails the turn check, so a later duplicate is
            // not checked again.
            if (!seen.Add(name)) continue;

            foreach (var t in turns)
                if (t.Text.Contains(name, StringComparison.OrdinalIgnoreCase)) { into.Add(name); break; }
        }
        return into;
    }

    /// <summary>개수를 담는 결과 모양과 그 건수가 든 필드(세기 3.3 — count가 비면 검색 지표가 0으로 잡힌다).</summary>
    internal static readonly string[] CountKeys = ["total_matched", "count", "total_scanned", "returned_count"];

    /// <summary>사람 이름이 드는 키(밑줄·하이픈을 빼고 소문자로).</summary>
    internal static readonly HashSet<string> PersonNameKeys = new(StringComparer.Ordinal)
    {
        "displayname", "fromname", "toname", "sendername", "recipientname", "contactname", "personname", "fullname",
    };

    /// <summary>메일 주소가 드는 키(밑줄·하이픈을 빼고 소문자로).</summary>
    internal static readonly HashSet<string> AddressKeys = new(StringComparer.Ordinal)
    {
        "email", "sender", "address", "emailaddress", "primaryemail", "from",
    };

    /// <summary>도구 결과 JSON 객체에 적힌 건수. 없거나 깨졌으면 null.</summary>
    internal static int? CountOf(string resultJson)
    {
        // Keys are tried in CountKeys order, and the first non-negative Int32 wins; e.g. with both
        // total_matched 40 and count 10 the result is 40.
        if (string.IsNullOrEmpty(resultJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(resultJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in CountKeys)
                if (doc.RootElement.TryGetProperty(key, out var n)
                    && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var v) && v >= 0)
                    return v;
        }
        catch (JsonException)
        {
            // 깨진 결과에서 건수를 못 읽어도 보고는 싣는다 — count를 빈칸으로 보낼 뿐이다.
            Log.Debug("[피드백묶음] 도구 결과 JSON 이 깨져 건수를 모름 — count 없이 싣는다 len={Len}", resultJson.Length);
        }
        return null;
    }
}
