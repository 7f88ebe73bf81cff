/*
 * Reports SyncStateStore save, load and backup-recovery failures. Every method escalates as
 * TelemetrySinkWriteFailed at Warning with module SyncStateStore. They differ only in function
 * name, op tag, and whether an exception or a reason string is attached.
 */
using Serilog;
using System;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// SyncStateSensor (V3.7) — SyncStateStore 저장/로드/백업 복구 실패.
/// </summary>
public static class SyncStateSensor
{
    /// <summary>
    /// Uses "-" when the current screen name is null or empty.
    /// </summary>
    static string SafeScreen() { var s = TelemetryRuntime.CurrentScreenName; return string.IsNullOrEmpty(s) ? "-" : s; }

    public static void SaveFailed(string key, Exception error)
        => SensorHub.Escalate(ErrorCode.TelemetrySinkWriteFailed, SafeScreen(), "SyncStateStore", "SaveFailed", ErrorLevel.Warning, error,
            extraTags: new() { ["op"] = "save_final_failure", ["key"] = key });

    /// <summary>
    /// The string overloads add a reason tag in place of an exception.
    /// </summary>
    public static void SaveFailed(string key, string reason)
        => SensorHub.Escalate(ErrorCode.TelemetrySinkWriteFailed, SafeScreen(), "SyncStateStore", "SaveFailed", ErrorLevel.Warning,
            extraTags: new() { ["op"] = "save_final_failure", ["key"] = key, ["reason"] = reason });

    /// <summary>
    /// Both load overloads tag the op as json_decode_failure.
    /// </summary>
    public static void LoadCorrupted(string key, Exception error)
        => SensorHub.Escalate(ErrorCode.TelemetrySinkWriteFailed, SafeScreen(), "SyncStateStore", "LoadCorrupted", ErrorLevel.Warning, error,
            extraTags: new() { ["op"] = "json_decode_failure", ["key"] = key });

    public static void LoadCorrupted(string key, string reason)
        => SensorHub.Escalate(ErrorCode.TelemetrySinkWriteFailed, SafeScreen(), "SyncStateStore", "LoadCorrupted", ErrorLevel.Warning,
            extraTags: new() { ["op"] = "json_decode_failure", ["key"] = key, ["reason"] = reason });

    /// <summary>
    /// Backup recovery has an exception overload only.
    /// </summary>
    public static void BackupRecoveryFailed(string key, Exception error)
        => SensorHub.Escalate(ErrorCode.TelemetrySinkWriteFailed, SafeScreen(), "SyncStateStore", "BackupRecoveryFailed", ErrorLevel.Warning, error,
            extraTags: new() { ["op"] = "backup_recovery_failed", ["key"] = key });
}
