using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrera.Windows.Core;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 실제 아카이브 구현 — <see cref="WorkflowVersionStore"/> 의 버전 목록·되돌리기 와
/// <see cref="WorkflowTemplateStore"/> 의 내보내기·불러오기를 저장소 계약에 맞춰
/// 감싼다. 되돌리기 전에는 지금 워크플로를 스냅샷으로 한 번 찍고, 되돌린 워크플로는
/// 현재 것에 덮어쓴 뒤 <see cref="WorkflowPersistenceController.UpdateWorkflowAsync"/> 로 저장한다.
/// <paramref name="persistence"/> 가 없으면 되돌리기는 <c>null</c> — 디스크에 닿지 않는다.
/// 실행 기록과 측정은 읽기만 한다.
/// <para>
/// 실행 기록(<see cref="ExecutionLogsAsync"/>)은 지금 계정에 보이는 워크플로로 좁힌다 —
/// 누적 로그는 계정을 가르지 않아서, 저장된 전체에서
/// <see cref="WorkflowPersistenceController.VisibleWorkflowIds"/> 에 있는 id 만 남긴다.
/// 버려진 건수는 Debug 줄에 남는다.
/// </para>
/// </summary>
public sealed class McpWorkflowArchiveService : IMcpWorkflowArchiveService
{
	private readonly WorkflowVersionStore _versions;
	private readonly WorkflowTemplateStore _templates;
	private readonly WorkflowExecutionLog? _executionLog;
	private readonly WorkflowMetrics? _metrics;
	private readonly WorkflowPersistenceController? _persistence;

	/// <summary>
	/// 한 번에 불러와 필터링할 실행 기록의 상한 — 요청 건수와 무관하게
	/// 이만큼만 읽는다(<see cref="WorkflowExecutionLog.RecentLogs"/> / <see cref="WorkflowExecutionLog.LogsForWorkflow"/>
	/// 의 <c>count</c> 인자). 계정 필터를 거친 뒤에는 요청 건수에 못 미칠 수
	/// 있어 "상위 N건" 이 아니라 "최대 N건" 이다.
	/// </summary>
	internal const int ExecutionLogScanCap = 100;

	/// <summary>
	/// 노드별 진단 꼬리 잘라내기 — 상한을 넘은 꼬리는 끊고
	/// <c>node_summary_truncated</c> 로 절단 사실을 남긴다.
	/// </summary>
	internal const int NodeSummaryCap = 50;

	public McpWorkflowArchiveService(
		WorkflowVersionStore versions,
		WorkflowTemplateStore templates,
		WorkflowExecutionLog? executionLog = null,
		WorkflowMetrics? metrics = null,
		WorkflowPersistenceController? persistence = null)
	{
		_versions = versions;
		_templates = templates;
		_executionLog = executionLog;
		_metrics = metrics;
		_persistence = persistence;
	}

	public async Task<IReadOnlyList<Dictionary<string, object?>>> ListVersionsAsync(
		string workflowId, CancellationToken ct = default)
	{
		var versions = await _versions.VersionsAsync(workflowId, ct);
		return versions.Select(v => new Dictionary<string, object?>
		{
			["id"] = v.Id,
			["workflow_id"] = v.WorkflowId,
			["workflow_name"] = v.WorkflowName,
			["reason"] = v.Reason,
			["created_at"] = v.CreatedAt,
			["node_count"] = v.Nodes.Count
		}).ToList();
	}

