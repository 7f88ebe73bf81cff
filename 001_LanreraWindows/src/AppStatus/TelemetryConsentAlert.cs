using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 텔레메트리 1회 발송 안내의 진입점. 실제 확인창은 <see cref="TelemetryRuntime.RequestOneTimeSend"/>
/// 에 주입된 구현체가 띄운다.
/// </summary>
public static class TelemetryConsentAlert {
    /// <summary>전송 직전 1회 — 동의가 없고 보낼 이벤트가 있을 때만 창을 띄운다.</summary>
    public static void RequestOneTimeSend(
        string context,
        List<Dictionary<string, object>> events
        ) {
        // Consent already granted means no prompt at all, whatever the events hold.
        if (TelemetryRuntime.TelemetryConsentGranted) {
            return;
        }
        // An empty batch never prompts, so the user is not asked about nothing.
        if (events.Count == 0) {
            return;
        }
        // With no host implementation injected, the call is a silent no-op.
        TelemetryRuntime.RequestOneTimeSend?.Invoke(context, events);
    }
}
