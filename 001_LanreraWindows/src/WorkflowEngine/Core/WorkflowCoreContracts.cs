/*
 * Holds the shared contracts of the workflow engine: JSON-stored settings models (monitored
 * accounts, tone presets, draft templates), interfaces for querying mail snapshots, storing
 * per-mail action JSON and releasing node tool handles, a stream backpressure policy, and the
 * template categories. The models fix their JSON names with attributes and keep unknown
 * properties, so settings survive a load-and-save round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>에이전트(크루)가 지켜보는 메일 계정 한 개.</summary>
public sealed class WorkflowMonitoredAccount
{
    /// <summary>
    /// Each new instance gets a fresh GUID text; when the JSON has an "id", deserialization
    /// overwrites it, so only newly created accounts get a new id.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; } = true;
    [JsonPropertyName("permissions")] public WorkflowAccountPermissions Permissions { get; set; } = WorkflowAccountPermissions.Default;
    /// <summary>
    /// JSON properties with no matching member are collected here and written back on serialization
    /// rather than dropped.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Only the address is set; the account starts enabled, with default permissions and a new id.
    /// </summary>
    public static WorkflowMonitoredAccount Create(string email) => new() { Email = email };
}

/// <summary>초안 어조 프리셋.</summary>
public sealed class WorkflowTonePreset
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("exampleText")] public string ExampleText { get; set; } = string.Empty;
    [JsonPropertyName("isDefault")] public bool IsDefault { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>사용자 초안 템플릿.</summary>
public sealed class WorkflowDraftTemplate
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>이름만 현지화된 새 템플릿.</summary>
    public static WorkflowDraftTemplate CreateDefault(Func<string, string> localize) =>
        new() { Name = localize("agent.newTemplate") };
}

/// <summary>메일 view 질의 — 보낸 사람과 기간으로 메일 스냅샷을 찾는다.</summary>
public interface IWorkflowMailQuerySource
{
    Task<IReadOnlyList<WorkflowMailSnapshot>> QueryMailsAsync(
        string sender, DateTime dateFrom, DateTime dateTo, int limit, CancellationToken ct = default);
}

/// <summary>메일별 MailAction JSON 저장소.</summary>
public interface IWorkflowMailActionStore
{
    Task<string?> FetchActionJsonAsync(string emailId, CancellationToken ct = default);

    Task UpdateActionAsync(string emailId, string actionJson, CancellationToken ct = default);
}

/// <summary>노드 도구 관리자가 내어 주는 도구 핸들.</summary>
public interface IToolHandle
{
    string ToolName { get; }

    void Release();
}

/// <summary>스트림 역압 정책: 상한이 있는 버퍼, 또는 취소로만 멈춤.</summary>
public sealed class BackpressurePolicy
{
    /// <summary>
    /// The constructor is private, so Bounded and OnCancel are the only ways to get a policy.
    /// </summary>
    private BackpressurePolicy(int? capacity) => Capacity = capacity;

    /// <summary>버퍼 상한. 취소 정책이면 null.</summary>
    public int? Capacity { get; }

    public static BackpressurePolicy Bounded(int capacity) => new(capacity);

    /// <summary>
    /// One shared instance, and the only one with a null Capacity, since Bounded always stores a
    /// value; a null Capacity therefore identifies the cancel-only policy.
    /// </summary>
    public static BackpressurePolicy OnCancel { get; } = new(null);
}

public enum TemplateCategory
{
    Mail,
    Productivity,
    Marketing,
    File,
    Data,
}