	public async Task<WorkflowDefinition?> RollbackAsync(
		string workflowId, string versionId, CancellationToken ct = default)
	{
		// A null from the version store means no such version for this workflow; nothing has been
		// snapshotted or written yet at this point.
		var version = await _versions.RollbackAsync(workflowId, versionId, ct);
		if (version == null)
		{
			return null;
		}

		if (_persistence == null)
		{
			// 저장소를 안 건넨 조립이다. 디스크에 손대지 않은 채 되돌아온 것처럼 보이면 다음 조회에
			// 현재 것이 그대로 나와 영문을 모른다 — 그래서 되돌아오지 않은 것(null)으로 답한다.
			Log.Warning("[McpArchive] 롤백 못 함 — 워크플로 저장소 미주입 wf={Wf}", workflowId);
			return null;
		}

		// The live definition is the base so settings such as is_enabled survive; only the graph
		// and the listed wire fields come from the version.
		var current = await _persistence.FetchWorkflowAsync(workflowId, ct);
		if (current == null)
		{
			Log.Warning("[McpArchive] 롤백 못 함 — 현재 워크플로 없음 wf={Wf}", workflowId);
			return null;
		}

		// is_enabled 등 나머지 설정은 스냅샷의 것이 아니라 현재 것을 따른다 —
		// 현재 것에 노드·연결만 덮어쓴다.

		// 되돌리기 전 마지막 상태도 저장소에 남겨 두어야 한다 — 이게 없으면
		// 되돌리는 도구를 쓰자마자 이전 상태로 다시 돌아갈 길이 사라진다.
		await _versions.SaveSnapshotAsync(current,
			WorkflowLocalizer.L("wf.versionStore.autoBackupBeforeRollback"), ct);
		// The backup snapshot above must be saved before these assignments, otherwise it would
		// record the rolled-back graph instead of the state being replaced.
		current.Nodes = version.Nodes;
		current.Connections = version.Connections;
		// 외부 연동 칸(tasks/monitoredAccounts/draftingPreferences)은 스냅샷의 것으로 바꾼다 —
		// 스냅샷에 없는 칸은 현재 것에서도 지운다. 스냅샷의 보존 칸을 읽지 못하면 현재 것을 그대로 둔다.
		current.UnknownWireFieldsJson = CopyWireFields(
			version.UnknownWireFieldsJson, current.UnknownWireFieldsJson,
			RollbackWireFields);
		// A failed save throws rather than returning null, because the backup snapshot has already
		// been written and the caller must not read this as "version not found".
		if (!await _persistence.UpdateWorkflowAsync(current, true, ct, false))
		{
			throw new IOException("The rolled-back workflow could not be saved to the local store.");
		}

		Log.Information("[McpArchive] 롤백 저장 wf={Wf} → 버전 {Version} 노드 {Nodes}개",
			workflowId, versionId.Length > 8 ? versionId[..8] : versionId, current.Nodes.Count);
		return current;
	}

	// 외부 연동 칸 — 되돌리기 때 스냅샷에서 함께 들여오는 칸 목록.
	private static readonly string[] RollbackWireFields =
		["tasks", "monitoredAccounts", "draftingPreferences"];

	/// <summary>
	/// <paramref name="keys"/> 의 칸을 <paramref name="source"/> 에서 빌려 <paramref name="target"/>
	/// 에 덮어쓴 JSON 을 돌린다. <paramref name="target"/> 이 비었거나 읽지 못하면 빈 문서로 시작한다.
	/// <paramref name="source"/> 를 읽지 못하면 <paramref name="target"/> 을 그대로 돌린다.
	/// 해석 못 하는 쪽은 조용히 넘기지 않고 <see cref="Log"/> 에 남긴다.
	/// </summary>
	private static string CopyWireFields(string source, string target, IReadOnlyList<string> keys)
	{
		// If the source cannot be parsed, the target string comes back unchanged, even when it is
		// itself blank or unreadable.
		JsonObject? src = TryParseObject(source);
		JsonObject doc = TryParseObject(target) ?? new JsonObject();
		if (src == null)
		{
			return target;
		}

		foreach (string key in keys)
		{
			// Removing first means a key absent from the snapshot ends up absent from the result,
			// not kept from the current workflow.
			doc.Remove(key);
			JsonNode? node = src[key];
			if (node != null)
			{
				// The node is deep-cloned because a JsonNode can belong to only one parent, and
				// the source document still owns it.
				doc[key] = node.DeepClone();
			}
		}

		return doc.ToJsonString();
	}

