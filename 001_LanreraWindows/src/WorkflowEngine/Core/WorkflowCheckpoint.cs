/*
 * Saves each workflow run's progress as one JSON file per run id in a per-account
 * "workflow-checkpoints" folder, so that runs which were cut off or are waiting for an approval
 * can be found and picked up again. WorkflowCheckpointManager builds a snapshot from the execution
 * context in Save or SaveSuspended and writes it through AtomicFile. Later calls load, re-stamp,
 * patch or delete those files as runs complete, fail, time out or age out. A file that can't be
 * read is treated as missing. WorkflowDataValueJsonConverter writes each data value as a
 * {kind,value} object and reads back either that shape or a bare JSON value.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;
using Serilog.Events;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// The stored snapshot of one run. With the manager's options, null properties are left out of the
/// file and Status is written as a camelCase string.
/// </summary>
public sealed class WorkflowCheckpoint
{
    public required string RunId { get; init; }
    public required string WorkflowId { get; init; }
    public required string WorkflowName { get; init; }
    public string? TriggerEmailId { get; init; }
    public string? TriggerAccountEmail { get; init; }

    public CheckpointStatus Status { get; init; }
    /// <summary>
    /// Copied in order from the context, so LastCompletedNodeId is always its last entry, or null
    /// when the list is empty.
    /// </summary>
    public List<string> CompletedNodeIds { get; init; } = [];
    public string? LastCompletedNodeId { get; init; }

    public Dictionary<string, WorkflowDataValue> DataStore { get; init; } = [];

    /// <summary>
    /// UTC time of the most recent write. BuildCheckpoint and Clone set it again on every write, so
    /// marking a run Failed restarts its age for RecoverableRuns and CleanupStale.
    /// </summary>
    public DateTime SavedAt { get; init; }

    public DateTime StartedAt { get; init; }

    /// <summary>
    /// Set only through SaveSuspended. Clone carries it into Failed copies, so the cleanup log can
    /// still show the approval timeout.
    /// </summary>
    public SuspensionDetail? SuspensionInfo { get; set; }

    public enum CheckpointStatus { Running, Completed, Failed, Abandoned, Suspended }

    public sealed class SuspensionDetail
    {
        public required string SuspendedNodeId { get; init; }
        public required string Question { get; init; }
        public List<string> Choices { get; init; } = [];
        /// <summary>
        /// CleanupExpiredSuspensions compares this with DateTime.UtcNow, so a value stored in local
        /// time would move the expiry by the UTC offset.
        /// </summary>
        public DateTime SuspendedAt { get; init; }
        public DateTime TimeoutAt { get; init; }
    }
}

public sealed class WorkflowCheckpointManager
{
    private readonly string _rootDir;
    /// <summary>
    /// Worked out again on every access instead of being cached.
    /// </summary>
    private string _checkpointDir => AccountDataFolder.DirUnder(_rootDir, "workflow-checkpoints");

    // Retention of the "device.checkpoint" policy (24 h by default), exposed as seconds for the
    // `age > limit` comparisons. AbandonedThresholdSeconds below is the separate 5-minute
    // threshold after which a still-Running checkpoint counts as recoverable.
    private static readonly double StaleAfterSeconds = RetentionPolicy.Keep("device.checkpoint", TimeSpan.FromHours(24)).TotalSeconds;

    /// <summary>
    /// 300 seconds. A Running checkpoint saved longer ago than this is no longer treated as a live
    /// run and becomes recoverable.
    /// </summary>
    private const double AbandonedThresholdSeconds = 5 * 60;
    private static readonly JsonSerializerOptions Options = CreateOptions();
    /// <summary>
    /// Shared by every method that opens or writes files. C# locks are reentrant, so
    /// UpdateSuspendedValue can hold this lock while Load and WriteCheckpoint take it again.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Best-effort logging: swallows logger exceptions
    /// so a Serilog failure can never abort a checkpoint write in progress.
    /// </summary>
    private static void SafeLog(Action write) { try { write(); } catch { } }

    /// <summary>
    /// 워크플로 이름 로그 태그(빈 이름이어도 안전). 본문은 형태만 남긴다.
    /// </summary>
    private static string WfTag(string? name)
    {
        // Returns "-" for null or empty names and "?" if the privacy formatter throws, so building
        // a log line can never throw.
        try { return string.IsNullOrEmpty(name) ? "-" : LogPrivacy.ShapeTagged(name); }
        catch { return "?"; }
    }

    public WorkflowCheckpointManager(AppPaths paths) => _rootDir = paths.RootDir;

    /// <summary>
    /// Overwrites the run's single file with a fresh Running snapshot. A failed write is logged and
    /// not reported to the caller.
    /// </summary>
    public void Save(WorkflowExecutionContext context)
    {
        var checkpoint = BuildCheckpoint(context, WorkflowCheckpoint.CheckpointStatus.Running, null);
        WriteCheckpoint(checkpoint);
    }

    /// <summary>
    /// A finished run's file is deleted, not rewritten as Completed. A missing file is a silent
    /// no-op, and a failed delete leaves the old Running or Suspended file in place.
    /// </summary>
    public void MarkCompleted(string runId)
    {
        lock (_lock)
        {
            var file = CheckpointUrl(runId);
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    SafeLog(() => Log.Debug("[WorkflowCheckpoint] 완료 처리 — 체크포인트 삭제: runId={RunId}", runId));
                }
            }
            catch (Exception ex)
            {
                SafeLog(() => Log.Warning(ex, "[WorkflowCheckpoint] 완료 처리 — 체크포인트 삭제 실패(무시): runId={RunId}", runId));
            }
        }
    }

    /// <summary>
    /// Keeps every field of the loaded checkpoint, including suspension info, and changes only the
    /// status and SavedAt. CleanupStale then removes the Failed file whatever its age.
    /// </summary>
    public void MarkFailed(string runId)
    {
        var checkpoint = Load(runId);
        if (checkpoint == null)
        {
            SafeLog(() => Log.Debug("[WorkflowCheckpoint] 실패 표시 건너뜀 — 체크포인트 없음: runId={RunId}", runId));
            return;
        }

        var failed = Clone(checkpoint, WorkflowCheckpoint.CheckpointStatus.Failed);
        WriteCheckpoint(failed);
        SafeLog(() => Log.Debug(
            "[WorkflowCheckpoint] 실패 표시: runId={RunId} 직전 상태={Status} wf={Name}",
            runId, checkpoint.Status.ToString(), WfTag(checkpoint.WorkflowName)));
    }

    public WorkflowCheckpoint? Load(string runId)
    {
        lock (_lock)
        {
            return TryDecode(CheckpointUrl(runId));
        }
    }

    /// <summary>
    /// Only Running checkpoints count. Suspended, Failed and unreadable files are excluded.
    /// </summary>
    public List<WorkflowCheckpoint> LoadAllIncomplete() =>
        LoadAll()
            .Where(c => c.Status == WorkflowCheckpoint.CheckpointStatus.Running)
            .ToList();

    /// <summary>
    /// Same snapshot as Save, but with status Suspended and the approval question attached. Later
    /// Save calls for the same run overwrite it.
    /// </summary>
    public void SaveSuspended(WorkflowExecutionContext context, WorkflowCheckpoint.SuspensionDetail suspensionInfo)
    {
        var checkpoint = BuildCheckpoint(context, WorkflowCheckpoint.CheckpointStatus.Suspended, suspensionInfo);
        WriteCheckpoint(checkpoint);
        SafeLog(() => Log.Debug(
            "[WorkflowCheckpoint] 승인 대기 저장: runId={RunId} wf={Name} 노드={Node} 멈춤 {SuspendedAt:o} → 만료 {TimeoutAt:o} · 완료 노드 {Done}개 · 값 {Keys}개 · 메일={EmailId}",
            checkpoint.RunId, WfTag(checkpoint.WorkflowName), suspensionInfo.SuspendedNodeId,
            suspensionInfo.SuspendedAt, suspensionInfo.TimeoutAt, checkpoint.CompletedNodeIds.Count,
            checkpoint.DataStore.Count, LogPrivacy.MailTag(checkpoint.TriggerEmailId)));
    }

    /// <summary>
    /// Returns null both when the file is missing or unreadable and when it holds any status other
    /// than Suspended.
    /// </summary>
    public WorkflowCheckpoint? LoadSuspended(string runId)
    {
        var checkpoint = Load(runId);
        return checkpoint?.Status == WorkflowCheckpoint.CheckpointStatus.Suspended ? checkpoint : null;
    }

    public List<WorkflowCheckpoint> LoadAllSuspended() =>
        LoadAll()
            .Where(c => c.Status == WorkflowCheckpoint.CheckpointStatus.Suspended)
            .ToList();

    /// <summary>
    /// Patches one data value inside an exact suspended run's checkpoint. Returns false when no
    /// Suspended checkpoint exists for that run; nothing writes a non-Suspended checkpoint here,
    /// so a 승인/취소 that already happened can't be clobbered.
    /// </summary>
    public bool UpdateSuspendedValue(string runId, string key, WorkflowDataValue value)
    {
        // Reading, changing and writing all happen under one lock hold, so a status change written
        // by another thread can't land between the status check and the write.
        lock (_lock)
        {
            var checkpoint = LoadSuspended(runId);
            if (checkpoint == null)
            {
                SafeLog(() => Log.Information(
                    "[WorkflowCheckpoint] 승인 대기 값 갱신 건너뜀 — 승인 대기 체크포인트 없음: runId={RunId} key={Key}", runId, key));
                return false;
            }
            // Changes the loaded copy and writes it back without calling Clone, so SavedAt and the
            // suspension timeout stay as they were.
            checkpoint.DataStore[key] = value;
            return WriteCheckpoint(checkpoint);
        }
    }

    /// <summary>
    /// Turns Suspended checkpoints whose approval deadline has passed into Failed ones. The next
    /// CleanupStale deletes them.
    /// </summary>
    public void CleanupExpiredSuspensions()
    {
        var all = LoadAll();
        foreach (var checkpoint in all)
        {
            if (checkpoint.Status != WorkflowCheckpoint.CheckpointStatus.Suspended)
                continue;
            var info = checkpoint.SuspensionInfo;
            // A Suspended checkpoint without SuspensionInfo never expires here and is removed only
            // by CleanupStale's age limit. The comparison is inclusive: with TimeoutAt 10:00:00
            // UTC, the run is kept at exactly 10:00:00 and failed from 10:00:00.001 on.
            if (info == null || DateTime.UtcNow <= info.TimeoutAt)
                continue;

            var failed = Clone(checkpoint, WorkflowCheckpoint.CheckpointStatus.Failed);
            WriteCheckpoint(failed);
            SafeLog(() => Log.Information(
                "[WorkflowCheckpoint] 만료된 승인 대기 실행 실패 처리: {Name} runId={RunId} 노드={Node} 멈춤 {SuspendedAt:o} · 만료 {TimeoutAt:o} · 지금(UTC) {Now:o}",
                WfTag(checkpoint.WorkflowName), checkpoint.RunId, info.SuspendedNodeId,
                info.SuspendedAt, info.TimeoutAt, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Accepts runs whose age is strictly between 300 s and the retention limit (86400 s with the
    /// 24 h default). For example, 240 s is too fresh to count as abandoned, 7200 s is recoverable,
    /// and 90000 s is too old.
    /// </summary>
    public List<WorkflowCheckpoint> RecoverableRuns()
    {
        var now = DateTime.UtcNow;
        return LoadAllIncomplete()
            .Where(c => { var age = (now - c.SavedAt).TotalSeconds; return age > AbandonedThresholdSeconds && age < StaleAfterSeconds; })
            .ToList();
    }

    /// <summary>
    /// Deletes Completed and Failed checkpoints, and any checkpoint whose SavedAt is older than
    /// `olderThanSeconds` (default: the `device.checkpoint` retention, 24 h).
    /// </summary>
    public void CleanupStale(double? olderThanSeconds = null)
    {
        // With olderThanSeconds 3600, a Running or Suspended checkpoint saved 2 h ago is deleted,
        // even if its approval timeout is still ahead.
        var limit = olderThanSeconds ?? StaleAfterSeconds;
        var all = LoadAllWithPaths();
        foreach (var (file, checkpoint) in all)
        {
            // Age is measured from SavedAt, which Clone refreshes, so a Failed copy looks young.
            // That is why terminal states are matched by status and not by age.
            var age = (DateTime.UtcNow - checkpoint.SavedAt).TotalSeconds;
            // Completed and Failed are terminal: removed regardless of age.
            if (checkpoint.Status is WorkflowCheckpoint.CheckpointStatus.Completed or WorkflowCheckpoint.CheckpointStatus.Failed
                || age > limit)
            {
                // When a delete fails, the checkpoint is skipped and the deletion log line below
                // is not written.
                try { File.Delete(file); }
                catch (Exception ex) { var e = ex; SafeLog(() => Log.Debug(e, "[WorkflowCheckpoint] 정리 — 체크포인트 삭제 실패(무시): runId={RunId}", checkpoint.RunId)); continue; }
                // A Suspended checkpoint can reach this point only by exceeding the age limit.
                // Such deletions are logged at Warning and all others at Debug.
                var lvl = checkpoint.Status == WorkflowCheckpoint.CheckpointStatus.Suspended ? LogEventLevel.Warning : LogEventLevel.Debug;
                SafeLog(() => Log.Write(lvl, "[WorkflowCheckpoint] 정리 — 체크포인트 삭제: runId={RunId} wf={Name} 상태={Status} 저장 후 {AgeSec}s (기준 {Limit}s) · 승인 만료 {TimeoutAt}",
                    checkpoint.RunId, WfTag(checkpoint.WorkflowName), checkpoint.Status.ToString(), (long)age, (long)limit, checkpoint.SuspensionInfo?.TimeoutAt.ToString("o") ?? "-"));
            }
        }
    }

    /// <summary>
    /// 로그아웃할 때 체크포인트 파일을 모두 지운다.
    /// </summary>
    public void ClearAllForLogout()
    {
        lock (_lock)
        {
            // No folder means nothing was ever saved for this account. The method returns without
            // logging.
            if (!Directory.Exists(_checkpointDir))
                return;
            foreach (var file in Directory.EnumerateFiles(_checkpointDir, "*.json"))
            {
                try { File.Delete(file); }
                catch (Exception ex) { var n = Path.GetFileName(file); SafeLog(() => Log.Debug(ex, "[WorkflowCheckpointManager] 로그아웃 정리 — 삭제 실패(무시): {File}", n)); }
            }
        }
        // Reached only when the folder existed, and logged even if some deletes failed.
        Log.Verbose("[WorkflowCheckpointManager] 로그아웃으로 체크포인트 전체 삭제");
    }

    /// <summary>
    /// The node list is copied with ToList, so later progress in the context does not change a
    /// snapshot that has already been built.
    /// </summary>
    private WorkflowCheckpoint BuildCheckpoint(
        WorkflowExecutionContext context,
        WorkflowCheckpoint.CheckpointStatus status,
        WorkflowCheckpoint.SuspensionDetail? suspensionInfo)
    {
        var done = context.CompletedNodeIds;
        return new WorkflowCheckpoint
        {
            RunId = context.RunId,
            WorkflowId = context.Workflow.Id,
            WorkflowName = context.Workflow.Name,
            TriggerEmailId = context.TriggerEmail.Id,
            TriggerAccountEmail = context.TriggerEmail.AccountEmail,
            Status = status,
            CompletedNodeIds = done.ToList(),
            LastCompletedNodeId = done.LastOrDefault(),
            DataStore = context.DataStoreSnapshot(),
            SavedAt = DateTime.UtcNow,
            StartedAt = context.StartedAt,
            SuspensionInfo = suspensionInfo
        };
    }

    /// <summary>
    /// Only the collections are copied. WorkflowDataValue items and the SuspensionInfo object are
    /// shared with the source checkpoint.
    /// </summary>
    private static WorkflowCheckpoint Clone(WorkflowCheckpoint src, WorkflowCheckpoint.CheckpointStatus status) =>
        new()
        {
            RunId = src.RunId,
            WorkflowId = src.WorkflowId,
            WorkflowName = src.WorkflowName,
            TriggerEmailId = src.TriggerEmailId,
            TriggerAccountEmail = src.TriggerAccountEmail,
            Status = status,
            CompletedNodeIds = src.CompletedNodeIds.ToList(),
            LastCompletedNodeId = src.LastCompletedNodeId,
            DataStore = new Dictionary<string, WorkflowDataValue>(src.DataStore),
            SavedAt = DateTime.UtcNow,
            StartedAt = src.StartedAt,
            SuspensionInfo = src.SuspensionInfo
        };

    /// <summary>
    /// Returns false on any serialization or I/O error, including JsonData text that can't be
    /// parsed. Only UpdateSuspendedValue passes this result on to its caller.
    /// </summary>
    private bool WriteCheckpoint(WorkflowCheckpoint checkpoint)
    {
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(checkpoint, Options);
                AtomicFile.WriteAllText(CheckpointUrl(checkpoint.RunId), json);
                return true;
            }
            catch (Exception ex) { SafeLog(() => Log.Warning(ex, "[WorkflowCheckpoint] 체크포인트 저장 실패: {RunId} 상태={Status} wf={Name} 값 {Keys}개", checkpoint.RunId, checkpoint.Status.ToString(), WfTag(checkpoint.WorkflowName), checkpoint.DataStore.Count)); return false; }
        }
    }

    private List<WorkflowCheckpoint> LoadAll() =>
        LoadAllWithPaths().Select(t => t.Checkpoint).ToList();

    /// <summary>
    /// Files that don't decode are left out without notice. The returned path is the one that was
    /// read, so CleanupStale deletes exactly that file, whatever RunId it contains.
    /// </summary>
    private List<(string Path, WorkflowCheckpoint Checkpoint)> LoadAllWithPaths()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_checkpointDir))
                return [];

            return Directory.EnumerateFiles(_checkpointDir, "*.json")
                .Select(url => (Path: url, Checkpoint: TryDecode(url)))
                .Where(t => t.Checkpoint != null)
                .Select(t => (Path: t.Path, Checkpoint: t.Checkpoint!))
                .ToList();
        }
    }

    /// <summary>
    /// A file holding the JSON literal null also comes back as null. An exception thrown by the
    /// value converter makes the whole checkpoint count as unreadable.
    /// </summary>
    private static WorkflowCheckpoint? TryDecode(string url)
    {
        try
        {
            if (!File.Exists(url))
                return null;
            return JsonSerializer.Deserialize<WorkflowCheckpoint>(File.ReadAllText(url), Options);
        }
        catch (Exception ex)
        {
            // 해석에 실패한 파일은 없는 것으로 보며, 같은 파일의 실패는 한 번만 기록한다.
            SafeLog(() =>
            {
                // TryAdd succeeds only the first time for a path, and entries are never removed. A
                // file that fails, is repaired and fails again is therefore logged only once per
                // process.
                if (DecodeFailureLogged.TryAdd(url, 0))
                    Log.Warning(ex, "[WorkflowCheckpoint] 체크포인트 해석 실패 — 없는 것으로 본다: {File}", Path.GetFileName(url));
            });
            return null;
        }
    }

    // 해석 실패를 이미 기록한 파일 경로(프로세스 수명 동안).
    private static readonly ConcurrentDictionary<string, byte> DecodeFailureLogged =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Shared by every read and write. Changing these options changes the file format that existing
    /// checkpoints must still decode.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase), new WorkflowDataValueJsonConverter() }
    };

    /// <summary>
    /// The run id becomes the file name as it is, so Load, Save and delete all reach the same file
    /// for a given run.
    /// </summary>
    private string CheckpointUrl(string runId) => Path.Combine(_checkpointDir, runId + ".json");
}

/// <summary>
/// Turns WorkflowDataValue into JSON and back. Write always emits {"kind":..., "value":...}, and
/// Read also accepts plain values that lack that wrapper.
/// </summary>
internal sealed class WorkflowDataValueJsonConverter : JsonConverter<WorkflowDataValue>
{
    public override WorkflowDataValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue reads the whole value, including nested arrays and objects, and leaves the
        // reader past it, as the serializer expects.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Bare values such as 42, 3.5, "abc" or true become int, double, string or bool. Arrays,
        // objects without "kind", and null reach From as their raw JSON text.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("kind", out var kindEl))
            return WorkflowDataValue.From(ElementToObject(root));

        // An unknown or missing kind string falls back to Null, which the switch below maps to
        // Null.
        var kind = Enum.TryParse<WorkflowDataValueKind>(kindEl.GetString(), out var k)
            ? k
            : WorkflowDataValueKind.Null;

        // A recognized kind without a "value" property still produces Null.
        if (!root.TryGetProperty("value", out var valEl))
            return WorkflowDataValue.Null;

        // Getters such as GetInt32 throw when the stored value doesn't fit the kind, for example
        // 3.5 under Int. That exception fails the whole checkpoint decode.
        return kind switch
        {
            WorkflowDataValueKind.String      => WorkflowDataValue.String(valEl.GetString() ?? string.Empty),
            WorkflowDataValueKind.Int         => WorkflowDataValue.Int(valEl.GetInt32()),
            WorkflowDataValueKind.Double      => WorkflowDataValue.Double(valEl.GetDouble()),
            WorkflowDataValueKind.Bool        => WorkflowDataValue.Bool(valEl.GetBoolean()),
            WorkflowDataValueKind.Date        => WorkflowDataValue.Date(valEl.GetDateTime()),
            WorkflowDataValueKind.StringArray =>
                WorkflowDataValue.StringArray(valEl.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToList()),
            WorkflowDataValueKind.IntArray    =>
                WorkflowDataValue.IntArray(valEl.EnumerateArray().Select(e => e.GetInt32()).ToList()),
            WorkflowDataValueKind.DictArray   =>
                WorkflowDataValue.DictArray(valEl.EnumerateArray()
                    .Select(e => e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? string.Empty))
                    .ToList()),
            WorkflowDataValueKind.JsonData    => WorkflowDataValue.JsonData(valEl.GetRawText()),
            // 문자열로 쓰인 값은 그대로, 그 밖의 값은 원문 JSON 텍스트로 되돌린다.
            WorkflowDataValueKind.Dictionary  =>
                WorkflowDataValue.String(valEl.ValueKind == JsonValueKind.String
                    ? valEl.GetString() ?? string.Empty
                    : valEl.GetRawText()),
            _ => WorkflowDataValue.Null
        };
    }

    /// <summary>
    /// The kind is written with the enum's own member name, which Enum.TryParse in Read reads back
    /// as the same member.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, WorkflowDataValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", value.Kind.ToString());
        writer.WritePropertyName("value");
        switch (value.Kind)
        {
            case WorkflowDataValueKind.String:
                writer.WriteStringValue(value.StringValue);
                break;
            case WorkflowDataValueKind.Int:
                // GetValueOrDefault writes 0, 0.0 or false when the typed accessor has no value.
                writer.WriteNumberValue(value.AsInt.GetValueOrDefault());
                break;
            case WorkflowDataValueKind.Double:
                writer.WriteNumberValue(value.AsDouble.GetValueOrDefault());
                break;
            case WorkflowDataValueKind.Bool:
                writer.WriteBooleanValue(value.AsBool.GetValueOrDefault());
                break;
            case WorkflowDataValueKind.Date:
                // Written as an ISO 8601 round-trip string, which GetDateTime in Read parses. A
                // null AnyValue is written as DateTime.MinValue.
                writer.WriteStringValue(((DateTime)(value.AnyValue ?? DateTime.MinValue)).ToString("o"));
                break;
            case WorkflowDataValueKind.StringArray:
                writer.WriteStartArray();
                foreach (var s in value.AsStringArray ?? [])
                    writer.WriteStringValue(s);
                writer.WriteEndArray();
                break;
            case WorkflowDataValueKind.IntArray:
                writer.WriteStartArray();
                // Reads the raw value as IReadOnlyList<int>. Anything else is written as an empty
                // array.
                foreach (var i in value.AnyValue as IReadOnlyList<int> ?? Array.Empty<int>())
                    writer.WriteNumberValue(i);
                writer.WriteEndArray();
                break;
            case WorkflowDataValueKind.DictArray:
                writer.WriteStartArray();
                foreach (var dict in value.AsDictArray ?? [])
                {
                    writer.WriteStartObject();
                    foreach (var (k, v) in dict)
                        writer.WriteString(k, v);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            case WorkflowDataValueKind.JsonData:
                // The stored text is parsed and embedded as real JSON, not as a quoted string.
                // Read returns it as raw text through GetRawText.
                using (var doc = JsonDocument.Parse(value.StringValue!))
                    doc.RootElement.WriteTo(writer);
                break;
            case WorkflowDataValueKind.Dictionary:
                // Written as a plain JSON string, so Read turns it back into a String-kind value.
                writer.WriteStringValue(value.StringValue);
                break;
            default:
                // Null and any kind not listed above are written as {"kind":...,"value":null}.
                // Read maps that to Null or fails in the getter for that kind.
                writer.WriteNullValue();
                break;
        }
        writer.WriteEndObject();
    }

    // {kind,value} 형태가 아닌 값은 생 값(정수를 우선)으로 읽는다.
    private static object? ElementToObject(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String                                     => el.GetString(),
        JsonValueKind.Number when el.TryGetInt32(out var i)      => i,
        JsonValueKind.Number                                     => el.GetDouble(),
        JsonValueKind.True or JsonValueKind.False                 => el.GetBoolean(),
        _                                                       => (object)el.GetRawText()
    };
}
