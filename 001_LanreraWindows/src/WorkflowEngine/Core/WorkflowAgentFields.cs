/*
 * Keeps agent data (tasks, monitored accounts, drafting preferences and an activation history) as
 * named properties inside the workflow's preserved UnknownWireFieldsJson object. Each read and
 * write re-parses the whole JSON. Writes then re-serialize it. TryRead separates "unreadable"
 * (false) from "key missing" (true with null). Writers outside CopyTo are gated by CanWrite.
 * SetEnabled records on/off periods as seconds since 2001-01-01 UTC, and WasEnabled answers
 * overlap queries against them.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowAgentTask
{
  /// <summary>
  /// System.Text.Json keeps this initializer when "id" is absent, so such a task gets a new id on
  /// every deserialization.
  /// </summary>
  [JsonPropertyName("id")] public string Id { get; set; } = WorkflowAgentFields.NewId();
  [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
  [JsonPropertyName("prompt")] public string Prompt { get; set; } = string.Empty;
  [JsonPropertyName("trigger")] public WorkflowAgentTaskTrigger Trigger { get; set; } = new();
  [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; } = true;
  [JsonPropertyName("lastRunAt")] public double? LastRunAt { get; set; }
  [JsonPropertyName("lastRunStatus")] public string? LastRunStatus { get; set; }
  /// <summary>
  /// Unrecognized JSON properties are collected here and written back, so round-tripping keeps
  /// them.
  /// </summary>
  [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class WorkflowAgentTaskTrigger
{
  [JsonPropertyName("type")] public string Type { get; set; } = "manual";
  [JsonPropertyName("hour")] public int? Hour { get; set; }
  [JsonPropertyName("minute")] public int? Minute { get; set; }
  [JsonPropertyName("frequency")] public string? Frequency { get; set; }
  [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

  public static WorkflowAgentTaskTrigger Manual() => new() { Type = "manual" };
  public static WorkflowAgentTaskTrigger OnNewMail() => new() { Type = "onNewMail" };
  /// <summary>
  /// Only schedule triggers set hour, minute and frequency. The others leave them null, and the
  /// write options then omit them.
  /// </summary>
  public static WorkflowAgentTaskTrigger Schedule(int hour, int minute, string frequency)
    => new() { Type = "schedule", Hour = hour, Minute = minute, Frequency = frequency };
}

/// <summary>
/// Start and End are AppleSeconds values. A null End means the period is still open.
/// </summary>
public sealed class WorkflowActivationPeriod
{
  [JsonPropertyName("start")] public double Start { get; set; }
  [JsonPropertyName("end")] public double? End { get; set; }
  [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public static class WorkflowAgentFields
{
  public const string TasksKey = "tasks";
  public const string MonitoredAccountsKey = "monitoredAccounts";
  public const string DraftingPreferencesKey = "draftingPreferences";
  public const string ActivationHistoryKey = "activationHistory";

  private static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  /// <summary>
  /// Local and Unspecified times are converted to UTC first. Example: 2001-01-02 00:00 UTC gives
  /// 86400.
  /// </summary>
  public static double AppleSeconds(DateTime time) => (time.ToUniversalTime() - AppleEpoch).TotalSeconds;

  public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

  /// <summary>
  /// The list is never null. False means the stored JSON could not be read, while an absent key
  /// gives true with an empty list.
  /// </summary>
  public static bool TryGetTasks(WorkflowDefinition def, out List<WorkflowAgentTask> tasks)
  {
    var ok = TryRead(def, TasksKey, out List<WorkflowAgentTask>? value);
    tasks = value ?? new List<WorkflowAgentTask>();
    return ok;
  }

  public static bool TryGetMonitoredAccounts(WorkflowDefinition def, out List<WorkflowMonitoredAccount> accounts)
  {
    var ok = TryRead(def, MonitoredAccountsKey, out List<WorkflowMonitoredAccount>? value);
    accounts = value ?? new List<WorkflowMonitoredAccount>();
    return ok;
  }

  public static bool TryGetDraftingPreferences(WorkflowDefinition def, out WorkflowDraftingPreferences? prefs)
    => TryRead(def, DraftingPreferencesKey, out prefs);

  /// <summary>
  /// Drops the success flag, so unreadable data and missing data both come back as an empty list.
  /// </summary>
  public static IReadOnlyList<WorkflowAgentTask> Tasks(WorkflowDefinition def)
  {
    TryGetTasks(def, out var tasks);
    return tasks;
  }

  public static IReadOnlyList<WorkflowMonitoredAccount> MonitoredAccounts(WorkflowDefinition def)
  {
    TryGetMonitoredAccounts(def, out var accounts);
    return accounts;
  }

  public static WorkflowDraftingPreferences? DraftingPreferences(WorkflowDefinition def)
  {
    TryGetDraftingPreferences(def, out var prefs);
    return prefs;
  }

  /// <summary>
  /// A null preserved blob has nothing to lose. Otherwise writing depends on
  /// WorkflowGraphSerializer.HasNativeEnvelope.
  /// </summary>
  public static bool CanWrite(WorkflowDefinition def) =>
    def.UnknownWireFieldsJson is null || WorkflowGraphSerializer.HasNativeEnvelope(def);

  /// <summary>
  /// These setters do not check CanWrite themselves. MergeLegacy and SetEnabled check it before
  /// calling.
  /// </summary>
  public static bool TrySetTasks(WorkflowDefinition def, IEnumerable<WorkflowAgentTask> tasks)
    => TryWrite(def, TasksKey, tasks.ToList());

  public static bool TrySetMonitoredAccounts(WorkflowDefinition def, IEnumerable<WorkflowMonitoredAccount> accounts)
    => TryWrite(def, MonitoredAccountsKey, accounts.ToList());

  public static bool TrySetDraftingPreferences(WorkflowDefinition def, WorkflowDraftingPreferences? prefs)
    => TryWrite(def, DraftingPreferencesKey, prefs);

  /// <summary>원본이 가진 것만 대상 봉투에 옮긴다 — 봉투 복구에서 칸을 잃지 않는다.
  /// 원본 봉투를 못 읽으면 아무것도 옮기지 않는다(대상은 그대로).</summary>
  public static void CopyTo(WorkflowDefinition source, WorkflowDefinition target)
  {
    JsonObject sourceRoot;
    // Root throws JsonException on malformed JSON. A non-object root is treated as an empty
    // object.
    try { sourceRoot = Root(source.UnknownWireFieldsJson); }
    catch (JsonException ex)
    {
      Log.Debug("[WorkflowAgentFields] 복제 — 원본 보존 칸을 못 읽어 에이전트 칸을 넘기지 않는다 ({Kind})",
        ex.GetType().Name);
      return;
    }
    JsonObject? targetRoot = null;
    // Only these three keys travel. The activation history stays with the source.
    foreach (var key in new[] { TasksKey, MonitoredAccountsKey, DraftingPreferencesKey })
    {
      // Keys that are missing or hold JSON null are skipped.
      if (sourceRoot[key] is not { } node) continue;
      // The target is parsed lazily, so it is left untouched when the source has none of the keys.
      targetRoot ??= Root(target.UnknownWireFieldsJson);
      // A JsonNode can have only one parent, so it must be cloned before being attached to another
      // object.
      targetRoot[key] = node.DeepClone();
    }
    if (targetRoot is not null) target.UnknownWireFieldsJson = targetRoot.ToJsonString();
  }

  /// <summary>"AI 명령 적용"을 새로 파지 않고 다른 워크플로에 합친다 — ID·이메일이 같은 것은
  /// 건드리지 않고 새것만 붙인다. 대상의 봉투가 성하지 않으면 아무것도 쓰지 않는다.</summary>
  public static bool MergeLegacy(
    WorkflowDefinition def,
    IReadOnlyList<WorkflowAgentTask> tasks,
    IReadOnlyList<WorkflowMonitoredAccount> accounts,
    WorkflowDraftingPreferences? prefs,
    out (int Tasks, int Accounts, bool Preferences) added)
  {
    // Set before any early return so the out value is always defined.
    added = (0, 0, false);
    if (!CanWrite(def)) return false;
    // If any of the three fields is unreadable, nothing is written.
    if (!TryGetTasks(def, out var curTasks)
      || !TryGetMonitoredAccounts(def, out var curAccounts)
      || !TryGetDraftingPreferences(def, out var curPrefs))
      return false;
    var addTasks = tasks.Where(t => !curTasks.Any(c => SameId(c.Id, t.Id))).ToList();
    var addAccounts = accounts.Where(a => !curAccounts.Any(c => string.Equals(c.Email, a.Email, StringComparison.OrdinalIgnoreCase))).ToList();
    // Existing preferences are never overwritten. Incoming ones fill only an empty slot.
    bool addPrefs = curPrefs is null && prefs is not null;
    // Writes run in order. A later failure returns false while the earlier writes remain in the
    // JSON and added stays zero.
    if (addTasks.Count > 0 && !TrySetTasks(def, curTasks.Concat(addTasks))) return false;
    if (addAccounts.Count > 0 && !TrySetMonitoredAccounts(def, curAccounts.Concat(addAccounts))) return false;
    if (addPrefs && !TrySetDraftingPreferences(def, prefs)) return false;
    added = (addTasks.Count, addAccounts.Count, addPrefs);
    return true;
  }

  public static IReadOnlyList<WorkflowActivationPeriod> ActivationHistory(WorkflowDefinition def)
  {
    // Unreadable history is treated as empty.
    TryRead(def, ActivationHistoryKey, out List<WorkflowActivationPeriod>? value);
    return value ?? new List<WorkflowActivationPeriod>();
  }

  /// <summary>on/off 전환을 기록한다. 이력을 써서 바꿨으면 <c>true</c>, 이력을 못 쓰는 저장본이면
  /// on/off만 바꾸고 <c>false</c> — 이력이 쌓이지 않을 뿐 전환은 막히지 않는다.</summary>
  public static bool SetEnabled(WorkflowDefinition def, bool enabled, DateTime? now = null)
  {
    // One clock reading is shared by every period entry this call writes.
    var t = AppleSeconds(now ?? DateTime.UtcNow);
    if (!CanWrite(def) || !TryRead(def, ActivationHistoryKey, out List<WorkflowActivationPeriod>? value))
    {
      // 옛 저장본·깨진 칸 — 켜짐만 바꾼다.
      Log.Debug("[WorkflowAgentFields] 활성 이력 안 씀 — 옛 저장본 · 깨진 칸 (켜짐만 {Old}→{New})",
        def.IsEnabled, enabled);
      // Only the flag changes here. The JSON is left as it was.
      def.IsEnabled = enabled;
      return false;
    }
    var history = value ?? new List<WorkflowActivationPeriod>();
    if (history.Count == 0 && enabled)
    {
      // 시드가 비면 "전부 정지"가 된다 — 플래그를 무엇으로 읽든 켜짐으로 적는다
      history.Add(new WorkflowActivationPeriod { Start = t });
      def.IsEnabled = true;
      // The seed is written even when IsEnabled was already true. Returning true makes
      // WorkflowActivation treat that as a change to save.
      return TryWrite(def, ActivationHistoryKey, history);
    }
    // No transition means nothing is written.
    if (enabled == def.IsEnabled) return false;
    if (enabled) history.Add(new WorkflowActivationPeriod { Start = t });
    else if (history.Count > 0 && history[^1].End is null) history[^1].End = t;
    def.IsEnabled = enabled;
    // IsEnabled is already set, so a failed write returns false with the flag changed.
    return TryWrite(def, ActivationHistoryKey, history);
  }

  /// <summary>기간 [start, end)가 활성 구간과 겹치는가. 이력이 비었으면 현재 상태로 판단.</summary>
  public static bool WasEnabled(WorkflowDefinition def, DateTime periodStart, DateTime periodEnd, DateTime now)
  {
    var periods = ActivationHistory(def);
    // With no history, only the current flag counts, and only if now falls inside [start, end).
    if (periods.Count == 0) return def.IsEnabled && periodStart <= now && now < periodEnd;
    var start = AppleSeconds(periodStart);
    var end = AppleSeconds(periodEnd);
    // Half-open overlap: period [100,200) against query [150,300) is true, but against a query
    // starting at 200 it is false. An open End counts as infinite.
    return periods.Any(ap => ap.Start < end && (ap.End ?? double.PositiveInfinity) > start);
  }

  public static WorkflowAutomationLevel AutomationLevelOf(WorkflowDefinition def)
  {
    var approvalMode = def.Nodes
      .Where(n => n.NodeType == WorkflowNodeType.ActionHumanApproval)
      .Select(n => n.Config.ApprovalMode)
      .Where(m => m.HasValue)
      .ToList();
    // Any DraftReview or AiProposal approval makes the whole workflow Partial. Otherwise any human
    // approval node makes it Semi, and none makes it Full.
    if (approvalMode.Contains(HumanApprovalMode.DraftReview)
      || approvalMode.Contains(HumanApprovalMode.AiProposal))
      return WorkflowAutomationLevel.Partial;
    var humanApprovals = def.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionHumanApproval).ToList();
    return humanApprovals.Count > 0 ? WorkflowAutomationLevel.Semi : WorkflowAutomationLevel.Full;
  }

  /// <summary>
  /// Every unmatched value, including Full, maps to "full".
  /// </summary>
  public static string RawValue(this WorkflowAutomationLevel level) => level switch
  {
    WorkflowAutomationLevel.Semi => "semi",
    WorkflowAutomationLevel.Partial => "partial",
    _ => "full",
  };

  private static bool SameId(string a, string b)
  {
    // Two parseable GUIDs compare by value, so formatting and case differences still match. Other
    // ids compare ordinally, ignoring case.
    if (Guid.TryParse(a, out var ga) && Guid.TryParse(b, out var gb)) return ga == gb;
    return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
  }

  private static JsonObject Root(string? json)
    => !string.IsNullOrEmpty(json) ? JsonNode.Parse(json) as JsonObject ?? new JsonObject() : new JsonObject();

  /// <summary>봉투를 못 읽으면 실패를 알린다 — 칸이 없는 것(true, value=null)과 다르다.</summary>
  private static bool TryRead<T>(WorkflowDefinition def, string key, out T? value) where T : class
  {
    value = default;
    try
    {
      var node = Root(def.UnknownWireFieldsJson)[key];
      // A missing key, or one holding JSON null, is a successful read with a null value.
      if (node is null) return true;
      value = node.Deserialize<T>(Json);
      return true;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
    {
      Log.Debug("[WorkflowAgentFields] 칸을 못 읽음 — 쓰지 않는다 key={Key} ({Kind})", key, ex.GetType().Name);
      return false;
    }
  }

  private static bool TryWrite<T>(WorkflowDefinition def, string key, T? value)
  {
    try
    {
      var root = Root(def.UnknownWireFieldsJson);
      // A null value stores the key as JSON null, which TryRead reads back as absent.
      root[key] = JsonSerializer.SerializeToNode(value, Json);
      // The blob is assigned last, so a failed write leaves UnknownWireFieldsJson unchanged.
      def.UnknownWireFieldsJson = root.ToJsonString();
      return true;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
      Log.Warning("[WorkflowAgentFields] 칸을 못 씀 — 보존 칸이 깨졌다 key={Key} ({Kind})",
        key, ex.GetType().Name);
      return false;
    }
  }

  // 쓰기만 null 을 뺀다. 읽기는 필드의 정의대로 null 을 받는다.
  private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
