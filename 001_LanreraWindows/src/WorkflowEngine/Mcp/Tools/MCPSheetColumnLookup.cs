using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>열 찾기 — id 가 먼저, 없으면 이름 정확 일치(앞뒤 공백 무시).</summary>
internal static class MCPSheetColumnLookup
{
    internal static DataSheetColumn? Find(string idOrName, WorkflowDataSheet sheet)
    {
        var raw = idOrName.Trim();
        return sheet.Columns.FirstOrDefault(c => c.Id == raw)
            ?? sheet.Columns.FirstOrDefault(c => string.Equals(c.Name?.Trim(), raw, StringComparison.Ordinal));
    }
}
