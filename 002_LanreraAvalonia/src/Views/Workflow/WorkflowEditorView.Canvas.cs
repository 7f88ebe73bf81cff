/*
 * Draws the workflow canvas and turns pointer, wheel, keyboard and double-tap input into panning,
 * zooming, port wiring, node and group dragging, box selection, click selection and the canvas
 * context menu. Each frame is rebuilt from view-model data plus the scale, offset, hover ids and
 * selection box held in this view. A press records gesture state in fields and captures the
 * pointer, moves update that state, and release or capture loss consumes it and clears it through
 * ResetInputState. Nearly every state change ends in RenderFrame. Input that starts on the mounted
 * expanded card is kept out of the canvas gestures by IsFromExpandedCard.
 */
namespace Lanrera.Avalonia.Views.Workflow;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using global::Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

/// Canvas rendering plus pan/zoom/selection/gesture input for the editor
/// (spec §3). The engine always renders at full canvas size and
/// we scale+translate it, so hit-testing maps the pointer back to logical coordinates.
public partial class WorkflowEditorView
{
    /// <summary>
    /// Rebuilds the whole frame on every call rather than patching it. It does nothing until a view
    /// model exists and the canvas is at least 1 unit wide.
    /// </summary>
    private void RenderFrame()
    {
        var vm = Vm;
        if (vm is null || CanvasW < 1) return;

        // Hash sets give the scene constant-time membership checks for each node and edge it
        // draws.
        var errorNodes = vm.ErrorNodeIds.ToHashSet();
        var setNodes = new HashSet<string>(vm.SelectedNodeIds);
        // The single-selection id is merged into the multi-selection set, so a node highlights
        // whether it was picked by click or by box; the set drops the duplicate when it is in
        // both.
        if (vm.SelectedNodeId is { } selectedNode) setNodes.Add(selectedNode);
        var setEdges = new HashSet<string>(vm.SelectedEdgeIds);
        if (vm.SelectedEdgeId is { } selectedEdge) setEdges.Add(selectedEdge);

        // The scene carries the model data, and the frame adds the view transform and transient
        // overlays. The drag start port is passed only while a connection is being dragged, so a
        // stale port is never highlighted.
        GraphCanvas.Frame = new WorkflowCanvasFrame(
            WorkflowCanvasScene.Build(
                vm.Nodes,
                vm.Connections,
                setNodes,
                setEdges,
                errorNodes,
                vm.DropTargetNodeId,
                vm.IsDraggingConnection ? vm.DragStartPort : null,
                vm.NodeRunStates,
                vm.NodeDiagStatuses,
                _expandedNodeId),
            _scale,
            _offset.X,
            _offset.Y,
            vm.IsDraggingConnection,
            new Point(vm.DragConnectionEndPoint.X, vm.DragConnectionEndPoint.Y),
            _selectionBox,
            _hoveredNodeId,
            _hoveredPortKey);

        // For example, a scale of 1.1 shows 110%, and 1/1.1 (about 0.909) rounds to 91%.
        ZoomPercentLabel.Text = $"{(int)Math.Round(_scale * 100)}%";
        // Keeps the mounted card's selected look in step with the view model after every render.
        if (_expandedView is { } expandedView && _expandedNodeId is { } attached)
            expandedView.SetSelected(vm.IsNodeSelected(attached));
        PositionExpandedOverlay();
        // The tour registry is told about the changed frame only while a tutorial link key is set.
        if (_tutorialLinkKey is not null) TourFrameRegistry.NotifyVirtualChanged();
        RefreshBackdrops();
    }

    private void RefreshBackdrops()
    {
        PaletteBackdrop.Refresh();
        PaletteExpandBackdrop.Refresh();
        DataNodeCollapsedBackdrop.Refresh();
        ZoomBackdrop.Refresh();
        ValidationBackdrop.Refresh();
    }

    // Avalonia Point/Vector → framework-neutral geometry at the coordinate-system boundary
    // (§3.5.4): the canvas router speaks PointD/VectorD, the view speaks Avalonia types.
    private static Lanrera.Windows.NetworkCanvas.Models.PointD ToModel(Point p) => new(p.X, p.Y);

