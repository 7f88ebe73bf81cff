using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 데이터 시트 읽기 노드의 범위 설정을 <see cref="SheetReadTool.Scope"/> 로 옮긴다. 필터 값은 실행 문맥의
/// 템플릿으로 채운다. 열이 비어 있는 필터, 개수가 없는 최근 범위는 전체 읽기로 본다.
/// </summary>
internal static class DataSheetReadScopeTool
{
    internal static SheetReadTool.Scope Scope(
        DataSheetReadScope? scope, string? filterColumn, string? filterValue, int? latestCount,
        Func<string, string> resolveTemplate)
    {
        switch (scope)
        {
            case DataSheetReadScope.Filtered when !string.IsNullOrWhiteSpace(filterColumn):
                return SheetReadTool.Scope.Filtered(filterColumn.Trim(), resolveTemplate(filterValue ?? string.Empty));
            case DataSheetReadScope.Latest when latestCount is > 0:
                return SheetReadTool.Scope.Latest(latestCount.Value);
            default:
                return SheetReadTool.Scope.All;
        }
    }
}
