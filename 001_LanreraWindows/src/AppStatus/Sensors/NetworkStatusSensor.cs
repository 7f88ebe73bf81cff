using System.Net.NetworkInformation;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// Process-wide singleton through Shared; the private constructor stops a second instance from
/// tracking a separate path state.
/// </summary>
public sealed class NetworkStatusSensor
{
    public static readonly NetworkStatusSensor Shared = new();
    /// <summary>
    /// Start and Stop check this flag without taking _gate. Two Start calls racing each other can
    /// both get past the check.
    /// </summary>
    private volatile bool _started;
    private string? _correlationId;
    private NetworkAvailabilityChangedEventHandler? _handler;
    private Action? _winrtHandler;
    /// <summary>
    /// Begins as connected so that an offline boot verdict counts as a change and publishes Lost.
    /// </summary>
    private bool _lastSatisfied = true;           // 기본 연결됨
    private readonly object _gate = new object();
    private DateTime _lastProbeUtc;
    /// <summary>
    /// FlapWindow and FlapThreshold together mean three non-boot Lost transitions within 30 seconds
    /// produce one flapping escalation.
    /// </summary>
    private static readonly TimeSpan FlapWindow = TimeSpan.FromSeconds(30);  // 30s
    private const int FlapThreshold = 3;
    private readonly List<DateTime> _flapTimestamps = new();

    private NetworkStatusSensor() { }

    public void Start()
    {
        if (_started) return;
        _started = true;

        // ① 데스크탑 .NET 링크 이벤트 — 변화가 오면 현재 판정을 다시 조회해 전파한다.
        _handler = (_, _) =>
        {
            try { HandlePath(QueryReachable()); }
            catch (Exception ex) { SafeWarn(ex, "링크 가용성 콜백"); }
        };
        NetworkChange.NetworkAvailabilityChanged += _handler;

        // ② NetworkProbe 의 Changed 구독 — 판정 부수효과는 _gate 가 직렬화한다.
        try
        {
            // Both callbacks re-query the verdict rather than trust the event payload. The result
            // is that the link event and the probe event converge on the same decision.
            _winrtHandler = () =>
            {
                try { HandlePath(QueryReachable()); }
                catch (Exception ex) { SafeWarn(ex, "네트워크 상태 변화 콜백"); }
            };
            NetworkProbe.Changed += _winrtHandler;
        }
        catch
        {
            // Changed 구독 실패 — 부트 스냅샷과 링크 이벤트 경로로만 동작한다.
            _winrtHandler = null;
        }

        // ③ 부트 스냅샷 — 현재 판정을 한 번 전파한다.
        // .NET 은 첫 NetworkChange 이벤트 전까지 "연결됨" 을 기본 가정하므로, 오프라인으로
        // 시작하면 이 전파 없이는 불통 상태가 기록되지 않는다.
        try
        {
            var up = QueryVerdict(out var detail);
            Log.Information(
                "[Network] boot verdict — {Detail} link={Link} → up={Up}",
                detail, NetworkInterface.GetIsNetworkAvailable(), up);
            // isBootSeed keeps this first Lost out of the flap count. Without it, a boot offline
            // plus two real drops would escalate.
            HandlePath(up, isBootSeed: true);
        }
        catch (Exception bootEx)
        {
            SafeWarn(bootEx, "부트 스냅샷 전파");
        }
    }

    /// <summary>경로 판정 1회(요청 미전송) — 구현이 없으면 링크 가용성으로 폴백한다.</summary>
    private static bool QueryVerdict(out string detail)
    {
        if (!NetworkProbe.HasImpl)
        {
            detail = "link-fallback";
            return NetworkInterface.GetIsNetworkAvailable();
        }
        var level = NetworkProbe.Query();
        if (level == NetworkReach.Unknown)
        {
            detail = "ncsi=none";
            // Unknown maps to not-reachable, so a probe that has not observed anything yet reports
            // offline instead of online.
            return MapVerdict(NetworkReach.Unknown); // 관측 전 — 연결됨으로 위장하지 않는다
        }
        detail = "ncsi=" + level;
        return MapVerdict(level);
    }

