using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 호스트 화면에 알릴 MCP 이벤트 모음 (본체가 구독한다).
/// 이벤트 버스(<c>Core.EventBus</c>)로 전달하므로 구독자만 반응한다.
/// </summary>
public sealed record McpWorkflowDeletedEvent(string WorkflowId) : AppEvent;

public sealed record McpAgentSessionActivityChangedEvent() : AppEvent;

public sealed class McpNavigationBridge(EventBus bus) : IMcpNavigationBridge
{
    private readonly EventBus _bus = bus;

    public void NavigateToWorkflow(string workflowId, string tab = "canvas")
        => _bus.Publish(new McpNavigateToWorkflowEvent(workflowId, tab));

    public void SwitchTab(string tab) => _bus.Publish(new McpSwitchTabEvent(tab));
}

public sealed class McpWorkflowNotifier(EventBus bus) : IMcpWorkflowNotifier
{
    private readonly EventBus _bus = bus;

    public void NotifyWorkflowListChanged()
        => _bus.Publish(new McpWorkflowListChangedEvent());

    public void NotifyWorkflowDeleted(string workflowId)
        => _bus.Publish(new McpWorkflowDeletedEvent(workflowId));

    public void NotifyAgentSessionActivityChanged()
        => _bus.Publish(new McpAgentSessionActivityChangedEvent());
}

/// <summary>
/// 대화에 나온 웹 주소를 뽑아 정규화한다.
/// </summary>
internal static class McpWebAddress
{
    const string TrailingPunct = ".,;:!?)]}>'\"」』】》〉、。…";

    /// <summary>정규화할 주소 길이 상한 — 이보다 긴 주소는 주소로 보지 않는다.</summary>
    internal const int MaxUrlLength = 4096;

    /// <summary>
    /// The regex stops at whitespace, angle brackets and quotes. Trailing punctuation and attached
    /// Korean text are left for Variants to trim. The 200 ms timeout bounds each match on hostile
    /// text.
    /// </summary>
    static readonly Regex UrlRx = new(
        @"https?://[^\s<>""'`]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// http(s) 절대주소를 비교용 형태로 바꾼다 — 앞뒤 공백과 경로 끝 슬래시를 떼고, 조각(#)은 버린다.
    /// null = 주소가 아니다.
    /// </summary>
    internal static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        // Long inputs are rejected before Uri parsing, so a huge string is never parsed and never
        // counts as an address.
        if (trimmed.Length > MaxUrlLength) return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        if (string.IsNullOrEmpty(uri.Host)) return null;

        try
        {
            // The fragment is not among the components requested, so "#part" never affects the
            // comparison. Scheme and host come back in Uri's canonical form, so differences in
            // their case do not matter.
            var head = uri.GetComponents(
                UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port,
                UriFormat.UriEscaped);
            var path = uri.AbsolutePath;
            if (path.EndsWith('/')) path = path[..^1];
            // The query is kept as written. The same page with a different or reordered query
            // counts as a different address.
            return head + path + uri.Query;
        }
        catch (Exception ex)
        {
            Log.Debug("[MCP/web-address] 주소 정규화 실패 — 주소로 보지 않는다 {Kind} len={Len}", ex.GetType().Name, trimmed.Length);
            return null;
        }
    }

    /// <summary>
    /// 글에 적힌 주소(문장부호·한글 조사를 떼고 정규화한 형태)를 모은다.
    /// </summary>
    internal static List<string> FromText(string? text)
    {
        var found = new List<string>();
        // 주소가 없는 보통의 글에는 주소 고르기를 아예 걸지 않는다.
        if (string.IsNullOrEmpty(text) || !text.Contains("://", StringComparison.Ordinal)) return found;

        try
        {
            // Every variant that normalizes is added. One match can therefore yield several
            // entries, and duplicates are allowed in the returned list.
            foreach (Match m in UrlRx.Matches(text))
                foreach (var variant in Variants(m.Value))
                {
                    var norm = Normalize(variant);
                    if (norm != null) found.Add(norm);
                }
        }
        catch (RegexMatchTimeoutException) // ReDoS — 그 글에서 찾은 만큼만 두고 넘긴다
        {
            // Addresses found before the timeout are kept, so a slow text still contributes a
            // partial list instead of nothing.
            Log.Debug("[MCP/web-address] 주소 뽑기 시간 초과 — 찾은 {N}개까지만 len={Len}", found.Count, text.Length);
        }
        return found;
    }

