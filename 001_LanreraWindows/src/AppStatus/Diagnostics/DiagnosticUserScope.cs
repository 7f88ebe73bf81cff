using System.Globalization;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// "방금 바뀐 사용자" 때문에 생긴 실패를 문제 보고에 넣지 않으려고, 사용자가 바뀐 시간과
/// 오류가 났던 시간을 비교해 주는 표식.
/// 사용자가 바뀌면, 그 앞의 (앞 사용자가 남긴) 오류 표식을 지우는 게 아니라 그 시각부터는 실리지 않도록 표시만 해 둔다.
/// </summary>
internal sealed class DiagnosticUserScope
{
    public static DiagnosticUserScope Shared { get; } = new();

    private readonly Func<ErrorCode?> _presented;
    private readonly object _gate = new();
    private string? _tag;
    // 마지막 전환의 시각 — 전환이 한 번도 없으면 최소값이라 "예전부터 쭉"과 같은 뜻이 된다.
    private DateTime _sinceUtc = DateTime.MinValue;
    // 마지막 전환 시점에 화면에 보이던 오류 코드.
    private bool _switched;
    private ErrorCode? _presentedAtSwitch;

    public DateTime SinceUtc
    {
        get { lock (_gate) return _sinceUtc; }
    }

    /// <summary>
    /// Tests can pass their own provider; otherwise the last telemetry error code is used.
    /// </summary>
    internal DiagnosticUserScope(Func<ErrorCode?>? presented = null) => _presented = presented ?? (() => TelemetryRuntime.LastErrorCode);

    /// <summary>
    /// 같은 사용자의 쓰기 하나. 확인과 갱신을 같은 잠금 안에서 끝낸다 — 들여다보기와 갱신 사이에 다른
    /// 쓰기가 끼어들지 않도록 — 그래서 여러 쓰기가 겹쳐도 바뀜이 한 번만 잡힌다.
    /// </summary>
    /// <param name="tag">사용자 몫 저장 폴더를 가리키는 표식. 비어 있으면 전환으로 보지 않는다.</param>
    /// <returns>이번 쓰기에서 바뀜이 잡혔으면 주어진 시각, 아니면 마지막 전환 시각(UTC).</returns>
    public DateTime Observe(string? tag, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(tag))
        {
            // 저장 폴더를 고르지 못하는 경로 — 전환으로 보지 않는다.
            return SinceUtc;
        }

        // The provider is read before taking the lock, so a slow or throwing provider never runs
        // while _gate is held; on failure the switch records null and IsCarriedOver then matches
        // nothing.
        var presented = SafePresented();
        lock (_gate)
        {
            // The first non-empty tag only sets the baseline and is not a switch, so _sinceUtc
            // stays at its minimum until a second, different tag arrives.
            if (_tag is null || string.Equals(_tag, tag, StringComparison.Ordinal))
            {
                _tag = tag;
                return _sinceUtc;
            }

            _tag = tag;
            _sinceUtc = nowUtc;
            _switched = true;
            _presentedAtSwitch = presented;
        }

        // Logged after leaving the lock, and only on a real change, so concurrent writes produce
        // one entry.
        Log.Information("[문제 보고] 사용자 바뀜 — 그 앞의 오류(앞 사용자의 세션)는 같은 오류 반복 · 문제 보고에 싣지 않는다(구간 시작 {At})", nowUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        return nowUtc;
    }

    /// <summary>
    /// 전환 바로 뒤에 나는 이전 사용자의 마지막 오류인지 판단한다.
    /// 전환이 있었고 화면에 보이던 오류 코드가 전환 때와 같을 때만 해당한다.
    /// </summary>
    public bool IsCarriedOver(ErrorCode? presented)
    {
        lock (_gate)
        {
            // A null code is never carried over, even when null was recorded at the switch.
            return _switched && presented.HasValue && presented == _presentedAtSwitch;
        }
    }

    private ErrorCode? SafePresented()
    {
        try
        {
            return _presented();
        }
        catch (Exception ex)
        {
            Log.Debug("[문제 보고] 마지막으로 보인 오류 코드를 못 읽음 — {Error}", ex.GetType().Name);
            return null;
        }
    }
}