	private static JsonObject? TryParseObject(string json)
	{
		// Blank input is treated as "no object" without logging; only malformed JSON reaches the
		// Debug line.
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		try
		{
			// Valid JSON that is not an object, such as an array, also yields null here.
			return JsonNode.Parse(json) as JsonObject;
		}
		catch (JsonException ex)
		{
			Log.Debug("[McpArchive] 보존 칸 해석 못 함 — {Kind}", ex.GetType().Name);
			return null;
		}
	}

	public Task<IReadOnlyList<Dictionary<string, object?>>> ListTemplatesAsync(
		string? category, CancellationToken ct = default)
	{
		// Only built-in templates are listed. A null category returns all of them, and an
		// unmatched category returns an empty list.
		var templates = _templates.BuiltInTemplates()
			.Where(t => category == null || string.Equals(t.Category.ToString(), category, StringComparison.OrdinalIgnoreCase))
			.Select(t => new Dictionary<string, object?>
			{
				["id"] = t.Id,
				["name"] = t.Name,
				["description"] = t.Description,
				["category"] = t.Category.ToString(),
				// 양식에 들어간 노드 종류 — 이 도구가 알려 주는 것은 비용 견적이 아니라 구성이다.
				["node_types"] = t.NodeTypes.ToList(),
				["node_count"] = t.NodeCount
			}).ToList();
		return Task.FromResult<IReadOnlyList<Dictionary<string, object?>>>(templates);
	}

	public Task<string> ExportToJsonAsync(WorkflowDefinition workflow, CancellationToken ct = default)
		=> Task.FromResult(_templates.ExportToJson(workflow));

	public Task<WorkflowDefinition?> ImportFromJsonAsync(string json, string? customName, CancellationToken ct = default)
		=> Task.FromResult(_templates.ImportFromJson(json, customName));

	public Task<IReadOnlyList<Dictionary<string, object?>>> ExecutionLogsAsync(
		string? workflowId, int limit, CancellationToken ct = default)
	{
		if (_executionLog == null)
		{
			return Task.FromResult<IReadOnlyList<Dictionary<string, object?>>>([]);
		}

		if (_persistence == null)
		{
			// 전 계정 기록을 그대로 내는 쪽보다 답을 못 주는 쪽이 낫다 — 범위를 좁히지 않고
			// 나가는 경로를 남기지 않는다.
			Log.Debug("[McpArchive] 실행 기록 — 계정 범위를 볼 저장소가 없어 내지 않는다(배선 없음)");
			return Task.FromResult<IReadOnlyList<Dictionary<string, object?>>>([]);
		}

		// The visible set is read before the scan, so a log is kept only if its workflow belongs
		// to the current account right now.
		HashSet<string> visible = _persistence.VisibleWorkflowIds();
		// The scan is always capped at ExecutionLogScanCap. For example, with limit 200 and 40 of
		// 100 fetched logs hidden, at most 60 come back.
		IReadOnlyList<WorkflowExecutionLog.LogEntry> fetched = string.IsNullOrEmpty(workflowId)
			? _executionLog.RecentLogs(ExecutionLogScanCap)
			: _executionLog.LogsForWorkflow(workflowId, ExecutionLogScanCap);
		List<WorkflowExecutionLog.LogEntry> logs = fetched.Where(l => visible.Contains(l.WorkflowId)).ToList();
		if (logs.Count != fetched.Count)
		{
			// 다른 계정의 기록이 새는 것을 막은 사실은 응답에 싣지 않는다 — 숫자는 디버그 줄에만 남긴다.
			Log.Debug("[McpArchive] 실행 기록 — 지금 계정에 안 보이는 워크플로의 기록 {Dropped}개 뺌 · 남음 {Kept}개 · 요청 {Limit}개",
				fetched.Count - logs.Count, logs.Count, limit);
		}

		var summaries = logs
			.Take(Math.Max(limit, 0))
			.Select(ExecutionLogEntry)
			.ToList();
		return Task.FromResult<IReadOnlyList<Dictionary<string, object?>>>(summaries);
	}

