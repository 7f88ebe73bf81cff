using Serilog;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// iOS / Android `SensorRegistry` 정렬 Windows 진입점 (V3.7). 센서 인스턴스는 각 센서가 생성·소유(싱글톤);
/// 부트에서 StartAll 로 Network·Persistence·WS·IMAP·UI·Keychain·Session 관측 시작.
/// </summary>
public static class SensorRegistry
{
    /// <summary>HostPool.InitializeAsync 직후(세션 토큰 주입 완료 후) 호출. 센서별 고유 상태기계로 시작.</summary>
    public static void StartAll()
    {
        // Started after the session token is in place; each sensor keeps its own state from here
        // on.
        NetworkStatusSensor.Shared.Start();
        PersistenceGuardSensor.Shared.Start();
        SyncSensor.Shared.Start();
        IMAPSyncSensor.Shared.Start();
        UISafetySensor.Shared.Start();
        KeychainSensor.Shared.Start();
        SessionSensor.Shared.Start();
    }

    /// <summary>iOS <c>HandleScenePhase</c> 정렬 — （foreground 신호 · 배경 신호 · 플러시）.</summary>
    public static void HandleScenePhase(ScenePhase phase)
    {
        switch (phase) {
        case ScenePhase.Active:
            SensorHub.Resolve(ErrorCode.SessionForeground, new("-", "AppLifecycle", "HandleScenePhase"), ErrorLevel.Info);
            // Foreground resolves the background event raised below, then lets the error sender
            // resume.
            AppErrorSender.OnAppBecameActive();
            break;
        case ScenePhase.Background:
        // Inactive is treated the same as Background: the pending queue is flushed before the app
        // may be suspended.
        case ScenePhase.Inactive:
            SensorHub.Raise(ErrorCode.SessionBackground, new("-", "AppLifecycle", "HandleScenePhase"), ErrorLevel.Info);
            RoutingUISensor.Shared.OnAppDidEnterBackground();
            AppErrorSender.FlushImmediately();
            break;
        }
    }

    /// <summary>
    /// Stop order differs from Start order; each Stop acts on its own sensor only.
    /// </summary>
    public static void StopAll()
    {
        NetworkStatusSensor.Shared.Stop();
        PersistenceGuardSensor.Shared.Stop();
        KeychainSensor.Shared.Stop();
        SessionSensor.Shared.Stop();
        UISafetySensor.Shared.Stop();
        SyncSensor.Shared.Stop();
        IMAPSyncSensor.Shared.Stop();
    }
}
