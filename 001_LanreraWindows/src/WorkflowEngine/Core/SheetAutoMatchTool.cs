using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>새 시트의 열 자동 짝짓기.</summary>
public static class SheetAutoMatchTool
{
    /// <summary>비어 있지 않고 대치되지 않은 슬롯("{{")이 남아 있지 않으면 true.</summary>
    public static bool IsResolved(string? value)
        => !string.IsNullOrEmpty(value) && !value.Contains("{{", StringComparison.Ordinal);

    /// <summary>이름이 같은 칸을 열 ID → 칸 값으로.
    /// 해석은 호출자가 넘긴 resolve 로. 안 되는 열은 빠짐.</summary>
    public static Dictionary<string, string> MatchByColumnName(IReadOnlyList<DataSheetColumn>? columns, Func<string, string> resolve)
    {
        // Keys compare ordinally, and a duplicate column ID keeps the last resolved value.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (columns == null) return map;
        foreach (var c in columns)
        {
            // Null entries are skipped instead of failing the whole match.
            if (c is null) continue;
            // The column name is wrapped as a placeholder so resolve can substitute it; an
            // unresolved result still contains the braces and is dropped.
            var resolved = resolve("{{" + c.Name + "}}");
            if (IsResolved(resolved)) map[c.Id] = resolved;
        }
        return map;
    }
}