	/// <summary>
	/// 실행 기록 한 건 → "어디서 어떻게 실패했는지"의 풀이표. 노드별 기록은 종류·결과·소요 시간·
	/// 오류만 추리고, 값이 없는 칸은 담지 않는다.
	/// </summary>
	internal static Dictionary<string, object?> ExecutionLogEntry(WorkflowExecutionLog.LogEntry l)
	{
		var row = new Dictionary<string, object?>
		{
			["run_id"] = l.RunId,
			["workflow_name"] = l.WorkflowName,
			["status"] = l.Status,
			["started_at"] = Iso8601Utc(l.StartedAt),
			["duration_ms"] = l.DurationMs,
			["node_count"] = l.NodeLog.Count
		};
		// 값이 있는 경우에만 담는다 — 키가 없으면 유입 메일이 없었던(예: 스케줄 발화) 실행이다.
		if (l.TriggerEmailSubject != null)
		{
			row["trigger_subject"] = l.TriggerEmailSubject;
		}
		if (l.TriggerSender != null)
		{
			row["trigger_sender"] = l.TriggerSender;
		}
		if (l.ErrorMessage != null)
		{
			row["error"] = l.ErrorMessage;
		}
		row["node_summary"] = l.NodeLog.Take(NodeSummaryCap).Select(n =>
		{
			var node = new Dictionary<string, object?>
			{
				["nodeType"] = n.NodeType,
				["result"] = n.Result
			};
			if (n.DurationMs.HasValue)
			{
				node["duration_ms"] = n.DurationMs.Value;
			}
			if (n.ErrorMessage != null)
			{
				node["error"] = n.ErrorMessage;
			}
			return node;
		}).ToList();
		// 잘린 경우에도 실행 자체의 노드 수는 남긴다 —
		// 잘린 실행과 딱 상한 길이의 실행이 겉보기로 구분되게 한다.
		if (l.NodeLog.Count > NodeSummaryCap)
		{
			row["node_summary_truncated"] = true;
			row["node_summary_total_count"] = l.NodeLog.Count;
		}
		return row;
	}

	/// <summary>
	/// 실행 기록의 <see cref="DateTime"/> → UTC 로 고정한 한 가지 형식. <see cref="DateTimeKind.Local"/> 은
	/// UTC 로 바꾸고, 시간대가 붙지 않은 값은 UTC 로 본다.
	/// </summary>
	internal static string Iso8601Utc(DateTime value)
	{
		// Unspecified is relabelled as UTC without shifting, so for example 09:00 Unspecified
		// becomes "…T09:00:00Z".
		var utc = value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
		};
		// The invariant culture keeps the digits and separators the same on any system locale.
		return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
	}

	public Task<Dictionary<string, object?>> WorkflowMetricsSnapshotAsync(CancellationToken ct = default)
	{
		if (_metrics == null)
		{
			// With no metrics source, the result is an empty object and not zeroed counters, so
			// "no data" is not mistaken for zero runs.
			return Task.FromResult(new Dictionary<string, object?>());
		}

		WorkflowMetrics.DashboardData d = _metrics.Dashboard;
		return Task.FromResult(new Dictionary<string, object?>
		{
			["total_runs_24h"] = d.TotalRuns24h,
			["success_count_24h"] = d.SuccessCount24h,
			["fail_count_24h"] = d.FailCount24h,
			["success_rate_24h"] = d.SuccessRate24h,
			["runs_last_hour"] = d.RunsLastHour,
			["avg_duration_ms"] = d.AvgDurationMs,
			["p95_duration_ms"] = d.P95DurationMs,
			["p99_duration_ms"] = d.P99DurationMs,
			["top_fail_nodes"] = d.TopFailNodes.Select(n => new Dictionary<string, object?>
			{
				["node_type"] = n.NodeType,
				["fail_count"] = n.FailCount
			}).ToList()
		});
	}
}
