using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// **진입점 unhandled 예외 폭주 가드** — 같은 진입점·시그니처의 예외가 짧은 시간에 몰리면
/// 초과분은 **입력을 버리고**, 억제된 건수는 시그니처별 요약으로 넘긴다
/// (예외 전수 보존보다 앱 살리기 + 신호 보존이 우선).
///
/// **시간 축 단일**: 윈도우 판정은 주입된 `now` 위에서만 — 실시계는 `Admit`에만 산다.
/// **스레드 안전**: `Shared`가 모든 진입점에서 동시에 쓰인다 — 모든 상태 변경은 `_gate` 단일 락.
/// **메모리 상한**: 관측 신호가 따라 커지지 않도록 시그니처 키 수에 상한
/// (`MaxTrackedSignatures`, 초과 시 오래 조용한 키부터 제거).
/// **계측 부작용 금지**: 이 클래스는 로그/텔레메트리를 내지 않는다 — 결정만 돌려준다.
///
/// **임계** (기본값): 윈도우 10초 · 진입점+시그니처당 10초 내 3건 초과분 억제 · 억제 누적
/// 60초마다 `SummaryCount` 집계 방출. 억제 직전까지의 선행 관찰(≤3건)은 전수 보존.
/// </summary>
internal sealed class ExceptionStormGate
{
    public static readonly ExceptionStormGate Shared = new ExceptionStormGate();

    private readonly TimeSpan _window;
    private readonly int _maxPerWindow;
    private readonly TimeSpan _summaryInterval;
    private const int MaxTrackedSignatures = 256;

    public ExceptionStormGate()
        : this(TimeSpan.FromSeconds(10), 3, TimeSpan.FromSeconds(60)) { }

