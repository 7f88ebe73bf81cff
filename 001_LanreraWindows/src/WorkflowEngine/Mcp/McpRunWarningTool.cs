using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 실행 트레이스(<c>NodeOutcomes</c>)에서 노드 경고를 모아 MCP 실행 응답에 첨부한다.
/// 경고 = 라벨 키가 <c>.warning</c> 으로 끝나는 필드, 또는 성공이 아닌 노드 상태 필드.
/// </summary>
internal static class McpRunWarningTool
{
    internal const string WarningLabelSuffix = ".warning";
    internal const string PartialStatusLabelKey = "wf.outcome.node.status";
    internal const string ProgressLabelKey = "wf.outcome.node.progress";

    // 성공 상태 키의 접미사 — 이 접미사로 끝나지 않는 상태는 부분 성공(경고)으로 본다.
    private const string SuccessStatusKeySuffix = ".success";

    /// <summary>
    /// 노드별 경고를 모은다. 성공이 아닌 상태(예: 일시정지)는 부분 성공 경고로 넣고, 노드에 진행도
    /// (<c>wf.outcome.node.progress</c>)가 있으면 경고 텍스트 뒤에 " (i/N)" 로 붙인다.
    /// </summary>
    internal static IReadOnlyList<McpRunWarning> Harvest(IReadOnlyList<NodeOutcome> outcomes)
    {
        var warnings = new List<McpRunWarning>();
        foreach (var outcome in outcomes)
        {
            // 진행도(wf.outcome.node.progress) 캡처 — 상태 경고 텍스트에 붙이기 위해 먼저 찾는다.
            string? progress = null;
            foreach (var captureProgress in outcome.Fields)
            {
                if (!string.Equals(captureProgress.LabelKey, ProgressLabelKey, StringComparison.Ordinal)) continue;
                // Only the first progress field counts. If it is not text or is blank, the search
                // stops without looking for a later one.
                if (captureProgress.Value is not NodeOutcomeValue.Text pt || string.IsNullOrWhiteSpace(pt.Value)) break;
                progress = pt.Value;
                break;
            }

            foreach (var field in outcome.Fields)
            {
                // 경고 = ".warning" suffix 필드, 또는 성공이 아닌 상태 필드(부분 성공).
                var isWarning = field.LabelKey.EndsWith(WarningLabelSuffix, StringComparison.Ordinal);
                // A ".warning" field is never also counted as a status, so one field can produce
                // at most one warning.
                var isPartialStatus = !isWarning
                    && string.Equals(field.LabelKey, PartialStatusLabelKey, StringComparison.Ordinal)
                    && IsNonSuccessStatus(field.Value);
                if (!isWarning && !isPartialStatus) continue;

                var text = field.Value switch
                {
                    NodeOutcomeValue.Text t => t.Value,
                    NodeOutcomeValue.Markdown m => m.Value,
                    NodeOutcomeValue.LocalizedKey l => WorkflowLocalizer.L(l.Key),
                    _ => null,
                };
                // Fields whose text is blank, or whose value kind is not handled, are dropped
                // silently.
                if (string.IsNullOrWhiteSpace(text)) continue;

                // 상태 경고 텍스트에 진행도를 붙인다.
                if (isPartialStatus && !string.IsNullOrEmpty(progress))
                    text = text + " (" + progress + ")";

                warnings.Add(new McpRunWarning(outcome.NodeId, outcome.NodeTypeRaw, field.LabelKey, text));
            }
        }
        return warnings;
    }

    // 지역화 키가 성공 접미사로 끝나지 않는 상태 = 노드가 멈추거나 덜 끝남.
    private static bool IsNonSuccessStatus(NodeOutcomeValue value) =>
        value is NodeOutcomeValue.LocalizedKey lk && !lk.Key.EndsWith(SuccessStatusKeySuffix, StringComparison.Ordinal);

    /// <summary>실행 응답 payload 에 경고를 첨부한다(경고가 없으면 payload 그대로).</summary>
    internal static Dictionary<string, object?> Attach(Dictionary<string, object?> payload, McpWorkflowRunResult result)
    {
        var warnings = result.Warnings;
        // An empty or missing warning list leaves the payload with no "warnings" key at all.
        if (warnings is null || warnings.Count <= 0) return payload;
        payload["warnings"] = warnings.Select(w => new Dictionary<string, object?>
        {
            ["node_id"] = w.NodeId,
            ["node_type"] = w.NodeType,
            ["label_key"] = w.LabelKey,
            ["text"] = w.Text,
        }).ToList();
        // The notice is aimed at the assistant and tells it never to report a run with warnings as
        // a plain success.
        payload["warning_notice"] =
            $"The run finished, but {warnings.Count} node(s) reported a warning — the result is NOT complete. " +
            "Report each warning's text to the user verbatim. Do NOT tell the user the run simply succeeded, and do NOT silently drop these.";
        return payload;
    }
}
