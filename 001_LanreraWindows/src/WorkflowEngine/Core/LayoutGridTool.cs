namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Fixed-size layout geometry for workflow cards: snap grid, overlap
/// checks, nearest free position search, and the anchor points where
/// connection lines attach to a card's ports.
/// </summary>
public static class LayoutGridTool
{
    /// <summary>
    /// The original square card: 320x320. Modules use
    /// <see cref="CompactBoundaryWidth"/> x <see cref="CompactBoundaryHeight"/>
    /// snap-grid spacing instead.
    /// </summary>
    public const double UniformSize = 320.0;

    /// <summary>
    /// Snap grid resolution for compact modules.
    /// </summary>
    public const double CompactSnapGrid = 24.0;

    /// <summary>
    /// Trigger output port height (4 grid steps = 96).
    /// </summary>
    public const double CompactPortHeight = 96.0;

    /// <summary>
    /// Trigger output port width.
    /// </summary>
    public const double CompactPortWidth = 128.0;

    /// <summary>
    /// Radius of the lollipop end-cap.
    /// </summary>
    public const double PortRadius = 6.0;

    /// <summary>
    /// Small gap between an output port and the destination card's edge.
    /// </summary>
    public const double EdgePortGap = 3.0;

    /// <summary>
    /// Per-side padding between a compact module's content and the module
    /// boundary.
    /// </summary>
    public const double CompactBoundaryPadding = 12.0;

    public const int FoldSpinePerBand = 4;

    public const int FoldMinSpineFilters = 6;

    public const double FilterTrueOutputYOffset = 120.0;

    public const double FilterFalseOutputYOffset = 147.0;

    public const double FilterTrueOutputBottomOffset = 40.0;

    public const double FilterFalseOutputBottomOffset = 13.0;

    /// <summary>
    /// Vertical spacing between output lanes of a compact module.
    /// </summary>
    public const double CompactOutputSpacing = 56.0;

    /// <summary>
    /// Compact module bounds width: 152.
    /// </summary>
    public static double CompactBoundaryWidth => 152.0;

    /// <summary>
    /// Compact module bounds height: 120 (5 grid steps).
    /// </summary>
    public static double CompactBoundaryHeight => FilterTrueOutputYOffset;

    /// <summary>
    /// Vertical distance between fold bands: three boundary heights.
    /// </summary>
    public static double FoldBandStep => CompactBoundaryHeight * 3.0;

    /// <summary>
    /// Snap a desired boundary position to the nearest <see cref="CompactSnapGrid"/> multiple.
    /// </summary>
    public static WorkflowPoint SnapToCompactGrid(WorkflowPoint point)
    {
        // AwayFromZero sends exact halves outward, so 12 snaps to 24 and -12 to -24, unlike the
        // default banker's rounding.
        return new WorkflowPoint(
            Math.Round(point.X / CompactSnapGrid, MidpointRounding.AwayFromZero) * CompactSnapGrid,
            Math.Round(point.Y / CompactSnapGrid, MidpointRounding.AwayFromZero) * CompactSnapGrid);
    }

    /// <summary>
    /// Two compact boundaries overlap if their centers are less than
    /// boundary width apart in X and less than boundary height apart in Y.
    /// Boundaries that exactly touch do not overlap.
    /// </summary>
    public static bool CompactBoundariesOverlap(WorkflowPoint a, WorkflowPoint b)
    {
        // Strict less-than keeps edge-touching boundaries legal, so cards one full width (152)
        // apart in X are treated as free.
        return Math.Abs(a.X - b.X) < CompactBoundaryWidth
            && Math.Abs(a.Y - b.Y) < CompactBoundaryHeight;
    }

    /// <summary>
    /// Layout target spacing only — used by column/trunk spine search.
    /// Collision must use <see cref="CompactBoundariesOverlap"/>, not this
    /// looser visual gap.
    /// </summary>
    public static bool CompactCardClearanceOverlap(WorkflowPoint a, WorkflowPoint b)
    {
        // These gaps are smaller than the 152x120 collision boundary, so positions this check
        // accepts can still fail CompactBoundariesOverlap.
        const double gapX = 140.0;
        const double gapY = 108.0;
        return Math.Abs(a.X - b.X) < gapX && Math.Abs(a.Y - b.Y) < gapY;
    }

