/*
 * Watches the WebSocket connection and reports disconnects, connect failures and other socket
 * errors to SensorHub. Connect, disconnect and store-change notifications drive a small state
 * machine and act only after Start. A disconnect schedules a raise five seconds later, which a
 * reconnect, a store change, Stop or a newer disconnect cancels. The correlation id created for
 * that raise is reused by the next resolve and then cleared. The failure methods report straight
 * away; only retrying connect failures are throttled, through a timestamp that both ConnectFailure
 * overloads share.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// SyncSensor (V3.7) — WebSocket 단일 상태기계 관측 (Android <c>SyncSensor</c> 정렬).
/// 본 센서는 DI 주입 없이 정적 SensorHub facade 사용.
/// </summary>
public sealed class SyncSensor {
    /// <summary>
    /// Single instance; the constructor is private.
    /// </summary>
    public static readonly SyncSensor Shared = new();

    static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Applies only to failures with willRetry true; final failures always escalate and do not
    /// touch the timestamp.
    /// </summary>
    static readonly TimeSpan ConnectFailureThrottle = TimeSpan.FromSeconds(30);

    enum State { Idle, Connecting, Connected, Closing }

    SyncSensor() { }

    State _state = State.Idle;
    CancellationTokenSource? _pendingRaise;
    string? _correlationId;
    volatile bool _started;
    /// <summary>
    /// Fixed when the instance is created, so disconnects in the first five seconds update the
    /// state but schedule no raise.
    /// </summary>
    readonly DateTime _warmUpDeadline = DateTime.UtcNow.AddSeconds(5);
    /// <summary>
    /// Shared by the connect and disconnect paths for the 1.5-second debounce.
    /// </summary>
    DateTime _lastEventAt = DateTime.MinValue;
    DateTime _lastConnectFailureAt = DateTime.MinValue;

    public void Start() { _started = true; }

    public void Stop() { _started = false; _pendingRaise?.Cancel(); _pendingRaise = null; }

    public void NotifyWebSocketConnected() {
        if (!_started) { return; }
        var now = DateTime.UtcNow;
        // Only a repeated Connected counts as a duplicate, so the first connect after a disconnect
        // always resolves.
        var duplicate = _state == State.Connected;
        _state = State.Connected;
        // Cancelling before the debounce check means even a debounced reconnect still stops a
        // pending disconnect raise.
        _pendingRaise?.Cancel(); _pendingRaise = null;
        if (duplicate && now - _lastEventAt <= Debounce) { return; }
        _lastEventAt = now;
        var cid = _correlationId;
        var screenName = TelemetryRuntime.CurrentScreenName;
        // Passes the id created by the last scheduled disconnect, or null if none was created.
        SensorHub.Resolve(ErrorCode.SyncDisconnected, screenName, "WebSocket", "NotifyWebSocketConnected", ErrorLevel.Info, correlationId: cid);
        _correlationId = null;
    }

    /// <summary>연결 끊김 — 5초 안에 재연결되지 않으면 끊김 이벤트 송출.</summary>
    public void NotifyWebSocketDisconnected() {
        if (!_started) { return; }
        var now = DateTime.UtcNow;
        // Repeated disconnects within 1.5 seconds while already Closing are dropped; a disconnect
        // coming from any other state is never dropped here.
        if (_state == State.Closing && now - _lastEventAt <= Debounce) { return; }
        _lastEventAt = now;
        _state = State.Closing;
        if (DateTime.UtcNow < _warmUpDeadline) { return; }
        // Only the newest disconnect keeps a live delayed raise.
        _pendingRaise?.Cancel();
        var cid = Guid.NewGuid().ToString(); _correlationId = cid;
        var cts = new CancellationTokenSource(); _pendingRaise = cts;
        _ = Task.Run(async () => {
            // Cancellation ends the task silently with no event.
            try { await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            // Checked again after the delay in case the state became Connected without the token
            // being cancelled.
            if (_state == State.Connected) { return; }
            var screenName = TelemetryRuntime.CurrentScreenName;
            SensorHub.Raise(ErrorCode.SyncDisconnected, screenName, "WebSocket", "NotifyWebSocketDisconnected", ErrorLevel.Warning, correlationId: cid);
        });
    }

    /// <summary>check_email:new 경로 — 연결 상태에서 메일 저장소 변경 수신 시 끊김 해소.</summary>
    public void NotifyEmailStoreChanged() {
        if (!_started) { return; }
        // A store change seen before connecting resolves nothing and leaves any pending raise
        // alone.
        if (_state != State.Connected) { return; } // 연결 전 착신은 무시
        _pendingRaise?.Cancel(); _pendingRaise = null;
        var cid = _correlationId;
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Resolve(ErrorCode.SyncDisconnected, screenName, "IMAP", "NotifyEmailStoreChanged", ErrorLevel.Info, correlationId: cid);
        _correlationId = null;
    }

    /// <summary>
    /// Example: retrying failures at 0 s and 20 s report only the first; one at 31 s is reported
    /// again.
    /// </summary>
    public void ConnectFailure(Exception error, int attempt = 0, int maxAttempts = 0, bool willRetry = false) {
        var now = DateTime.UtcNow;
        if (willRetry) {
            if (now - _lastConnectFailureAt <= ConnectFailureThrottle) { return; }
            _lastConnectFailureAt = now;
        }
        var screenName = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string> { ["detail"] = error.Message };
        // Attempt tags are added only when a positive maxAttempts is given.
        if (maxAttempts > 0) { tags["attempt"] = attempt.ToString(); tags["maxAttempts"] = maxAttempts.ToString(); tags["will_retry"] = willRetry ? "true" : "false"; }
        // A failure that will be retried is raised at Info, while a final one is escalated at
        // Warning.
        if (willRetry) { SensorHub.Raise(ErrorCode.NetworkHostConnectionFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", "ConnectFailure", ErrorLevel.Info, error, extraTags: tags); }
        else { SensorHub.Escalate(ErrorCode.NetworkHostConnectionFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", "ConnectFailure", ErrorLevel.Warning, error, extraTags: tags); }
    }

    /// <summary>문자열 사유형 연결 실패.</summary>
    public void ConnectFailure(string reason, string function, int attempt = 0, int maxAttempts = 0, bool willRetry = false) {
        var now = DateTime.UtcNow;
        if (willRetry) {
            if (now - _lastConnectFailureAt <= ConnectFailureThrottle) { return; }
            _lastConnectFailureAt = now;
        }
        var screenName = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string> { ["reason"] = reason };
        if (maxAttempts > 0) { tags["attempt"] = attempt.ToString(); tags["maxAttempts"] = maxAttempts.ToString(); tags["will_retry"] = willRetry ? "true" : "false"; }
        if (willRetry) { SensorHub.Raise(ErrorCode.NetworkHostConnectionFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", function, ErrorLevel.Info, extraTags: tags); }
        else { SensorHub.Escalate(ErrorCode.NetworkHostConnectionFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", function, ErrorLevel.Warning, extraTags: tags); }
    }

    /// <summary>연결 중 예외가 인증 실패로 판정된 경우, 재시도 대상 아닌 escalate.</summary>
    public void AuthFailure(Exception error) {
        // Escalated directly with no throttle and no state change.
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.SensorPermissionAuthFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", "AuthFailure", ErrorLevel.Warning, error,
            extraTags: new() { ["detail"] = error.Message });
    }

    public void SendFailure(Exception error) {
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.NetworkDataTransferFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", "SendFailure", ErrorLevel.Warning, error,
            extraTags: new() { ["detail"] = error.Message });
    }

    /// <summary>세션 토큰 없음.</summary>
    public void SessionTokenMissing(string function) {
        // Sends a fixed reason string, whereas SessionExpired passes the caller's reason.
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.SessionInvalid, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", function, ErrorLevel.Warning,
            extraTags: new() { ["reason"] = "세션 토큰 없음" });
    }

    public void SessionExpired(string function, string reason) {
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.SessionInvalid, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", function, ErrorLevel.Warning,
            extraTags: new() { ["reason"] = reason });
    }

    /// <summary>
    /// The stage tag records where parsing failed; the error is attached as the exception.
    /// </summary>
    public void MessageParseFailed(string stage, string function, Exception error) {
        var screenName = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.PayloadEncodeFailed, string.IsNullOrEmpty(screenName) ? "-" : screenName, "WebSocket", function, ErrorLevel.Warning, error,
            extraTags: new() { ["stage"] = stage });
    }
}
