namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Canvas node-drop placement helper: snaps a dropped node's position onto the compact grid, clamps it onto the canvas, and finds the
/// closest existing node (by centre distance) whose frame would overlap the dropped node.
/// </summary>
public static class NodeDropCollisionTool
{
    /// <summary>
    /// The dropped position, snapped onto the compact canvas grid and then clamped onto the canvas.
    /// </summary>
    public static WorkflowPoint Snap(WorkflowPoint position) => AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(position));

    /// <summary>
    /// The closest other node (by centre distance) whose frame would overlap the node {@code nodeId} dropped at {@code snapped},
    /// or {@code null} when the drop collides with no node. Ties (equidistant candidates) resolve to the earlier node in {@code nodes}
    /// order - {@code OrderBy} is stable.
    /// </summary>
    public static WorkflowNode FindCollisionTarget(string nodeId, WorkflowPoint snapped, IReadOnlyList<WorkflowNode> nodes)
    {
        // Only nodes whose frame overlaps the snapped position qualify; the dropped node itself is
        // excluded by id so it never collides with its own old position.
        return nodes.Where(n => n.Id != nodeId && AutoLayoutTool.CompactBoundariesOverlap(n.Position, snapped))
            .OrderBy(n => DistanceSquared(n.Position, snapped)).FirstOrDefault();
    }

    /// <summary>The squared centre-to-centre distance - the selection metric the collision scan uses.</summary>
    public static double DistanceSquared(WorkflowPoint a, WorkflowPoint b)
    {
        // Squared distance is enough for ranking, so the square root is skipped; e.g. offsets (3,
        // 4) give 25 rather than 5, with the same order.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
}