    /// <summary>
    /// Find the nearest non-overlapping compact position by searching grid
    /// steps outward from the desired position.
    /// </summary>
    public static WorkflowPoint NearestAvailableCompactPosition(
        WorkflowPoint desired,
        IReadOnlyList<WorkflowNode> nodes,
        string? excludingId = null)
    {
        return NearestAvailableCompactPosition(desired, preferSameColumn: false,
            pos => nodes.Any(node =>
            {
                // Lets a node being moved ignore its own current position; a null excludingId
                // checks every node.
                if (excludingId is not null && node.Id == excludingId)
                {
                    return false;
                }
                return CompactBoundariesOverlap(node.Position, pos);
            }));
    }

    /// <summary>
    /// Same search, but using trunk/slot centres rather than materialised nodes.
    /// </summary>
    public static WorkflowPoint NearestAvailableCompactPosition(
        WorkflowPoint desired,
        IReadOnlyList<WorkflowPoint> occupied,
        bool preferSameColumn = false)
    {
        return NearestAvailableCompactPosition(desired, preferSameColumn,
            pos => occupied.Any(o => CompactCardClearanceOverlap(o, pos)));
    }

    private static WorkflowPoint NearestAvailableCompactPosition(
        WorkflowPoint desired,
        bool preferSameColumn,
        Func<WorkflowPoint, bool> overlapsAny)
    {
        // Snapping comes first so that every candidate is a grid multiple; a free snapped point is
        // returned without building the candidate list.
        var snapped = SnapToCompactGrid(desired);
        if (!overlapsAny(snapped))
        {
            return snapped;
        }

        // Searches a 61x61 block of grid steps, up to 30 steps (720 units) each way from the
        // snapped point, so at most 3720 candidates are checked before the fallback.
        var candidates = new List<(WorkflowPoint pos, double dx, double d2)>(capacity: 61 * 61);
        for (var dx = -30; dx <= 30; dx++)
        {
            for (var dy = -30; dy <= 30; dy++)
            {
                if (dx == 0 && dy == 0)
                {
                    continue;
                }
                var offsetX = dx * CompactSnapGrid;
                var offsetY = dy * CompactSnapGrid;
                candidates.Add((
                    new WorkflowPoint(snapped.X + offsetX, snapped.Y + offsetY),
                    Math.Abs(offsetX),
                    offsetX * offsetX + offsetY * offsetY));
            }
        }

        // With preferSameColumn, every candidate in the same column (dx 0) is tried before any
        // column to the side, even when a sideways spot is closer.
        var ordered = (preferSameColumn
            ? candidates.OrderBy(c => c.dx).ThenBy(c => c.d2)
            : candidates.OrderBy(c => c.d2));
        foreach (var c in ordered)
        {
            if (!overlapsAny(c.pos))
            {
                return c.pos;
            }
        }

        // Fallback: place the module beyond the searched area to the right.
        return new WorkflowPoint(snapped.X + 31.0 * CompactBoundaryWidth, snapped.Y);
    }

    /// <summary>
    /// Lane Y offset of a filter output port: index 0 (true) uses
    /// <see cref="FilterTrueOutputYOffset"/>, any other index (false) uses
    /// <see cref="FilterFalseOutputYOffset"/>.
    /// </summary>
    public static double FilterOutputYOffset(int index)
    {
        return index == 0 ? FilterTrueOutputYOffset : FilterFalseOutputYOffset;
    }

    /// <summary>
    /// Bottom offset of each filter output lane: index 0 (true) uses
    /// <see cref="FilterTrueOutputBottomOffset"/>, any other index (false)
    /// uses <see cref="FilterFalseOutputBottomOffset"/>.
    /// </summary>
    public static double FilterOutputBottomOffset(int index)
    {
        return index == 0 ? FilterTrueOutputBottomOffset : FilterFalseOutputBottomOffset;
    }

    /// <summary>
    /// Lane Y offset for arbitrary-N compact modules. The N output lanes are
    /// distributed at <see cref="CompactOutputSpacing"/> spacing, centred on
    /// the module:
    ///   offset(i, N) = (min(i, N-1) - (N-1)/2) * 56
    /// count &lt;= 1 → 0 (lane dead-centre).
    /// </summary>
    public static double CompactOutputYOffset(int index, int count)
    {
        if (count <= 1)
        {
            return 0.0;
        }
        // With N=3 the offsets are -56, 0 and 56; with N=2 they are -28 and 28. An index past the
        // last lane is clamped onto the last lane rather than placed further out.
        return (Math.Min(index, count - 1) - (count - 1) / 2.0) * CompactOutputSpacing;
    }