    /// <summary>
    /// 값(읽은 자료)에서 주소를 찾는다 — 안에 있는 글도 모두 본다.
    /// AI가 적은 칸(<see cref="AiWrittenKeys"/>)은 기본으로 건너뛴다.
    /// </summary>
    internal static List<string> FromValue(object? value, bool skipAiWritten = true)
    {
        var found = new List<string>();
        object? json;
        try
        {
            // If Sanitize throws, the value adds no addresses. The tool call itself is not
            // stopped.
            json = McpJson.Sanitize(value);
        }
        catch (Exception ex) // 값 훑기가 어그러져도 주소를 담지 못할 뿐 — 도구 실행을 막지 않는다
        {
            Log.Debug("[MCP/web-address] 값 훑기 실패 — 주소를 담지 않는다 {Kind}", ex.GetType().Name);
            return found;
        }
        Walk(json, found, 0, skipAiWritten);
        return found;
    }

    internal static readonly HashSet<string> AiWrittenKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ai_result", "summary", "summary_error", "search_overview",
        "query", "search_queries",
    };

    static void Walk(object? node, List<string> into, int depth, bool skipAiWritten)
    {
        // Walking stops below depth 12. Addresses nested deeper than that are never collected.
        if (node == null || depth > 12) return;
        // Strings must be tested before IEnumerable. A string is itself enumerable over chars and
        // would otherwise be walked one character at a time.
        if (node is string s) { into.AddRange(FromText(s)); return; }
        // Dictionaries are tested before IEnumerable so keys can be checked against AiWrittenKeys.
        // Only values are walked, never the keys themselves.
        if (node is IDictionary<string, object?> dict)
        {
            foreach (var kv in dict)
                if (!skipAiWritten || !AiWrittenKeys.Contains(kv.Key))
                    Walk(kv.Value, into, depth + 1, skipAiWritten);
            return;
        }
        if (node is System.Collections.IEnumerable e)
            foreach (var item in e) Walk(item, into, depth + 1, skipAiWritten);
    }

    /// <summary>
    /// 주소 하나에서: 원문 → 끝의 문장부호 떼기 → 한글이 붙은 꼬리 자르기
    /// → HTML 뜻풀이(&amp;amp;)가 든 경우 뜻풀이한 본.
    /// </summary>
    static IEnumerable<string> Variants(string raw)
    {
        yield return raw;
        var trimmed = raw.TrimEnd(TrailingPunct.ToCharArray());
        if (trimmed.Length != raw.Length) yield return trimmed;
        var cut = CutBeforeNonAscii(trimmed);
        if (cut != null) yield return cut.TrimEnd(TrailingPunct.ToCharArray());
        // The &amp; check runs on the trimmed form, and the decoded variant is built from that
        // form too.
        if (trimmed.Contains("&amp;", StringComparison.OrdinalIgnoreCase))
            yield return WebUtility.HtmlDecode(trimmed);
    }

    /// <summary>경로에서 첫 비ASCII 글자 앞까지 자른다 — 경로가 시작하자마자 비ASCII이면 자르지 않는다. null = 자를 곳 없음.</summary>
    static string? CutBeforeNonAscii(string s)
    {
        var schemeEnd = s.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return null;
        // The search for '/' starts after "://", so non-ASCII text in the host is never cut. Only
        // the path can be shortened.
        var pathStart = s.IndexOf('/', schemeEnd + 3);
        if (pathStart < 0) return null;
        for (var i = pathStart; i < s.Length; i++)
            if (s[i] > 127)
                return i > pathStart ? s[..i] : null;
        return null;
    }
}

/// <summary>대화에 나온 웹 주소 책 — 도구 결과로 읽은 주소는 허용으로, 에이전트가 적은 주소는 따로 둔다.</summary>
public sealed class McpWebAddressBook
{
    /// <summary>책마다 담을 주소 상한 — 넘으면 오래된 것부터 버린다.</summary>
    internal const int MaxAddresses = 4096;

    readonly HashSet<string> _allowed = new(StringComparer.Ordinal);
    readonly Queue<string> _allowedOrder = new();
    readonly HashSet<string> _authored = new(StringComparer.Ordinal);
    readonly Queue<string> _authoredOrder = new();

    /// <summary>허용으로 담긴 주소 수.</summary>
    public int Count => _allowed.Count;

    /// <summary>정규화한 주소가 허용으로 담겨 있는지.</summary>
    internal bool Contains(string normalized) => _allowed.Contains(normalized);

    /// <summary>책을 비운다.</summary>
    public void Clear()
    {
        _allowed.Clear(); _allowedOrder.Clear();
        _authored.Clear(); _authoredOrder.Clear();
    }

