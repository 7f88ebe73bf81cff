/*
 * Tracks whether the network is reachable and calls OnConnectivityRestored once after an outage
 * ends. Start subscribes to link-availability events and to NetworkProbe.Changed, then records the
 * initial verdict. Both event sources lead to OnVerdictChanged, which queries NetworkStatusSensor
 * again instead of trusting the event arguments. The connected flag and the outage latch are read
 * and written together under _lock. Stop removes both subscriptions, and Dispose calls Stop.
 */
using System.Net.NetworkInformation;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>네트워크 도달성 변화를 감시해, 끊겼다가 복구되면 <see cref="OnConnectivityRestored"/>를 부른다.</summary>
public sealed class CalendarNetworkMonitor : IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Starts as true, so IsConnected reports connected before Start runs or if the first query
    /// throws.
    /// </summary>
    private bool _isConnected = true;
    /// <summary>
    /// Set to true on every unreachable verdict and cleared only when a restore fires. A run of
    /// reachable events therefore triggers at most one callback per outage.
    /// </summary>
    private bool _wasDisconnected;
    private bool _started;
    /// <summary>
    /// Holds the exact delegate instance so Stop can unsubscribe it. It is null when subscribing
    /// threw, and Stop then skips the unsubscribe.
    /// </summary>
    private Action? _winrtHandler;

    public Func<Task>? OnConnectivityRestored { get; set; }

    public bool IsConnected
    {
        get
        {
            lock (_lock) return _isConnected;
        }
    }

    public void Start()
    {
        if (_started) return;
        _started = true;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;

        try
        {
            _winrtHandler = OnVerdictChanged;
            NetworkProbe.Changed += _winrtHandler;
        }
        catch (Exception ex)
        {
            _winrtHandler = null;
            Log.Debug("[NetworkMonitor] 도달성 변화 구독 실패 {Kind} — 링크 이벤트만으로 동작", ex.GetType().Name);
        }

        // If the query throws, the default of true stands, so startup counts as connected with no
        // restore pending.
        var reachable = true;
        try
        {
            reachable = NetworkStatusSensor.QueryReachable();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[NetworkMonitor] 도달성 verdict 조회 실패 — 연결됨으로 간주");
        }

        lock (_lock)
        {
            _isConnected = reachable;
            // Starting offline sets the latch, so the first reachable verdict after Start fires
            // the restore callback.
            _wasDisconnected = !reachable;
        }
        if (!reachable)
            Log.Information("[NetworkMonitor] 시작 시 오프라인 — 일정 저장은 대기열로(복구되면 재생)");
    }

    public void Stop()
    {
        if (!_started) return;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        if (_winrtHandler != null)
        {
            try
            {
                NetworkProbe.Changed -= _winrtHandler;
            }
            catch (Exception ex)
            {
                Log.Debug("[NetworkMonitor] 도달성 변화 구독 해제 실패 {Kind} — 구현 미배선", ex.GetType().Name);
            }
            _winrtHandler = null;
        }
        _started = false;
    }

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => OnVerdictChanged();

    private void OnVerdictChanged()
    {
        try
        {
            var reachable = NetworkStatusSensor.QueryReachable();
            bool restored, lost;
            lock (_lock)
            {
                // Trace from a connected state. An unreachable event sets lost = true, latches an
                // outage and clears _isConnected. A second unreachable event gives lost = false
                // because the state was already disconnected. A reachable event then gives
                // restored = true and clears the latch.
                var wasDisconnected = _wasDisconnected;
                lost = !reachable && _isConnected;
                if (!reachable) _wasDisconnected = true;
                _isConnected = reachable;
                restored = reachable && wasDisconnected;
                if (restored) _wasDisconnected = false;
            }

            if (lost)
                Log.Information("[NetworkMonitor] Connectivity lost — 일정 저장은 대기열로(복구되면 재생)");

            if (restored)
            {
                Log.Information("[NetworkMonitor] Connectivity restored, triggering sync");
                // The returned Task is not awaited. Only a synchronous throw from the callback
                // reaches the catch below.
                _ = OnConnectivityRestored?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Logging sits in its own try with an empty catch, so even a logging failure does not
            // propagate out of the event handler.
            try
            {
                Log.Warning(ex, "[NetworkMonitor] 연결 변화 처리 실패 — 무시하고 계속");
            }
            catch
            {
            }
        }
    }

    public void Dispose() => Stop();
}
