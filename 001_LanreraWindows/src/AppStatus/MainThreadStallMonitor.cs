using System;
using System.Diagnostics;
using System.Threading;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// **UI 스레드(화면) 멈춤 감시자** — 크래시 없이 멈춘 화면을 잡는다.
///
/// 원리: `Timer`가 워커 스레드에서 주기적으로(기본 0.5초) 마지막 Ping 이후 경과를 확인하고 화면 스레드에
/// `Ping`을 건다 (`UiThread.Post` — 주입 가능). `Ping`이 도착하면 경과를 리셋한다.
/// 마지막 Ping 뒤 임계(기본 1.5초)가 지나면 "멈춤"을 1회 경고하고, 다음 Ping 도착 시 "풀림"을 1건 남긴다.
///
/// 시계: 경과에 `Stopwatch.GetTimestamp` — 감지 대상이 바로 수면/시계 이상 상황이라 `DateTime.UtcNow`는 부적합.
/// </summary>
public sealed class MainThreadStallMonitor
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(0.5);
    private static readonly TimeSpan DefaultThreshold = TimeSpan.FromSeconds(1.5);

    private readonly TimeSpan _interval;
    private readonly TimeSpan _threshold;
    private readonly Action<Action> _post;
    private readonly Func<long> _now;

    public MainThreadStallMonitor(
        TimeSpan? interval = null,
        TimeSpan? threshold = null,
        Action<Action>? post = null,
        Func<long>? now = null)
    {
        // With the defaults a check runs every half second, and a stall is reported after one and
        // a half seconds without a ping.
        _interval = interval ?? DefaultInterval;
        _threshold = threshold ?? DefaultThreshold;
        _post = post ?? UiThread.Post;
        _now = now ?? Stopwatch.GetTimestamp;
    }

    private readonly object _gate = new();
    private Timer? _timer;
    private string _label = "MainThread";
    private long _lastPing;
    private bool _reported;

    public void Start(string label = "MainThread")
    {
        lock (_gate)
        {
            // A second Start leaves the running timer, its label and its ping time unchanged.
            if (_timer != null) return;
            _label = label;
            // The ping clock is reset here, so time spent before Start is not reported as a stall.
            _lastPing = _now();
            _reported = false;
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, _interval);
        }
    }

    public void Stop()
    {
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>워커 스레드 — 임계를 넘긴 멈춤은 **1회** 경고하고, 매번 Ping을 전송한다.</summary>
    internal void Tick()
    {
        try
        {
            lock (_gate)
            {
                var elapsed = Elapsed(_lastPing);
                // The warning fires once per stall; it rearms only after a ping reaches the UI
                // thread.
                if (elapsed > _threshold && !_reported)
                {
                    _reported = true;
                    Log.Warning("[StallMonitor] {Label} 화면 스레드 멈춤 {Seconds:F2}초", _label, elapsed.TotalSeconds);
                }
            }
            // 예약 실패(종료 중 등)는 감시 1회 누락일 뿐 — 장애 신호화하지 않는다.
            _post(Ping);
        }
        catch (Exception ex)
        {
            // 감시자의 실패는 감시 좌표만 흐림 — 앱 기능에 영향 없음(타입명만, 메시지 본문 미기록).
            Log.Debug("[StallMonitor] 감시 한 번 건너뜀 code={Code}", ex.GetType().Name);
        }
    }

    /// <summary>화면 스레드 — Ping 도착 = 생존 증명. 이전 스톨이 열려 있었다면 "풀림" 정보 1건.</summary>
    internal void Ping()
    {
        lock (_gate)
        {
            if (_reported)
            {
                Log.Information("[StallMonitor] {Label} 화면 스레드 풀림 — 멈춤 {Seconds:F2}초",
                    _label, Elapsed(_lastPing).TotalSeconds);
            }
            _lastPing = _now();
            _reported = false;
        }
    }

    /// <summary>
    /// Stopwatch ticks convert to seconds by its frequency; for example a difference of 1.5 times
    /// Frequency is 1.5 seconds.
    /// </summary>
    private TimeSpan Elapsed(long since) => TimeSpan.FromSeconds((double)(_now() - since) / Stopwatch.Frequency);
}
