/*
 * Saves one JSON record per workflow run in the account's workflow-logs directory and reads those
 * records back. SaveLog copies the execution context, including one entry per executed node, into
 * a LogEntry and writes it atomically. If serializing or writing fails, it logs the error and
 * reports it to the workflow sensor without rethrowing, then trims the directory to the retention
 * cap. Reads sort files by creation time, newest first, and skip any file that fails to parse.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>워크플로우 실행 로그(run-{XX}.json) 저장소.
/// macOS `WorkflowExecutionLog` 도메인 1:1 이식.
///
/// 저장 위치: 계정 데이터 루트 하위 `workflow-logs\run-*.json`
/// 보관 정책: 정책 원장 상한(기본 100건, 오래된 파일부터 자동 정리)
/// 파일명 규칙: `run-{runIdPrefix}-{timestamp}.json`
///
/// 로그 저장은 best-effort 라 실행을 막지 않지만, 저장 실패는 로그와 감지기에 남긴다.</summary>
public sealed class WorkflowExecutionLog
{
    /// <summary>보관 상한 — 정책 원장(<c>device.workflow_run_logs</c>, 100)에서 파생한다.
    /// 기본 경로에서는 사용자 정책(보관 화면·config.json)을 따른다(붙박이 상한으로 되돌리지 않음) —
    /// 설정에서 100 으로 바꿔도 200건까지 보관됐던 것을 정책대로 정리한다.</summary>
    private static readonly int MaxLogFiles = RetentionPolicy.Count("device.workflow_run_logs", 100);

    /// <summary>
    /// Null-valued properties are left out of the file, so on read those fields keep their
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // ExecutionPaths.workflowLogsDir — 계정 루트 하위(workflow-logs) 파생.
    private readonly string _rootDir;
    /// <summary>
    /// This is recomputed from the root on every access rather than cached.
    /// </summary>
    private string _logDirectory => AccountDataFolder.DirUnder(_rootDir, "workflow-logs");

    public WorkflowExecutionLog(AppPaths paths)
    {
        _rootDir = paths.RootDir;
    }

    public void SaveLog(WorkflowExecutionContext context)
    {
        // DurationMs reads the clock again, so it can differ slightly from CompletedAt minus
        // StartedAt, and the int cast drops fractional milliseconds. For example, 1250.7 ms is
        // stored as 1250. A node with no CompletedAt gets a null DurationMs.
        var entry = new LogEntry
        {
            RunId = context.RunId,
            WorkflowId = context.Workflow.Id,
            WorkflowName = context.Workflow.Name,
            TriggerEmailId = context.TriggerEmail.Id ?? string.Empty,
            TriggerEmailSubject = context.TriggerEmail.Subject,
            TriggerSender = context.TriggerEmail.Email,
            Status = context.Status.ToString().ToLowerInvariant(),
            ErrorMessage = context.ErrorMessage,
            StartedAt = context.StartedAt,
            CompletedAt = DateTime.UtcNow,
            DurationMs = (int)(DateTime.UtcNow - context.StartedAt).TotalMilliseconds,
            NodeLog = context.ExecutionLog.Select(e => new NodeLogEntry
            {
                NodeId = e.NodeId,
                NodeType = e.NodeType.RawValue(),
                Result = e.Result.ToString().ToLowerInvariant(),
                ErrorMessage = e.ErrorMessage,
                StartedAt = e.StartedAt,
                CompletedAt = e.CompletedAt,
                DurationMs = e.CompletedAt is { } c ? (int?)(c - e.StartedAt).TotalMilliseconds : null,
            }).ToList(),
        };

        // The file name is the first 8 characters of RunId plus Unix seconds, e.g. RunId
        // "abcdef1234" at 1000 gives run-abcdef12-1000.json. Two saves with the same prefix in the
        // same second produce the same path.
        var filename = $"run-{Prefix(context.RunId, 8)}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json";
        var path = Path.Combine(_logDirectory, filename);
        try
        {
            var json = JsonSerializer.Serialize(entry, WriteOptions);
            AtomicFile.WriteAllText(path, json);
            Log.Verbose("[WorkflowLog] 실행 로그 저장: {File}", filename);
        }
        catch (Exception ex)
        {
            // 로그 저장은 best-effort 라 실행 자체는 막지 않지만, 실패를 숨기지는 않는다.
            Log.Error(ex, "[WorkflowLog] 로그 저장 실패");
            // The failure is also passed to the workflow sensor under the "saveLog" operation
            // name.
            WorkflowSensor.ExecutionFailed(nameof(WorkflowExecutionLog), "saveLog", ex);
        }
        // Trimming runs whether or not the write succeeded.
        CleanOldLogs();
    }

    /// <summary>최근 로그 목록 (최신순)</summary>
    public IReadOnlyList<LogEntry> RecentLogs(int limit = 20)
    {
        // A missing directory means there are no logs yet, so the result is an empty list.
        if (!Directory.Exists(_logDirectory)) return Array.Empty<LogEntry>();

        // Take(limit) is applied before decoding, so unreadable files still use up slots and the
        // list can be shorter than limit. Files are ordered by creation time, not by the timestamp
        // in their names.
        return Directory.EnumerateFiles(_logDirectory, "*.json")
            .OrderByDescending(File.GetCreationTimeUtc)
            .Take(limit)
            .Select(TryDecode)
            .Where(e => e is not null)
            .Cast<LogEntry>()
            .ToList();
    }

    /// <summary>특정 워크플로우의 실행 로그</summary>
    public IReadOnlyList<LogEntry> LogsForWorkflow(string id, int limit = 20) =>
        RecentLogs(100).Where(e => e.WorkflowId == id || e.WorkflowName == id).Take(limit).ToList();

    /// <summary>전체 로그 삭제 (로그아웃)</summary>
    public void ClearAllForLogout()
    {
        if (!Directory.Exists(_logDirectory)) return;
        // Errors on each file are swallowed, so one file that cannot be deleted does not stop the
        // others from being removed.
        foreach (var file in Directory.EnumerateFiles(_logDirectory, "*.json"))
        {
            try {
                File.Delete(file);
            } catch {
            }
        }
    }

    private void CleanOldLogs()
    {
        if (!Directory.Exists(_logDirectory)) return;
        var enumerated = Directory.EnumerateFiles(_logDirectory, "*.json").ToList();
        // For example, with a cap of 100 and 103 files, the 3 oldest by creation time are selected
        // for deletion.
        if (enumerated.Count <= MaxLogFiles) return;
        var deletable = enumerated
            .OrderBy(File.GetCreationTimeUtc)
            .Take(enumerated.Count - MaxLogFiles)
            .ToList();
        foreach (var file in deletable) {
            try
            {
                File.Delete(file);
            }
            catch
            {
            }
        }
        // The count logged is the number selected, not the number actually deleted, since delete
        // failures are ignored.
        if (deletable.Count > 0) Log.Verbose("[WorkflowLog] 오래된 로그 {N}개 정리", deletable.Count);
    }

    private static LogEntry? TryDecode(string path)
    {
        try {
            // Any read or parse error returns null, and RecentLogs filters those entries out.
            return JsonSerializer.Deserialize<LogEntry>(File.ReadAllText(path));
        } catch {
            return null;
        }
    }

    /// <summary>문자열에서 앞 n자만 취해 파일명에 쓰임새있는 prefix 를 만든다. macOS prefix(_:length:) 이식.</summary>
    private static string Prefix(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>실행 로그 파일 한 건의 내부 포맷 — macOS `WorkflowExecutionLog.LogEntry` 이식.</summary>
    public sealed class LogEntry
    {
        /// <summary>
        /// Empty-string defaults keep these fields non-null when a stored file lacks them.
        /// </summary>
        public string RunId { get; set; } = string.Empty;
        public string WorkflowId { get; set; } = string.Empty;
        public string WorkflowName { get; set; } = string.Empty;
        public string TriggerEmailId { get; set; } = string.Empty;
        public string? TriggerEmailSubject { get; set; }
        public string? TriggerSender { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CompletedAt { get; set; }
        public int DurationMs { get; set; }
        public List<NodeLogEntry> NodeLog { get; set; } = new();
    }

    /// <summary>
    /// CompletedAt and DurationMs are nullable because a node may have no completion time when the
    /// run is logged.
    /// </summary>
    public sealed class NodeLogEntry
    {
        public string NodeId { get; set; } = string.Empty;
        public string NodeType { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int? DurationMs { get; set; }
    }
}
