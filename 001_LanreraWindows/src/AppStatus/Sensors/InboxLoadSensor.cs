using System;
using System.Collections.Generic;
using Serilog;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// 메일 로드(IMAP 헤더 부르기) 로그 수집 센서.
/// 메일 로드 실패는 원격 영향으로 간주해 `SensorHub.Escalate` 로 보냅니다.
/// 시작은 `Raise`, 성공은 `Resolve` 입니다.
/// </summary>
public static class InboxLoadSensor
{
    /// <summary>
    /// Guards both LoadStartTimes and _lastLoggedFilterKey. Events are sent outside the lock.
    /// </summary>
    private static readonly object Lk = new object();
    private static readonly Dictionary<string, DateTime> LoadStartTimes = new();
    /// <summary>
    /// Holds the filter key of the last start that was sent, so repeated starts for the same filter
    /// are dropped.
    /// </summary>
    private static string? _lastLoggedFilterKey;

    /// <summary>로딩 시작.</summary>
    public static void LoadStarted(string? account, string inboxType)
    {
        // A null account becomes "all", so null and a literal "all" share one key. Example:
        // account null with inboxType "primary" gives the key "all_primary".
        var accountKey = account ?? "all";
        var filterKey = $"{accountKey}_{inboxType}";
        lock (Lk)
        {
            // A start for the same filter as the last one sent is dropped. LoadCompleted and
            // LoadFailed clear this key, so a repeat start for that filter after its load ends
            // is sent again.
            if (filterKey == _lastLoggedFilterKey) return;
            _lastLoggedFilterKey = filterKey;
            // Recording the start time while still under the lock lets LoadCompleted and
            // LoadFailed pair with it.
            LoadStartTimes[filterKey] = DateTime.UtcNow;
        }

        // 수신함 로드는 사용자 화면에서 발생(대부분 MainUI) — 화면명이 없으면 MainUI 사용.
        var screen = TelemetryRuntime.CurrentScreenName;
        if (string.IsNullOrEmpty(screen)) screen = "MainUI";
        var startTags = new Dictionary<string, string>
        {
            ["inbox_type"] = inboxType,
            ["account"] = PIIRedactor.NormalizedAccountRef(account ?? "all"),
            ["stage"] = "started"
        };
        // 전송 시점 accountIdHash(있을 때만).
        var startHash = TelemetryRuntime.ComputeAccountHash(account);
        if (!string.IsNullOrEmpty(startHash)) startTags["accountIdHash"] = startHash;
        SensorHub.Raise(ErrorCode.InboxLoadFailed, screen, "MainUIViewModel", "LoadStarted",
            ErrorLevel.Info, extraTags: startTags);
    }

    /// <summary>로딩 성공.</summary>
    public static void LoadCompleted(string? account, string inboxType, int emailCount)
    {
        var accountKey = account ?? "all";
        var filterKey = $"{accountKey}_{inboxType}";

        DateTime startTime;
        lock (Lk)
        {
            // A completion with no recorded start is silently ignored. The entry is removed so
            // that only one completion is reported for each start.
            if (!LoadStartTimes.TryGetValue(filterKey, out startTime)) return;
            LoadStartTimes.Remove(filterKey);
            if (_lastLoggedFilterKey == filterKey) _lastLoggedFilterKey = null;
        }
        // The cast to int truncates the fraction of a millisecond and overflows after about 24.8
        // days.
        var durationMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;

        var screen = TelemetryRuntime.CurrentScreenName;
        if (string.IsNullOrEmpty(screen)) screen = "MainUI";
        var completeTags = new Dictionary<string, string>
        {
            ["inbox_type"] = inboxType,
            ["account"] = PIIRedactor.NormalizedAccountRef(account ?? "all"),
            ["email_count"] = emailCount.ToString(),
            ["duration_ms"] = durationMs.ToString(),
            ["stage"] = "success"
        };
        // 전송 시점 accountIdHash(있을 때만).
        var completeHash = TelemetryRuntime.ComputeAccountHash(account);
        if (!string.IsNullOrEmpty(completeHash)) completeTags["accountIdHash"] = completeHash;
        SensorHub.Resolve(ErrorCode.InboxLoadFailed, screen, "MainUIViewModel", "LoadCompleted",
            ErrorLevel.Info, extraTags: completeTags);
    }

    /// <summary>로딩 실패.</summary>
    public static void LoadFailed(string? account, string inboxType, Exception error)
    {
        var accountKey = account ?? "all";
        var filterKey = $"{accountKey}_{inboxType}";

        DateTime startTime;
        lock (Lk)
        {
            if (!LoadStartTimes.TryGetValue(filterKey, out startTime)) return;
            LoadStartTimes.Remove(filterKey);
            // Clearing the last key lets a retry of the same filter send a new start.
            _lastLoggedFilterKey = null;
        }
        var durationMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;

        var screen = TelemetryRuntime.CurrentScreenName;
        if (string.IsNullOrEmpty(screen)) screen = "MainUI";
        var failTags = new Dictionary<string, string>
        {
            ["inbox_type"] = inboxType,
            ["account"] = PIIRedactor.NormalizedAccountRef(account ?? "all"),
            ["duration_ms"] = durationMs.ToString(),
            ["stage"] = "failure",
            ["detail"] = error.Message
        };
        // 전송 시점 accountIdHash(있을 때만).
        var failHash = TelemetryRuntime.ComputeAccountHash(account);
        if (!string.IsNullOrEmpty(failHash)) failTags["accountIdHash"] = failHash;
        SensorHub.Escalate(ErrorCode.InboxLoadFailed, screen, "MainUIViewModel", "LoadFailed",
            ErrorLevel.Error, error, extraTags: failTags);
    }
}
