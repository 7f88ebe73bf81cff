using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>Pure topology → scene projection with no side effects — unit-testable.
/// Geometry/route helpers come from the engine <see cref="AutoLayoutTool"/>; edges are flagged
/// for <see cref="CanvasConnectionPath"/> routing.</summary>
public static class WorkflowCanvasScene
{
    /// <summary>Trailing status badge for a node, in priority order: live runtime state
    /// (started/completed/failed) → probe error (red) → probe warning (amber) → none.</summary>
    public static (NodeStatusTone Tone, string? Symbol) StatusOf(
        NodeRunState run, bool hasError, WorkflowDiagnosisReport.NodeDiagStatus diag)
        => run switch
        {
            NodeRunState.Started => (NodeStatusTone.Running, "play.circle.fill"),
            NodeRunState.Completed => (NodeStatusTone.Success, "checkmark.circle.fill"),
            NodeRunState.Failed => (NodeStatusTone.Failure, "xmark.circle.fill"),
            _ when hasError || diag is WorkflowDiagnosisReport.NodeDiagStatus.Error
                or WorkflowDiagnosisReport.NodeDiagStatus.Fatal
                => (NodeStatusTone.Error, "exclamationmark.circle.fill"),
            _ when diag == WorkflowDiagnosisReport.NodeDiagStatus.Warning
                => (NodeStatusTone.Warning, "exclamationmark.triangle.fill"),
            _ => (NodeStatusTone.None, null)
        };

    /// <summary>Role caption + glyph for a node, resolved against the whole graph: a ConditionLoop
    /// in conditional mode is the IF card, in count mode the loop card; a Calendar check schedule is an
    /// in-cycle gate (distinct from a standalone Calendar scheduling root). All other nodes use the
    /// generic <see cref="WorkflowNodeTypeUI"/> pair. <c>RoleIsGlyph</c> reports whether the caption
    /// is a glyph (only the ConditionLoop count-mode caption).</summary>
    public static (string Text, string Symbol, bool RoleIsGlyph) RoleOf(WorkflowNode node, IReadOnlyList<WorkflowNode> nodes)
    {
        switch (node.NodeType)
        {
            case WorkflowNodeType.ActionFilter: {
                var isIf = node.Config.FilterMode.GetValueOrDefault() == FilterMode.If;
                var isCountLoop = node.Config.FilterRepeatKind.GetValueOrDefault() == FilterRepeatKind.Count;
                var text = WorkflowLocalizer.L(isIf ? "wf.condRepeat.mode.if"
                    : isCountLoop ? "wf.condRepeat.mode.count" : "wf.condRepeat.mode.condition");
                var sym = isIf ? "arrow.triangle.branch" : "arrow.triangle.2.circlepath";
                return (text, sym, !isIf && isCountLoop);
            }
            case WorkflowNodeType.ActionCalendar:
                if (TriggerAttachTool.IsCalendarStart(nodes, node))
                {
                    // Shown as "check schedule".
                    return (WorkflowLocalizer.L("wf.module.compact.calendarCheckSchedule"), "calendar.badge.checkmark", false);
                }
                break;
        }
        return (WorkflowNodeTypeUI.DisplayName(node.NodeType), NodeIconGlyph.SymbolFor(node.NodeType), false);
    }

