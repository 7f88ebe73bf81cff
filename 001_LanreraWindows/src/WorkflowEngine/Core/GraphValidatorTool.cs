/*
 * Collects workflow validation issues: structural checks first, then per-node configuration checks
 * in node order. CanExecute and Errors each rerun the full validation. MissingFieldIssues adds one
 * issue per node for required fields reported by a graph-support service, leaving out fields
 * already reported for that node. ValidationIssue renders its text through the LocalizationManager
 * stored by Configure. Until Configure is called, it uses the raw Message with any leading tag
 * stripped.
 */
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Mcp;
using static Lanrera.Windows.WorkflowEngine.Config.DataSheetMode;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 형상 + 노드별 누락 검증.
/// </summary>
public sealed class ValidationIssue
{
    /// <summary>
    /// A fresh GUID is made for each instance, so two issues with identical content still have
    /// distinct Ids.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();

    public string? NodeId { get; init; }

    public string? NodeName { get; init; }

    public SeverityLevel Severity { get; init; }

    public required string Message { get; init; }

    /// <summary>문제가 되는 필드 식별자. 형상 검증 단계(누락 필드 보강)에서 사용.</summary>
    public string? Field { get; init; }

    public IReadOnlyList<string>? Acceptable { get; init; }

    /// <summary>
    /// 현재 UI 언어로 다시 렌더링할 수 있도록 엔진 Message 키와 인수를 보관합니다.
    /// 키가 없거나 XAML UI가 없는 실행 환경은 기존 Message를 사용합니다.
    /// </summary>
    public string? MessageKey { get; init; }

    public IReadOnlyList<string>? MessageArgs { get; init; }

    /// <summary>
    /// Falls back to the stripped raw Message when there is no key, no configured manager, or no
    /// translation. A translation counts as missing when L returns the key unchanged.
    /// </summary>
    public string LocalizedMessage
    {
        get
        {
            var key = MessageKey;
            if (string.IsNullOrEmpty(key)) return WithoutTypePrefix(Message);
            var localization = GraphValidatorTool.Localization;
            if (localization is null) return WithoutTypePrefix(Message);

            var localized = localization.L(key);
            if (localized == key) return WithoutTypePrefix(Message);

            var args = MessageArgs;
            // With no arguments, the already-fetched translation is reused. Otherwise the key is
            // looked up again with the arguments spread into an array for formatting.
            return args is { Count: > 0 } ? localization.L(key, [.. args]) : localized;
        }
    }

    private static string WithoutTypePrefix(string message)
    {
        // Only a bracketed tag of lowercase letters, digits or underscores followed by one
        // whitespace character is removed. For example, "[no_trigger] Start missing" becomes
        // "Start missing", while "[No] x" is left as is.
        var m = System.Text.RegularExpressions.Regex.Match(message, @"^\[[a-z0-9_]+\]\s");
        return m.Success ? message[m.Length..] : message;
    }

    public enum SeverityLevel { Error, Warning }
}

public static class GraphValidatorTool
{
    /// <summary>
    /// Static and shared by every caller, so the last Configure call wins for all later
    /// LocalizedMessage reads.
    /// </summary>
    private static Lanrera.Windows.Utilities.LocalizationManager? _localization;

    public static void Configure(Lanrera.Windows.Utilities.LocalizationManager manager)
        => _localization = manager;

    internal static Lanrera.Windows.Utilities.LocalizationManager? Localization => _localization;

    public static List<ValidationIssue> Validate(WorkflowDefinition workflow)
    {
        var issues = new List<ValidationIssue>();
        issues.AddRange(GraphStructureValidatorTool.Validate(workflow));

        foreach (var node in workflow.Nodes)
            issues.AddRange(GraphNodeConfigValidatorTool.Validate(node, workflow));

        return issues;
    }

    /// <summary>
    /// Only Error severity blocks execution, so warnings alone still allow it. A workflow with no
    /// issues returns true.
    /// </summary>
    public static bool CanExecute(WorkflowDefinition workflow) =>
        Validate(workflow).All(i => i.Severity != ValidationIssue.SeverityLevel.Error);

    public static List<ValidationIssue> Errors(WorkflowDefinition workflow) =>
        Validate(workflow).Where(i => i.Severity == ValidationIssue.SeverityLevel.Error).ToList();

    /// <summary>
    /// 노드 타입별 "반드시 채워야 하는 설정(필드)" 규칙. 실제 채움 여부(null/빈 문자열)로 직접 체크한다.
    /// 조건부(연관) 필드는 해당 조건(예: Range 모드)에서만 검사하며, 그 외 조건에서는
    /// 필드가 비어있어도 유효한 것으로 본다. <paramref name="graphIssues"/>에 이미 기록된 필드는 제외한다.
    /// </summary>
    public static List<ValidationIssue> MissingFieldIssues(
        WorkflowDefinition workflow,
        IReadOnlyList<ValidationIssue> graphIssues,
        WorkflowEngine.Mcp.IMcpWorkflowGraphSupport? graphSupport = null)
    {
        // When no service is passed, the single shared default instance is used.
        var graphSupportService = graphSupport ?? DefaultGraphSupport;

        // 형상 단계(GraphStructureValidatorTool)가 이미 보고한 (노드 → 필드) 조합은 중복 보고하지 않는다.
        var covered = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Issues without both a NodeId and a Field cannot mark anything as covered and are
        // skipped.
        foreach (var issue in graphIssues)
        {
            var nodeId = issue.NodeId;
            var field = issue.Field;
            if (nodeId is null || field is null) continue;
            if (!covered.TryGetValue(nodeId, out var fields))
            {
                fields = new HashSet<string>(StringComparer.Ordinal);
                covered[nodeId] = fields;
            }
            fields.Add(field);
        }

        var result = new List<ValidationIssue>();
        foreach (var node in workflow.Nodes)
        {
            var missing = graphSupportService.MissingRequiredFields(node.NodeType, node.Config);
            if (missing.Count == 0) continue;
            // For example, if missing is ["Path", "Range"] and the structure step already reported
            // "Path" for this node, remaining is ["Range"].
            var alreadyCovered = covered.GetValueOrDefault(node.Id);
            var remaining = alreadyCovered is null
                ? missing.ToList()
                : missing.Where(f => !alreadyCovered.Contains(f)).ToList();
            if (remaining.Count == 0) continue;
            var names = string.Join(", ", remaining);
            // A single Error is produced per node, listing all remaining fields joined by ", ".
            // Field stays null because the issue covers several fields.
            result.Add(new ValidationIssue
            {
                NodeId = node.Id,
                NodeName = global::Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.DisplayName(node.NodeType),
                Severity = ValidationIssue.SeverityLevel.Error,
                Message = $"Required settings are empty: {names}",
                Field = null,
                MessageKey = "wf.diag.missingFieldsHint",
                MessageArgs = [names]
            });
        }

        return result;
    }

    private static readonly Lanrera.Windows.WorkflowEngine.Mcp.McpWorkflowGraphSupport DefaultGraphSupport = new();
}
