using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Wiring for a node dropped onto another on the canvas: the left node feeds the right one. Between
/// a data sheet and another node the edge uses the database channel (port 1 → port 1) and sets the
/// sheet's mode — a sheet feeding the other reads, a sheet being fed writes; otherwise it is a main
/// edge (port 0 → port 0). Null when no valid edge exists either way.
/// </summary>
public static class DataSheetModeResolveTool
{
    public sealed record Wiring(
        string? DataSheetNodeId,
        DataSheetMode? Mode,
        string FromNodeId,
        string ToNodeId,
        int FromOutputIndex,
        int ToInputIndex,
        string? Label);

    public static Wiring? Resolve(WorkflowNode dragged, WorkflowPoint draggedSnapped, WorkflowNode target)
    {
        var draggedFirst = draggedSnapped.X <= target.Position.X;
        return TryWire(draggedFirst ? dragged : target, draggedFirst ? target : dragged)
               ?? TryWire(draggedFirst ? target : dragged, draggedFirst ? dragged : target);
    }

    private static Wiring? TryWire(WorkflowNode from, WorkflowNode to)
    {
        if (from.IsDataSheetFamily != to.IsDataSheetFamily)
        {
            if (!WorkflowConnectionRules.IsValid(from, to, 1, 1)) return null;
            var sheet = from.IsDataSheetFamily ? from : to;
            var mode = from.IsDataSheetFamily ? DataSheetMode.Read : DataSheetMode.Write;
            return new Wiring(sheet.Id, mode, from.Id, to.Id, 1, 1, null);
        }
        return WorkflowConnectionRules.IsValid(from, to, 0, 0)
            ? new Wiring(null, null, from.Id, to.Id, 0, 0, null)
            : null;
    }
}