    public static CanvasScene Build(
        IReadOnlyList<WorkflowNode> nodes,
        IReadOnlyList<WorkflowConnection> connections,
        ISet<string> selectedNodeIds,
        ISet<string> selectedEdgeIds,
        ISet<string> errorNodeIds,
        string? dropTargetNodeId,
        WorkflowCanvasPort? dragStartPort,
        IReadOnlyDictionary<string, NodeRunState>? runStates = null,
        IReadOnlyDictionary<string, WorkflowDiagnosisReport.NodeDiagStatus>? diagStatuses = null,
        string? expandedNodeId = null)
    {
        // ToDictionary throws on a duplicate node Id, so every Id in nodes must be unique before a
        // scene can be built. This lookup also lets edges and drags tell whether an endpoint still
        // exists.
        var byId = nodes.ToDictionary(n => n.Id);

        var shapes = new List<CanvasNodeShape>(nodes.Count);
        // Parasitic triggers (unless expanded) are drawn as slivers beside their owner node.
        var slivers = new List<CanvasTriggerSliver>();
        // The card body is a fixed 128×96 box.
        foreach (var node in nodes)
        {
            var selected = selectedNodeIds.Contains(node.Id);
            // The expanded trigger skips this branch and is drawn as a full card, so there is at
            // most one expanded trigger at a time.
            if (node.IsParasiticTrigger && node.Id != expandedNodeId)
            {
                // An owner Id that is null or not among the nodes leaves the sliver unattached. It
                // then sits at the trigger's own position and shows the "unattached" help.
                var owner = node.AttachedToNodeId is { } ownerId && byId.TryGetValue(ownerId, out var ownerNode) ? ownerNode : null;
                var sliverCenter = owner == null ? node.Position : AutoLayoutTool.AttachedTriggerSliverCenter(owner.Position);
                // A missing run state reads as Idle, the same default the card path uses.
                var sliverRunState = runStates != null && runStates.TryGetValue(node.Id, out var sliverState) ? sliverState : NodeRunState.Idle;
                slivers.Add(new CanvasTriggerSliver(
                    node.Id, sliverCenter.X, sliverCenter.Y,
                    AutoLayoutTool.AttachedTriggerSliverWidth, AutoLayoutTool.AttachedTriggerSliverHeight,
                    WorkflowNodeTypeUI.ColorHex(node.NodeType), selected,
                    owner == null, WorkflowLocalizer.L(owner == null ? "wf.editorView.help.unattached" : "wf.editorView.help.cycleStart"),
                    sliverRunState));
                // Slivers get no ports, status badge or role caption, and they never enter shapes.
                continue;
            }
            // Ports are worked out before the status, because DB dots depend on the selection flag
            // as well as on existing links.
            var (dbDots, inDots, outDots) = PortsOf(node, connections, selected);
            var run = runStates != null && runStates.TryGetValue(node.Id, out var runState) ? runState : NodeRunState.Idle;
            var hasError = errorNodeIds.Contains(node.Id);
            // A node with no diagnosis entry counts as Ok, so it gets no probe badge from this
            // source.
            var diag = diagStatuses != null && diagStatuses.TryGetValue(node.Id, out var st) ? st : WorkflowDiagnosisReport.NodeDiagStatus.Ok;
            var (tone, symbol) = StatusOf(run, hasError, diag);
            // RoleOf takes the whole node list because the Calendar caption depends on how the
            // node sits in the graph.
            var (roleText, roleSymbol, roleIsGlyph) = RoleOf(node, nodes);
            shapes.Add(new CanvasNodeShape(
                node.Id, node.Position.X, node.Position.Y,
                WorkflowNodeTypeUI.ColorHex(node.NodeType), NodeIconGlyph.GlyphFor(node.NodeType),
                roleText,
                selected, node.Id == dropTargetNodeId, hasError, run,
                dbDots, inDots, outDots, roleSymbol, tone, symbol, roleIsGlyph));
        }

        var edges = new List<CanvasEdgeShape>();
        foreach (var conn in connections)
        {
            // Skip dangling edges whose endpoints are missing.
            if (!byId.TryGetValue(conn.FromNodeId, out var from) || !byId.TryGetValue(conn.ToNodeId, out var to)) continue;
            // Anchors come from the layout tool.
            var (anchor, connectEnd) = AutoLayoutTool.EdgeAnchors(conn, from, to);
            edges.Add(new CanvasEdgeShape(
                conn.Id,
                anchor.X, anchor.Y, connectEnd.X, connectEnd.Y,
                CanvasConnectionPath.IsVertical(conn, from, to),
                selectedEdgeIds.Contains(conn.Id),
                EdgeCaption(conn, from)));
        }

        // The dotted rubber band starts at the line anchor of the port the drag began on.
        CanvasDragEdge? dragEdge = null;
        // A drag from a node no longer in the graph is ignored, which drops the rubber band
        // instead of failing.
        if (dragStartPort is { } dp && byId.TryGetValue(dp.NodeId, out var dragFrom))
        {
            var dragSide = dp.Kind switch
            {
                WorkflowPortKind.MainInput => (WorkflowPortSide)new WorkflowPortSide.Left(),
                WorkflowPortKind.MainOutput => new WorkflowPortSide.Right(
                    dragFrom.NodeType == WorkflowNodeType.ActionFilter && dragFrom.NodeType.OutputCount() == 2
                        ? AutoLayoutTool.CompactOutputYOffset(dp.BranchIndex, 2)
                        : 0.0),
                WorkflowPortKind.DbInput => new WorkflowPortSide.Bottom(),
                WorkflowPortKind.DbOutput => new WorkflowPortSide.Top(),
                _ => new WorkflowPortSide.Right(0.0)
            };
            var start = AutoLayoutTool.PortLineAnchor(dragFrom, dragSide);
            // The flag marks the band as a DB link when the drag began on either DB port.
            dragEdge = new CanvasDragEdge(start.X, start.Y, dp.Kind is WorkflowPortKind.DbInput or WorkflowPortKind.DbOutput);
        }

        // These four values must match the constants in PortsOf: a 128×96 card (half sizes 64 and
        // 48), a 6 margin and a 24 label gap.
        return new CanvasScene(shapes, edges, dragEdge,
            128.0, 96.0, 6.0, 24.0, slivers);
    }

