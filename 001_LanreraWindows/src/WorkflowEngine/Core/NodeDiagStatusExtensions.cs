/*
 * Maps a node diagnosis status to the lowercase string written into the report.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>노드 진단 상태를 보고서에 쓰는 원시 문자열 값으로 바꾼다.</summary>
public static class NodeDiagStatusExtensions
{
    /// <summary>
    /// Anything not matched, the plain status included, falls through to "ok".
    /// </summary>
    public static string RawValue(this WorkflowDiagnosisReport.NodeDiagStatus status) => status switch
    {
        WorkflowDiagnosisReport.NodeDiagStatus.MissingFields => "missing_fields",
        WorkflowDiagnosisReport.NodeDiagStatus.BadWiring     => "bad_wiring",
        WorkflowDiagnosisReport.NodeDiagStatus.Warning       => "warning",
        _                                                    => "ok"
    };
}
