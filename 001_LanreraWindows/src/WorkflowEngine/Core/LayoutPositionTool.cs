using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Positions loaded workflow graphs and nodes created from the node palette.
/// This is intentionally separate from WorkflowNode so placement policy can be
/// tuned without touching the serialized workflow model or node factory.
/// </summary>
public static class LayoutPositionTool
{
    /// <summary>
    /// All auto-layouts are measured from this origin. Columns spread right from X 0 and rows
    /// centre on Y 0.
    /// </summary>
    private const double LayoutOriginX = 0d;
    private const double LayoutOriginY = 0d;

    /// <summary>
    /// Places a node created from the picker relative to the context it was opened from.
    /// Pickers without a connection or node context fall back to <see cref="DefaultPosition"/>.
    /// </summary>
    public static WorkflowPoint PositionForContext(
        NodePickerContext context,
        WorkflowNodeType nodeType,
        IReadOnlyList<WorkflowNode> nodes,
        IReadOnlyList<WorkflowConnection> connections,
        WorkflowPoint fallbackPoint)
    {
        // Match the ~150px effective node spacing the auto-layout produces
        // (compact column width / boundary width) so manually-inserted, added-
        // after, and added-branch nodes slot into the canvas at the same density
        // as auto-laid-out ones — just snapped to the compact grid.
        var step = LayoutGridTool.CompactBoundaryWidth;
        var rowStep = LayoutGridTool.CompactBoundaryHeight;

        switch (context)
        {
            case NodePickerContext.InsertBetween insert:
            {
                // Place the new node one column to the right of the
                // connection's source node.
                var conn = connections.FirstOrDefault(c => c.Id == insert.ConnectionId);
                // A stale connection id or a missing source node returns the caller's fallback
                // point, not DefaultPosition.
                var from = conn is null ? null : nodes.FirstOrDefault(n => n.Id == conn.FromNodeId);
                if (from is not null)
                    return LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(from.Position.X + step, from.Position.Y));
                return fallbackPoint;
            }
            case NodePickerContext.AddAfterNode addAfter:
            {
                var source = nodes.FirstOrDefault(n => n.Id == addAfter.NodeId);
                if (source is not null)
                {
                    // Output 1 drops the node one row down, output 0 one row up,
                    // any other output stays on the source's row.
                    var rowOffset = addAfter.OutputIndex switch
                    {
                        1 => rowStep,
                        0 => -rowStep,
                        _ => 0d,
                    };
                    return LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(source.Position.X + step, source.Position.Y + rowOffset));
                }
                return fallbackPoint;
            }
            case NodePickerContext.AddBranch branch:
            {
                // Additional branches off a step stack vertically, one row
                // further down for every connection the source already has.
                var source = nodes.FirstOrDefault(c => c.Id == branch.AfterNodeId);
                if (source is not null)
                {
                    // Counts every existing connection from the source, so the first branch off a
                    // step with none stays on its row. With two existing connections it lands two
                    // rows down.
                    var existingBranches = connections.Count(c => c.FromNodeId == branch.AfterNodeId);
                    return LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(
                        source.Position.X + step,
                        source.Position.Y + existingBranches * rowStep));
                }
                return fallbackPoint;
            }
            default:
                // Only pickers with no connection or node context reach the category-based
                // default.
                return DefaultPosition(nodeType, nodes);
        }
    }

    public static WorkflowPoint DefaultPosition(WorkflowNodeType type, IReadOnlyList<WorkflowNode> nodes)
    {
        // Drop new nodes one effective-column (~150px = boundary width) to the
        // right of the right-most existing one, matching the user's preferred
        // "auto-layout offset" so a fresh Empty Workflow already looks the
        // size + spacing of a perfected layout.
        var step = LayoutGridTool.CompactBoundaryWidth;

        // Every default position is on Y 0, the spine row.
        switch (type.Category())
        {
            case WorkflowNodeCategory.Trigger:
                // A trigger always lands at this point regardless of existing nodes.
                return new WorkflowPoint(150, 0);
            case WorkflowNodeCategory.End:
                var maxProcessX = nodes
                    .Where(n => n.NodeType.Category() != WorkflowNodeCategory.End)
                    .Select(n => n.Position.X)
                    .DefaultIfEmpty(0)
                    .Max();
                // With no non-End nodes the maximum is 0, so the End sits at X 850 or one step
                // right, whichever is larger.
                return new WorkflowPoint(Math.Max(maxProcessX + step, 850), 0);
            default:
                var firstEnd = nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.End);
                if (firstEnd is not null)
                {
                    // Other steps take the first End's X, preferred over the right-most action and
                    // the trigger. With none of these they land at (500, 0).
                    return new WorkflowPoint(firstEnd.Position.X, 0);
                }
                var rightMostAction = nodes
                    .Where(n => n.NodeType.Category() == WorkflowNodeCategory.Action)
                    .OrderByDescending(n => n.Position.X)
                    .FirstOrDefault();
                if (rightMostAction is not null)
                {
                    return new WorkflowPoint(rightMostAction.Position.X + step, 0);
                }
                var trigger = nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
                if (trigger is not null)
                {
                    return new WorkflowPoint(trigger.Position.X + step, 0);
                }
                return new WorkflowPoint(500, 0);
        }
    }

    // Deterministic graph positioning. Force-directed layouts keep producing
    // wobbly paths; this keeps the main spine on one Y and gives every parallel
    // action row a stable vertical lane.

    /// <summary>
    /// Horizontal spacing between layout columns: the compact boundary width.
    /// </summary>
    private static double LayoutColumnStep => LayoutGridTool.CompactBoundaryWidth;

    /// <summary>
    /// Vertical column spacing left enough that two sibling nodes stacked in the
    /// same column never have their cards overlap visually.
    /// </summary>
    private static double LayoutRowStep => LayoutGridTool.CompactBoundaryHeight;

    /// <summary>
    /// Moves unpinned nodes in place. An empty list is left untouched.
    /// </summary>
    public static void ApplyLayout(List<WorkflowNode> nodes, IReadOnlyList<WorkflowConnection> connections)
    {
        // Node ids must be unique; the ToDictionary calls below throw on a duplicate id.
        if (nodes.Count == 0)
        {
            return;
        }

        // Adjacency and incoming indices keep every subsequent pass O(N + E).
        var outgoing = new Dictionary<string, List<WorkflowConnection>>();
        var incoming = new Dictionary<string, List<WorkflowConnection>>();
        foreach (var c in connections)
        {
            if (!outgoing.TryGetValue(c.FromNodeId, out var outList))
            {
                outList = outgoing[c.FromNodeId] = new List<WorkflowConnection>();
            }

            outList.Add(c);
            if (!incoming.TryGetValue(c.ToNodeId, out var inList))
            {
                inList = incoming[c.ToNodeId] = new List<WorkflowConnection>();
            }

            inList.Add(c);
        }

        // We use ALL zero-incoming nodes as roots, not just one. Multi-trigger
        // flows (manual + scheduled + event next to each other) each get
        // walked from their own trigger, so sibling triggers are not stacked
        // on top of each other.
        var rootIds = nodes.Where(n => !(incoming.GetValueOrDefault(n.Id)?.Count > 0)).Select(n => n.Id).ToList();
        // If every node has an incoming edge (a pure cycle), the first node in the list becomes
        // the only root.
        if (rootIds.Count == 0 && nodes.Count > 0)
        {
            rootIds.Add(nodes[0].Id);
        }

        // ===== Compact filter-spine tidy =====
        // When the graph is a long chain of Action Filters with their side
        // branches, short-circuit the Sugiyama pipeline and lay every column
        // out directly.
        if (FoldedSpineChain(nodes, outgoing, incoming, rootIds) is { } foldedChain)
        {
            foreach (var n in nodes)
            {
                // Only unpinned nodes that appear in the folded map are moved.
                if (!n.ManuallyPositioned && foldedChain.TryGetValue(n.Id, out var p))
                {
                    n.Position = p;
                }
            }

            return;
        }

        // ===== Layer assignment via longest-path from roots =====
        // Walk every root via DFS to record back-edges (which we don't want to
        // ADD to a node's longest-path length) and post-order (so when the
        // reverse loop visits a node we've already assigned all its forward
        // parents a level).
        var visitState = new Dictionary<string, int>(); // 1=in-progress, 2=done
        var backEdgeIds = new HashSet<string>();
        var postOrder = new List<string>();
        void Dfs(string id)
        {
            visitState[id] = 1;
            if (outgoing.TryGetValue(id, out var outs))
            {
                foreach (var c in outs)
                {
                    if (!visitState.TryGetValue(c.ToNodeId, out var state))
                    {
                        // Recursion depth grows with the longest path walked from a root.
                        Dfs(c.ToNodeId);
                    }
                    else if (state == 1)
                    {
                        // Only edges into a node still on the DFS stack count as back edges. Edges
                        // into finished nodes are cross or forward edges and still raise the
                        // child's level.
                        backEdgeIds.Add(c.Id);
                    }
                }
            }

            visitState[id] = 2;
            postOrder.Add(id);
        }

        foreach (var rootId in rootIds)
        {
            if (!visitState.ContainsKey(rootId))
            {
                Dfs(rootId);
            }
        }

        var levelById = new Dictionary<string, int>();
        // Reverse post-order is a topological order once back edges are ignored. Each forward
        // parent therefore has its level before its child is visited.
        for (var i = postOrder.Count - 1; i >= 0; i--)
        {
            var id = postOrder[i];
            var level = 0;
            if (incoming.TryGetValue(id, out var ins))
            {
                foreach (var c in ins)
                {
                    // Parents with no level are skipped: back-edge sources and nodes never reached
                    // from a root.
                    if (!backEdgeIds.Contains(c.Id) && levelById.TryGetValue(c.FromNodeId, out var parentLevel))
                    {
                        level = Math.Max(level, parentLevel + 1);
                    }
                }
            }

            levelById[id] = level;
        }

        // ===== Materialize columns, defer disconnected nodes to the end =====
        var columns = new List<List<string>>();
        // The guard avoids Max on an empty sequence, which would throw.
        for (var i = 0; i <= (levelById.Count > 0 ? levelById.Values.Max() : 0); i++)
        {
            columns.Add(new List<string>());
        }

        foreach (var n in nodes)
        {
            if (levelById.TryGetValue(n.Id, out var level))
            {
                columns[level].Add(n.Id);
            }
        }

        // Nodes never reached from any root, such as a cycle hanging off nothing, get one extra
        // column after the deepest level.
        var disconnected = nodes.Where(n => !levelById.ContainsKey(n.Id)).ToList();
        if (disconnected.Count > 0)
        {
            columns.Add(disconnected.Select(n => n.Id).ToList());
        }

        // ===== Barycenter ordering for vertical spread (cross-reduction) =====
        // For each non-root column, sort nodes by the average row of their
        // incoming parents in the column before. Loosens the "everything
        // stacked along the same Y" look typically left behind by topological
        // ordering alone — the user gets obviously parallel actions side by
        // side with their predecessors.
        var rowByIdInColumn = new Dictionary<string, int>();
        if (columns.Count > 0)
        {
            for (var row = 0; row < columns[0].Count; row++)
            {
                rowByIdInColumn[columns[0][row]] = row;
            }
        }

        for (var columnIndex = 1; columnIndex < columns.Count; columnIndex++)
        {
            var keys = new List<(string id, double barycenter, int originalIndex)>(columns[columnIndex].Count);
            for (var i = 0; i < columns[columnIndex].Count; i++)
            {
                var id = columns[columnIndex][i];
                var parentRows = new List<int>();
                if (incoming.TryGetValue(id, out var ins))
                {
                    foreach (var c in ins)
                    {
                        // Parent rows come from every column already ordered, not only the
                        // previous one. Parents in later columns are not ranked yet and are
                        // ignored.
                        if (rowByIdInColumn.TryGetValue(c.FromNodeId, out var row))
                        {
                            parentRows.Add(row);
                        }
                    }
                }

                var barycenter = parentRows.Count == 0
                    ? i  // nodes without placed parents keep their relative ordering
                    : (double)parentRows.Sum() / parentRows.Count;
                keys.Add((id, barycenter, i));
            }

            // OrderBy is stable, so equal barycenters keep their incoming order. For example,
            // parents at rows 0 and 3 give 1.5 and sort between children at 1 and 2.
            columns[columnIndex] = keys.OrderBy(k => k.barycenter).Select(k => k.id).ToList();
            for (var row = 0; row < columns[columnIndex].Count; row++)
            {
                rowByIdInColumn[columns[columnIndex][row]] = row;
            }
        }

        // ===== Map columns → pixel positions with non-overlap guarantee =====
        var rawPositions = new Dictionary<string, WorkflowPoint>();
        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            var column = columns[columnIndex];
            var x = LayoutOriginX + columnIndex * LayoutColumnStep;
            // Columns are centred on the origin Y. Three nodes get spread 2 × row step, so their
            // rows are −row, 0 and +row.
            var spread = (column.Count - 1) * LayoutRowStep;
            var top = LayoutOriginY - spread / 2;
            for (var i = 0; i < column.Count; i++)
            {
                var y = top + i * LayoutRowStep;
                // Snap each slot to the compact grid so separate branch columns
                // line up vertically.
                rawPositions[column[i]] = LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(x, y));
            }
        }

        // ===== Action-filter fan-in alignment =====
        // Centre the parallel-branch column on its source Y so A / B / C don't
        // sit asymmetrically relative to the green branching trigger.
        foreach (var node in nodes)
        {
            if (node.NodeType != WorkflowNodeType.ActionFilter)
            {
                continue;
            }

            if (!rawPositions.TryGetValue(node.Id, out var sourcePosition))
            {
                continue;
            }

            if (!outgoing.TryGetValue(node.Id, out var branches) || branches.Count < 2)
            {
                continue;
            }

            // Branch targets are ordered by connection order, not barycenter. A target fed by
            // several filters keeps whichever filter came last in node order.
            var branchSpread = (branches.Count - 1) * LayoutRowStep;
            var branchTop = sourcePosition.Y - branchSpread / 2;
            for (var i = 0; i < branches.Count; i++)
            {
                if (rawPositions.TryGetValue(branches[i].ToNodeId, out var old))
                {
                    rawPositions[branches[i].ToNodeId] = new WorkflowPoint(old.X, branchTop + i * LayoutRowStep);
                }
            }
        }

        // ===== Data Sheet sub-output dock =====
        // Binding Data Sheets dock one row off their partner node, in the
        // partner's column.
        var nodeById = nodes.ToDictionary(n => n.Id, n => n);
        var dockedPartnerById = new Dictionary<string, string>();
        foreach (var n in nodes)
        {
            if (n.ResolvedDataSheetRole != DataSheetNodeRole.Binding || !rawPositions.ContainsKey(n.Id))
            {
                continue;
            }

            // Prefer the outbound peer, falling back to the inbound one.
            var partnerId = outgoing.GetValueOrDefault(n.Id)?.FirstOrDefault()?.ToNodeId
                            ?? incoming.GetValueOrDefault(n.Id)?.FirstOrDefault()?.FromNodeId;
            if (partnerId is null || !nodeById.TryGetValue(partnerId, out var partner))
            {
                continue;
            }

            // A partner that is itself a Data Sheet of any role is never docked to, so sheets
            // never chain off each other.
            if (partner.ResolvedDataSheetRole.HasValue)
            {
                continue;
            }

            // A pinned partner is read at its own position, since the auto-layout never moves it.
            var partnerPos = partner.ManuallyPositioned ? partner.Position
                : rawPositions.TryGetValue(partnerId, out var pp) ? pp : partner.Position;
            rawPositions[n.Id] = LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(partnerPos.X, partnerPos.Y - LayoutRowStep));
            dockedPartnerById[n.Id] = partnerId;
        }

        // ===== Overlap resolution with honest occupancy =====
        // Pre-seed the grid with every manually-pinned node's cell so NO other
        // node — auto-laid-out or dock-snapped — can be placed on top of one
        // the user deliberately put somewhere. (Processing docked nodes above
        // regular ones was not enough: a regular node spiralling outward to
        // dodge a hole could neatly occupy a manually-placed node's cell.)
        var occupied = nodes
            .Where(n => n.ManuallyPositioned)
            .Select(n => n.Position)
            .ToList();
        // Regular nodes are placed before docked sheets so each sheet can read its partner's final
        // cell. Disconnected nodes come last within each group.
        var orderedIds = columns.SelectMany(c => c).ToList();
        var regularIds = orderedIds.Where(id => !dockedPartnerById.ContainsKey(id));
        var dockedIds = orderedIds.Where(id => dockedPartnerById.ContainsKey(id));
        var finalPositions = new Dictionary<string, WorkflowPoint>();
        foreach (var id in regularIds.Concat(dockedIds))
        {
            if (!nodeById.TryGetValue(id, out var node) || node.ManuallyPositioned)
            {
                continue;
            }

            // Docked sheets are processed after regular nodes, so prefer the partner's
            // finalized cell; otherwise fall back to the partner's pinned or laid-out position.
            var preferred = rawPositions.TryGetValue(id, out var rp) ? rp : node.Position;
            if (dockedPartnerById.TryGetValue(id, out var partnerId))
            {
                WorkflowPoint? basePos = finalPositions.TryGetValue(partnerId, out var fp) ? fp : null;
                if (!basePos.HasValue && nodeById.TryGetValue(partnerId, out var partner))
                {
                    basePos = partner.ManuallyPositioned ? partner.Position
                        : rawPositions.TryGetValue(partnerId, out var bp) ? bp : partner.Position;
                }

                if (basePos is { } dockBase)
                {
                    preferred = LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(dockBase.X, dockBase.Y - LayoutRowStep));
                }
            }

            var final = LayoutGridTool.NearestAvailableCompactPosition(preferred, occupied);
            finalPositions[id] = final;
            // Each placed cell joins the occupied list, so later nodes cannot land on it. Earlier
            // nodes therefore win contested cells.
            occupied.Add(final);
        }

        // Apply final positions back onto the nodes (skip manually-moved ones).
        foreach (var node in nodes)
        {
            if (!node.ManuallyPositioned && finalPositions.TryGetValue(node.Id, out var p))
            {
                node.Position = p;
            }
        }
    }

    /// <summary>
    /// Returns a clean layout map when the input graph is a "filter-spine"
    /// so <see cref="ApplyLayout(List{WorkflowNode}, IReadOnlyList{WorkflowConnection})"/>
    /// can short-circuit the Sugiyama pipeline.
    /// </summary>
    /// <remarks>
    /// The accepted shape: a single root, no manually positioned nodes, at least
    /// six Action Filters chained on the spine, every filter with exactly two
    /// outgoing connections whose side output ends in an End node (directly or
    /// after one operation), and every node reachable that way.
    /// Everything else falls back to the generic Sugiyama pipeline, which is
    /// still a great default for genuinely-tangled hand-rolled flows.
    /// </remarks>
    private static Dictionary<string, WorkflowPoint>? FoldedSpineChain(
        List<WorkflowNode> nodes,
        Dictionary<string, List<WorkflowConnection>> outgoing,
        Dictionary<string, List<WorkflowConnection>> incoming,
        List<string> rootIds)
    {
        if (rootIds.Count != 1)
        {
            return null;
        }

        var rootId = rootIds[0];
        // Folding would override pinned positions, so a single pinned node disables it.
        if (nodes.Any(n => n.ManuallyPositioned))
        {
            return null;
        }

        var nodeById = nodes.ToDictionary(n => n.Id, n => n);

        // ===== Walk the spine with Action Filters as safe fold points =====
        // Common cleaner shape:
        //   filter -> green output -> filter -> ... -> End
        //         -> side output -> op -> End
        // Folding at each filter keeps the op beneath its own branch and makes
        // the next filter visibly downstream again.
        var spineIds = new List<string>();
        var visited = new HashSet<string>();
        string? terminalNodeId = null;
        string? currentId = rootId;

        while (currentId != null)
        {
            var id = currentId;
            if (visited.Contains(id))
            {
                // A green output that loops back to an earlier spine node ends the walk here, so
                // cycles cannot spin forever.
                break;
            }

            visited.Add(id);
            spineIds.Add(id);

            if (!nodeById.TryGetValue(id, out var node))
            {
                return null;
            }

            // An Action Filter continues the spine on output 1; any other node, in practice only
            // the root, continues on output 0.
            var greenIndex = node.NodeType == WorkflowNodeType.ActionFilter ? 1 : 0;
            var next = AnyChildAt(id, greenIndex);
            if (next is not null && IsType(next, WorkflowNodeType.ActionFilter))
            {
                currentId = next;
                continue;
            }

            // This is null when the last filter's green output has no single child. The chain then
            // ends on that filter.
            terminalNodeId = next;
            currentId = null;
        }

        // Short chains keep the generic layout; folding only pays off once
        // the spine holds enough filters.
        if (spineIds.Count(m => IsType(m, WorkflowNodeType.ActionFilter)) < 6)
        {
            return null;
        }

        var reachable = new HashSet<string>(spineIds);
        var sideIds = new Dictionary<string, string>();
        var terminalSideIds = new Dictionary<string, string>();

        foreach (var spineId in spineIds)
        {
            if (!nodeById.TryGetValue(spineId, out var node))
            {
                return null;
            }

            if (node.NodeType != WorkflowNodeType.ActionFilter)
            {
                if (spineId == rootId)
                {
                    continue;
                }

                return null;
            }

            var sideId = AnyChildAt(spineId, 0);
            var greenId = AnyChildAt(spineId, 1);
            // Exactly two outgoing connections, one per output, so a filter with extra wires never
            // folds.
            if (sideId is null || greenId is null || ChildCount(spineId) != 2 || !nodeById.TryGetValue(sideId, out var side))
            {
                return null;
            }

            if (side.NodeType == WorkflowNodeType.EndSimple)
            {
                if (ParentCount(sideId) != 1 || ChildCount(sideId) != 0)
                {
                    return null;
                }

                terminalSideIds[spineId] = sideId;
                reachable.Add(sideId);
                continue;
            }

            // Otherwise the side output must be a single operation (not a filter
            // or Data Sheet) that leads straight into its own End node.
            if (side.NodeType != WorkflowNodeType.ActionFilter &&
                !side.ResolvedDataSheetRole.HasValue &&
                ParentCount(sideId) == 1 &&
                AnyChildAt(sideId, 0) is { } sideAfterId &&
                ChildCount(sideId) == 1 &&
                IsType(sideAfterId, WorkflowNodeType.EndSimple) &&
                ParentCount(sideAfterId) == 1 &&
                ChildCount(sideAfterId) == 0)
            {
                sideIds[spineId] = sideId;
                terminalSideIds[spineId] = sideAfterId;
                reachable.Add(sideId);
                reachable.Add(sideAfterId);
                continue;
            }

            return null;
        }

        if (terminalNodeId is not null)
        {
            var terminalId = terminalNodeId;
            // The node after the last filter must be a plain End with one parent and no children,
            // or the fold is rejected.
            if (!IsType(terminalId, WorkflowNodeType.EndSimple) ||
                ParentCount(terminalId) != 1 ||
                ChildCount(terminalId) != 0)
            {
                return null;
            }

            reachable.Add(terminalId);
        }

        // Every node must be on the spine, a side branch or the terminal. Any extra node, even a
        // disconnected one, sends the graph to the generic layout.
        if (reachable.Count != nodes.Count)
        {
            return null;
        }

        // Spread the folded rows on the same compact-grid step the generic Sugiyama
        // pipeline uses, so a cleaned filter-spine graph reads at the same density
        // as an auto-laid-out one.
        var step = LayoutColumnStep;
        var rowStep = LayoutRowStep;
        var foldBand = LayoutGridTool.FoldBandStep;
        // Four spine entries share each fold before the chain wraps into the next band.
        var perColumn = Math.Max(1, 4);

        var chain = new Dictionary<string, WorkflowPoint>();
        // Segment rows: every filter keeps its own two-slot row; the terminal End
        // stays inside the final filter's row instead of inheriting a long spine.
        var ordered = terminalNodeId is null ? spineIds : spineIds.Append(terminalNodeId).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var id = ordered[i];
            // With four entries per fold, entry 5 gets foldIndex 1 and localIndex 1. It lands at
            // column 2 of the second band, at Y = FoldBandStep.
            var foldIndex = i / perColumn;
            var localIndex = i % perColumn;
            // Each spine entry owns two columns: its own and the one its side operation uses. A
            // side End at mainColumn + 2 therefore shares the next entry's column but sits a row
            // higher.
            var mainColumn = 2 * localIndex;
            var mainBandY = foldIndex * foldBand;

            WorkflowPoint FoldedAt(double colOffset, double yOffset) =>
                LayoutGridTool.SnapToCompactGrid(new WorkflowPoint(
                    LayoutOriginX + colOffset * step,
                    LayoutOriginY + yOffset));

            chain[id] = FoldedAt(mainColumn, mainBandY);

            if (IsType(id, WorkflowNodeType.ActionFilter))
            {
                // Side outputs sit one row step above their filter (smaller Y), matching output 0
                // going up in PositionForContext.
                var sideBandY = mainBandY - rowStep;
                if (sideIds.TryGetValue(id, out var sideId))
                {
                    chain[sideId] = FoldedAt(mainColumn + 1, sideBandY);
                    if (terminalSideIds.TryGetValue(id, out var terminalSideId))
                    {
                        chain[terminalSideId] = FoldedAt(mainColumn + 2, sideBandY);
                    }
                }
                else if (terminalSideIds.TryGetValue(id, out var terminalSideId))
                {
                    chain[terminalSideId] = FoldedAt(mainColumn + 1, sideBandY);
                }
            }
        }

        return chain;

        // ----- local helpers -----
        string? AnyChildAt(string id, int index)
        {
            // A child is returned only when exactly one connection leaves that output. Zero or
            // several connections give null, which rejects the fold.
            var outs = outgoing.TryGetValue(id, out var l)
                ? l.Where(c => c.FromOutputIndex == index).ToList()
                : [];
            return outs.Count == 1 ? outs[0].ToNodeId : null;
        }

        int ParentCount(string id) => incoming.TryGetValue(id, out var l) ? l.Count : 0;
        int ChildCount(string id) => outgoing.TryGetValue(id, out var l) ? l.Count : 0;

        bool IsType(string id, WorkflowNodeType type) =>
            nodeById.TryGetValue(id, out var n) && n.NodeType == type;
    }
}