    /// <summary>구체 레벨 → 경로 판정. Internet/LocalAccess 와 탐침 없는 링크 가용(ReachableNoProbe)을 연결됨으로 보고, 그 외(포털 제한 등)는 불통 쪽.</summary>
    internal static bool MapVerdict(NetworkReach level) =>
        level == NetworkReach.Internet || level == NetworkReach.LocalAccess || level == NetworkReach.ReachableNoProbe;

    /// <summary>
    /// 현재 연결성 — 순수 조회.
    /// </summary>
    public static bool QueryReachable()
        => QueryVerdict(out _);

    /// <summary>
    /// 요청 실패 시 호출한다 — 최소 5초 간격으로 현재 경로를 다시 판정해 <see cref="HandlePath"/> 로 전파한다.
    /// </summary>
    public void NoteRequestFailure(string source)
    {
        try
        {
            if (!_started) return;           // 미시작 시 무해
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                // Throttles probes to one per 5 seconds. A burst of request failures then yields a
                // single re-query. _lastProbeUtc is written under the lock so concurrent callers
                // cannot both pass.
                if (now - _lastProbeUtc < TimeSpan.FromSeconds(5))
                    return;  
                _lastProbeUtc = now;
            }

            var up = QueryVerdict(out var d);
            Log.Debug(
                "[Network] request-failure probe source={Source} — {Detail} → up={Up}",
                source, d, up);

            HandlePath(up);
        }
        catch
        {
            // 요청 경로 도움말 — 실패가 실제 요청 결과를 바꾸면 안 된다.
        }
    }

    /// <summary>
    /// All state changes happen inside _gate and publishing happens outside it, so UI posts and
    /// sensor calls never run while the lock is held.
    /// </summary>
    private void HandlePath(bool up, bool isBootSeed = false)
    {
        PathAction action;
        string? cid;
        int flapCount = 0;
        lock (_gate)
        {
            if (up == _lastSatisfied) { action = PathAction.Unchanged; cid = null; }
            else if (up)
            {
                // The Restored event reuses the Lost correlation id so the offline incident
                // resolves as the same chain. The id is then cleared so the next Lost gets a fresh
                // one.
                action = PathAction.Restored; cid = _correlationId; _correlationId = null;
                // 복원 때는 flap 버퍼를 비우지 않는다 — 창 밖 타임스탬프는 Lost 경로에서 정리한다.
            }
            else
            {
                action = PathAction.Lost; cid = Guid.NewGuid().ToString(); _correlationId = cid;
                if (!isBootSeed)                         // 부트 시드의 Lost 는 진동으로 세지 않는다
                {
                    var now = DateTime.UtcNow;
                    _flapTimestamps.Add(now);
                    // Pruning happens only on Lost. Example: drops at 0s, 10s and 35s leave two
                    // entries (10s and 35s), which is below the threshold of 3.
                    _flapTimestamps.RemoveAll(t => now - t > FlapWindow); // 창 초과 타임스탬프 정리
                    if (_flapTimestamps.Count >= FlapThreshold)
                    {
                        flapCount = _flapTimestamps.Count;
                        // The buffer is cleared after an escalation, so the next flapping report
                        // needs three new drops.
                        _flapTimestamps.Clear();
                    }
                }
            }
            _lastSatisfied = up;
        }
        PublishPath(up, action, cid, flapCount);
    }

    /// <summary>
    /// 측정된 경로 판정을 전파하는 단일 지점 — 상태 비트 → 오프라인 배지 → 센서 이벤트 순으로 이어 붙인다.
    /// </summary>
    private static void PublishPath(bool up, PathAction action, string? cid, int flapCount)
    {
        // Unchanged still rewrites the reachable bit, so the bit self-heals even if something else
        // changed it.
        if (action == PathAction.Unchanged)
        {
            // 변화 없음: 상태 비트만 다시 기록한다.
            AppErrorObservability.SetNetworkReachable(up);
            return;
        }

        var ctx = TelemetryRuntime.CurrentScreenName;
        if (action == PathAction.Restored)
        {
            // 상태 비트를 먼저 갱신해 다음 요청이 곧바로 허용되게 한다.
            AppErrorObservability.SetNetworkReachable(true);

            PushOfflineFlag(false);

            // 불통 이벤트를 같은 correlation id 로 해소하고 복원 이벤트를 기록한다.
            SensorHub.Resolve(ErrorCode.NetworkOffline, ctx, "Network", "HandlePath",
                ErrorLevel.Info, correlationId: cid);
            SensorHub.Raise(ErrorCode.NetworkOnline, ctx, "Network", "HandlePath",
                ErrorLevel.Info, correlationId: cid);
            AppErrorSender.OnNetworkRestored();
        }
        else
        {
            // 상태 비트를 먼저 갱신해 다음 요청이 즉시 차단되게 한다.
            AppErrorObservability.SetNetworkReachable(false);

            PushOfflineFlag(true);

            SensorHub.Raise(ErrorCode.NetworkOffline, ctx, "Network", "HandlePath",
                ErrorLevel.Warning, correlationId: cid);

            // net.flapping: FlapWindow(30s) 안에 FlapThreshold(3) 회 이상 끊기면 Escalate 로 발행한다.
            // flap_count 는 임계값이 아니라 실제 전환 누적치다.
            if (flapCount >= FlapThreshold)
                SensorHub.Escalate(ErrorCode.NetworkFlapping, ctx, "Network", "HandlePath",
                    ErrorLevel.Warning, correlationId: cid, extraTags: new()
                    {
                        ["flap_count"] = flapCount.ToString(),
                        ["window_sec"] = ((int)FlapWindow.TotalSeconds).ToString()
                    });
        }
    }

    public void Stop()
    {
        if (_handler is not null) NetworkChange.NetworkAvailabilityChanged -= _handler;
        _handler = null;
        // Changed 구독 해제 — 해제하지 않으면 Stop 이후에도 판정이 흐른다.
        if (_winrtHandler is not null)
        {
            try { NetworkProbe.Changed -= _winrtHandler; } catch { /* 종료 경로에서 삼킨다 */ }
        }
        _winrtHandler = null;
        _started = false;
        lock (_gate)
        {
            // Resets to the constructor defaults so a later Start behaves like a fresh boot. That
            // includes the probe throttle, which is released immediately.
            _lastSatisfied = true;   // 기본 연결됨
            _correlationId = null;
            _lastProbeUtc = DateTime.MinValue;
            _flapTimestamps.Clear();
        }
    }

    // 오프라인 배지 플래그를 UI 스레드에서 set. AppStateViewModel 이 아직 미등록일 수 있는 시작 시점엔 skip.
    private static void PushOfflineFlag(bool offline)
    {
        try
        {
            // Without a UI the badge is simply not set. It stays stale until the next transition,
            // because Unchanged never pushes the flag.
            if (!UiThread.HasUi) return;
            UiThread.Post(() =>
            {
                try
                {
                    var vm = AppServices.Get<AppStateViewModel>();
                    if (vm is not null) vm.IsOffline = offline;
                }
                catch
                {
                    /* DI 미등록 → 무시. 다음 전환 이벤트에서 재시도됨. */
                }
            });
        }
        catch
        {
            /* 디스패처 없는 스레드(테스트 등). 다음 이벤트에서 재시도됨. */
        }
    }
    private enum PathAction { Unchanged, Restored, Lost }

    private static void SafeWarn(Exception ex, string where)
    {
        try { Log.Warning(ex, "[Network] {Where} 처리 실패 — 무시하고 계속", where); }
        catch { /* 로거 미초기화 가드 */ }
    }
}
