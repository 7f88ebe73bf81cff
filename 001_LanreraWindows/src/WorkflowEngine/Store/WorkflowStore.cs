/*
 * Keeps three workflow pieces: per-workflow ordering of sync operations, a per-account
 * pending-sync state file, and JSON export/import plus built-in templates. WorkflowSyncCoordinator
 * chains operations that share a workflow id, so they run one at a time, and it drops any whose
 * sequence number is not newer than the last one started. WorkflowSyncQueue guards each read and
 * write with one lock. Reads go through Load, which folds the legacy id lists into the op map in
 * memory only. Writes go through Mutate, which folds them and saves. WorkflowTemplateStore exports
 * a workflow as a flat JSON object with sorted keys. On import it accepts the native or the legacy
 * shape, gives the workflow a new id, disables it and rebuilds connections and layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// Runs submitted operations per id in submission order, never two at once for one id. An operation
/// whose seq is not above the highest seq already started is skipped. Example: seq 5 is submitted,
/// then seq 3. Seq 3 waits for 5, finds 5 recorded, and completes without running its op.
/// </summary>
public sealed class WorkflowSyncCoordinator
{
    private readonly object _gate = new object();
    /// <summary>
    /// Holds the newest chained task per id. Each new submission waits on it, then replaces it.
    /// </summary>
    private readonly Dictionary<string, Task> _tail = new Dictionary<string, Task>();
    /// <summary>
    /// Records the highest seq that passed the freshness check per id. It is recorded before the op
    /// runs, so a failed op's seq still blocks a retry with the same seq.
    /// </summary>
    private readonly Dictionary<string, ulong> _lastApplied = new Dictionary<string, ulong>();
    /// <summary>
    /// Counts only ops that are actually running, not those waiting in a chain or skipped.
    /// </summary>
    private long _inFlight;

    /// <summary>같은 워크플로(id) 작업을 직렬화하는 체인에 합류. op 실행 직전 최신성 재확인(chain 탈락),
    /// 실행 중에는 in-flight 증가, finally에서 감소. 앞선 작업이 실패해도 영향 없음(catch 후 최신성으로만 판단).</summary>
    public Task Submit(string id, ulong seq, Func<Task> op)
    {
        // Reading and replacing the tail under one lock keeps two concurrent Submit calls for the
        // same id from chaining onto the same predecessor and running in parallel.
        lock (_gate)
        {
            var prev = _tail.TryGetValue(id, out var tail) ? tail : Task.CompletedTask;
            var next = ChainAsync(prev, id, seq, op);
            _tail[id] = next;
            return next;
        }
    }

    private async Task ChainAsync(Task prev, string id, ulong seq, Func<Task> op)
    {
        // Swallowing the predecessor's exception here only unblocks this link. The failure still
        // surfaces to whoever awaits the predecessor's own returned task.
        try { await prev.ConfigureAwait(false); } catch { }
        // Freshness is judged only once the predecessor has finished. An older seq queued behind a
        // newer one is therefore dropped at this point, and its task completes without error.
        if (!BeginIfFresh(id, seq)) return;
        Interlocked.Increment(ref _inFlight);
        // An exception from op faults this task for the Submit caller, but later links ignore it.
        try { await op().ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _inFlight); }
    }

    /// <summary>seq가 최신일 때만 기록, 탈락 시 false.</summary>
    private bool BeginIfFresh(string id, ulong seq)
    {
        lock (_gate)
        {
            // Example: last is 7. Seq 7 or 6 returns false, while seq 8 stores 8 and returns true.
            // The first seq seen for an id always passes.
            if (_lastApplied.TryGetValue(id, out var last) && last >= seq) return false;
            _lastApplied[id] = seq;
            return true;
        }
    }

    public long InFlightCount() => Interlocked.Read(ref _inFlight);
}

/// <summary>
/// 자동 O365 동기화의 로컬 대기열. 전부 account-keyed (멀티 O365 계정).
/// GuardedJsonFile 기반 — 쓰기는 Mutate(원자적 업데이트), 읽기는 Peek.
/// </summary>
public static class WorkflowSyncQueue
{
    /// <summary>
    /// Serializes this process's load/modify/save sequences; every public member holds it around
    /// Load or Mutate.
    /// </summary>
    private static readonly object Gate = new();

    public enum Op { Upsert, Delete }

    private const string GlobalKey = "_global"; // 계정 없는 경우

    private static string OpToStr(Op op) => op == Op.Delete ? "delete" : "upsert";

    /// <summary>
    /// Anything other than "delete" (case-insensitive), including null or unknown text, reads as
    /// Upsert.
    /// </summary>
    private static Op OpFromStr(string? s) =>
        string.Equals(s, "delete", StringComparison.OrdinalIgnoreCase) ? Op.Delete : Op.Upsert;

    private static readonly string FilePath = Path.Combine(
        Lanrera.Windows.ViewModels.AppDataFolder.Root, "workflow-sync-state.json");

    private static readonly GuardedJsonFile<State> File_ = new(
        () => FilePath, "[WorkflowSyncQueue]");

    private sealed class State
    {
        public Dictionary<string, List<string>> NeedsSync { get; set; } = new(); // 구 형식(id 목록, op 미정) — 로드 시 upsert로 승격 후 비움
        public Dictionary<string, Dictionary<string, string>> NeedsSyncOps { get; set; } = new(); // 계정키→(id→op)
        public Dictionary<string, bool> Migrated { get; set; } = new();                  // 계정/글로벌키→이주 1회 완료(재시도 방지)
        public Dictionary<string, bool> FirstEntryChecked { get; set; } = new();          // 계정/글로벌키→최초 진입 1회 대조
        public Dictionary<string, bool> NeedsDownload { get; set; } = new();              // Outlook 로딩 실패(오프라인 등) — 다음 새로고침에서 보장 다운로드
        public Dictionary<string, Dictionary<string, string>> HeldForReview { get; set; } = new(); // 계정키→(id→사유) — 자동 등록 보류
    }

    /// <summary>
    /// Example: null or "" maps to "_global", so account-less calls share one bucket; any non-empty
    /// account string is used as-is.
    /// </summary>
    private static string Key(string? acct) => !string.IsNullOrEmpty(acct) ? acct : GlobalKey;

    private static State Load()
    {
        // An empty or unreadable file yields a fresh State. Legacy absorption happens in memory
        // only, so the file keeps the legacy list until the next Mutate saves.
        var s = File_.Peek() ?? new State();
        AbsorbLegacy(s);
        return s;
    }

    /// <summary>구 형식(NeedsSync id 목록)을 op=upsert로 NeedsSyncOps에 흡수하고 비운다. 이미 NeedsSyncOps에
    /// 있는 id는 덮어쓰지 않음(더 최근 정보가 우선). 변경 여부 반환.</summary>
    private static bool AbsorbLegacy(State s)
    {
        // Returning false when nothing is absorbed lets Mutate report no change from this step.
        if (s.NeedsSync.Count == 0) return false;
        foreach (var kv in s.NeedsSync)
        {
            if (!s.NeedsSyncOps.TryGetValue(kv.Key, out var ops))
            {
                ops = new Dictionary<string, string>();
                s.NeedsSyncOps[kv.Key] = ops;
            }
            foreach (var id in kv.Value)
            {
                // Example: NeedsSyncOps holds w1→delete and the legacy list is [w1, w2]. The
                // result is w1→delete and w2→upsert.
                if (!ops.ContainsKey(id)) ops[id] = OpToStr(Op.Upsert);
            }
        }
        s.NeedsSync.Clear();
        return true;
    }

    /// <summary>상태를 원자적으로 변경. 실패는 경고 로그만 남기고 호출부로 전파하지 않는다.</summary>
    private static void Mutate(Func<State, bool> change, string op)
    {
        try
        {
            // The non-short-circuit | makes change(s) run even when AbsorbLegacy already returned
            // true. With || the requested change would be skipped whenever legacy data existed.
            // The combined flag goes to Update.
            File_.Update(() => new State(), s => AbsorbLegacy(s) | change(s));
        }
        catch (Exception ex)
        {
            // Callers get no signal of this failure; the call simply returns.
            Log.Warning(ex, "[WorkflowSyncQueue] 상태 저장 실패 op={Op}", op);
        }
    }

    public static void MarkPending(string id, Op op, string? acct)
    {
        lock (Gate)
        {
            Mutate(s =>
            {
                // The account's op map is created on its first pending mark.
                if (!s.NeedsSyncOps.TryGetValue(Key(acct), out var ops))
                {
                    ops = new Dictionary<string, string>();
                    s.NeedsSyncOps[Key(acct)] = ops;
                }
                ops[id] = OpToStr(op); // 같은 id 중복 행 대신 최신 op로 덮어씀
                return true;
            }, "mark_pending");
        }
    }

    public static void ClearPending(string id, string? acct)
    {
        lock (Gate)
        {
            // Yields true only when the id was present, so clearing an absent id reports no
            // change. An emptied account map is left in place.
            Mutate(s => s.NeedsSyncOps.TryGetValue(Key(acct), out var ops) && ops.Remove(id), "clear_pending");
        }
    }

    /// <summary>계정의 보류 항목(id → op) 조회 — id 순으로 정렬.</summary>
    public static IReadOnlyList<(string Id, Op Op)> Pending(string? acct)
    {
        lock (Gate)
        {
            var s = Load();
            if (!s.NeedsSyncOps.TryGetValue(Key(acct), out var ops)) return Array.Empty<(string, Op)>();
            // Ordinal sort makes the order independent of dictionary insertion order, e.g. "B"
            // sorts before "a".
            return ops.Select(kv => (kv.Key, OpFromStr(kv.Value)))
                      .OrderBy(t => t.Key, StringComparer.Ordinal)
                      .ToList();
        }
    }

    /// <summary>이 워크플로가 이 계정에 보류 중(업로드 미확인)인지.</summary>
    public static bool HasPending(string id, string? acct)
    {
        lock (Gate)
        {
            return Load().NeedsSyncOps.TryGetValue(Key(acct), out var ops) && ops.ContainsKey(id);
        }
    }

    /// <summary>보류 항목의 op가 delete인지.</summary>
    public static bool HasPendingDelete(string id, string? acct)
    {
        lock (Gate)
        {
            return Load().NeedsSyncOps.TryGetValue(Key(acct), out var ops)
                   && ops.TryGetValue(id, out var op) && OpFromStr(op) == Op.Delete;
        }
    }

    public static bool HasMigrated(string? acct)
    {
        // A missing key reads as false, the same as an explicit false.
        lock (Gate) { return Load().Migrated.TryGetValue(Key(acct), out var v) && v; }
    }

    public static void SetMigrated(string? acct)
    {
        lock (Gate) { Mutate(s => { s.Migrated[Key(acct)] = true; return true; }, "set_migrated"); }
    }

    public static bool HasFirstEntryChecked(string? acct)
    {
        lock (Gate) { return Load().FirstEntryChecked.TryGetValue(Key(acct), out var v) && v; }
    }

    public static void SetFirstEntryChecked(string? acct)
    {
        lock (Gate) { Mutate(s => { s.FirstEntryChecked[Key(acct)] = true; return true; }, "set_first_entry"); }
    }

    public static bool HasNeedsDownload(string? acct)
    {
        lock (Gate) { return Load().NeedsDownload.TryGetValue(Key(acct), out var v) && v; }
    }

    public static void SetNeedsDownload(string? acct)
    {
        lock (Gate) { Mutate(s => { s.NeedsDownload[Key(acct)] = true; return true; }, "set_needs_download"); }
    }

    public static void ClearNeedsDownload(string? acct)
    {
        // Remove returns false when the flag was never set, so that case reports no change.
        lock (Gate) { Mutate(s => s.NeedsDownload.Remove(Key(acct)), "clear_needs_download"); }
    }

    /// <summary>Untrusted 사유로 자동 등록 보류(ai_review).</summary>
    public static void MarkHeld(string id, string reason, string? acct)
    {
        lock (Gate)
        {
            Mutate(s =>
            {
                if (!s.HeldForReview.TryGetValue(Key(acct), out var held))
                {
                    held = new Dictionary<string, string>();
                    s.HeldForReview[Key(acct)] = held;
                }
                // Marking the same id again replaces its earlier reason.
                held[id] = reason;
                return true;
            }, "mark_held");
        }
    }

    /// <summary>보류 해제. 제거 여부 반환.</summary>
    public static bool ClearHeld(string id, string? acct)
    {
        lock (Gate)
        {
            var removed = false;
            Mutate(s =>
            {
                // Reports no change when the account has no held map or the id is not in it.
                if (!s.HeldForReview.TryGetValue(Key(acct), out var held) || !held.Remove(id))
                    return false;
                // Dropping an emptied account map keeps the file free of empty entries; Held then
                // returns an empty copy.
                if (held.Count == 0) s.HeldForReview.Remove(Key(acct));
                // The assignment records the removal in the captured flag and returns true to
                // Mutate in one expression.
                return removed = true;
            }, "clear_held");
            // True only if the change callback actually removed the id during this call.
            return removed;
        }
    }

    public static IReadOnlyDictionary<string, string> Held(string? acct)
    {
        lock (Gate)
        {
            // Returns a fresh ordinal-keyed copy each time, so callers cannot alter the loaded
            // state.
            return Load().HeldForReview.TryGetValue(Key(acct), out var held)
                ? new Dictionary<string, string>(held, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}

public sealed class WorkflowTemplateStore
{
    /// <summary>
    /// Used for export output: indented, null properties omitted, property names matched
    /// case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly WorkflowGraphSerializer _graphSerializer = new();

    // --- 파일 경로 도우미 ---
    /// <summary>사용자가 고른 내보내기/가져오기 경로 정리 — 양끝 공백 제거, 앞머리 "~"면 사용자 홈으로 해석,
    /// 상대 경로는 사용자 홈 기준, 절대 경로는 그대로.</summary>
    public static string ResolvedPath(string raw)
    {
        // Example: "  ~/wf.json " is trimmed, then "~" is replaced with the profile folder, giving
        // <profile>/wf.json. "docs\wf.json" is not rooted, so it becomes <profile>\docs\wf.json.
        var p = raw.Trim();
        if (p.StartsWith("~", StringComparison.Ordinal))
            p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p.Substring(1);
        return Path.IsPathRooted(p)
            ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), p);
    }

    // --- Export / Import (사용자 워크플로) ---
    /// <summary>워크플로 JSON 문자열. 실패 시 null.</summary>
    public string? ExportToJson(WorkflowDefinition workflow)
    {
        try
        {
            // 그래프를 `nodes`/`connections` 키로 풀어 한 객체에 담는다.
            var graph = (JsonNode.Parse(WorkflowSyncService.OutgoingDefinitionJson(_graphSerializer, workflow, out _)) as JsonObject)
                        ?? new JsonObject();
            // An ordinal SortedDictionary writes keys alphabetically (connections, description,
            // exportedAt, name, nodes, tasks, version), so repeated exports differ only in
            // exportedAt.
            var fields = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal)
            {
                ["version"] = 1,
                ["exportedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["name"] = workflow.Name,
                ["nodes"] = graph["nodes"]?.DeepClone() ?? new JsonArray(),
                ["connections"] = graph["connections"]?.DeepClone() ?? new JsonArray(),
            };
            if (workflow.Description != null) fields["description"] = workflow.Description;
            // tasks is copied only when the graph has it, matching the optional field
            // ImportFromJson reads back.
            if (graph["tasks"] is { } tasks) fields["tasks"] = tasks.DeepClone();
            var obj = new JsonObject();
            foreach (var (k, v) in fields) obj[k] = v;
            return obj.ToJsonString(Options);
        }
        catch (Exception ex) { Log.Warning("[TemplateStore] 내보내기 실패 — {Kind}", ex.GetType().Name); return null; }
    }

    public bool ExportToFile(WorkflowDefinition workflow, string path)
    {
        var json = ExportToJson(workflow);
        // A failed serialization returns false before any folder or file is touched.
        if (json == null) return false;
        var resolved = ResolvedPath(path);
        try
        {
            var dir = Path.GetDirectoryName(resolved);
            // GetDirectoryName yields null or empty for a root path. Otherwise missing parent
            // folders are created first.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            AtomicFile.WriteAllText(resolved, json);
            AppStatus.Sensors.ActionSensor.Log("workflow.export", null, "Workflow", "WorkflowTemplateStore", "", AppStatus.ErrorLevel.Info, null, null);
            return true;
        }
        catch (Exception ex) { Log.Warning(ex, "[TemplateStore] 파일 내보내기 실패"); return false; }
    }

    /// <summary>JSON 문자열에서 워크플로 생성(새 id로 발급). 형식: 네이티브 { name, description?, tasks?, nodes, connections } 또는 레거시 { Name, Description, Graph }.</summary>
    public WorkflowDefinition? ImportFromJson(string json, string? customName = null)
    {
        try
        {
            // The as-cast turns arrays, numbers, strings and literal null into null. Malformed
            // JSON or a null argument throws and ends in the catch below.
            var root = JsonNode.Parse(json) as JsonObject;   // 최상위는 객체여야 한다 — 숫자/문자열/배열(null 아님 가드)
            if (root == null)
            {
                Log.Warning("[TemplateStore] 가져오기 실패 — 최상위가 객체가 아님 ({Len}자)", json?.Length ?? 0);
                return null;
            }

            // 대소문자 정확 키 우선
            string? StrField(string name) => root[name] is JsonValue v ? (string?)v : null;
            // The lowercase key wins. "Name" is used only when "name" is absent, JSON null, or an
            // object/array.
            string? name = StrField("name") ?? StrField("Name");
            string? desc = StrField("description") ?? StrField("Description");

            string graphJson;
            // The native shape takes priority, even when a graph field is also present. Missing
            // connections become an empty array.
            if (root["nodes"] is JsonArray)
            {
                var envelope = new JsonObject
                {
                    ["nodes"] = ((JsonNode)root["nodes"]!).DeepClone(),
                    ["connections"] = root["connections"]?.DeepClone() ?? new JsonArray(),
                };
                if (root["tasks"] is { } tasks) envelope["tasks"] = tasks.DeepClone();
                return BuildWorkflow(envelope.ToJsonString(), name, desc, customName, "native");
            }
            // The legacy graph must be a JSON string holding the serialized graph. A graph given
            // as a nested object is not a JsonValue, so it falls to the failure branch.
            if ((StrField("graph") ?? StrField("Graph")) is { } g)
            {
                graphJson = g;
            }
            else
            {
                Log.Warning("[TemplateStore] 가져오기 실패 — nodes 배열도 graph 칸도 없음 ({Len}자)", json?.Length ?? 0);
                return null;
            }

            return BuildWorkflow(graphJson, name, desc, customName, "legacy-graph");
        }
        catch (Exception ex) { Log.Warning("[TemplateStore] 가져오기 실패 — {Kind} ({Len}자)", ex.GetType().Name, json?.Length ?? 0); return null; }
    }

    public WorkflowDefinition? ImportFromFile(string path, string? customName = null)
    {
        var resolved = ResolvedPath(path);
        try
        {
            // The missing-file case is logged with a file tag rather than the full path.
            if (!File.Exists(resolved)) { Log.Warning("[TemplateStore] 파일 가져오기 실패 — 파일 없음 file={File}", AiObservation.FileTag(resolved)); return null; }
            var wf = ImportFromJson(File.ReadAllText(resolved), customName);
            // The import action is logged only when a workflow was actually built.
            if (wf != null) AppStatus.Sensors.ActionSensor.Log("workflow.import", null, "Workflow", "WorkflowTemplateStore", "", AppStatus.ErrorLevel.Info, null, null);
            return wf;
        }
        catch (Exception ex) { Log.Warning(ex, "[TemplateStore] 파일 가져오기 실패"); return null; }
    }

    private WorkflowDefinition? BuildWorkflow(string graphJson, string? exportName, string? exportDescription,
        string? customName, string format)
    {
        WorkflowDefinition wf;
        // An empty graph, or "{}" (the WorkflowExportData default), produces a blank workflow
        // instead of a failure.
        if (string.IsNullOrWhiteSpace(graphJson) || graphJson.Trim() == "{}")
        {
            Log.Warning("[TemplateStore] 가져오기 — 그래프 칸 없음, 빈 워크플로로 만듦 (format={Format})", format);
            wf = new WorkflowDefinition();
        }
        else if (TryDeserializeGraph(graphJson) is { } g)
        {
            wf = g;
        }
        else
        {
            // 그래프 손상은 성공이 아님 — 조용히 빈 워크플로를 만들지 않는다
            return null;
        }
        // A new id is always assigned, so importing a file exported from this app does not collide
        // with the original workflow.
        wf.Id = Guid.NewGuid().ToString();
        WorkflowGraphSerializer.EnsureNativeEnvelope(wf);
        // Name precedence: customName, then the exported name, then the localized default. An
        // empty customName is not null, so it still wins.
        wf.Name = customName ?? exportName ?? WorkflowLocalizer.L("wf.workflow.importedDefaultName");
        // The description is always replaced, with null when the export had none.
        wf.Description = exportDescription;
        wf.IsEnabled = false;   // 가져온 워크플로는 꺼진 채로 시작
        // With no connections, they are built from the nodes; otherwise they are checked against
        // the node list. Layout then uses these final connections before they are stored.
        var conns = wf.Connections.Count == 0 ? AutoLayoutTool.BuildConnections(wf.Nodes) : AutoLayoutTool.ValidateAndFixConnections(wf.Connections, wf.Nodes);
        AutoLayoutTool.ApplyLayout(wf.Nodes, conns);
        wf.Connections = conns;
        Log.Information("[TemplateStore] 가져오기 format={Format} 노드 {Nodes}개 · 연결 {Conns}개 · 꺼진 채",
            format, wf.Nodes.Count, wf.Connections.Count);
        return wf;
    }

    private WorkflowDefinition? TryDeserializeGraph(string json)
    {
        // Any deserializer exception becomes null, so BuildWorkflow treats it as a corrupted
        // graph.
        try { return _graphSerializer.Deserialize(json); }
        catch (Exception ex)
        {
            Log.Warning("[TemplateStore] 가져오기 실패 — 그래프 손상 {Kind} ({Len}자), 빈 워크플로를 만들지 않음",
                ex.GetType().Name, json.Length);
            return null;
        }
    }

    // --- 내장 템플릿 ---
    public IReadOnlyList<WorkflowTemplate> BuiltInTemplates() => new WorkflowTemplate[]
    {
        new("tpl_auto_reply", WorkflowLocalizer.L("wf.template.tpl_auto_reply.name"), WorkflowLocalizer.L("wf.template.tpl_auto_reply.desc"), TemplateCategory.Mail,
            new[] { "trigger_email_address", "action_filter", "action_compose_mail", "end_drafting" }),
        new("tpl_newsletter_archive", WorkflowLocalizer.L("wf.template.tpl_newsletter_archive.name"), WorkflowLocalizer.L("wf.template.tpl_newsletter_archive.desc"), TemplateCategory.Mail,
            new[] { "trigger_email_address", "action_mail_edit", "end_no_action" }),
        new("tpl_meeting_calendar", WorkflowLocalizer.L("wf.template.tpl_meeting_calendar.name"), WorkflowLocalizer.L("wf.template.tpl_meeting_calendar.desc"), TemplateCategory.Productivity,
            new[] { "trigger_email_address", "action_filter", "action_calendar", "end_no_action" }),
        new("tpl_attachment_save", WorkflowLocalizer.L("wf.template.tpl_attachment_save.name"), WorkflowLocalizer.L("wf.template.tpl_attachment_save.desc"), TemplateCategory.File,
            new[] { "trigger_email_address", "action_filter", "action_attachment", "end_no_action" }),
        new("tpl_bulk_outreach", WorkflowLocalizer.L("wf.template.tpl_bulk_outreach.name"), WorkflowLocalizer.L("wf.template.tpl_bulk_outreach.desc"), TemplateCategory.Marketing,
            new[] { "trigger_schedule", "action_data_sheet", "action_compose_mail", "action_bulk_mail", "end_no_action" }),
        new("tpl_web_monitor", WorkflowLocalizer.L("wf.template.tpl_web_monitor.name"), WorkflowLocalizer.L("wf.template.tpl_web_monitor.desc"), TemplateCategory.Data,
            new[] { "trigger_schedule", "action_web_crawl", "action_data_sheet", "end_no_action" }),
        new("tpl_daily_report", WorkflowLocalizer.L("wf.template.tpl_daily_report.name"), WorkflowLocalizer.L("wf.template.tpl_daily_report.desc"), TemplateCategory.Productivity,
            new[] { "trigger_schedule", "action_document", "end_no_action" }),
        new("tpl_conditional_forward", WorkflowLocalizer.L("wf.template.tpl_conditional_forward.name"), WorkflowLocalizer.L("wf.template.tpl_conditional_forward.desc"), TemplateCategory.Mail,
            new[] { "trigger_email_address", "action_filter", "action_compose_mail", "end_drafting", "end_no_action" }),
    };
}

/// <summary>
/// Its property names match the legacy keys ImportFromJson reads (Name, Description, Graph).
/// </summary>
public sealed class WorkflowExportData
{
    public int Version { get; set; } = 1;
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The graph is stored as a serialized string, which is the form the legacy import branch
    /// accepts. The default "{}" imports as a blank workflow.
    /// </summary>
    public string Graph { get; set; } = "{}"; // JSON 문자열
}
