/*
 * Builds the fixed output map a web search step reports when nothing was collected: status partial
 * with the given reason, zero counts and empty result lists.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 웹 검색 실패/빈 결과 공통 계약 — status=partial/reason/docs=[] + 요약 빈 값.
internal static class WebSearchEmptyContractTool
{
    /// <summary>
    /// The body fills both web_content and web_document_content, and the query becomes the document
    /// title while web_title and web_url stay empty. Each call creates new dictionaries and lists,
    /// so callers share no instances.
    /// </summary>
    public static IReadOnlyDictionary<string, WorkflowDataValue> Empty(
        string reason, string query, string body)
        => new Dictionary<string, WorkflowDataValue>
        {
            ["web_status"] = WorkflowDataValue.String("partial"),
            ["web_status_reason"] = WorkflowDataValue.String(reason),
            ["web_content"] = WorkflowDataValue.String(body),
            ["web_document_content"] = WorkflowDataValue.String(body),
            ["web_document_title"] = WorkflowDataValue.String(query),
            ["web_title"] = WorkflowDataValue.String(string.Empty),
            ["web_url"] = WorkflowDataValue.String(string.Empty),
            ["web_total_count"] = WorkflowDataValue.Int(0),
            ["web_success_count"] = WorkflowDataValue.Int(0),
            ["web_fail_count"] = WorkflowDataValue.Int(0),
            ["web_collected_count"] = WorkflowDataValue.Int(0),
            ["web_results"] = WorkflowDataValue.DictArray(new List<Dictionary<string, string>>()),
            ["web_rows"] = WorkflowDataValue.DictArray(new List<Dictionary<string, string>>()),
        };
}
