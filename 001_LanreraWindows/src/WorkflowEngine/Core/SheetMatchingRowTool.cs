using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Engine-agnostic payload-decision helpers shared by executors and
/// validation. See <c>ai/api/executor-shared-tools.md</c>.</summary>
public static class SheetMatchingRowTool
{
    /// <summary>The id of the LAST existing row whose non-empty cells equal the
    /// new row's non-empty cells, or null when there is no match.</summary>
    public static string? LastMatchingRowId(
        IReadOnlyDictionary<string, string> newCells,
        IEnumerable<(string RowId, IReadOnlyDictionary<string, string> Cells)> existingRows)
    {
        string? matched = null;
        // Keeps overwriting on each match so the id left at the end belongs to the last matching
        // row in enumeration order.
        foreach (var (rowId, cells) in existingRows)
        {
            if (DedupeTool.NonEmptyCellsMatch(newCells, cells))
                matched = rowId;
        }
        return matched;
    }
}
