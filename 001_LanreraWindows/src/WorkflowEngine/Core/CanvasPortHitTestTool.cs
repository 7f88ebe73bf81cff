/*
 * Picks the connection port nearest to a point in screen space, or null if none is close enough.
 * Each node center is mapped to screen space with CanvasTransformTool, and nodes too far away are
 * skipped. Every possible port position of the remaining nodes goes to Consider. Consider keeps
 * the candidate with the smallest squared distance among those inside a square window of
 * CompactSnapGrid times scale.
 */
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class CanvasPortHitTestTool
{
    public static WorkflowCanvasPort? HitTest(
        PointD localPoint,
        double scale,
        VectorD offset,
        IReadOnlyList<WorkflowNode> nodes)
    {
        var transform = new CanvasTransformTool(scale, offset);
        (WorkflowCanvasPort Port, double DistanceSquared)? best = null;
        // At scale 1 the point must be within 24 pixels of a port on both axes.
        double snapHalf = AutoLayoutTool.CompactSnapGrid * scale;

        void Consider(WorkflowCanvasPort port, double px, double py)
        {
            double dx = localPoint.X - px;
            double dy = localPoint.Y - py;
            // The window is a square, not a circle; the squared distance only ranks the ports that
            // pass it.
            if (Math.Abs(dx) > snapHalf || Math.Abs(dy) > snapHalf) return;
            double d2 = dx * dx + dy * dy;
            // A strict less-than means that on a tie the port considered first wins, so earlier
            // nodes in the list take priority.
            if (best == null || d2 < best.Value.DistanceSquared)
                best = (port, d2);
        }

        double boardHalfW = AutoLayoutTool.CompactPortWidth / 2d * scale;
        double boardHalfH = AutoLayoutTool.CompactPortHeight / 2d * scale;
        // DB ports sit on the top and bottom edges: output half a body height above the center,
        // input half a body height below it.
        double dbStickH   = boardHalfH;
        double sliverSnapW = boardHalfW + AutoLayoutTool.CompactSnapGrid * scale;
        double sliverSnapH = boardHalfH + AutoLayoutTool.CompactSnapGrid * scale;

        foreach (var node in nodes)
        {
            var c = transform.ToScreen(node.Position);
            double sx = c.X;
            double sy = c.Y;

            // The cull box is half the body plus one snap step: 88 by 72 pixels each way at scale
            // 1. That covers exactly the farthest port windows, for example the input port at −64
            // plus its 24-pixel window.
            if (Math.Abs(localPoint.X - sx) > sliverSnapW || Math.Abs(localPoint.Y - sy) > sliverSnapH) continue;

            if (node.ParticipatesInDbChannel)
            {
                Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.DbOutput, 0), sx, sy - dbStickH);
                Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.DbInput, 0), sx, sy + dbStickH);
            }

            // Data-sheet nodes expose only the DB ports, never main ports.
            if (node.IsDataSheetFamily)
                continue;

            if (node.NodeType.InputCount() > 0)
                Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.MainInput, 0), sx - boardHalfW, sy);
            if (node.NodeType.OutputCount() > 0)
            {
                // A two-output filter places output 0 at 28 units above center and output 1 at 28
                // below, both scaled.
                if (node.NodeType == WorkflowNodeType.ActionFilter && node.NodeType.OutputCount() == 2)
                {
                    Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.MainOutput, 0), sx + boardHalfW, sy - 28d * scale);
                    Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.MainOutput, 1), sx + boardHalfW, sy + 28d * scale);
                }
                else
                {
                    Consider(new WorkflowCanvasPort(node.Id, WorkflowPortKind.MainOutput, 0), sx + boardHalfW, sy);
                }
            }
        }

        return best?.Port;
    }
}