    internal ExceptionStormGate(TimeSpan window, int maxPerWindow, TimeSpan summaryInterval)
    {
        _window = window;
        _maxPerWindow = maxPerWindow;
        _summaryInterval = summaryInterval;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, SigState> _states = new();

    /// <summary>이 예외를 처리할지의 결과 — `Process`가 false면 입력을 버린다(미관찰 예외 전수 보존보다
    /// 앱을 살리는 쪽을 택한 명시적 합의).</summary>
    /// <param name="Process">이 예외를 실제로 처리(로그/진단이벤트)해도 되는가. false면 입력을 버린다.</param>
    /// <param name="EmitSummary">이번 호출이 집계 방출 시점인가 — true면 억제된 <paramref name="SummaryCount"/>
    /// 건을 한 줄로 요약 기록한다(<paramref name="Process"/>와 함께 true인 경우도 있다 —
    /// 억제가 잠잠해지는 시점 등).</param>
    /// <param name="SummaryCount"><paramref name="EmitSummary"/> 시 억제 건수, 그 외 0.</param>
    /// <param name="Signature">"타입명@FNV-1a 지문(8 hex)" — 동일 결함의 묶음 식별자.</param>
    internal readonly record struct Decision(bool Process, bool EmitSummary, long SummaryCount, string Signature);

    private sealed class SigState
    {
        public long SuppressedSinceSummary;
        public DateTime SummaryEpoch;   // 집계 시계 시작점 (이 시각 이후 경과로 방출 판정)
        public DateTime LastSeenAt;     // 파수 정비(오래된 시그니처 제거) 기준 — 마지막 관찰 시각
        public readonly List<DateTime> Admits = new();
        public string Sig = "";
    }

    // 예외 지문 캐시 — 예외 인스턴스당 1회 계산.
    private static readonly ConditionalWeakTable<Exception, string> SignatureCache = new();

    /// <summary>
    /// 예외가 올 때마다 호출(계측 없이 O(1)에 가까운 맵 연산).
    /// </summary>
    /// <param name="entryPoint">예외가 들어온 진입점 이름 — 진입점별 윈도우가 독립.</param>
    /// <param name="ex">원본 예외 — **계산은 인스턴스당 1회 캐시**.</param>
    public Decision Admit(string entryPoint, Exception ex)
    {
        // 판정 경로 자체가 던져도 원본 예외는 숨기지 않는다 — 가드가 진단 경로를 가리면 본말전도.
        // 지문 계산 실패 등은 "처리함"으로 수렴(미관찰 예외 때문에 앱이 죽는 일이 없어야 함).
        try
        {
            // The signature is computed outside the lock and cached per exception instance, so the
            // lock only covers map work.
            var sig = Signature(ex);
            return AdmitKey(entryPoint + "|" + sig, sig, DateTime.UtcNow);
        }
        catch
        {
            // A failure anywhere in the decision path admits the exception, so the guard never
            // hides the original error.
            return new Decision { Process = true, Signature = "gate_error" };
        }
    }

    /// <summary>진입점 문자열을 시그니처와 합성한 **키**로 판정 — 던지지 않는다.</summary>
    internal Decision AdmitKey(string key, string signature, DateTime now)
    {
        // Every state change goes through this one lock, because Shared is hit from all entry
        // points at once.
        lock (_gate)
        {
            // ① 파수 정비 — 오래 조용한 시그니처는 제거(패턴 공간이 사고와 함께 커지지 않게).
            if (_states.Count > MaxTrackedSignatures) PruneStaleLocked(now);

            // The key is entry point plus signature, so each entry point keeps its own window for
            // the same fault.
            if (!_states.TryGetValue(key, out var s))
            {
                s = new SigState();
                _states[key] = s;
            }
            s.LastSeenAt = now;
            s.Sig = signature;

            // ② 윈도우 롤링 — 경과 음수(시계 되감김)도 만료로 본다.
            s.Admits.RemoveAll(t => HasElapsed(now, t, _window));

            // With the defaults, the first three exceptions in ten seconds are processed and the
            // fourth is suppressed.
            if (s.Admits.Count < _maxPerWindow)
            {
                s.Admits.Add(now);
                // 억제 끝났으니 다음 사이클을 위해 집계 상태 리셋 + 회수 1건이라도 있으면 한 줄로 넘김.
                var released = s.SuppressedSinceSummary;
                s.SuppressedSinceSummary = 0;
                s.SummaryEpoch = default;
                return new Decision { Process = true, EmitSummary = released > 0, SummaryCount = released, Signature = signature };
            }

            s.SuppressedSinceSummary++;
            // The summary clock starts at the first suppressed exception, not at the start of the
            // window.
            if (s.SummaryEpoch == default) s.SummaryEpoch = now;
            // Under a steady flood, one summary is emitted every sixty seconds and the rest of the
            // interval only counts.
            if (HasElapsed(now, s.SummaryEpoch, _summaryInterval))
            {
                var batch = s.SuppressedSinceSummary;
                s.SuppressedSinceSummary = 0;
                s.SummaryEpoch = now;
                return new Decision { Process = false, EmitSummary = true, SummaryCount = batch, Signature = signature };
            }
            return new Decision { Process = false, Signature = signature };
        }
    }

    /// <summary>**경과 판정의 단일 자리.** 되감김(now &lt; since == 음수)도 임계 도달로 간주 — 시계가
    /// 되감길 때 사로잡힘 상태가 멈춰보이는 것을 막는다.</summary>
    private static bool HasElapsed(DateTime now, DateTime since, TimeSpan threshold)
    {
        var elapsed = now - since;
        // A negative elapsed time counts as reached, so a clock moved backwards cannot freeze a
        // window or a summary.
        return elapsed < TimeSpan.Zero || elapsed >= threshold;
    }

    /// <summary>주기 방출 — 미집계 억제가 남아있는 시그니처를 찾아 **억제 건수**를 돌려주고 집계를 리셋한다.
    /// `now`는 판정과 동일 시계로 받는다.</summary>
    internal IReadOnlyList<(string Sig, long Count)> DrainSummaries(DateTime now)
    {
        var result = new List<(string, long)>();
        lock (_gate)
        {
            foreach (var kv in _states)
            {
                var st = kv.Value;
                if (st.SuppressedSinceSummary > 0)
                {
                    result.Add((st.Sig, st.SuppressedSinceSummary));
                    st.SuppressedSinceSummary = 0;
                    // Resetting the epoch here restarts the sixty-second clock, so Admit does not
                    // emit the same count a second time.
                    st.SummaryEpoch = now;
                }
            }
        }
        return result;
    }

    /// <summary>파수 정비 — **완전히 쉰** 시그니처를 제거하고, 그래도 상한을 넘으면 오래된 것부터 제거.</summary>
    private void PruneStaleLocked(DateTime now)
    {
        // A key untouched for window plus summary interval (seventy seconds by default) has no
        // live admits and no pending summary clock.
        var cutoff = _window + _summaryInterval;
        var oldest = new List<string>();
        foreach (var (key, st) in _states)
        {
            if (HasElapsed(now, st.LastSeenAt, cutoff)) oldest.Add(key);
        }
        foreach (var key in oldest) _states.Remove(key);

        // 캡 초과 시 가장 오래 관찰되지 않은 시그니처부터 제거.
        while (_states.Count > MaxTrackedSignatures)
        {
            string? oldestKey = null;
            DateTime oldestSeen = DateTime.MaxValue;
            foreach (var kv in _states)
            {
                var key = kv.Key;
                var st = kv.Value;
                if (oldestKey == null || st.LastSeenAt < oldestSeen)
                {
                    oldestKey = key;
                    oldestSeen = st.LastSeenAt;
                }
            }
            if (oldestKey == null) break;
            _states.Remove(oldestKey);
        }
    }

    /// <summary>예외 시그니처 — 쉼표로 경계 없이 단순 연결되는 걸 피하기 위해 "타입@프레임 지문" 꼴.</summary>
    internal static string Signature(Exception ex) =>
        ex != null
            ? SignatureCache.GetValue(ex, static e => ComputeSignature(e))
            : "null@00000000";

    /// <summary>예외 지문 산출부.</summary>
    private static string ComputeSignature(Exception ex)
    {
        // An AggregateException is unwrapped, so wrapped faults group with the inner exception
        // type.
        if (ex is AggregateException agg) ex = agg.GetBaseException();
        var typeName = ex.GetType().FullName ?? ex.GetType().Name;

        // 첫 프레임 1개만 FNV-1a — ToString 전체를 돌리면 "무슨 사고"를 안다는 감각이 잡음으로 약해지고
        // 해싱 비용도 선형으로 늘어난다.
        var topFrame = TopFrame(ex.StackTrace);
        return typeName + "@" + Fnv1aHex(topFrame);
    }

    private static string TopFrame(string? stack)
    {
        // A thrown exception without a stack trace hashes "-", so all such exceptions of one type
        // share a signature.
        if (string.IsNullOrEmpty(stack)) return "-";
        var firstLineEnd = stack.IndexOf('\n');
        var firstLine = (firstLineEnd < 0 ? stack : stack[..firstLineEnd]).Trim();
        return firstLine;
    }

    /// <summary>FNV-1a 32 — 지문은 시그니처 구분용일 뿐.</summary>
    private static string Fnv1aHex(string s)
    {
        const uint offset = 2166136261;
        const uint prime = 16777619;
        var hash = offset;
        foreach (var c in s)
        {
            // The hash works on UTF-16 code units, so the same frame text always gives the same
            // eight hex digits.
            hash ^= c;       // UTF-16 코드유닛 단위
            hash *= prime;
        }
        return hash.ToString("x8");
    }
}