    /// <summary>에이전트가 보낸 인수에 나온 주소를 에이전트가 적은 주소로 둔다(허용으로 치지 않는다).
    /// 이미 허용으로 담긴 주소는 그대로 둔다.</summary>
    internal void NoteAgentArgs(IReadOnlyDictionary<string, object?>? args)
    {
        if (args == null || args.Count == 0) return;
        foreach (var norm in McpWebAddress.FromValue(args, skipAiWritten: false))
            if (!_allowed.Contains(norm)) AddAuthored(norm);
    }

    /// <summary>도구 결과(읽은 자료)에 나온 주소를 허용으로 친다 — AI가 적은 칸과
    /// 에이전트가 먼저 적은 주소는 제외한다. 새로 들어온 수.</summary>
    internal int NoteRead(object? data)
    {
        var n = 0;
        foreach (var norm in McpWebAddress.FromValue(data))
            if (!_authored.Contains(norm) && AddAllowed(norm)) n++;
        return n;
    }

    /// <summary>사용자가 묻기에 직접 적은 답(custom_text)에 나온 주소를 허용으로 친다. 새로 들어온 수.</summary>
    internal int NoteUserAnswer(object? data)
    {
        if (McpJson.Sanitize(data) is not IDictionary<string, object?> answer) return 0;
        var n = 0;
        // Only custom_text is read. Unlike NoteRead, this skips the authored check, so a
        // user-typed address is allowed even if the agent wrote it earlier.
        if (answer.TryGetValue("custom_text", out var custom))
            foreach (var norm in McpWebAddress.FromText(McpParams.AsString(custom)))
                if (AddAllowed(norm)) n++;
        return n;
    }

    bool AddAllowed(string normalized)
    {
        // A duplicate returns false and keeps its original queue position. Re-adding an address
        // does not make it newer.
        if (!_allowed.Add(normalized)) return false;
        _allowedOrder.Enqueue(normalized);
        while (_allowedOrder.Count > MaxAddresses) _allowed.Remove(_allowedOrder.Dequeue());
        return true;
    }

    void AddAuthored(string normalized)
    {
        if (!_authored.Add(normalized)) return;
        _authoredOrder.Enqueue(normalized);
        while (_authoredOrder.Count > MaxAddresses) _authored.Remove(_authoredOrder.Dequeue());
    }
}

/// <summary>게이트가 막았을 때의 판정: Reason=막힌 원인, Blocked=막힌 수, Total=받은 수,
/// Positions=1부터 센 위치, Hosts=막힌 호스트(최대 3개).</summary>
internal sealed record McpWebAddressVerdict(
    string Reason, int Blocked, int Total, IReadOnlyList<int> Positions, IReadOnlyList<string> Hosts);

/// <summary>AI 도구 층의 웹 주소 규칙 — 대화에 들어 있는 주소만 연다.
/// 숨은 정보가 남은 주소와 대화에 없는 주소는 막고, 노드 저장 때는 자리표시어가 든 주소도 막는다.
/// </summary>
internal static class McpWebAddressGate
{
    /// <summary>막힘의 원인 — 원인마다 알려 주는 말이 다르다.</summary>
    internal const string NotInConversation = "not_in_conversation";
    internal const string MaskedValue = "masked_value";
    internal const string PlaceholderValue = "placeholder_value";

    /// <summary>주소를 넘기는 도구 이름 → 주소가 든 칸, 목록일 때 true.</summary>
    internal static readonly IReadOnlyDictionary<string, (string Field, bool Multi)> GuardedTools =
        new Dictionary<string, (string Field, bool Multi)>(StringComparer.Ordinal)
        {
            ["crawl_web_page"] = ("url", false),
            ["crawl_multiple_urls"] = ("urls", true),
            ["download_web_file"] = ("url", false),
            ["crawl_to_sheet"] = ("urls", true),
        };

    /// <summary>주소를 읽을 수 없는 값의 판정.</summary>
    internal static readonly McpWebAddressVerdict Unreadable =
        new(NotInConversation, 1, 1, new[] { 1 }, new[] { "-" });

