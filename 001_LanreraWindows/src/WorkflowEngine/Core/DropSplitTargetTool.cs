/*
 * Chooses which existing connection a node dropped at a snapped point should be inserted into.
 * Each connection with both endpoints present has its midpoint snapped to the compact grid. It
 * stays a candidate only if its compact boundary overlaps the drop point's. The candidate nearest
 * to the drop point wins, and its id is returned, or null if there is no candidate.
 */
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class DropSplitTargetTool
{
    public static string? FindSplitTarget(
        WorkflowPoint snapped,
        IReadOnlyList<WorkflowNode> nodes,
        IReadOnlyList<WorkflowConnection> connections)
    {
        string? bestId = null;
        double bestDist = double.MaxValue;

        foreach (var connection in connections)
        {
            var fromNode = nodes.FirstOrDefault(n => n.Id == connection.FromNodeId);
            var toNode   = nodes.FirstOrDefault(n => n.Id == connection.ToNodeId);
            if (fromNode is null || toNode is null) continue;

            var snappedMid = AutoLayoutTool.SnapToCompactGrid(
                AutoLayoutTool.EdgeMidpoint(connection, fromNode, toNode));

            if (!AutoLayoutTool.CompactBoundariesOverlap(snappedMid, snapped)) continue;

            var d = Math.Sqrt(Math.Pow(snappedMid.X - snapped.X, 2) + Math.Pow(snappedMid.Y - snapped.Y, 2));
            // Strict less-than keeps the earlier connection on equal distances.
            if (d < bestDist)
            {
                bestDist = d;
                bestId   = connection.Id;
            }
        }

        return bestId;
    }
}
