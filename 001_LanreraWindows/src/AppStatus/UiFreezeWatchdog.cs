using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// UI 멈춤 감시.
///
/// <para>감시는 <c>Post</c> 한 건을 화면 스레드로 보내 두고 <b>되돌아오면 잰다</b>. 메인 스레드가 막히면
/// 그 Post 도 안 돌아오므로 잰 값은 곧 막힌 길이다.</para>
///
/// <para>시각은 <c>Stopwatch</c> 로 잰다. 두 점검 사이가 <see cref="SuspendGap"/> 이상 벌어지면
/// 시스템이 멎어 있었던 것으로 보고 측정 중이던 프로브의 시작 시각을 다시 잡는다 — 잠든 시간을 멈춤으로
/// 남기지 않는다.</para>
/// </summary>
public sealed class UiFreezeWatchdog : IHostedService, IDisposable {
    /// <summary>점검 간격(1초)과 멈춤 임계값(2초).</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(2);

    /// <summary>이만큼 벌어진 점검 틈은 "시스템이 멎어 있었다"로 본다 — 정상 점검 간격(<see cref="Interval"/> 1초)
    /// 의 5배.</summary>
    public static readonly TimeSpan SuspendGap = TimeSpan.FromSeconds(5);

    private readonly Action<Action> _post;
    private readonly Func<bool> _hasUi;
    private readonly Func<long> _nowMs;
    private readonly ILogger? _log;
    private readonly Func<bool> _shuttingDown;

    /// <summary>앱 종료 표시 — 프로세스당 한 번.</summary>
    private static volatile bool _appShuttingDown;

    private readonly object _gate = new();
    private long _postedAtMs = -1;
    private long _lastCheckMs = -1;
    private bool _reported;
    private bool _warmedUp;
    private volatile bool _stopping;
    private int _seq;

    private CancellationTokenSource? _cts;
    private Thread? _thread;

    public UiFreezeWatchdog()
        : this(UiThread.Post, () => UiThread.HasUi, null, null) { }

    internal UiFreezeWatchdog(Action<Action> post, Func<bool> hasUi, Func<long>? nowMs, ILogger? log, Func<bool>? shuttingDown = null) {
        _post = post;
        _hasUi = hasUi;
        // Stopwatch ticks converted to ms are monotonic, so wall-clock changes cannot fake or hide
        // a freeze.
        _nowMs = nowMs ?? (static () => (long) (Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency));
        _log = log;
        // By default this reads the process-wide flag; the parameter lets tests drive shutdown per
        // instance.
        _shuttingDown = shuttingDown ?? (() => _appShuttingDown);
    }

    private ILogger L => _log ?? Log.Logger;

    /// <summary>앱 종료가 시작됐음을 감시에 알린다.</summary>
    /// <remarks>종료가 시작되면 정상적으로 끝나는 큐 대기를 멈춤으로 오인하지 않도록 새 측정을 멈춘다.</remarks>
    public static void MarkShuttingDown() {
        _appShuttingDown = true;
    }

