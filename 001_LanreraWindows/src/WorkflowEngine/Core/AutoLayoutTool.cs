/*
 * A static front door for workflow layout: it publishes the compact layout constants and forwards
 * every call to LayoutGridTool, LayoutDependencyOrderTool, LayoutConnectionTool or
 * LayoutPositionTool. The hit-test and drop tools reach grid geometry such as midpoints, snapping
 * and overlap only through this class. A layout pass reorders the node list with
 * EnsureDependencyOrder, derives or repairs edges with BuildConnections or
 * ValidateAndFixConnections, then positions nodes with ApplyLayout. BuildConnections reads edges
 * off the list order, so reordering nodes after building would leave the edges out of step with
 * the list.
 */
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class AutoLayoutTool
{
    public const double UniformSize = 320;

    /// <summary>
    /// Grid step in model units; the port hit test also uses it, times the zoom scale, as the
    /// half-size of the square snap window around each port.
    /// </summary>
    public const double CompactSnapGrid = 24;
    /// <summary>
    /// Height of a node body; Position is its center, so the body spans 48 units above and below
    /// it.
    /// </summary>
    public const double CompactPortHeight = 96;
    /// <summary>
    /// Width of a node body; main input and output ports sit 64 units left and right of Position.
    /// </summary>
    public const double CompactPortWidth = 128;
    public const double PortRadius = 6;
    public const double EdgePortGap = 3;
    public const double CompactBoundaryPadding = 12;
    /// <summary>
    /// Boundary sizes live in LayoutGridTool; these properties only read them through.
    /// </summary>
    public static double CompactBoundaryWidth => LayoutGridTool.CompactBoundaryWidth;
    public static double CompactBoundaryHeight => LayoutGridTool.CompactBoundaryHeight;
    public const double FilterTrueOutputYOffset = 120;
    public const double FilterFalseOutputYOffset = 147;
    public const double CompactOutputSpacing = 56;

    public static WorkflowPoint SnapToCompactGrid(WorkflowPoint point)
        => LayoutGridTool.SnapToCompactGrid(point);

    public static bool CompactBoundariesOverlap(WorkflowPoint a, WorkflowPoint b)
        => LayoutGridTool.CompactBoundariesOverlap(a, b);

    public static WorkflowPoint NearestAvailableCompactPosition(WorkflowPoint desired, IReadOnlyList<WorkflowNode> nodes, string? excludingId = null)
        => LayoutGridTool.NearestAvailableCompactPosition(desired, nodes, excludingId);

    public static double CompactOutputYOffset(int index, int count)
        => LayoutGridTool.CompactOutputYOffset(index, count);

    public static double FilterOutputYOffset(int index)
        => LayoutGridTool.FilterOutputYOffset(index);

    public static double ModuleWidth(WorkflowNodeType nodeType)
        => LayoutGridTool.ModuleWidth(nodeType);

    public static WorkflowPoint ClampPosition(WorkflowPoint point)
        => LayoutGridTool.ClampPosition(point);

    /// <summary>
    /// Sliver sizes are also read through from LayoutGridTool.
    /// </summary>
    public static double AttachedTriggerSliverWidth  => LayoutGridTool.AttachedTriggerSliverWidth;
    public static double AttachedTriggerSliverHeight => LayoutGridTool.AttachedTriggerSliverHeight;

    public static WorkflowPoint AttachedTriggerSliverCenter(WorkflowPoint hostCenter)
        => LayoutGridTool.AttachedTriggerSliverCenter(hostCenter);

    public static void EnsureDependencyOrder(List<WorkflowNode> nodes)
        => LayoutDependencyOrderTool.EnsureDependencyOrder(nodes);

    public static List<WorkflowConnection> BuildConnections(IReadOnlyList<WorkflowNode> nodes)
        => LayoutConnectionTool.BuildConnections(nodes);

    public static List<WorkflowConnection> ValidateAndFixConnections(
        IReadOnlyList<WorkflowConnection> connections,
        IReadOnlyList<WorkflowNode> nodes)
        => LayoutConnectionTool.ValidateAndFixConnections(connections, nodes);

    public static void ApplyLayout(List<WorkflowNode> nodes, IReadOnlyList<WorkflowConnection> connections)
        => LayoutPositionTool.ApplyLayout(nodes, connections);

    public static WorkflowPoint PortLineAnchor(WorkflowNode node, WorkflowPortSide side)
        => LayoutGridTool.PortLineAnchor(node, side);

    public static (WorkflowPoint FromAnchor, WorkflowPoint ToAnchor) EdgeAnchors(
        WorkflowConnection conn,
        WorkflowNode fromNode,
        WorkflowNode toNode)
        => LayoutGridTool.EdgeAnchors(conn, fromNode, toNode);

    public static WorkflowPoint EdgeMidpoint(
        WorkflowConnection conn,
        WorkflowNode fromNode,
        WorkflowNode toNode)
        => LayoutGridTool.EdgeMidpoint(conn, fromNode, toNode);
}
