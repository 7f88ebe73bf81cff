/*
 * Builds and repairs the edges of a workflow whose nodes are kept as an ordered list.
 * BuildConnections walks the list: it links each node to the next and gives End nodes no outgoing
 * edge. Each filter gets a true edge to the following node, a false edge to the node after the End
 * that closes that branch, and join edges from both branch tails onward. The raw edges are then
 * de-duplicated and checked against WorkflowConnectionRules, and rejected data-sheet edges are
 * rerouted. ValidateAndFixConnections keeps a given edge set only if every edge passes the rules,
 * otherwise it rebuilds. NormalizeFilterBranches separately edits filter edges in place.
 */
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class LayoutConnectionTool
{
    /// <summary>
    /// Returns how many filter edges it moved to output 1; null arguments return 0 with nothing
    /// changed.
    /// </summary>
    public static int NormalizeFilterBranches(
        IList<WorkflowConnection>? connections,
        IReadOnlyList<WorkflowNode>? nodes)
    {
        if (connections is null || nodes is null) return 0;
        int filterNormalizedCount = 0;

        foreach (var n in nodes)
        {
            if (n.NodeType != WorkflowNodeType.ActionFilter) continue;

            // Collects indices of the filter's outgoing edges whose target input index is 0.
            var outgoingFromZero = new List<int>();
            for (int i = 0; i < connections.Count; i++)
            {
                var c = connections[i];
                if (c.FromNodeId == n.Id && c.ToInputIndex == 0)
                    outgoingFromZero.Add(i);
            }

            var outZeroIndices = outgoingFromZero.Where(ci => connections[ci].FromOutputIndex == 0).ToList();
            // allAreZero is true when none of those edges already uses output 1, including when
            // there are none.
            bool allAreZero = outgoingFromZero.All(ci => connections[ci].FromOutputIndex != 1);

            // Acts only when at least two edges share output 0 and output 1 is still unused.
            if (outZeroIndices.Count >= 2 && allAreZero)
            {
                double fallbackY = n.Position.Y;
                int lowerIndex = outZeroIndices[0];
                // Picks the output-0 edge whose target has the largest Y; on ties the earlier edge
                // stays.
                for (int j = 1; j < outZeroIndices.Count; j++)
                {
                    int ci2 = outZeroIndices[j];
                    if (TargetY(connections, nodes, lowerIndex, fallbackY) < TargetY(connections, nodes, ci2, fallbackY))
                        lowerIndex = ci2;
                }

                // The edge moves only if its target lies at a greater Y than the filter. Example:
                // filter at Y 100 with targets at Y 80 and Y 200 moves the Y 200 edge to output 1
                // with the false label. A missing target falls back to the filter's Y and is never
                // moved.
                if (TargetY(connections, nodes, lowerIndex, fallbackY) > fallbackY)
                {
                    connections[lowerIndex].FromOutputIndex = 1;
                    connections[lowerIndex].Label           = "거짓";
                    filterNormalizedCount++;
                }
            }
        }

        return filterNormalizedCount;
    }

    public static List<WorkflowConnection> BuildConnections(IReadOnlyList<WorkflowNode> nodes)
    {
        var connections = new List<WorkflowConnection>();
        // Null or empty input yields an empty list.
        if (nodes is null || nodes.Count == 0) return connections;

        int i = 0;
        // Stops at Count − 1 because each step reads nodes[i + 1]; the last node is never a source
        // here.
        while (i < nodes.Count - 1)
        {
            var current = nodes[i];

            if (current.NodeType.Category() == WorkflowNodeCategory.End)
            {
                i++;
                continue;
            }

            if (current.NodeType == WorkflowNodeType.ActionFilter)
            {
                var trueNext = nodes[i + 1];
                connections.Add(new WorkflowConnection { FromNodeId = current.Id, ToNodeId = trueNext.Id, FromOutputIndex = 0, Label = "참" });

                int branchStart = i + 1;
                // Example: list T, F, A, E1, B, E2 with filter F at 1. True goes to A, and
                // FindBranchPathEnd returns 4, so false goes to B. The tails are 2 and 4, so the
                // join index 5 is an End and no join is added. The later steps add A→E1 and B→E2.
                int branchEnd = FindBranchPathEnd(branchStart, nodes);
                // When no End closes the true branch, branchEnd equals Count. The false edge then
                // targets the last End in the list, if any.
                if (branchEnd < nodes.Count)
                {
                    connections.Add(new WorkflowConnection { FromNodeId = current.Id, ToNodeId = nodes[branchEnd].Id, FromOutputIndex = 1, Label = "거짓" });
                }
                else
                {
                    var nearestEnd = NearestEndBefore(branchEnd, nodes);
                    if (nearestEnd.HasValue)
                    {
                        int ne = nearestEnd.Value;
                        connections.Add(new WorkflowConnection { FromNodeId = current.Id, ToNodeId = nodes[ne].Id, FromOutputIndex = 1, Label = "거짓" });
                    }
                }

                int trueTailIndex = FindPathLastAction(branchStart, nodes);
                int falseTailIndex = FindPathLastAction(branchEnd, nodes);
                // The join target is the node right after the later of the two branch tails.
                int joinIndex = Math.Max(trueTailIndex, falseTailIndex) + 1;
                if (joinIndex < nodes.Count &&
                    nodes[joinIndex].NodeType.Category() != WorkflowNodeCategory.End)
                {
                    var joinNext = nodes[joinIndex];
                    if (trueTailIndex < nodes.Count && nodes[trueTailIndex].NodeType.Category() != WorkflowNodeCategory.End)
                        connections.Add(new WorkflowConnection { FromNodeId = nodes[trueTailIndex].Id, ToNodeId = joinNext.Id });
                    // falseTailIndex can equal Count when branchEnd ran off the list, hence the
                    // bound check. Equal tails get only one join edge.
                    if (falseTailIndex < nodes.Count && falseTailIndex != trueTailIndex &&
                        nodes[falseTailIndex].NodeType.Category() != WorkflowNodeCategory.End)
                        connections.Add(new WorkflowConnection { FromNodeId = nodes[falseTailIndex].Id, ToNodeId = joinNext.Id });
                }
            }
            else
            {
                var next = nodes[i + 1];
                // Skips a plain edge already added, for example as a join edge from an earlier
                // filter.
                if (!connections.Any(c => c.FromNodeId == current.Id && c.ToNodeId == next.Id))
                {
                    connections.Add(new WorkflowConnection { FromNodeId = current.Id, ToNodeId = next.Id });
                }
            }

            i++;
        }

        // Removes repeats with the same source, target and output index, keeping the first; the
        // check is quadratic in edge count.
        var deduped = new List<WorkflowConnection>();
        foreach (var conn in connections)
        {
            if (!deduped.Any(c => c.FromNodeId == conn.FromNodeId && c.ToNodeId == conn.ToNodeId && c.FromOutputIndex == conn.FromOutputIndex))
                deduped.Add(conn);
        }

        var nodeMap = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
        foreach (var n in nodes) nodeMap[n.Id] = n;

        var validated = new List<WorkflowConnection>();
        foreach (var conn in deduped)
        {
            if (!nodeMap.TryGetValue(conn.FromNodeId, out var validFrom) || !nodeMap.TryGetValue(conn.ToNodeId, out var validTo))
                continue;

            // The rules receive the edges accepted so far, so earlier edges in the list take
            // precedence over later conflicting ones.
            if (WorkflowConnectionRules.IsValid(validFrom, validTo, conn.FromOutputIndex, conn.ToInputIndex, nodes, validated))
            {
                validated.Add(conn);
                continue;
            }

            // An edge into a data sheet from an ordinary node is retried on output 1 to input 1.
            // That retry is checked without the node list or the accepted edges, and is dropped if
            // still invalid.
            if (validTo.IsDataSheetFamily && !validFrom.IsDataSheetFamily)
            {
                if (WorkflowConnectionRules.IsValid(validFrom, validTo, 1, 1, null, null))
                    validated.Add(new WorkflowConnection { FromNodeId = validFrom.Id, ToNodeId = validTo.Id, FromOutputIndex = 1, ToInputIndex = 1 });
                continue;
            }

            // An edge from a data sheet into an ordinary node is replaced by one from the nearest
            // preceding node that is not a data sheet. This happens only if that host exists and
            // is not an End, and the same edge is not already accepted.
            if (validFrom.IsDataSheetFamily && !validTo.IsDataSheetFamily)
            {
                int iFrom = IndexOfNode(nodes, validFrom.Id);
                if (iFrom >= 0)
                {
                    int p = iFrom - 1;
                    while (p >= 0 && nodes[p].IsDataSheetFamily) p--;
                    if (p >= 0 && nodes[p].NodeType.Category() != WorkflowNodeCategory.End)
                    {
                        var host = nodes[p];
                        bool dup = validated.Any(c => c.FromNodeId == host.Id && c.ToNodeId == validTo.Id && c.FromOutputIndex == 0);
                        if (!dup && WorkflowConnectionRules.IsValid(host, validTo, 0, 0, nodes, validated))
                            validated.Add(new WorkflowConnection { FromNodeId = host.Id, ToNodeId = validTo.Id });
                    }
                }
            }
        }

        return validated;
    }

    public static List<WorkflowConnection> ValidateAndFixConnections(
        IReadOnlyList<WorkflowConnection> connections, IReadOnlyList<WorkflowNode> nodes)
    {
        // An empty edge set with two or more nodes is rebuilt. With fewer nodes it falls through,
        // and All over an empty set returns an empty copy.
        if (connections.Count == 0 && nodes.Count >= 2)
            return BuildConnections(nodes);

        var nodeMap = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
        foreach (var n in nodes) nodeMap[n.Id] = n;

        // All or nothing: one edge with a missing endpoint or failing the rules discards the whole
        // set in favour of a rebuild.
        var allValid = connections.All(conn =>
            nodeMap.TryGetValue(conn.FromNodeId, out var fn) &&
            nodeMap.TryGetValue(conn.ToNodeId, out var tn) &&
            WorkflowConnectionRules.IsValid(fn, tn, conn.FromOutputIndex, conn.ToInputIndex, nodes, connections));

        return allValid ? connections.ToList() : BuildConnections(nodes);
    }

    /// <summary>
    /// Returns the Y of the edge's target node, or fallbackY when the target is not in the list.
    /// </summary>
    private static double TargetY(IList<WorkflowConnection> connections, IReadOnlyList<WorkflowNode> nodes, int ci, double fallbackY)
    {
        var toId = connections[ci].ToNodeId;
        foreach (var n in nodes)
            if (n.Id == toId) return n.Position.Y;
        return fallbackY;
    }

    private static int IndexOfNode(IReadOnlyList<WorkflowNode> nodes, string id)
    {
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].Id == id) return i;

        return -1;
    }

    /// <summary>
    /// Searches backward from index min(upperBound, Count) − 1 for an End node; returns null if
    /// none is found.
    /// </summary>
    private static int? NearestEndBefore(int upperBound, IReadOnlyList<WorkflowNode> nodes)
    {
        int end = Math.Min(upperBound, nodes.Count) - 1;
        if (end < 0) return null;
        for (int i = end; i >= 0; i--)
            if (nodes[i].NodeType.Category() == WorkflowNodeCategory.End)
                return i;

        return null;
    }

    /// <summary>
    /// Each filter opens a level that the next End closes. The result is the index after the End
    /// that closes the starting level, or Count if none does.
    /// </summary>
    private static int FindBranchPathEnd(int startIndex, IReadOnlyList<WorkflowNode> nodes)
    {
        int k = startIndex;
        int filterDepth = 0;
        while (k < nodes.Count)
        {
            if (nodes[k].NodeType == WorkflowNodeType.ActionFilter) filterDepth++;
            if (nodes[k].NodeType.Category() == WorkflowNodeCategory.End)
            {
                if (filterDepth == 0) return k + 1;
                filterDepth--;
            }
            k++;
        }

        return nodes.Count;
    }

    /// <summary>
    /// Returns the index just before the first End or filter at or after startIndex, never less
    /// than startIndex. It can return Count when startIndex equals Count.
    /// </summary>
    private static int FindPathLastAction(int startIndex, IReadOnlyList<WorkflowNode> nodes)
    {
        for (int k = startIndex; k < nodes.Count; k++)
            if (nodes[k].NodeType.Category() == WorkflowNodeCategory.End || nodes[k].NodeType == WorkflowNodeType.ActionFilter)
                return Math.Max(startIndex, k - 1);

        return Math.Max(startIndex, nodes.Count - 1);
    }
}