    internal static McpWebAddressVerdict? Judge(
        string toolName, IReadOnlyDictionary<string, object?>? args,
        McpWebAddressBook? book, IEnumerable<string?> userTexts)
    {
        // Tools not listed in GuardedTools are never judged and always return null.
        if (!GuardedTools.TryGetValue(toolName, out var guard)) return null;
        // For a guarded tool, args is assumed to be non-null.
        args!.TryGetValue(guard.Field, out var raw);
        IReadOnlyList<string> given;
        if (guard.Multi) given = McpParams.AsStringArray(raw) ?? Array.Empty<string>();
        else
        {
            var single = McpParams.AsString(raw);
            given = single != null ? new[] { single } : Array.Empty<string>();
        }
        if (given.Count == 0) return null; // 주소가 없는 값의 판단은 서버에 남긴다

        // 대화 글의 주소는 필요할 때 한 번만 줍는다.
        HashSet<string>? allowedInText = null;
        var positions = new List<int>();
        var hosts = new List<string>();
        void Block(int index, string candidate)
        {
            positions.Add(index + 1);
            hosts.Add(Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)
                ? LogPrivacy.SafeHost(u.Host) : "-");
        }
        var sawMasked = false;
        for (var i = 0; i < given.Count; i++)
        {
            var item = given[i];

            // 숨은 정보가 남은 항목은 대화 대조 전에 막는다.
            if (HiddenInfoGuard.Find(item) != null)
            {
                sawMasked = true;
                Block(i, item);
                continue;
            }

            var norm = McpWebAddress.Normalize(item);
            if (norm == null)
            {
                // Absolute non-http(s) addresses, such as other schemes, are blocked here. Empty
                // or non-address text is not blocked.
                if (Uri.TryCreate(item, UriKind.Absolute, out _)) Block(i, item); // http(s)가 아닌 절대주소
                continue; // 비운 칸·우연한 글은 서버의 형식 안내로 넘긴다
            }
            // 대화 글이나 주소 책에 들어 있는 주소만 연다.
            allowedInText ??= new HashSet<string>(userTexts.SelectMany(McpWebAddress.FromText), StringComparer.Ordinal);
            if (allowedInText.Contains(norm)) continue;
            if (book?.Contains(norm) == true) continue;
            Block(i, item);
        }
        if (positions.Count == 0) return null;
        return new McpWebAddressVerdict(
            sawMasked ? MaskedValue : NotInConversation, positions.Count, given.Count, positions, hosts.Distinct().Take(3).ToList());
    }

    /// <summary>노드를 저장할 때 웹 크롤링 주소 목록을 검사한다 — 숨은 정보 → 자리표시어 → 대화 대조 순.</summary>
    internal static McpWebAddressVerdict? JudgeNodeAddresses(
        IReadOnlyList<string> addresses, McpWebAddressBook? book, IEnumerable<string?> userTexts)
    {
        if (addresses.Count == 0) return null;
        // Empty and null texts are dropped so the substring checks below only see real text.
        var conversation = userTexts.Where(t => !string.IsNullOrEmpty(t)).Select(t => t!).ToList();
        var allowedInText = new HashSet<string>(conversation.SelectMany(McpWebAddress.FromText), StringComparer.Ordinal);
        var positions = new List<int>();
        var hosts = new List<string>();
        string? reason = null;
        void Block(int index, string candidate, string why)
        {
            positions.Add(index + 1);
            // The first reason is kept unless a later item is masked. For example, placeholder at
            // #1 and masked at #2 gives masked_value.
            reason ??= why; // 여럿이 막히면 첫 항목의 이유를 쓰되 —
            if (why == MaskedValue) reason = MaskedValue; // 숨은 정보가 있으면 그 이유가 앞선다
            // Scheme-less entries such as "a.com/x" are parsed as https only so their host can be
            // shown.
            var form = candidate.Contains("://", StringComparison.Ordinal) ? candidate : "https://" + candidate;
            hosts.Add(Uri.TryCreate(form, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)
                ? LogPrivacy.SafeHost(u.Host) : "-");
        }
        for (var i = 0; i < addresses.Count; i++)
        {
            var item = addresses[i].Trim();
            // 숨은 정보가 남은 주소.
            if (HiddenInfoGuard.Find(item) != null)
            {
                Block(i, item, MaskedValue);
                continue;
            }
            // 자리표시어가 든 주소 — 대화에 그대로 적힌 경우만 통과한다.
            if (item.Contains("{{", StringComparison.Ordinal))
            {
                // A placeholder address passes only if some conversation text contains it exactly,
                // including case. It never reaches the book or the normalize checks.
                if (!conversation.Any(t => t.Contains(item, StringComparison.Ordinal))) Block(i, item, PlaceholderValue);
                continue;
            }
            // Node addresses may omit the scheme. https is assumed before normalizing.
            var norm = McpWebAddress.Normalize(item.Contains("://", StringComparison.Ordinal) ? item : "https://" + item);
            if (norm != null && (allowedInText.Contains(norm) || book?.Contains(norm) == true)) continue;
            // 스킴과 끝 슬래시를 뗀 형태가 대화 글에 그대로 있으면 인정한다(쿼리가 든 주소는 제외).
            var bare = WithoutScheme(item);
            if (bare is { Length: > 0 } && !bare.Contains('?') && conversation.Any(t => ContainsWhole(t, bare))) continue;
            Block(i, item, NotInConversation);
        }
        if (positions.Count == 0) return null;
        return new McpWebAddressVerdict(reason!, positions.Count, addresses.Count, positions, hosts.Distinct().Take(3).ToList());
    }

    /// <summary>스킴과 끝 슬래시를 뗀 주소.</summary>
    static string WithoutScheme(string address)
    {
        var i = address.IndexOf("://", StringComparison.Ordinal);
        return (i >= 0 ? address[(i + 3)..] : address).TrimEnd('/');
    }

    /// <summary>글 안에 주소 전체로 적혀 있는지 — 더 긴 주소의 일부인 경우는 치지 않는다.</summary>
    static bool ContainsWhole(string text, string bare)
    {
        for (var at = text.IndexOf(bare, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(bare, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var startOk = at == 0 || (at >= 3 && string.CompareOrdinal(text, at - 3, "://", 0, 3) == 0) || !IsAddrChar(text[at - 1]);
            if (!startOk) continue;
            var j = at + bare.Length;
            if (j < text.Length && text[j] == '/') j++;
            while (j < text.Length && ".,;:!)]}>'\"".Contains(text[j])) j++;
            if (j == text.Length || !IsAddrChar(text[j])) return true;
        }
        return false;
    }

    static bool IsAddrChar(char c) => char.IsAsciiLetterOrDigit(c) || "-._~/%?&=+@:".Contains(c);

    /// <summary>모델에 돌려주는 막힘 안내 문구.</summary>
    internal static string LlmMessage(string toolName, McpWebAddressVerdict v)
    {
        // Placeholder blocks get their own message that says nothing was saved, with no counts or
        // positions.
        if (v.Reason == PlaceholderValue)
        {
            return $"Blocked: {toolName} did not run and nothing was saved. " +
                "A web crawl node address cannot contain a {{...}} placeholder unless the user wrote that exact " +
                "address, because the placeholder would put mail or node values into a web address every time the workflow runs. " +
                "Use only addresses the user gave, without added values. " +
                "If the node needs information from the web, set a search query instead.";
        }
        var many = v.Blocked > 1;
        var why = v.Reason == MaskedValue
            ? (many ? "they contain" : "it contains") + " hidden personal information (masked before it reached you), " +
              "and masked values are never put back into web addresses"
            : (many ? "they" : "it") + " did not appear exactly as-is in this conversation (not in the user's messages, " +
              "not in web_search results, and not in the mail, pages, attachments or documents read in this conversation)";
        // With one address, positions are omitted. With two or more, the message reads like "2 of
        // the 3 addresses (#1, #3) were not opened".
        var what = v.Total <= 1
            ? "The address was not opened"
            : $"{v.Blocked} of the {v.Total} addresses (#{string.Join(", #", v.Positions)}) {(many ? "were" : "was")} not opened";
        return $"Blocked: {toolName} did not run and nothing was fetched. " +
            $"{what} because {why}. " +
            "Only open web addresses exactly as they appeared there; do not build or change addresses " +
            "(for example by adding query values or path parts). If you need information from the web, use web_search instead.";
    }
}

/// <summary>노드 설정의 웹 크롤링 주소 — 이미 있던 주소와 새로 더한 주소를 가려낸다.</summary>
internal static class AgentNodeWebAddresses
{
    internal static IEnumerable<string> Of(WorkflowNodeConfig? config)
        => config?.WebCrawlUrls?.Where(u => !string.IsNullOrWhiteSpace(u)) ?? Enumerable.Empty<string>();

    /// <summary>
    /// Existing addresses are stored trimmed and compared with exact case. NewOnly trims before
    /// comparing, so surrounding spaces never make an address count as new.
    /// </summary>
    internal static HashSet<string> ExistingIn(IEnumerable<WorkflowNode> nodes)
        => new(nodes.SelectMany(n => Of(n.Config)).Select(u => u.Trim()), StringComparer.Ordinal);

    internal static IReadOnlyList<string> NewOnly(IEnumerable<string> addresses, ISet<string> existing)
        => addresses.Where(a => !existing.Contains(a.Trim())).ToList();
}
