using System;
using System.Collections.Generic;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// UpdateSensor — 앱 업데이트(in-app update) 부팅 게이트 진행과 실패 관측.
/// </summary>
public static class UpdateSensor
{
    /// <summary>부팅 업데이트 게이트 시작</summary>
    public static void GateStarted() => SensorHub.Raise(ErrorCode.EnvironmentDetected, "LanreraApp", "UpdateGate", "", ErrorLevel.Info, extraTags: new() { ["action"] = "update.gate.started" });

    /// <summary>부팅 업데이트 게이트 종료 — result 태그로 결과 전달</summary>
    public static void GateEnded(string result) => SensorHub.Resolve(ErrorCode.EnvironmentDetected, "LanreraApp", "UpdateGate", "", extraTags: new() { ["action"] = "update.gate.ended", ["result"] = result });

    /// <summary>부팅 업데이트 게이트 건너뜀 — reason 태그로 사유 전달</summary>
    public static void GateSkipped(string reason) => SensorHub.Raise(ErrorCode.EnvironmentDetected, "LanreraApp", "UpdateGate", "", ErrorLevel.Info, extraTags: new() { ["action"] = "update.gate.skipped", ["reason"] = reason });

    /// <summary>업데이트 큐 적재 — source=gate(부트 게이트)|view(설정 「업데이트 확인」 등)</summary>
    public static void GateEnqueued(string source) => SensorHub.Raise(ErrorCode.EnvironmentDetected, "LanreraApp", "UpdateGate", "", ErrorLevel.Info, extraTags: new() { ["action"] = "update.gate.enqueued", ["source"] = source });

    /// <summary>update check/다운로드/활성화 실패. op는 호출부 컨텍스트 식별자(예 `UpdateKit.check`, `UpdateKit.download` 등).</summary>
    public static void Failed(string op, string? version = null, Exception? error = null, Dictionary<string, string>? extraTags = null) {
        // Caller tags are copied, so the op and version keys written next override theirs without
        // changing the caller's dictionary.
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;
        // A missing version is sent as "unknown" so the tag is always present.
        tags["version"] = version ?? "unknown";
        // A null error still escalates, with the tags alone describing the failure.
        SensorHub.Escalate(ErrorCode.UpdateDownloadFailed, "Update", "UpdateKit", "", ErrorLevel.Warning, error, extraTags: tags);
    }
}