    /// <summary>
    /// Converts the pan offset so the view model's hit tests receive it in its own vector type.
    /// </summary>
    private static Lanrera.Windows.NetworkCanvas.Models.VectorD ToModel(Vector v) => new(v.X, v.Y);

    /// <summary>徽章 tooltip（spec §3.7）：指到端口 / 折叠节点徽章后停驻才浮出说明；门缝/端口
    /// 指的边说明它的当前值。同一命中只重排时间，不反复闪。</summary>
    private void UpdateBadgeTip(Point p)
    {
        // Badge (diag state — spec §3.7.4) wins over the port/gap state help: on a
        // collapsed node there is no port under the badge anyway.
        string? help = null, hint = null;
        // Priority is badge, then port, then sliver. A badge counts only when its diagnostic hint
        // is non-empty; otherwise the port check still runs.
        if (GraphCanvas.BadgeNodeAt(p) is { } badgeId && Vm?.DiagHint(badgeId) is { Length: > 0 } diag)
        {
            // The key is prefixed with its kind, so equal ids from different kinds never compare
            // equal in the check below.
            help = "badge:" + badgeId;
            hint = diag;
        }
        else if (GraphCanvas.PortHelpAt(p) is { } port)
        {
            help = "port:" + port;
            hint = port;
        }
        else if (GraphCanvas.SliverHelpAt(p) is { } sliver)
        {
            help = "sliver:" + sliver;
            hint = sliver;
        }

        // An unchanged key returns early and leaves any pending timer or open tip alone, so small
        // moves over the same target never restart the delay. When nothing was and nothing is
        // under the pointer, both values are null and nothing happens.
        if (help == _badgeTipNodeId) return;
        // A new target always closes the old tip first. If nothing is under the pointer now, the
        // method stops after closing.
        CloseBadgeTip();
        if (help is null || hint is null) return;

        // The key is captured in a local so the timer callback can compare it against whatever
        // target is current when it fires.
        var anchor = help;
        _badgeTipNodeId = anchor;
        // The wait reuses the ToolTip show delay configured on CanvasHost, so these tips open with
        // the same timing as ordinary tooltips.
        _badgeTipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ToolTip.GetShowDelay(CanvasHost)) };
        _badgeTipTimer.Tick += (_, _) =>
        {
            _badgeTipTimer?.Stop();
            // If the pointer has moved to another target before the tick, this stale timer opens
            // nothing.
            if (_badgeTipNodeId != anchor) return;
            ToolTip.SetTip(CanvasHost, hint);
            ToolTip.SetIsOpen(CanvasHost, true);
        };
        _badgeTipTimer.Start();
    }

    /// <summary>收起徽章 tooltip：计时器 + 浮出态 + 登记一并复位（指针一离开画布、开始拖
    /// 节点都调）。</summary>
    private void CloseBadgeTip()
    {
        // The timer is stopped before it is dropped, so a tick already scheduled cannot open a tip
        // after it has been closed.
        _badgeTipTimer?.Stop();
        _badgeTipTimer = null;
        // When no tip is registered, the host's ToolTip properties are left untouched.
        if (_badgeTipNodeId is null) return;
        _badgeTipNodeId = null;
        ToolTip.SetIsOpen(CanvasHost, false);
        ToolTip.SetTip(CanvasHost, null);
    }

    private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
    {
        // Leaving the canvas ends any hover tooltips (port help / sliver hint).
        CloseBadgeTip();
        _hoveredPortKey = null;
        // The port key is cleared without a render of its own. A render happens here only if the
        // hovered node changes to null.
        SetHoveredNode(null);
    }

    /// <summary>
    /// Skips the render when the id is unchanged, so moving within one node does not redraw on
    /// every pointer event.
    /// </summary>
    private void SetHoveredNode(string? id)
    {
        if (id == _hoveredNodeId) return;
        _hoveredNodeId = id;
        RenderFrame();
    }

    private void SetHoveredPort(string? key)
    {
        if (key == _hoveredPortKey) return;
        _hoveredPortKey = key;
        RenderFrame();
    }

    /// <summary>
    /// Chooses the gesture from the button and from what lies under the pointer, in this order:
    /// right-click menu, middle pan, left on a port, left on a node, left on empty space. Each path
    /// captures the pointer, so the move and release events keep arriving here even outside the
    /// host.
    /// </summary>
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        CloseBadgeTip();

        // Grab keyboard focus so the canvas's OnCanvasKeyDown receives Delete/Backspace/
        // Escape/Ctrl+A (H1): without this press focus stays on whatever — a palette card,
        // the settings panel, or (after a drag) the last-focused node — so the hidden
        // delete shortcut only worked sporadically.
        CanvasHost.Focus();
        // Reset the per-press right-click state first — an early return below must not
        // leave a stale gesture point armed for a later, unrelated release.
        ClearRightPressState();
        // The flag is kept until release, so the release handler also ignores a press that began
        // on the card.
        _pressInExpandedCard = IsFromExpandedCard(e.Source);
        if (_pressInExpandedCard) return; // 卡片的事件由卡片自己接；别让画布在下面建起一条拖动。
        if (Vm is not { } vm) return;
        var pp = e.GetCurrentPoint(CanvasHost).Properties;
        var pos = e.GetPosition(CanvasHost);

        if (pp.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            // The view model receives the raw host point. ToModel only changes the type and does
            // not map it into model space.
            vm.RightClickCanvasPoint = ToModel(pos);
            _rightPressPoint = pos;
            _rightGestureActive = true;
            e.Pointer.Capture(CanvasHost);
            return;
        }
        if (pp.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
        {
            // A middle press starts a pan. The moves then shift _offset by the pointer delta.
            _panning = true;
            _lastPanPoint = pos;
            e.Pointer.Capture(CanvasHost);
            return;
        }
        // Presses with other buttons start no gesture and do not capture the pointer.
        if (pp.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;

        _dragStart = pos;
        _didDrag = false;
        // Shift is sampled at press time, so box selection stays additive even if Shift is
        // released mid-drag.
        _shiftAtPress = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Ports are the connection entry points — the only way to wire, so the port is
        // the only thing that captures a press; the body around it drags the node (below).
        if (vm.TryStartPortDrag(ToModel(pos), _scale, ToModel(_offset), _expandedNodeId))
        {
            // While this flag is set, the move and release handlers route to the port-drag calls
            // before any node or box logic.
            _portDragging = true;
            _portDragLastPoint = pos;
            e.Pointer.Capture(CanvasHost);
            return;
        }

        var nodeId = vm.NodeIdAt(ToModel(pos), _scale, ToModel(_offset), _expandedNodeId);
        if (nodeId is not null)
        {
            _pressedNodeId = nodeId;
            var (nodeX, nodeY) = vm.NodePosition(nodeId);
            // The node's start position is the base for live moves. The drag anchor is used only
            // for the sliver drop on release.
            _nodeDragModelStart = new Vector(nodeX, nodeY);
            var (anchorX, anchorY) = vm.NodeDragAnchor(nodeId);
            _nodeDragAnchor = new Vector(anchorX, anchorY);
            // Slivers are not moved live (see the move handler); they are placed once on release.
            _pressedIsSliver = vm.IsTriggerSliver(nodeId);
            e.Pointer.Capture(CanvasHost);
            return;
        }

        // On empty space, the current selection is copied as a fixed base. A Shift box selection
        // then adds to what was selected before the press instead of growing on every move.
        _pressedNodeId = null;
        _portDragging = false;
        _shiftBaseNodeIds = new HashSet<string>(vm.SelectedNodeIds);
        _shiftBaseEdgeIds = new HashSet<string>(vm.SelectedEdgeIds);
        if (vm.SelectedNodeId is { } baseNode) _shiftBaseNodeIds.Add(baseNode);
        if (vm.SelectedEdgeId is { } baseEdge) _shiftBaseEdgeIds.Add(baseEdge);

        // The pointer is captured even for an empty press so a box drag keeps receiving moves
        // outside the host.
        e.Pointer.Capture(CanvasHost);
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (Vm is not { } vm) return;
        var pos = e.GetPosition(CanvasHost);
        var pp = e.GetCurrentPoint(CanvasHost).Properties;

        // Panning adds the screen delta to the offset. For example, offset (10,20) with the
        // pointer moving from (100,100) to (105,98) gives (15,18). It needs the middle button
        // still held.
        if (_panning && pp.IsMiddleButtonPressed)
        {
            _offset = new Vector(_offset.X + (pos.X - _lastPanPoint.X), _offset.Y + (pos.Y - _lastPanPoint.Y));
            _lastPanPoint = pos;
            RenderFrame();
            return;
        }

        // Free hover (no button): marker port / expanded badge / collapsed badge / port-dot
        // port — hover tip + lift (marker); ports also sharpen while wiring (D2).
        if (!pp.IsLeftButtonPressed && !pp.IsRightButtonPressed && !pp.IsMiddleButtonPressed)
        {
            // Hover feedback (tips, node and port highlight) runs only with no button held.
            UpdateBadgeTip(pos);
            var hoverNode = vm.NodeIdAt(ToModel(pos), _scale, ToModel(_offset), _expandedNodeId);
            // Trigger slivers never get the hovered-node highlight.
            SetHoveredNode(hoverNode is not null && !vm.IsTriggerSliver(hoverNode) ? hoverNode : null);
            SetHoveredPort(GraphCanvas.PortKeyAt(pos));
        }
        else
        {
            // 按键中任何指针移动都收 tooltip——连接/框选拖动中也不放它在原地悬空。
            CloseBadgeTip();
        }

        // 只有按着左键、且记下了按下点，这次移动才有拖动意义。
        if (!pp.IsLeftButtonPressed || _dragStart is not { } origin) return;
        // The drag threshold is a 3-unit Euclidean distance: a move of (2,2) is about 2.83 and
        // stays a click, while (3,1) is about 3.16 and becomes a drag. Once set, _didDrag stays
        // true until the input state is reset.
        if (Math.Sqrt((pos.X - origin.X) * (pos.X - origin.X) + (pos.Y - origin.Y) * (pos.Y - origin.Y)) > 3)
            _didDrag = true;

        // A port drag takes priority over node and box handling and updates the wire end on every
        // move, with no threshold.
        if (_portDragging)
        {
            _portDragLastPoint = pos;
            vm.UpdatePortDrag(ToModel(pos), _scale, ToModel(_offset));
            RenderFrame();
            return;
        }

        if (_pressedNodeId is { } nid)
        {
            // Under the threshold the node stays put, so a press and release counts as a click.
            if (!_didDrag) return;
            if (!_draggingNode)
            {
                // The first move past the threshold selects the pressed node only if it is not
                // already selected, so an existing multi-selection survives and can be
                // group-dragged.
                _draggingNode = true;
                if (!vm.IsNodeSelected(nid)) vm.SelectNode(nid);
            }

            // A sliver gets its selection but does not move live; its drop is computed on release.
            if (_pressedIsSliver) return;
            // The screen delta is divided by the scale to get model units. For example, 60 units
            // at scale 2 moves the node 30 model units.
            var dx = (pos.X - origin.X) / _scale;
            var dy = (pos.Y - origin.Y) / _scale;
            if (IsGroupDragCandidate(vm, nid))
            {
                // Selected nodes move together — live, no snap, no adsorption (spec §3.2):
                // raw displacement applied relative to base positions (idempotent per frame).
                vm.GroupDragChanged(nid, new Lanrera.Windows.NetworkCanvas.Models.VectorD(dx, dy));
            }
            else
            {
                // The position is set absolutely from the start point plus the total delta, not
                // added step by step, so rounding errors do not build up across moves.
                vm.SetNodePositionLive(nid, _nodeDragModelStart.X + dx, _nodeDragModelStart.Y + dy);
            }

            RenderFrame();
            return;
        }

        if (_didDrag)
        {
            // The box is normalised, so dragging up or left still gives a positive width and
            // height.
            var x = Math.Min(origin.X, pos.X);
            var y = Math.Min(origin.Y, pos.Y);
            _selectionBox = new Rect(x, y, Math.Abs(origin.X - pos.X), Math.Abs(origin.Y - pos.Y));
            // Both corners are converted to model space separately, and the model rectangle is
            // then normalised the same way.
            var (mx1, my1) = vm.ScreenToModel(ToModel(origin), _scale, ToModel(_offset));
            var (mx2, my2) = vm.ScreenToModel(ToModel(pos), _scale, ToModel(_offset));
            var selBox = new Lanrera.Windows.NetworkCanvas.Models.RectD(
                Math.Min(mx1, mx2), Math.Min(my1, my2), Math.Abs(mx1 - mx2), Math.Abs(my1 - my2));
            // Both base sets are non-null here: this branch is reached only after an empty-space
            // press, which is the only press path that fills them.
            if (_shiftAtPress)
                vm.SelectNodesAndEdges(selBox, _shiftBaseNodeIds!, _shiftBaseEdgeIds!);
            else
                vm.SelectNodesAndEdges(selBox);
            RenderFrame();
        }
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The flag spans the whole release so the CaptureLost event raised by Capture(null) inside
        // it is ignored. The finally block clears the flag even if handling throws.
        _releasing = true;
        try
        {
            HandleCanvasPointerReleased(e);
        }
        finally
        {
            _releasing = false;
        }
    }

    private void HandleCanvasPointerReleased(PointerReleasedEventArgs e)
    {
        // A gesture is treated as the card's if either the press or the release came from the
        // card.
        var fromCard = _pressInExpandedCard || IsFromExpandedCard(e.Source);
        _pressInExpandedCard = false;
        if (fromCard) return; // 卡片上的抬起自己收拾；这里别把它当成画布点击，也别误弹它的右键菜单。
        var pos = e.GetPosition(CanvasHost);

        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            // A right press arms the gesture; releasing it shows the canvas context menu
            // at the press point. The gesture state is cleared here either way.
            var armed = _rightGestureActive;
            var press = _rightPressPoint;
            ClearRightPressState();
            e.Pointer.Capture(null);
            // The menu opens only for a right press that this handler armed. A right press on the
            // card returns before arming, so its release shows nothing.
            if (!armed || Vm is null || press is not { } pressPoint) return;

            // The menu is placed at the press point, not at the release point.
            ShowCanvasContextMenu(pressPoint);
            return;
        }

        // Capture is released before any dispatch, so the CaptureLost it raises is swallowed by
        // the _releasing guard.
        e.Pointer.Capture(null);
        if (Vm is not { } vm)
        {
            // 没有 vm 就直接收起手势态，后面的选择调用无从谈起。
            ResetInputState();
            return;
        }

        // The offset was already applied during the moves, so ending a pan only clears the flag.
        if (_panning)
        {
            _panning = false;
            return;
        }

        if (_portDragging)
        {
            // D2 / H6: uncommitted port-drag feedback resets directly (no vm.Reset()).
            vm.EndPortDrag(ToModel(pos), _scale, ToModel(_offset));
            ResetInputState();
            RenderFrame();
            return;
        }

        // This is a node drag only if the threshold was crossed. A press on a node without
        // movement falls through to the click path below.
        if (_pressedNodeId is { } pressedNodeId && _draggingNode)
        {
            if (vm.IsGroupDragging)
            {
                vm.GroupDragEnded();
            }
            else
            {
                // HasNode guards against the pressed node having been removed during the drag. A
                // sliver lands at its drag anchor plus the scaled release delta.
                if (_pressedIsSliver && vm.HasNode(pressedNodeId) && _dragStart is { } start)
                {
                    // 门缝：松手时按拖动锚点加上位移落位。
                    vm.EndNodeDrag(
                        pressedNodeId,
                        _nodeDragAnchor.X + (pos.X - start.X) / _scale,
                        _nodeDragAnchor.Y + (pos.Y - start.Y) / _scale);
                }
                else if (vm.HasNode(pressedNodeId))
                {
                    // 先退回拖动起点，再把当前位置作为终点提交。
                    var (prevX, prevY) = vm.NodePosition(pressedNodeId);
                    // Reads the live final position, restores the position the press found, then
                    // passes the final position to EndNodeDrag. That call therefore starts from
                    // the pre-drag position rather than from one the live moves already applied.
                    vm.SetNodePositionLive(pressedNodeId, _nodeDragModelStart.X, _nodeDragModelStart.Y);
                    vm.EndNodeDrag(pressedNodeId, prevX, prevY);
                }
            }

            ResetInputState();
            RenderFrame();
            return;
        }

        // The click path covers a press without drag on a node or on empty space.
        if (!_didDrag)
        {
            // Unlike box selection, the click reads Shift at release. A node hit wins over an edge
            // hit.
            var add = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var clickHit = vm.NodeIdAt(ToModel(pos), _scale, ToModel(_offset), _expandedNodeId);
            if (clickHit is { } clicked)
            {
                if (add)
                    vm.ToggleNodeSelection(clicked);
                else
                    vm.SelectNode(clicked);
            }
            else if (vm.EdgeIdAt(ToModel(pos), _scale, ToModel(_offset)) is { } edge)
            {
                if (add)
                    vm.ToggleEdgeSelection(edge);
                else
                    vm.SelectEdge(edge);
            }
            else if (!add)
            {
                // A plain click on empty space clears the selection and collapses the card. A
                // Shift-click on empty space leaves both as they are.
                vm.SelectNode(null);
                // 点空白要收起展开（点选路径原来漏了「点别处就收回」；双击展开却
                // 对称缺了收，两个方向都补齐）。收走的节点仍选着——清选择（Esc /
                // 工具栏）才把选链也一起清掉。
                CollapseExpandedNode();
            }
        }

        // Clears the box left over from a box drag before the final render.
        _selectionBox = null;
        ResetInputState();
        RenderFrame();
    }

    private void OnCanvasCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // If the window takes over pointer capture mid-press (system dialog, focus loss…),
        // we don't know where the press actually ended — so do NOT map the last move point
        // into a port connect (that wrongly auto-connects when that point sits over a node).
        // Cancel the port drag and just reset input state. (A deliberate release path calls
        // EndPortDrag explicitly; this only runs when the gesture is interrupted.)
        //
        // Guard: our own Release handler calls e.Pointer.Capture(null), which raises
        // CaptureLost synchronously while we're still handling Release. Without the guard
        // that second pass would double-run EndPortDrag and reset the state again.
        if (_releasing) return;
        // The start port is cleared first, so ending the port drag only resets its state and
        // connects nothing.
        if (_portDragging && Vm is not null)
        {
            Vm.DragStartPort = null;
            Vm.EndPortDrag(ToModel(_portDragLastPoint), _scale, ToModel(_offset));
        }
        // No release will arrive for an interrupted pan or box drag, so both are ended here as
        // well.
        _panning = false;
        _selectionBox = null;
        ResetInputState();
        RenderFrame();
    }

    /// <summary>
    /// A group drag applies when the merged selection holds more than one node and includes the
    /// pressed one. For example, with {A,B} selected, dragging A gives true; with only A selected,
    /// it gives false.
    /// </summary>
    private static bool IsGroupDragCandidate(WorkflowEditorViewModel vm, string nodeId)
    {
        var selected = new HashSet<string>(vm.SelectedNodeIds);
        if (vm.SelectedNodeId is { } single) selected.Add(single);
        return selected.Count > 1 && selected.Contains(nodeId);
    }

    /// <summary>
    /// Panning is not reset here. It is cleared separately by the release and capture-lost paths.
    /// </summary>
    private void ResetInputState()
    {
        _dragStart = null;
        _pressedNodeId = null;
        _pressedIsSliver = false;
        _portDragging = false;
        _didDrag = false;
        _draggingNode = false;
        _selectionBox = null;
        ClearRightPressState();
    }

    private void ClearRightPressState()
    {
        _rightPressPoint = null;
        _rightGestureActive = false;
    }

    private void OnCanvasPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        // Canvas-level fallback only — a wheel over a stacked node reaches that node's own
        // handler (TunnelWheelIn), not here.
        if (IsFromExpandedCard(e.Source)) return; // 光标在卡片上滚轮，让列表/面板自己去滚，别顺手缩放画布。

        // A wheel event with only horizontal delta does not zoom.
        if (e.Delta.Y == 0) return;
        var mouse = e.GetPosition(CanvasHost);
        var old = _scale;
        // Each notch scales by 10%: for example 1.0 goes to 1.1 when scrolling up and to about
        // 0.909 when scrolling down.
        var step = e.Delta.Y > 0 ? 1.1 : 1.0 / 1.1;
        // The scale is clamped to 0.5–2.0. At 2.0, one more step up clamps back to 2.0 and returns
        // without marking the event handled.
        var next = Math.Clamp(old * step, 0.5, 2.0);
        if (Math.Abs(next - old) < 1e-6) return;

        // The model point under the cursor is taken with the old scale. If there is no view model,
        // it falls back to (0,0).
        var modelPoint = Vm?.ScreenToModel(ToModel(mouse), _scale, ToModel(_offset)) ?? (0, 0);
        _scale = next;
        // The new offset is the mouse position minus the model point times the new scale, so the
        // same model point stays under the cursor. For example, mouse (200,100) over model
        // (200,100) at a new scale of 1.1 gives offset (-20,-10).
        _offset = new Vector(mouse.X - modelPoint.Item1 * _scale, mouse.Y - modelPoint.Item2 * _scale);
        RenderFrame();
        e.Handled = true;
    }

    private void OnCanvasKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;

        // Don't eat editing keys while the user is typing in a settings TextBox.
        if (e.Source is Visual source && source.FindAncestorOfType<TextBox>(true) is not null) return;

        // Meta counts as Ctrl, so Cmd shortcuts behave the same as Ctrl ones.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            // Backspace clears the selection here rather than deleting.
            case Key.Back:
            case Key.Escape:
                // H3：Esc 反选（第八项验收明文）；展开节点是选中态的附属，一并收。
                vm.SelectNode(null);
                vm.SelectEdge(null);
                vm.ClearMultiSelection();
                // 键盘属于点击的情形，也要收起展开（点击与它同车，漏了键盘仍钉一张异常卡）。
                CollapseExpandedNode();
                e.Handled = true;
                break;
            case Key.Left:
                // With Ctrl held, the arrow keys are not handled and the event passes on.
                if (!ctrl) { vm.MoveSelectedNodes(-vm.NudgeStep, 0); e.Handled = true; }
                break;
            case Key.Right:
                if (!ctrl) { vm.MoveSelectedNodes(vm.NudgeStep, 0); e.Handled = true; }
                break;
            case Key.Up:
                if (!ctrl) { vm.MoveSelectedNodes(0, -vm.NudgeStep); e.Handled = true; }
                break;
            case Key.Down:
                if (!ctrl) { vm.MoveSelectedNodes(0, vm.NudgeStep); e.Handled = true; }
                break;
            case Key.Delete:
            // D without Ctrl deletes, the same as Delete.
            case Key.D:
                if (!ctrl)
                {
                    // With nothing selected, the key is left unhandled and no render follows.
                    if (!vm.HasAnySelection) return;
                    DeleteSelectedItemsSafely();
                    e.Handled = true;
                }
                break;
            // Ctrl+Shift+A is deliberately not matched.
            case Key.A
                when ctrl
                     && !shift:
                vm.SelectAllItems();
                e.Handled = true;
                break;
            // Ctrl+Z undoes and Ctrl+Shift+Z redoes. Ctrl+comma and Ctrl+period are alternate undo
            // and redo keys.
            case Key.Z:
                if (ctrl)
                {
                    if (shift)
                        vm.Redo();
                    else
                        vm.Undo();

                    e.Handled = true;
                }
                break;
            case Key.OemComma:
                if (ctrl)
                {
                    vm.Undo();
                    e.Handled = true;
                }
                break;
            case Key.OemPeriod:
                if (ctrl)
                {
                    vm.Redo();
                    e.Handled = true;
                }
                break;
        }

        // Redraws only when some case above handled the key.
        if (e.Handled) RenderFrame();
    }

    private void DeleteSelectedItemsSafely()
    {
        if (Vm is not { } vm) return;

        // A selected expanded node is collapsed before the delete, so its card's pending text
        // edits are flushed and its card is unmounted while the node still exists.
        if (_expandedNodeId is { } expanded && vm.IsNodeSelected(expanded))
            CollapseExpandedNode();

        vm.DeleteSelectedItems();
        RenderFrame();
    }

    private void OnCanvasDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (IsFromExpandedCard(e.Source)) return; // 双击卡片上的文本/滑块另有含义（按住微调之类），不是「挂上一张卡片」。
        if (Vm is not { } vm) return;
        var p = e.GetPosition(CanvasHost);
        var id = vm.NodeIdAt(ToModel(p), _scale, ToModel(_offset), _expandedNodeId);
        // A double-tap on empty space does nothing and leaves the event unhandled.
        if (id is null) return;
        ExpandNode(id);
        e.Handled = true;
    }

    /// <summary>展开节点：先收起已展开的节点，再选中它并把它的卡片挂上画布。双击触发，
    /// 幂等（已展开则直接返回）。</summary>
    private void ExpandNode(string nodeId)
    {
        if (Vm is not { } vm) return;
        if (!vm.HasNode(nodeId)) return;
        if (_expandedNodeId == nodeId) return;

        CollapseExpandedNode();
        vm.SelectNode(nodeId);
        MountExpandedCard(nodeId, vm);
    }

    /// <summary>把节点的模块卡片（<see cref="WorkflowModuleView"/>）原地挂到画布的展开层上，
    /// 接好它的指针与尺寸事件，并登记给教程导览。</summary>
    private void MountExpandedCard(string nodeId, WorkflowEditorViewModel vm)
    {
        _expandedNodeId = nodeId;
        _expandedThemeVariant = Application.Current?.ActualThemeVariant;
        // The overlay holds only one card at a time.
        ExpandedOverlay.Children.Clear();
        _expandedView = new WorkflowModuleView(nodeId, vm, vm.IsNodeSelected(nodeId));
        // 卡片上的指针事件由下面这组处理器接手，不走画布的手势。
        _expandedView.PointerPressed += OnExpandedCardPointerPressed;
        _expandedView.PointerMoved += OnExpandedCardPointerMoved;
        _expandedView.PointerReleased += OnExpandedCardPointerReleased;
        _expandedView.PointerCaptureLost += OnExpandedCardCaptureLost;
        _expandedView.SizeChanged += OnExpandedCardSizeChanged;
        ExpandedOverlay.Children.Add(_expandedView);
        // The card is registered under a fixed key, and the collapse path unregisters it under the
        // same key.
        TourFrameRegistry.Register("workflowTutorialCard", _expandedView);
        // The merge badge and port-dot state are reset for the new card.
        _mergeBadge = null;
        _portDots.Clear();
        _portDotPress = null;

        PositionExpandedOverlay();
        RenderFrame();
    }

    private void CollapseExpandedNode()
    {
        if (_expandedNodeId is null) return;
        // Flushes pending text edits before the expanded id and card are cleared.
        NodeEditContext.FlushPendingTextEdits();
        _expandedNodeId = null;
        // Unsubscribes from the dropped card so its events no longer reach this view.
        if (_expandedView is { } expandedView)
        {
            expandedView.PointerPressed -= OnExpandedCardPointerPressed;
            expandedView.PointerMoved -= OnExpandedCardPointerMoved;
            expandedView.PointerReleased -= OnExpandedCardPointerReleased;
            expandedView.PointerCaptureLost -= OnExpandedCardCaptureLost;
            expandedView.SizeChanged -= OnExpandedCardSizeChanged;
        }

        if (_expandedView is { } v) TourFrameRegistry.Unregister("workflowTutorialCard", v);
        _expandedView = null;
        _cardDragStart = null;
        _cardDragging = false;
        ExpandedOverlay.Children.Clear();
        _mergeBadge = null;
        _mergeBadgePress = null;
        _portDots.Clear();
        _portDotPress = null;
        RenderFrame();
    }

    /// <summary>
    /// The overlay is repositioned on every size change, even outside the tutorial.
    /// </summary>
    private void OnExpandedCardSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // 教程态下卡片尺寸一变就重新纵向适配，再重画。
        if (_tutorialExpanded)
        {
            FitTutorialCardVertically();
            RenderFrame();
        }

        PositionExpandedOverlay();
    }

    /// <summary>
    /// An interrupted card drag just clears its state; no position is committed.
    /// </summary>
    private void OnExpandedCardCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _cardDragStart = null;
        _cardDragging = false;
    }
}
