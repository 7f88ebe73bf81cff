using System;
using Serilog;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>SessionSensor (V3.7) — 재인증 성공/실패 횡단.</summary>
public sealed class SessionSensor
{
    public static readonly SessionSensor Shared = new();
    static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1.5);

    string? _correlationId;
    DateTime _lastInvalidAt = DateTime.MinValue;

    SessionSensor() { }
    public void Start() { }
    public void Stop() { }

    /// <summary>validateSession() 성공.</summary>
    public void NotifySessionValidated()
    {
        // The correlation id of the open failure is read first, so the resolve links to it before
        // it is cleared.
        var cid = _correlationId;
        var screen = TelemetryRuntime.CurrentScreenName;
        // 세션 유효 상태 PUSH — UI 스레드 디스패처 경유.
        PushSessionValid(true);
        SensorHub.Resolve(ErrorCode.SessionInvalid, screen, "Auth/Session", "NotifySessionValidated",
            ErrorLevel.Info, correlationId: cid);
        _correlationId = null;
        // 회복 시점 재시도 판단 전달 — 디바운스 무관, 모든 경로 통과.
        AppErrorSender.OnSessionValidated();
    }

    /// <summary>validateSession() 실패. 부팅(로그인 단계) 무인증 세션에선 억제 태그로 emit.
    /// reason "serverError"는 진짜 세션 무효가 아니라 재검증 실패(서버 오류 등).</summary>
    public void NotifySessionValidationFailed(string message)
    {
        // A serverError is reported as a network error and leaves the session valid flag and the
        // debounce timer untouched.
        if (message == "serverError") { var serverErrorScreen = TelemetryRuntime.CurrentScreenName; SensorHub.Raise(ErrorCode.NetworkServerError, serverErrorScreen, "Auth/Session", "NotifySessionValidationFailed", ErrorLevel.Error); return; }
        // The UI flag is pushed before the debounce check, so even repeats within 1.5 s update it.
        PushSessionValid(false);
        var now = DateTime.UtcNow;
        if (now - _lastInvalidAt <= Debounce) { return; }
        _lastInvalidAt = now;
        // During login with no sign-in attempt and no earlier session, the failure is sent with a
        // suppression marker and a one-off id, and the shared correlation id is not set.
        if (TelemetryRuntime.IsLoginPhase && !TelemetryRuntime.HasAttemptedSignIn && !TelemetryRuntime.EverHadSession)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var suppressedContext = new ErrorContext(screen, "Auth/Session", "NotifySessionValidationFailed", correlationId: Guid.NewGuid().ToString());
            SensorHub.Raise(ErrorCode.SessionInvalid, suppressedContext, ErrorLevel.Warning, tags: new() { ["reason"] = message, ["errorCode"] = "phase:policy.skipped;reason:onboarding-session(sensor);suppressed:1" });
            return;
        }
        // Repeated failures reuse one id until a validation success clears it.
        var cid = _correlationId ?? Guid.NewGuid().ToString();
        _correlationId = cid;
        var screen2 = TelemetryRuntime.CurrentScreenName;
        SensorHub.Raise(ErrorCode.SessionInvalid, screen2, "Auth/Session", "NotifySessionValidationFailed",
            ErrorLevel.Info, correlationId: cid, extraTags: new() { ["reason"] = message });
    }

    // valid 갱신 PUSH(UI 스레드 디스패처 마셜, UI 스레드 위에서 setter). VM 미등록이면 무-op.
    static void PushSessionValid(bool valid)
    {
        try {
            // Without a UI thread the flag is not set at all; any exception here or in the posted
            // action is swallowed.
            if (!UiThread.HasUi) { return; }
            UiThread.Post(() => {
                try {
                    var vm = AppServices.Get<AppStateViewModel>();
                    if (vm != null) { vm.IsSessionValid = valid; }
                } catch { }
            });
        } catch { }
    }
}