    /// <summary>Edge caption. A labelled edge leaving output 0 or 1 of a two-output filter node is
    /// captioned from the filter config (see <see cref="EdgeLabelTool.ForFilter"/>), falling back to
    /// its own label. Every other edge keeps its explicit caption.</summary>
    private static string? EdgeCaption(WorkflowConnection conn, WorkflowNode from)
    {
        // The caption is only replaced when the edge already has a non-empty label, so unlabelled
        // branch edges stay uncaptioned.
        if (from.NodeType == WorkflowNodeType.ActionFilter && from.NodeType.OutputCount() == 2
            && conn.FromOutputIndex is 0 or 1
            && !string.IsNullOrEmpty(conn.Label))
        {
            // If the filter config yields no text, the edge's own label is kept.
            return EdgeLabelTool.ForFilter(from.Config, conn.FromOutputIndex) ?? conn.Label;
        }
        return conn.Label;
    }

    private static (IReadOnlyList<CanvasPortDot> Db, IReadOnlyList<CanvasPortDot> In, IReadOnlyList<CanvasPortDot> Out)
        PortsOf(WorkflowNode node, IReadOnlyList<WorkflowConnection> connections, bool selected)
    {
        // Port tooltips: the canvas draws its own help panel from these.
        static string Lf(string key, object arg) => WorkflowLocalizer.L(key, arg);
        // Half of the 128×96 card. For example, a node at (200, 100) has its input dot at x 136
        // and its DB dots at y 52 and 148.
        const double halfW = 64.0, halfH = 48.0;
        var cx = node.Position.X; var cy = node.Position.Y;
        // The input label sits left of the dot by margin plus gap. With the node at (200, 100)
        // that is 136 − 6 − 24 = 106.
        const double margin = 6.0, labelGap = 24.0;

        // DB ports, only when something's already connected or a host-eligible node is selected.
        // IsDataSheetFamily members always show theirs.
        var dbDots = new List<CanvasPortDot>(2);
        var (hasDbIn, hasDbOut) = DbPortConnections(node, connections);
        // Only an incoming DB link shows the receive dot. A host-eligible node shows both DB dots
        // while it is selected, even with no links.
        if (node.IsDataSheetFamily || hasDbIn || (node.IsHostEligibleForAuxBindingPorts && selected))
        {
            var read = L(node.IsDataSheetFamily
                ? "wf.module.compact.writeInput"
                : "wf.module.compact.dbReadReceive");
            dbDots.Add(new CanvasPortDot(
                cx, cy - halfH, true, read,
                cx, cy - halfH - 14, Lf("wf.module.compact.dbReceiveHelp", read)));
        }
        if (node.IsDataSheetFamily || hasDbOut || (node.IsHostEligibleForAuxBindingPorts && selected))
        {
            var supply = L(node.IsDataSheetFamily
                ? "wf.module.compact.readOutput"
                : "wf.module.compact.dbWriteSupply");
            dbDots.Add(new CanvasPortDot(
                cx, cy + halfH, true, supply,
                cx, cy + halfH + margin + 14, Lf("wf.module.compact.dbSupplyHelp", supply)));
        }
        // DataSheet modules expose only the DB pair — no main flow.
        if (node.IsDataSheetFamily)
        {
            // Fresh empty lists are returned rather than null, so callers can always enumerate all
            // three.
            return (dbDots, new List<CanvasPortDot>(), new List<CanvasPortDot>());
        }

        // Main input port.
        var inDots = new List<CanvasPortDot>(1);
        if (node.NodeType.InputCount() > 0)
        {
            var inName = L("wf.module.compact.input");
            inDots.Add(new CanvasPortDot(
                cx - halfW, cy, true, inName,
                cx - halfW - margin - labelGap, cy, L("wf.module.compact.inputConnectHelp")));
        }

        // Output ports. A two-output filter shows a true/false pair at the compact output offsets;
        // every other node shows a single output.
        var outDots = new List<CanvasPortDot>(2);
        // Parasitic triggers that reach this point are expanded ones. They still get no output
        // dot, whatever their type declares.
        var outCount = node.IsParasiticTrigger ? 0 : node.NodeType.OutputCount();
        if (outCount > 0)
        {
            if (node.NodeType == WorkflowNodeType.ActionFilter && outCount == 2)
            {
                // Branch 0 is the true dot and branch 1 is the false dot. These are the same
                // offsets the drag band uses, so both start from one point.
                var trueDy = AutoLayoutTool.CompactOutputYOffset(0, 2);
                var falseDy = AutoLayoutTool.CompactOutputYOffset(1, 2);
                var trueName = L("wf.branchLabel.true");
                var falseName = L("wf.branchLabel.false");
                outDots.Add(new CanvasPortDot(
                    cx + halfW, cy + trueDy, true, trueName,
                    cx + halfW + labelGap, cy + trueDy, Lf("wf.module.compact.outputConnectHelp", trueName)));
                // Only the first dot is passed true for the flag. The false branch dot gets false.
                outDots.Add(new CanvasPortDot(
                    cx + halfW, cy + falseDy, false, falseName,
                    cx + halfW + labelGap, cy + falseDy, Lf("wf.module.compact.outputConnectHelp", falseName)));
            }
            else
            {
                var outName = L("wf.module.compact.output");
                outDots.Add(new CanvasPortDot(
                    cx + halfW, cy, true, outName,
                    cx + halfW + labelGap, cy, Lf("wf.module.compact.outputConnectHelp", outName)));
            }
        }
        return (dbDots, inDots, outDots);
    }

    /// <summary>True when an incoming / outgoing DB link exists on this node: a connection into
    /// input 1 or out of output 1.</summary>
    private static (bool Incoming, bool Outgoing) DbPortConnections(WorkflowNode node, IReadOnlyList<WorkflowConnection> connections)
    {
        var hasIn = false;
        var hasOut = false;
        foreach (var conn in connections)
        {
            // Index 1 on either end is treated as the DB link. Any other index, including 0, does
            // not count.
            if (conn.ToNodeId == node.Id && conn.ToInputIndex == 1) hasIn = true;
            if (conn.FromNodeId == node.Id && conn.FromOutputIndex == 1) hasOut = true;
        }
        return (hasIn, hasOut);
    }

    internal static string L(string key) => WorkflowLocalizer.L(key);
}
