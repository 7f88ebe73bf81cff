using System.Security.Cryptography;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>리딩펜 페이지가 보낸 메시지를 믿을지 판정한다 — 시작 고리, 사람 입력 창, 실행 고삐, 외부 링크.</summary>
public sealed class PageMessageTrust
{
    /// <summary>페이지가 받아들일 시작 고리는 최근 발급한 것 중 이만큼.</summary>
    private const int TokenWindow = 8;
    /// <summary>사람이 방금 일으킨 신호로 볼 호스트 쪽 시간 — 누를 때의 `input` 이어도 신호는 처리 시점에 도착하므로.</summary>
    public const double HumanWindowSeconds = 5.0;
    private const string OwnHost = "lanrera.invalid";
    private readonly List<string> _tokens = new();
    private readonly Dictionary<string, string> _handleByRun = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _runByHandle = new(StringComparer.Ordinal);
    private string? _lastDropKey;
    private DateTime _lastDropAt;
    private static int _clockUnknownNoted;

    /// <summary>사람이 시작을 누르기 직전에 낼 시작 고리 — 호스트가 페이지에 보낸 고리만 붙은 통신이 통과한다.</summary>
    public string IssueToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tokens.Add(token);
        // Only the last TokenWindow (8) tokens stay valid; the ninth issue evicts the oldest, so a
        // page still holding a token from eight issues ago is refused.
        if (_tokens.Count > TokenWindow)
            _tokens.RemoveAt(0);
        return token;
    }

    private bool AcceptsToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return false;
        foreach (var issued in _tokens)
        {
            // Ordinal comparison, so a token differing only in letter case is refused; issued
            // tokens are always lowercase hex.
            if (string.Equals(issued, token, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
    private static readonly HashSet<string> PageStateActions = new(StringComparer.Ordinal) { "setDetails", "setExpanded", "setFold" };

    private static readonly HashSet<string> LinkSchemes = new(StringComparer.OrdinalIgnoreCase) { "http", "https", "mailto", "tel" };

    // 사람 손끝(rpAction·rpAttachment·rpKey·rpChord·rpLink)만 사람 입력을 요구한다 — rpAction 중 페이지 상태 갈아끼움(setDetails·setExpanded·setFold)은 제외.
    public static bool NeedsHuman(string? type, string? action) => type switch
    {
        "rpAction" => action is null || !PageStateActions.Contains(action),
        "rpAttachment" or "rpKey" or "rpChord" or "rpLink" => true,
        _ => false,
    };

    /// <summary>사람이 방금까지 쓰던 창.</summary>
    /// <remarks>
    /// 창이 활성이 아니면 사람으로 보지 않는다. 입력 뒤 시간을 모르면 창 활성만 본다.
    /// </remarks>
    public static bool IsHumanRecent(double? secondsSinceInput, bool windowActive)
        => windowActive && (secondsSinceInput is not { } seconds || (seconds >= 0 && seconds <= HumanWindowSeconds));

    /// <summary>
    /// Token check runs first, so a message with a bad token is reported as DropToken even when it
    /// also lacks recent human input.
    /// </summary>
    public PageMessageVerdict Judge(string? type, string? action, string? token, double? secondsSinceInput, bool windowActive)
    {
        if (!AcceptsToken(token))
            return PageMessageVerdict.DropToken;
        if (NeedsHuman(type, action) && !IsHumanRecent(secondsSinceInput, windowActive))
            return PageMessageVerdict.DropNotHuman;
        return PageMessageVerdict.Accept;
    }

    /// <summary>
    /// 실행 번호에 맞는 고삐 — 한 번 발급하면 같은 값을 돌려준다. 빈 번호에는 빈 문자열.
    /// </summary>
    public string HandleForRun(string runId)
    {
        if (string.IsNullOrEmpty(runId))
            return string.Empty;
        if (_handleByRun.TryGetValue(runId, out var existing))
            return existing;
        // Handles are random rather than derived from the run id, so a page cannot compute the
        // handle of another run.
        var handle = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _handleByRun[runId] = handle;
        // The two maps are written together so every handle resolves back to exactly one run;
        // entries are never removed.
        _runByHandle[handle] = runId;
        return handle;
    }

    /// <summary>
    /// 고삐에 물린 실행 번호 — 발급하지 않은 고삐는 없음.
    /// </summary>
    public string? RunForHandle(string? handle) =>
        string.IsNullOrEmpty(handle) || !_runByHandle.TryGetValue(handle, out var runId) ? null : runId;

    /// <summary>페이지가 연 링크가 밖으로 열어도 되는 절대 주소인지 — 아니면 그 이유를 낸다.</summary>
    public static bool TryExternalLink(string? href, out Uri? target, out string reason)
    {
        target = null;
        // 8192 characters is the upper bound; longer or blank input fails before any URI parsing.
        if (string.IsNullOrWhiteSpace(href) || href.Length > 8192)
        {
            reason = "empty_or_long";
            return false;
        }
        if (!Uri.TryCreate(href, UriKind.Absolute, out var uri))
        {
            reason = "not_absolute";
            return false;
        }
        if (!LinkSchemes.Contains(uri.Scheme))
        {
            reason = "scheme";
            return false;
        }
        // Links back to the page's own host are refused so the reading page cannot reopen itself
        // outside the embedded view.
        if (string.Equals(uri.Host, OwnHost, StringComparison.OrdinalIgnoreCase))
        {
            reason = "own_host";
            return false;
        }
        // Only http and https are checked for user info; mailto and tel keep their user part, e.g.
        // mailto:a@b carries "a" there.
        if (uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase) && uri.UserInfo.Length > 0)
        {
            reason = "userinfo";
            return false;
        }
        target = uri;
        reason = "ok";
        return true;
    }

    /// <summary>새 창 요청의 대상 — 활성 호스트에서 온 안전한 외부 링크만, 아니면 없음.</summary>
    public static Uri? NewWindowTarget(string? uri, bool fromActiveHost)
    {
        if (!fromActiveHost)
        {
            // Only the length is logged, never the URI itself, so page-supplied text stays out of
            // the log.
            Log.Information("[리딩펜/새창] 열지 않음 이유=inactive_host 길이={Len}", uri?.Length ?? 0);
            return null;
        }
        if (!TryExternalLink(uri, out var target, out var reason))
        {
            Log.Warning("[리딩펜/새창] 열지 않음 이유={Reason} 길이={Len}", reason, uri?.Length ?? 0);
            return null;
        }
        return target;
    }

    // 같은 판정·종류가 5초 안에 되풀이되면 한 번만 남긴다.
    public void ReportDropped(PageMessageVerdict verdict, string? type, string? action, double? secondsSinceInput, bool windowActive)
    {
        // Names are passed through KnownName so unrecognised page strings appear only in shape,
        // both in the key and in the log.
        var key = $"{verdict}|{KnownName(type)}|{KnownName(action)}";
        var now = DateTime.UtcNow;
        // Only the single most recent key is remembered; alternating between two kinds of drop
        // logs every one of them.
        if (key == _lastDropKey && (now - _lastDropAt).TotalSeconds < 5.0)
            return;
        _lastDropKey = key;
        _lastDropAt = now;
        Log.Warning(
            "[리딩펜/신뢰] 페이지 메시지 버림 판정={Verdict} type={Type} action={Action} 입력뒤초={Secs} 창활성={Active}",
            verdict, KnownName(type), KnownName(action),
            secondsSinceInput?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "모름",
            windowActive);
    }

    /// <summary>
    /// 이 OS 에서 사용자 입력 시각을 모른다는 사실 — 프로세스당 한 번만 남긴다.
    /// </summary>
    public static void NoteClockUnknown()
    {
        // Exchange sets the flag atomically, so concurrent callers still produce only one log line
        // per process.
        if (Interlocked.Exchange(ref _clockUnknownNoted, 1) == 0)
            Log.Information("[리딩펜/신뢰] 이 OS 에서는 사용자 입력 시각을 모른다 — 사람 동작 판정은 페이지 도장(isTrusted)과 창 활성까지만 본다 · 프로세스당 1회");
    }

    /// <summary>
    /// 기록에 그대로 남길 이름 — 알려진 이름만 그대로, 나머지는 모양만 남긴다.
    /// </summary>
    private static string KnownName(string? name) =>
        name is null ? "-" : LoggedNames.Contains(name) ? name : LogPrivacy.Shape(name);

    private static readonly HashSet<string> LoggedNames = new(StringComparer.Ordinal)
    {
        "rpAction", "rpAttachment", "rpKey", "rpChord", "rpLink", "rpPaneFocus",
        "rpHeight", "rpApplied", "rpStripDone", "rpTip", "tourRects",
        "reply", "replyAll", "forward", "open", "save", "approve", "reject", "rejectStart",
        "rejectReason", "requestSummary", "retrySummary", "unsubscribe", "toggleFlag", "selectCard",
        "setDetails", "setExpanded", "setFold",
    };
}
