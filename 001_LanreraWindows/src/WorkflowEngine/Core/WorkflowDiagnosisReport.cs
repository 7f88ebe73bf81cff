/*
 * Turns validation issues into one status per workflow node, for the editor canvas and for the
 * agent's report. NodeStatusMap looks only at the issues. Build also asks the optional graph
 * support for missing required fields, and it adds a fix text and issue entries to each node.
 * Issues whose node id is null or not in the workflow go into graph_issues. Both entry points
 * match issues with IssuesOf and share Classify, so the canvas and the report rank statuses the
 * same way.
 */
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로 진단 — 검증 이슈를 노드별 상태로 분류한다. 편집기 캔버스의 노드 상태와 에이전트의 diagnose/finalize
/// 보고서가 이 한 곳의 분류를 쓴다.
/// </summary>
public static class WorkflowDiagnosisReport
{
    /// <summary>
    /// Build writes a node's status through RawValue into the "status" field, and it treats
    /// MissingFields, BadWiring, Error and Fatal as invalid.
    /// </summary>
    public enum NodeDiagStatus
    {
        Ok,
        MissingFields,
        BadWiring,
        Warning,
        Error,
        Fatal,
    }

    /// <summary>노드 id → 진단 상태. 이슈가 없는 노드는 Ok.</summary>
    public static IReadOnlyDictionary<string, NodeDiagStatus> NodeStatusMap(
        WorkflowDefinition workflow, IReadOnlyList<ValidationIssue> issues)
    {
        // Ids are matched by ordinal comparison, and a later node with a duplicate id overwrites
        // the earlier entry. Missing required fields are not considered here, because
        // missingRequired is always false.
        var map = new Dictionary<string, NodeDiagStatus>(StringComparer.Ordinal);
        foreach (var node in workflow.Nodes)
            map[node.Id] = Classify(IssuesOf(node, issues), missingRequired: false);
        return map;
    }

    /// <summary>
    /// 에이전트용 보고서: <c>is_valid</c>, 노드별 <c>nodes</c>(index · id · name · type · status · fix · issues),
    /// 노드에 붙지 않은 <c>graph_issues</c>.
    /// </summary>
    public static Dictionary<string, object?> Build(
        WorkflowDefinition workflow, IReadOnlyList<ValidationIssue> issues, IMcpWorkflowGraphSupport? graph)
    {
        var nodes = new List<Dictionary<string, object?>>();
        var valid = true;
        for (var i = 0; i < workflow.Nodes.Count; i++)
        {
            var node = workflow.Nodes[i];
            var nodeIssues = IssuesOf(node, issues);
            // With no graph support, no fields count as missing, so the status comes from the
            // issues alone.
            var missing = graph?.MissingRequiredFields(node.NodeType, node.Config) ?? Array.Empty<string>();
            var status = Classify(nodeIssues, missing.Count > 0);
            if (status is NodeDiagStatus.MissingFields or NodeDiagStatus.BadWiring or NodeDiagStatus.Error or NodeDiagStatus.Fatal)
                valid = false;
            // Example: two Error issues with messages "A" and "B", and missing fields ["to",
            // "subject"], give the fix "A; B; missing required fields: to, subject". Warnings
            // never reach the fix text.
            var fixes = nodeIssues.Where(x => x.Severity == ValidationIssue.SeverityLevel.Error)
                .Select(x => x.LocalizedMessage).ToList();
            if (missing.Count > 0) fixes.Add("missing required fields: " + string.Join(", ", missing));
            nodes.Add(new Dictionary<string, object?>
            {
                ["index"] = i,
                ["id"] = node.Id,
                ["name"] = node.Name,
                ["type"] = node.NodeType.ToString(),
                ["status"] = status.RawValue(),
                ["fix"] = string.Join("; ", fixes),
                ["missing_fields"] = missing.ToList(),
                ["issues"] = nodeIssues.Select(IssueEntry).ToList(),
            });
        }

        // Issues with a null node id, or an id that no node has, appear only in graph_issues and
        // never in a node entry. Only an Error among them clears is_valid; warnings do not.
        var nodeIds = workflow.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var graphIssues = issues.Where(x => x.NodeId == null || !nodeIds.Contains(x.NodeId)).Select(IssueEntry).ToList();
        if (issues.Any(x => (x.NodeId == null || !nodeIds.Contains(x.NodeId)) && x.Severity == ValidationIssue.SeverityLevel.Error))
            valid = false;

        return new Dictionary<string, object?>
        {
            ["workflow_id"] = workflow.Id,
            ["is_valid"] = valid,
            ["nodes"] = nodes,
            ["graph_issues"] = graphIssues,
        };
    }

    /// <summary>
    /// Ordinal, exact match; an issue with a null NodeId never matches a node.
    /// </summary>
    private static List<ValidationIssue> IssuesOf(WorkflowNode node, IReadOnlyList<ValidationIssue> issues) =>
        issues.Where(x => string.Equals(x.NodeId, node.Id, StringComparison.Ordinal)).ToList();

    /// <summary>필드가 빈 오류 → MissingFields, 필드 없는 오류(연결) → BadWiring, 경고만 → Warning.</summary>
    private static NodeDiagStatus Classify(IReadOnlyList<ValidationIssue> nodeIssues, bool missingRequired)
    {
        var errors = nodeIssues.Where(x => x.Severity == ValidationIssue.SeverityLevel.Error).ToList();
        // Missing required fields, or any error that names a field, outrank wiring errors. A node
        // with both kinds is reported as MissingFields.
        if (missingRequired || errors.Any(x => !string.IsNullOrEmpty(x.Field))) return NodeDiagStatus.MissingFields;
        if (errors.Count > 0) return NodeDiagStatus.BadWiring;
        // Any non-Error issue left over (no errors at all) gives Warning.
        return nodeIssues.Count > 0 ? NodeDiagStatus.Warning : NodeDiagStatus.Ok;
    }

    /// <summary>
    /// Every severity other than Error is written as "warning".
    /// </summary>
    private static Dictionary<string, object?> IssueEntry(ValidationIssue issue) => new()
    {
        ["severity"] = issue.Severity == ValidationIssue.SeverityLevel.Error ? "error" : "warning",
        ["message"] = issue.LocalizedMessage,
        ["field"] = issue.Field,
        ["acceptable"] = issue.Acceptable,
        ["node_id"] = issue.NodeId,
    };
}