    public static double ModuleWidth(WorkflowNodeType nodeType)
    {
        // The node type is ignored, so every type gets the same 320 width.
        _ = nodeType;
        return UniformSize;
    }

    /// <summary>
    /// Sliver footprint for attached triggers: width = 320 * 0.6 / 4.5,
    /// height shares <see cref="CompactPortHeight"/>.
    /// </summary>
    public static double AttachedTriggerSliverWidth => 42.666666666666664;

    public static double AttachedTriggerSliverHeight => CompactPortHeight;

    /// <summary>
    /// Center of an attached-trigger sliver for a given host node center:
    /// 64 px plus half the sliver width to the host's left, same Y.
    /// </summary>
    public static WorkflowPoint AttachedTriggerSliverCenter(WorkflowPoint hostCenter)
    {
        // The sliver is 42.67 wide, so its centre sits about 85.33 left of the host centre.
        return new WorkflowPoint(hostCenter.X - 64.0 - AttachedTriggerSliverWidth / 2.0, hostCenter.Y);
    }

    public static WorkflowPoint ClampPosition(WorkflowPoint point)
    {
        // No canvas size cap: the workflow canvas is unbounded.
        return point;
    }

    /// <summary>
    /// Compute the absolute canvas position of a port line's anchor point
    /// on the given side of a node.
    /// </summary>
    public static WorkflowPoint PortLineAnchor(WorkflowNode node, WorkflowPortSide side)
    {
        // Half-width and half-height of the compact box, measured from the module centre.
        const double halfW = 64.0;
        // These repeat PortRadius and EdgePortGap, so changing those public constants does not
        // move the anchors.
        const double halfH = 48.0;
        const double portRadius = 6.0;
        const double edgeGap = 3.0;

        return side switch
        {
            WorkflowPortSide.Left =>
                new WorkflowPoint(node.Position.X - halfW - portRadius - edgeGap, node.Position.Y),
            WorkflowPortSide.Right r =>
                new WorkflowPoint(node.Position.X + halfW + edgeGap, node.Position.Y + r.YOffset),
            WorkflowPortSide.Top =>
                new WorkflowPoint(node.Position.X, node.Position.Y - halfH - edgeGap),
            WorkflowPortSide.Bottom =>
                new WorkflowPoint(node.Position.X, node.Position.Y + halfH + portRadius + edgeGap),
            _ => node.Position,
        };
    }

    /// <summary>
    /// Compute the from/to anchor points for an edge, given the source
    /// port semantics and the destination node.
    /// </summary>
    public static (WorkflowPoint from, WorkflowPoint to) EdgeAnchors(
        WorkflowConnection conn,
        WorkflowNode fromNode,
        WorkflowNode toNode)
    {
        var isDataSheet = fromNode.IsDataSheetFamily
            || toNode.IsDataSheetFamily;
        // Output 1 or input 1 takes the vertical route; any other index pair uses the
        // right-to-left lanes.
        var isFilterExitOrEntry = conn.FromOutputIndex == 1 || conn.ToInputIndex == 1;

        if (isDataSheet || isFilterExitOrEntry)
        {
            // Data-sheet family and filter exit/entry attach bottom to top.
            return (
                PortLineAnchor(fromNode, new WorkflowPortSide.Bottom()),
                PortLineAnchor(toNode, new WorkflowPortSide.Top()));
        }

        // Other edges leave the source's right side on the lane for their
        // output index and enter the destination's left side.
        var outputCount = Math.Max(1, fromNode.NodeType.OutputCount());
        var sideYOffset = CompactOutputYOffset(conn.FromOutputIndex, outputCount);
        return (
            PortLineAnchor(fromNode, new WorkflowPortSide.Right(sideYOffset)),
            PortLineAnchor(toNode, new WorkflowPortSide.Left()));
    }

    public static WorkflowPoint EdgeMidpoint(
        WorkflowConnection conn,
        WorkflowNode fromNode,
        WorkflowNode toNode)
    {
        var (from, to) = EdgeAnchors(conn, fromNode, toNode);
        // Midpoint of the straight segment between the two anchors, not of any routed path.
        return new WorkflowPoint((from.X + to.X) / 2.0, (from.Y + to.Y) / 2.0);
    }
}