    private bool IsShuttingDown() {
        if (_stopping) return true;
        try {
            return _shuttingDown();
        } catch {
            // A throwing shutdown check is treated as "not shutting down", so monitoring
            // continues.
            return false;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) {
        try {
            // A second StartAsync is ignored while the thread exists; the thread is never
            // restarted after a stop.
            if (_thread != null) return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // ThreadPool 이 밀려도 멈춤을 볼 수 있도록 전용 백그라운드 스레드.
            _thread = new Thread(() => Loop(token)) { IsBackground = true, Name = "lanrera-ui-watchdog" };
            _thread.Start();
        } catch (Exception ex) {
            L.Warning("[UI멈춤] 감시를 시작하지 못함 — {Err} (멈춤이 로그에 남지 않는다)", ex.GetType().Name);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        // Set before Cancel so that a Check already running stops opening new probes right away.
        _stopping = true;
        try { _cts?.Cancel(); } catch { /* 스레드는 CancellationToken.WaitHandle 로 깨어난다 */ }
        return Task.CompletedTask;
    }

    public void Dispose() {
        try {
            _cts?.Cancel();
            _cts?.Dispose();
        } catch { /* 종료 시점 */ }
        _cts = null;
    }

    private void Loop(CancellationToken token) {
        try {
            // WaitOne returns true on cancel, which ends the loop; otherwise a check runs about
            // once per Interval.
            while (!token.WaitHandle.WaitOne(Interval)) {
                Check();
            }
        } catch (Exception ex) {
            L.Warning("[UI멈춤] 감시 스레드가 끝남 — {Err}", ex.GetType().Name);
        }
    }

    /// <summary>한 점검 — 스레드가 부른다. 외부에서(테스트) 직접 부를 때도 같은 규칙으로 동작한다.<br />
    /// 정상: heartbeat 가 임계값 안에 되돌아오면 다음 점검에 새로 보낸다. 기동: 첫 heartbeat 는 측정으로 세지 않는다.
    /// 멈춤: <see cref="Threshold"/> 이 지나도 아직이면 보고하고 되돌아오는 때 <b>총시간</b>을 한 줄로 남긴다.</summary>
    internal void Check() {
        var now = _nowMs();
        bool post = false;
        int seq = 0;
        long warn = -1;
        var shuttingDown = IsShuttingDown();
        lock (_gate) {
            // 두 점검 사이가 SuspendGap 이상 벌어졌다 — 시스템이 잠든 시간은 UI 가 멎은 시간이 아니다.
            long sinceLastCheck = _lastCheckMs < 0 ? 0 : now - _lastCheckMs;
            _lastCheckMs = now;
            // For example, after a 30 s sleep the gap exceeds 5000 ms, and the open probe restarts
            // at now instead of reporting 30 s.
            if (_postedAtMs >= 0 && sinceLastCheck > SuspendGap.TotalMilliseconds && !_reported) {
                // 이미 멈춤으로 보고한 프로브는 그대로 두고, 잠든 시간이 섞인 프로브만 시작 시각을 다시 잡는다.
                _postedAtMs = now;
            }
            if (_postedAtMs >= 0) {
                // 앞 heartbeat 가 아직 되돌아오지 않았다 — 이게 곧 "지금 막힌 길이"다.
                long waited = now - _postedAtMs;
                // Reporting is skipped until the first heartbeat returns (warm-up), and it happens
                // only once per probe; further waits are totalled in the release line.
                if (_warmedUp && !shuttingDown && !_reported && waited >= Threshold.TotalMilliseconds) {
                    _reported = true;
                    warn = waited;
                }
            } else if (!shuttingDown && SafeHasUi()) {
                // 앱 종료가 시작되면 새 측정을 하지 않는다.
                _postedAtMs = now;
                _reported = false;
                // unchecked lets the counter wrap; only equality with _seq is tested, so wrapping
                // is harmless.
                seq = unchecked(++_seq);
                post = true;
            }
        }
        // Logging happens outside the lock so that a slow sink or screen lookup cannot block
        // OnHeartbeat.
        if (warn >= 0) {
            L.Warning(
                "[UI멈춤] {Ms}ms · 화면={Screen} · 열린 span={Span}",
                warn, DescribeScreen(), DescribeOpenSpan());
        }
        if (!post) return;
        try {
            _post(() => OnHeartbeat(seq));
        } catch (Exception ex) {
            // 보내지 못한 프로브는 열린 채로 두지 않는다 — 다음 간격에 다시 보낸다.
            L.Debug("[UI멈춤] 화면 스레드에 얹지 못함 — {Err} (다음 간격에 다시)", ex.GetType().Name);
            lock (_gate) {
                // 자기 점검이 먼저 다시 연 경우는 건드리지 않는다.
                if (_seq == seq) _postedAtMs = -1;
            }
        }
    }

    /// <summary>화면 스레드가 돌려준 heartbeat — 멈춤으로 보고된 뒤 되돌아오면 총시간을 남긴다(풀림 줄).</summary>
    private void OnHeartbeat(int seq) {
        var now = _nowMs();
        long total;
        bool wasReported;
        bool first;
        lock (_gate) {
            // 오래된 heartbeat — 그 사이 새 프로브가 섰으면 이전 번호는 버린다.
            if (seq != _seq || _postedAtMs < 0) return;
            total = now - _postedAtMs;
            wasReported = _reported;
            first = !_warmedUp;
            // The first returned heartbeat only sets warm-up. Its length is logged at Debug and
            // never as a freeze.
            _warmedUp = true;
            _postedAtMs = -1;
            _reported = false;
        }
        if (first) {
            // 기동 꼬리는 측정으로 세지 않고 남기기만 한다.
            L.Debug("[UI멈춤] 기동 꼬리 {Ms}ms — 첫 heartbeat(그 전은 멈춤으로 보지 않는다)", total);
        }
        if (wasReported) {
            L.Information("[UI멈춤] 풀림 — 총 {Ms}ms · 화면={Screen}", total, DescribeScreen());
        }
    }

    /// <summary>UI 유무 판정이 던져도 점검 스레드가 죽지 않도록 한다.</summary>
    private bool SafeHasUi() {
        try { return _hasUi(); } catch { return false; }
    }

    private static string DescribeScreen() {
        try { return TelemetryRuntime.CurrentScreenName; }
        catch { return "-"; }
    }

    /// <summary>진단 한 줄을 위한 읽기가 던져도 점검 전체가 멎는 일을 막는다.</summary>
    private static string DescribeOpenSpan() {
        try {
            var open = LanreraTrace.OpenRoots();
            if (open.Count == 0) return "-";
            // Because the list is ordered oldest first, the last element is the newest root, and
            // the count adds "외 N" for the rest.
            var t = open[^1];   // OpenRoots 는 시작 오래된 순 — 마지막이 가장 최근에 시작한 root
            var more = open.Count > 1 ? $" 외 {open.Count - 1}" : string.Empty;
            return $"{t.Name}({t.ElapsedMs}ms · trace {t.TraceId}){more}";
        } catch {
            return "-";
        }
    }
}
