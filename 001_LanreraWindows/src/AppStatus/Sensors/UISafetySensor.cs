using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// UISafetySensor (V3.7) — UI 상태 불일치 등 UI 안전 관측(쿨다운 경유).
/// </summary>
public sealed class UISafetySensor
{
    public static readonly UISafetySensor Shared = new();
    static readonly TimeSpan Cooldown = ErrorPolicy.Dedup.UiSafety;

    DateTime _lastUIStateMismatchAt = DateTime.MinValue;

    UISafetySensor() { }
    public void Start() { }
    public void Stop() { }

    /// <summary>UI 상태 불변식 위배 raise(쿨다운 안의 반복은 억제).</summary>
    public void UiStateMismatch(string screen, string module, string function = "", string? correlationId = null,
        ErrorLevel level = ErrorLevel.Warning, Dictionary<string, string>? tags = null) {
        var now = DateTime.UtcNow;
        // One cooldown for all screens: a mismatch on one screen hides mismatches elsewhere until
        // it ends.
        if (now - _lastUIStateMismatchAt < Cooldown) { return; }
        _lastUIStateMismatchAt = now;
        SensorHub.Raise(ErrorCode.VerificationFailed, screen, module, function, level, correlationId: correlationId, extraTags: tags);
    }
}
