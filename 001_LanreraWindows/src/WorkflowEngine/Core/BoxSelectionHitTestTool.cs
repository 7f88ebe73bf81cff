/*
 * Finds what a rubber-band rectangle in model coordinates catches. A node is caught when the
 * rectangle intersects its 128 by 96 body centered on Position. An edge is caught only when its
 * computed midpoint lies inside the rectangle.
 */
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class BoxSelectionHitTestTool
{
    public static List<WorkflowNode> NodesIntersecting(RectD modelRect, IReadOnlyList<WorkflowNode> nodes)
        => nodes.Where(node =>
        {
            // Example: a node at (100,100) covers x 36 to 164 and y 52 to 148.
            const double halfW = AutoLayoutTool.CompactPortWidth / 2.0;
            const double halfH = AutoLayoutTool.CompactPortHeight / 2.0;
            var nodeRect = new RectD(
                node.Position.X - halfW,
                node.Position.Y - halfH,
                AutoLayoutTool.CompactPortWidth,
                AutoLayoutTool.CompactPortHeight);
            return modelRect.IntersectsWith(nodeRect);
        }).ToList();

    /// <summary>
    /// Edges whose source or target node is not in the list are skipped. The query is lazy, so each
    /// enumeration re-runs the node lookups.
    /// </summary>
    public static IEnumerable<string> EdgesWithMidpointIn(
        RectD modelRect,
        IReadOnlyList<WorkflowNode> nodes,
        IReadOnlyList<WorkflowConnection> connections)
        => connections
            .Where(conn =>
            {
                var fromNode = nodes.FirstOrDefault(n => n.Id == conn.FromNodeId);
                var toNode = nodes.FirstOrDefault(n => n.Id == conn.ToNodeId);
                if (fromNode is null || toNode is null)
                    return false;
                var mid = AutoLayoutTool.EdgeMidpoint(conn, fromNode, toNode);
                return modelRect.Contains(new PointD(mid.X, mid.Y));
            })
            .Select(c => c.Id);
}
