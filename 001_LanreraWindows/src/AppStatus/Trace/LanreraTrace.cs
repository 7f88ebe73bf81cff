using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// trace/span 계측의 진입점.
///
/// <para>프로세스=trace, 기능 1회=root span, 하위 경계=child span.
/// 외부 호출에는 W3C <c>traceparent</c> 값을 싣고, 수신 측은 받은 문맥을 <see cref="Continue"/> 로 이어받는다.</para></summary>
public static class LanreraTrace {
    /// <summary>
    /// 닫히지 않은 root 목록의 상한 — 넘으면 가장 오래된 root 부터 목록에서만 뺀다.
    /// <see cref="OpenRoots"/>(읽기 경로)는 지우지 않고 읽기 시점에 닫힌 항목만 거른다.</summary>
    internal const int MaxOpenRoots = 512;
    private static readonly AsyncLocal<TraceScope?> CurrentScope = new();

    /// <summary>닫히지 않은 local root 목록 — span_id 키.</summary>
    private static readonly ConcurrentDictionary<string, TraceScope> OpenRootSet = new(StringComparer.Ordinal);

    private static readonly Regex TraceParentRx =
        new("^00-([0-9a-f]{32})-([0-9a-f]{16})-[0-9a-f]{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static TraceScope? Current => CurrentScope.Value;

    /// <summary>주입용 현재 문맥. 활성 scope가 없으면 null.
    /// 값은 <see cref="HeaderValue"/>와 같은 형식.</summary>
    public static string? TraceParent {
        get {
            var s = Current;
            return s == null ? null : HeaderValue(s);
        }
    }

    /// <summary>span 종료 통지 — trace 버퍼(<see cref="TraceSpanBuffer"/>)가 구독한다.</summary>
    public static event Action<TraceSpanRecord>? SpanEnded;

    /// <summary>새 span을 연다. 유효한 <paramref name="traceId"/>가 오면 그 trace를, 아니면 바깥 scope의 trace를 잇고,
    /// 그것도 없으면 새 trace를 만든다.</summary>
    public static TraceScope Begin(string name, string? traceId = null) {
        var outer = CurrentScope.Value;
        // A traceId is accepted only if it is exactly 32 hex characters; anything else falls back
        // to the outer trace or a fresh one. Upper-case hex is kept as given here, unlike
        // Continue.
        var tid = traceId is { Length: 32 } && IsHex(traceId)
            ? traceId
            : outer?.TraceId ?? NewTraceId();
        var shareTrace = tid == outer?.TraceId;
        var parentSpan = shareTrace ? outer?.SpanId : null;
        // A scope counts as a local root when it has no parent in the same trace or when its outer
        // scope has already ended. Such scopes are tracked in OpenRootSet.
        var isLocalRoot = parentSpan == null || outer!.IsEnded;
        var scope = new TraceScope(tid, NewSpanId(), parentSpan, name, outer, isLocalRoot);
        CurrentScope.Value = scope;
        if (isLocalRoot) TrackOpenRoot(scope);
        return scope;
    }

    /// <summary>외부 메시지·HTTP 문맥을 받아 trace를 이어받는 root span. 활성 scope와 무관하게
    /// 받은 <paramref name="traceId"/>를 그대로 잇는다. <paramref name="parentSpanId"/> 형식이 맞지 않으면
    /// 부모 없는 root 로 시작한다(trace_id만 이어짐).</summary>
    public static TraceScope Continue(string name, string traceId, string? parentSpanId) {
        if (traceId is not { Length: 32 } || !IsHex(traceId)) {
            // 형식이 맞지 않으면 수신했다고 읽지 않고 새 trace를 만든다.
            return Begin(name);
        }
        var normalizedParent = parentSpanId is { Length: 16 } && IsHex(parentSpanId)
            ? parentSpanId
            : null;
        // The received ids are lower-cased so they match the lower-case ids that NewTraceId and
        // NewSpanId produce.
        var scope = new TraceScope(
            traceId.ToLowerInvariant(), NewSpanId(), normalizedParent?.ToLowerInvariant(), name,
            CurrentScope.Value, isLocalRoot: true);
        CurrentScope.Value = scope;
        TrackOpenRoot(scope);
        return scope;
    }

    /// <summary>현재 활성 span부터 local root까지(최대 32개)의 열린 span에 사용자 대기 계정을 건다.</summary>
    public static UserWaitScope BeginUserWait() {
        try {
            var chain = new List<TraceScope>();
            var scope = CurrentScope.Value;
            // The walk stops at the first ended scope, at a local root, or after 32 scopes, so a
            // long or cyclic chain stays bounded.
            while (scope is { IsEnded: false } && chain.Count < 32) {
                chain.Add(scope);
                if (scope.IsLocalRoot) break;
                scope = scope.Outer;
            }
            // One timestamp is shared by every span in the chain, so they all enter the wait at
            // the same instant.
            var generationAtNow = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (var span in chain) span.EnterUserWait(generationAtNow);
            return new UserWaitScope(chain);
        } catch {
            return new UserWaitScope(Array.Empty<TraceScope>());
        }
    }

    /// <summary>아직 닫히지 않은 root 목록 — 시작 오래된 순.<br />
    /// 닫힌 항목은 읽기 시점에 거른다.</summary>
    public static IReadOnlyList<TraceScope> OpenRoots() {
        try {
            return OpenRootSet.Values
                .Where(s => !s.IsEnded)
                .OrderBy(s => s.StartedUtc)
                .ToList();
        } catch { return Array.Empty<TraceScope>(); }
    }
    internal static void ForgetOpenRoots() {
        try { OpenRootSet.Clear(); } catch { /* 목록만 비운다 */ }
    }

    /// <summary>이 프로세스의 trace 결선(진입점이 한 번 부른다).<br />
    /// ① 로그 꼬리표 — 로그가 trace_id/span_id 를 읽을 수 있도록 프로바이더를 결선한다 /
    /// ② 종료 전송 — <see cref="TraceSpanBuffer"/>의 송신 대상과 열린 root 출처를 꽂고 span 종료를 구독한다.</summary>
    public static void Install() {
        // The enricher is set on every call; only the subscription and defaults below are guarded
        // to run once.
        ViewModels.TraceLogEnricher.Current = () => {
            var s = CurrentScope.Value;
            return s == null ? null : ((string TraceId, string SpanId)?)(s.TraceId, s.SpanId);
        };
        // Exchange makes the install step run once even if two threads call Install together.
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;   // 설치는 1회 — 진입점 재호출이 이벤트 구독을 겹치지 않게
        // A Forward or source that is already set is kept, so a host's earlier injection wins.
        if (TraceSpanBuffer.Shared.Forward == null)
            TraceSpanBuffer.Shared.Forward = AppErrorSender.EnqueueSpans;
        if (TraceSpanBuffer.Shared.OpenRootsSource == null)
            TraceSpanBuffer.Shared.OpenRootsSource = OpenRoots;
        SpanEnded += TraceSpanBuffer.Shared.OnSpanEnded;
    }

    private static int _installed;

    /// <summary>16바이트 난수의 소문자 hex(32자) trace_id.</summary>
    public static string NewTraceId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>8바이트 난수의 소문자 hex(16자) span_id.</summary>
    public static string NewSpanId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>scope의 현재 문맥을 `traceparent` 값으로 인코딩한다(버전 00·샘플 비트 01 고정).</summary>
    public static string HeaderValue(TraceScope scope) => $"00-{scope.TraceId}-{scope.SpanId}-01";

    /// <summary>`traceparent` 값을 해석한다 — <c>00-{trace32}-{span16}-{flags2}</c>. 실패(null/공백/형식 불일치)면 두 값을 빈 문자열로 돌려준다.</summary>
    public static bool TryParseTraceParent(string? header, out string traceId, out string spanId) {
        traceId = spanId = string.Empty;
        if (string.IsNullOrWhiteSpace(header)) return false;
        // Input is trimmed and lower-cased first, so upper-case hex is accepted. Flags are checked
        // for format only.
        var match = TraceParentRx.Match(header.Trim().ToLowerInvariant());
        if (!match.Success) return false;
        traceId = match.Groups[1].Value;
        spanId = match.Groups[2].Value;
        return true;
    }

    private static bool IsHex(string s) {
        foreach (var ch in s) {
            if (!Uri.IsHexDigit(ch)) return false;
        }
        return true;
    }

    internal static void Restore(TraceScope ending, TraceScope? outer) {
        // Current is reset only if it is still the ending scope, so closing out of order does not
        // overwrite a newer scope.
        if (ReferenceEquals(CurrentScope.Value, ending)) CurrentScope.Value = outer;
        if (ending.IsLocalRoot) OpenRootSet.TryRemove(ending.SpanId, out _);
    }

    private static void TrackOpenRoot(TraceScope scope) {
        try {
            // 상한을 넘으면 가장 오래된 root 부터 목록에서만 뺀다 — span 자체의 종료 처리는 그대로 이어진다.
            OpenRootSet[scope.SpanId] = scope;
            // For example, at 515 entries the 3 oldest by StartedUtc are removed, leaving 512.
            if (OpenRootSet.Count <= MaxOpenRoots) return;
            foreach (var oldest in OpenRootSet.Values.OrderBy(s => s.StartedUtc).Take(OpenRootSet.Count - MaxOpenRoots).ToList())
                OpenRootSet.TryRemove(oldest.SpanId, out _);
        } catch { /* 목록 관리 실패는 본선으로 새지 않는다 */ }
    }

    internal static void NotifyEnded(TraceSpanRecord record) {
        var handlers = SpanEnded;
        if (handlers == null) return;
        // Handlers are called one at a time so that one throwing subscriber does not skip the
        // rest.
        foreach (Action<TraceSpanRecord> h in handlers.GetInvocationList()) {
            try { h(record); } catch { /* 구독자의 예외는 본선으로 새지 않는다 */ }
        }
    }
}
