using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar;

/// <summary>Mouse interactions for the shared CalendarView.</summary>
public partial class CalendarView
{
    /// <summary>
    /// Splits a wheel delta into whole steps via an accumulator. Mice send
    /// discrete ±1 clicks (whole steps pass straight through); a trackpad
    /// streams sub-1 deltas, which only step off once summed. The residual
    /// carries over; a gap past the inertia window resets it, and at most
    /// three steps emit per event so a flick can't lurch the view.
    /// </summary>
    private int TakeWheelSteps(double delta)
    {
        // Any gap longer than 450 ms between wheel events counts as a pause. For example, a
        // trackpad residual of 0.6 left from the last gesture is dropped rather than added to the
        // next one.
        var now = Environment.TickCount64;
        // Reset only after a real pause, not mid-flick.
        if (now - _wheelLastTickMs > WheelGestureGapMs)
        {
            _wheelAccum = 0; // idle — any residual is stale
        }
        _wheelLastTickMs = now;
        if (Math.Abs(delta) < 0.0001) return 0;

        _wheelAccum += delta;
        // Truncation toward zero gives whole steps only. For example, an accumulator of 2.7 gives
        // a magnitude of 2 and leaves 0.7 behind; -0.4 gives 0 and stays pending.
        var magnitude = (int)(Math.Abs(_wheelAccum) / WheelStepThreshold);
        if (magnitude == 0) return 0;

        // The cap applies only to the steps emitted for this event. The excess stays in the
        // accumulator and is paid out on later events unless a pause resets it.
        magnitude = Math.Min(magnitude, WheelMaxStepsPerEvent);
        var sign = _wheelAccum > 0 ? 1 : -1;
        // The accumulator is reduced only by what was emitted, so the sign of the residual is
        // kept. For example, 4.2 emits 3 and leaves 1.2, which steps again on the next event.
        _wheelAccum -= sign * magnitude * WheelStepThreshold;
        return sign * magnitude;
    }

    /// <summary>
    /// Shifts the month scope by the given steps and slides a snapshot
    /// of the previous month out in the matching direction.
    /// </summary>
    private void StepScope(CalendarViewModel vm, int steps)
    {
        var stage = StageFor(vm);
        // Snapshot the CURRENT month before shifting.
        var previous = stage is null ? null : Snapshot(stage.Host);
        // The sign is inverted: a positive wheel delta moves the scope backward. StartPush is told
        // the direction as steps < 0 so the snapshot slides the matching way.
        vm.ShiftBy(-steps);
        if (stage is not null)
            StartPush(stage, steps < 0, previous);
    }

    private void OnMonthWheel(object? sender, PointerWheelEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm || !vm.IsMonthScope)
            return;
        // The event is marked handled even when the accumulator emits no step. This stops sub-step
        // trackpad deltas from reaching any outer scroll viewer.
        e.Handled = true;
        var steps = TakeWheelSteps(e.Delta.Y);
        if (steps != 0)
            StepScope(vm, steps);
    }

    private void OnTimelineWheel(object? sender, PointerWheelEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm || !vm.IsTimelineScope)
            return;
        // The dominant axis decides the gesture. A diagonal trackpad swipe with |X| > |Y| counts
        // as horizontal travel.
        var horizontal = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y);
        // Shift converts a vertical wheel gesture into horizontal travel,
        // like every desktop carousel — but only in week scope: a week is
        // one window to glide across, while day scope shifts in whole-day
        // stages (which a shift-glide would entirely bypass).
        if (!horizontal && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;
        if (!vm.IsWeekScope)
            return; // day scope: leave so the wheel pages by day

        e.Handled = true;
        var dayW = WeekDayWidth(vm);
        // Width is zero before the first layout. Dividing by it or scrolling by it would give NaN
        // or a stuck offset, so this returns early.
        if (dayW <= 0) return;
        // Deliver the precise (non-quantized) offset so the window tracks the
        // gesture fluidly; the in-flight focus lock keeps it from snapping.
        var dx = horizontal ? -e.Delta.X : e.Delta.Y;
        // The delta is measured in days and scaled by the day width. For example, a 0.25 delta at
        // a 140 DIP day moves the window 35 DIP.
        SetWeekScroll(_weekScrollX - dx * dayW, false);
        SyncWeekSelectionToViewport(vm);
    }

    private Control[] TimelineParts =>
        [TimelinePartHeader, TimelinePartAllDay, TimelinePartGrid, TimelinePartEvents];

    /// <summary>
    /// Day width in DEVICE-pixel grid, expressed in DIP. Day width is the
    /// viewport share times an integer count, which at a fractional DPI is
    /// almost never whole device pixels — each day's background would then
    /// rasterize with its own partial coverage and alternating days would
    /// read slightly different. Quantizing the total to device pixels keeps
    /// every day, grid line, and event on one consistent grid.
    /// </summary>
    private double WeekDayWidth(CalendarViewModel vm)
    {
        var viewport = TimelineBody.Bounds.Width - CalendarMetrics.GutterWidth;
        if (viewport <= 0)
            return 0;
        // Day scope shows one day per viewport and week scope shows seven. TimelineDayCount can
        // still be larger, because the canvas holds the whole window.
        var raw = viewport / (vm.IsDayScope ? 1 : 7);
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        if (scale <= 0) scale = 1;
        // For example, a viewport of 1000 DIP at 1.5× gives 142.857 DIP raw, or 214.29 device px.
        // This rounds to 214 px, which is 142.667 DIP.
        return Math.Round(raw * scale) / scale;
    }

    /// <summary>Sizes timeline parts to the whole window and recenters the
    /// viewport on the selected day, clamping to the edges.</summary>
    private void UpdateWeekCanvas(bool recenter = true, bool animate = false)
    {
        if (DataContext is not CalendarViewModel vm || !vm.IsTimelineScope)
            return;
        var dayW = WeekDayWidth(vm);
        var count = vm.TimelineDayCount;
        // A zero count or width would size every part to the gutter alone and clamp the scroll to
        // 0. Skipping keeps the previous layout instead.
        if (dayW <= 0 || count <= 0)
            return;

        var canvasW = CalendarMetrics.GutterWidth + count * dayW;
        // Headers carry no gutter, so they span exactly the days, not the gutter.
        TimelinePartHeader.Width = count * dayW;
        TimelinePartAllDay.Width = canvasW;
        TimelinePartGrid.Width = canvasW;
        TimelinePartEvents.Width = canvasW;
        RenderTimelineEvents();

        // A negative selected index means no day in the window is selected. Recentering would then
        // have no target, so only the clamp is reapplied.
        if (recenter && vm.TimelineSelectedIndex >= 0)
            SetWeekScroll(CenterOffsetFor(vm, dayW, vm.TimelineSelectedIndex), animate);
        else
            // Width change only (resize): keep the offset, clamped to the new bounds.
            SetWeekScroll(_weekScrollX, false);
    }

    /// <summary>The scroll offset that puts <paramref name="index"/>'s day
    /// column at the viewport's centre.</summary>
    private double CenterOffsetFor(CalendarViewModel vm, double dayW, int index) =>
        CalendarMetrics.GutterWidth + (index + 0.5) * dayW - TimelineBody.Bounds.Width * 0.5;

    /// <summary>Clamps to the window's full day range.</summary>
    private double ClampWeekScroll(double x, CalendarViewModel vm, double dayW)
    {
        var maxScroll = CalendarMetrics.GutterWidth
                        + vm.TimelineDayCount * dayW
                        - TimelineBody.Bounds.Width;
        // The Math.Max stops a canvas narrower than the viewport from producing an upper bound
        // below zero, which Math.Clamp would reject by throwing.
        return Math.Clamp(x, 0, Math.Max(0, maxScroll));
    }

    /// <summary>
    /// Moves the window. animate=true glides to the target on a dedicated
    /// frame loop — no Transitions instance, so start and end share identical
    /// interpolation. Instant snaps and interrupts any glide.
    /// </summary>
    private void SetWeekScroll(double x, bool animate)
    {
        if (DataContext is not CalendarViewModel vm)
            return;
        // The target is clamped before either branch runs, so a glide never eases toward an offset
        // the instant path would refuse.
        x = ClampWeekScroll(x, vm, WeekDayWidth(vm));

        if (animate)
        {
            // A new glide starts from the current, possibly mid-glide, offset rather than the old
            // start. This way a retarget does not jump.
            _weekFromX = _weekScrollX; // continue from wherever we are now
            _weekTargetX = x;
            // Zero marks the start time as unset. The first frame callback records its own
            // timestamp as the start.
            _weekStartTs = TimeSpan.Zero;
            EnsureWeekFrame();
        }
        else
        {
            // Clearing _weekFrame makes any pending callback fail its ReferenceEquals check and
            // stop. This cancels the frame loop without unsubscribing it.
            _weekFrame = null; // cancel any glide in flight
            _weekTargetX = x;
            _weekScrollX = x;
            ApplyWeekScroll();
        }
    }

    /// <summary>Renders the current offset by translating every timeline part
    /// by the same amount, so all four stay pixel-aligned.</summary>
    private void ApplyWeekScroll()
    {
        var t = TranslateX(-_weekScrollX);
        foreach (var part in TimelineParts)
            part.RenderTransform = t;
        UpdateNowLineGeometry();
    }

    /// <summary>One-time loop that eases the scroll offset toward its target.</summary>
    private void EnsureWeekFrame()
    {
        // A loop is already running and will read the updated _weekFromX, _weekTargetX and
        // _weekStartTs. Starting a second loop would double-apply each frame.
        if (_weekFrame is not null)
            return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            // Without a top level no frame can be requested, so the offset jumps straight to the
            // target.
            _weekScrollX = _weekTargetX;
            ApplyWeekScroll();
            return;
        }

        // The callback must refer to itself both to re-request frames and to check whether it is
        // still current. That is why it is declared first and assigned after.
        Action<TimeSpan>? cb = null;
        cb = ts =>
        {
            // Each glide is tied to its own delegate instance. A callback already queued from a
            // cancelled or replaced loop sees a different _weekFrame and ends.
            if (!ReferenceEquals(_weekFrame, cb))
                return; // superseded
            if (_weekStartTs == TimeSpan.Zero)
                _weekStartTs = ts;
            var rawT = (ts - _weekStartTs).TotalSeconds / WeekSlideDuration.TotalSeconds;

            // The final frame writes the exact target rather than an eased value that may be off
            // by a rounding residue.
            if (rawT >= 1)
            {
                _weekScrollX = _weekTargetX;
                _weekFrame = null;
                ApplyWeekScroll();
                return;
            }

            // Math.Max guards against a frame timestamp earlier than the recorded start, which
            // would give a negative progress.
            var e = WeekSlideEasing.Ease(Math.Max(0, rawT));
            _weekScrollX = _weekFromX + (_weekTargetX - _weekFromX) * e;
            ApplyWeekScroll();

            var root = TopLevel.GetTopLevel(this);
            // When the control leaves the visual tree, the loop stops where it is rather than
            // finishing the glide.
            if (root is null)
            {
                _weekFrame = null;
                return;
            }
            root.RequestAnimationFrame(cb);
        };
        _weekFrame = cb;
        top.RequestAnimationFrame(cb);
    }

    /// <summary>Points the selection at the day whose column the viewport's
    /// center now sits over. Guarded so the resulting width-change re-center
    /// can't reverse the very scroll that triggered it.</summary>
    private void SyncWeekSelectionToViewport(CalendarViewModel vm)
    {
        if (!vm.IsWeekScope)
            return;
        var dayW = WeekDayWidth(vm);
        if (dayW <= 0) return;
        var centerX = _weekScrollX + TimelineBody.Bounds.Width * 0.5;
        // Floor, not truncation, so that a centre inside the gutter gives a negative index and is
        // skipped rather than read as day 0.
        var idx = (int)Math.Floor((centerX - CalendarMetrics.GutterWidth) / dayW);
        if (idx < 0 || idx >= vm.TimelineDayCount)
            return;
        // SelectTimelineDayByIndex can trigger a width-change recenter. This flag lets that path
        // tell it was caused by scrolling and skip it, which would otherwise snap back the glide
        // in progress.
        _weekScrollDriven = true;
        try { vm.SelectTimelineDayByIndex(idx); }
        finally { _weekScrollDriven = false; }
    }

    private void OnMonthGridMouseDown(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm)
            return;
        var point = e.GetCurrentPoint(MonthBody);
        if (!point.Properties.IsLeftButtonPressed)
            return;
        // The click count is stored on press because the release handler resets drag state before
        // deciding whether this was a double click.
        _monthDownClickCount = e.ClickCount;

        var pos = e.GetPosition(MonthBody);
        _monthDragStartPoint = pos;
        var index = MonthCellIndexAt(pos, vm);
        if (index < 0)
        {
            _monthDrag = MonthDragKind.None;
            return;
        }

        // Hit test first — so a click on an event body starts PendingEvent
        // even when the click also falls into a date cell.
        if (FindMonthEvent(e, out var itemId, out _, out var rightEdgeHit))
        {
            _monthDragItemId = itemId;
            _monthDragStartIndex = index;
            _monthDragResizeZone = rightEdgeHit;
            _monthDrag = MonthDragKind.PendingEvent;
            CaptureMonth(e);
            return;
        }

        // Only the anchor date's cell starts a drag create / quick create.
        var cellDate = index < vm.MonthDates.Count ? vm.MonthDates[index] : (DateOnly?)null;
        // A press on any other date cell starts nothing.
        if (cellDate is { } d && d == vm.AnchorDate)
        {
            _monthDragStartIndex = index;
            _monthDrag = MonthDragKind.PendingCreate;
            CaptureMonth(e);
            return;
        }

        _monthDrag = MonthDragKind.None;
    }

    private void CaptureMonth(PointerPressedEventArgs e)
    {
        _monthPointer = e.Pointer;
        e.Pointer.Capture(MonthBody);
    }

    private void OnMonthGridMouseMove(object? sender, PointerEventArgs e)
    {
        if (_monthDrag == MonthDragKind.None || DataContext is not CalendarViewModel vm)
            return;

        var pos = e.GetPosition(MonthBody);

        // Promote a pending press → real drag once threshold is crossed.
        if (_monthDrag is MonthDragKind.PendingCreate or MonthDragKind.PendingEvent)
        {
            // The threshold is 5 DIP on each axis. A smaller jitter still counts as a click and is
            // handled by the Pending branches on release.
            if (Math.Abs(pos.X - _monthDragStartPoint.X) < MonthDragThreshold
                && Math.Abs(pos.Y - _monthDragStartPoint.Y) < MonthDragThreshold)
                return;
            switch (_monthDrag)
            {
                case MonthDragKind.PendingCreate:
                    _monthDrag = MonthDragKind.Creating;
                    break;
                case MonthDragKind.PendingEvent when _monthDragItemId is { } pendingId:
                    _monthDrag = _monthDragResizeZone ? MonthDragKind.Resizing : MonthDragKind.Moving;
                    if (_monthDrag == MonthDragKind.Resizing)
                        _monthDragResizeStartIndex = vm.MonthResizeStartIndexOf(pendingId, _monthDragStartIndex);
                    break;
            }
        }

        var current = MonthCellIndexAt(pos, vm);
        // Moves outside the grid keep the last highlight instead of clearing it.
        if (current < 0)
            return;

        switch (_monthDrag)
        {
            case MonthDragKind.Creating:
                vm.SetMonthHighlight(_monthDragStartIndex, current);
                break;
            case MonthDragKind.Moving when _monthDragItemId is { } moveId:
            {
                var end = vm.MonthMoveEndIndexOf(moveId, current);
                vm.SetMonthHighlight(current, end);
                break;
            }
            case MonthDragKind.Resizing:
                vm.SetMonthHighlight(_monthDragResizeStartIndex, current);
                break;
        }
    }

    private async void OnMonthGridMouseUp(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        if (DataContext is not CalendarViewModel vm)
        {
            ResetMonthDrag(null);
            return;
        }

        // State is copied and cleared before any await. A new press arriving during the async call
        // then starts clean, and the capture and highlight are already released.
        var snapshot = _monthDrag;
        var itemId = _monthDragItemId;
        var startIndex = _monthDragStartIndex;
        var clickCount = _monthDownClickCount;
        var releaseIndex = MonthCellIndexAt(e.GetPosition(MonthBody), vm);
        ResetMonthDrag(vm);

        switch (snapshot)
        {
            case MonthDragKind.Moving:
                if (itemId is not null && releaseIndex >= 0)
                    await vm.MonthMoveItemAsync(itemId, startIndex, releaseIndex);
                break;
            case MonthDragKind.Resizing:
                if (itemId is not null && releaseIndex >= 0)
                    await vm.MonthResizeItemAsync(itemId, releaseIndex);
                break;
            case MonthDragKind.Creating:
                if (releaseIndex >= 0)
                    await vm.MonthCreateMultiDayAsync(startIndex, releaseIndex);
                break;
            case MonthDragKind.PendingCreate:
                // A press with no movement on the anchor cell creates a quick event for that one
                // date.
                if (startIndex >= 0 && startIndex < vm.MonthDates.Count)
                    await vm.MonthQuickCreateAsync(vm.MonthDates[startIndex]);
                break;
            case MonthDragKind.PendingEvent:
                if (itemId is not null)
                {
                    vm.SelectItem(itemId);
                    if (clickCount >= 2)
                        OpenEditorForItem(itemId);
                }
                break;
        }
    }

    private void ResetMonthDrag(CalendarViewModel? vm)
    {
        _monthDrag = MonthDragKind.None;
        _monthDragItemId = null;
        _monthDragResizeZone = false;
        _monthPointer?.Capture(null);
        _monthPointer = null;
        vm?.ClearMonthHighlight();
    }

    private int MonthCellIndexAt(Point p, CalendarViewModel vm)
    {
        var width = MonthBody.Bounds.Width;
        var height = MonthBody.Bounds.Height;
        if (width <= 0 || height <= 0)
            return -1;
        // The grid is treated as a fixed 7×6 layout. Positions outside it, including negative ones
        // while the pointer is captured, give -1.
        var col = (int)(p.X / (width / 7));
        var row = (int)(p.Y / (height / 6));
        if (col < 0 || col > 6 || row < 0 || row > 5)
            return -1;
        // An index past the cached dates lies outside the rendered grid.
        var idx = row * 7 + col;
        if (idx >= vm.MonthDates.Count)
            return -1;
        return idx;
    }

    /// <summary>
    /// Walks the visual parents of the event source to find the month event
    /// under the pointer: either a single-day badge (EventBadgeViewModel) or a
    /// week-strip span (MonthSpanViewModel, <paramref name="isSpan"/> true).
    /// <paramref name="rightEdgeHit"/> is true when the pointer is within
    /// <see cref="MonthResizeEdgeWidth"/> of the hit control's right edge.
    /// </summary>
    private static bool FindMonthEvent(PointerEventArgs e, [NotNullWhen(true)] out string? itemId, out bool isSpan, out bool rightEdgeHit)
    {
        itemId = null;
        isSpan = false;
        rightEdgeHit = false;
        var src = e.Source as Visual;
        while (src is not null)
        {
            if (src is Control c)
            {
                string? hit = null;
                if (c.DataContext is EventBadgeViewModel badge)
                {
                    hit = badge.ItemId;
                    isSpan = false;
                }
                else if (c.DataContext is Lanrera.Windows.Calendar.RemindItem item)
                {
                    hit = item.Id;
                    isSpan = false;
                }
                else if (c.DataContext is MonthSpanViewModel mvm)
                {
                    hit = mvm.ItemId;
                    isSpan = true;
                }

                if (hit is not null)
                {
                    itemId = hit;
                    var pos = e.GetPosition(c);
                    // The edge check uses the innermost control with an event DataContext, so the
                    // width is that badge's or span's own width.
                    if (c.Bounds.Width - pos.X <= MonthResizeEdgeWidth)
                        rightEdgeHit = true;
                    return true;
                }
            }
            src = (Visual?)src.GetVisualParent();
        }
        return false;
    }

    private void OnTimelineMouseDown(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm)
            return;
        var point = e.GetCurrentPoint(TimelineBody);
        if (!point.Properties.IsLeftButtonPressed || e.Handled)
            return;
        // Presses on a timed event are handled by OnTimedEventMouseDown. Starting a create here as
        // well would begin two drags.
        if ((e.Source as Control)?.DataContext is TimedEventViewModel)
            return;

        var pos = e.GetPosition(TimelineBody);
        if (!TryDayIndex(pos.X, vm.TimelineDayCount, out var day))
            return;

        _drag = DragKind.Creating;
        _dragItemId = null;
        _dragStartDay = _dragEndDay = day;
        _dragStartMinute = _dragEndMinute = SnapMinute(MinuteForY(pos.Y));
        // Start and end are equal at first. The preview starts empty and grows once the pointer
        // moves.
        vm.SetDragPreviewFor(_dragStartDay, _dragEndDay, _dragStartMinute, _dragEndMinute, null);

        CaptureTimeline(e);
        e.Handled = true;
    }

    private void OnTimedEventMouseDown(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm || sender is not Control control || control.DataContext is not TimedEventViewModel vmEvent)
            return;
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            return;

        vm.SelectItem(vmEvent.ItemId);

        var pos = e.GetPosition(control);
        var height = control.Bounds.Height;

        _dragItemId = vmEvent.ItemId;
        _dragStartDay = _dragEndDay = vmEvent.DayIndex;

        // The top or bottom 6 DIP resize that edge. The same band is used by OnTimedEventHoverMove
        // to choose the cursor.
        if (pos.Y < ResizeHandle)
        {
            _drag = DragKind.ResizingStart;
            _dragFixedMinute = vmEvent.EndMinute;
            _dragStartMinute = vmEvent.StartMinute;
            _dragEndMinute = vmEvent.EndMinute;
            Cursor = SizeNsCursor;
        }
        else if (height - pos.Y < ResizeHandle)
        {
            _drag = DragKind.ResizingEnd;
            _dragFixedMinute = vmEvent.StartMinute;
            _dragStartMinute = vmEvent.StartMinute;
            _dragEndMinute = vmEvent.EndMinute;
            Cursor = SizeNsCursor;
        }
        else
        {
            _drag = DragKind.Moving;
            // The duration has a floor of 15 minutes, so a zero-length event still moves as a
            // visible block.
            _dragDurationMinute = Math.Max(15, vmEvent.EndMinute - vmEvent.StartMinute);
            var pointerMinute = SnapMinute(MinuteForY(e.GetPosition(TimelineBody).Y));
            // The grab offset keeps the pointer at the same place inside the event while it moves.
            // Otherwise the event's start would jump to the pointer.
            _dragGrabOffsetMinute = pointerMinute - vmEvent.StartMinute;
            _dragStartMinute = vmEvent.StartMinute;
            // A move can cross midnight. The engine gives the end day and end minute after any
            // overflow into the following day.
            var (overflowDay, overflowMinute) = vm.GetEngine().ComputeMoveOverflow(vmEvent.DayIndex, vmEvent.StartMinute, _dragDurationMinute);
            _dragEndDay = overflowDay;
            _dragEndMinute = overflowMinute;
        }

        vm.SetDragPreviewFor(_dragStartDay, _dragEndDay, _dragStartMinute, _dragEndMinute, _dragItemId);
        CaptureTimeline(e);
        e.Handled = true;
    }

    private void CaptureTimeline(PointerPressedEventArgs e)
    {
        _timelinePointer = e.Pointer;
        e.Pointer.Capture(TimelineBody);
    }

    private void OnTimedEventHoverMove(object? sender, PointerEventArgs e)
    {
        if (_drag != DragKind.None)
            return;
        if (sender is not Control control)
            return;
        var pos = e.GetPosition(control);
        var onEdge = pos.Y < ResizeHandle || control.Bounds.Height - pos.Y < ResizeHandle;
        control.Cursor = onEdge ? SizeNsCursor : SizeAllCursor;
    }

    private void OnTimelineMouseMove(object? sender, PointerEventArgs e)
    {
        if (_drag == DragKind.None || DataContext is not CalendarViewModel vm)
            return;

        var pos = e.GetPosition(TimelineBody);
        // The clamping variant is used so a drag that passes over the gutter or the canvas edges
        // keeps tracking the nearest edge day.
        if (!TryClampDayIndex(pos.X, vm.TimelineDayCount, out var day))
            return;
        var minute = SnapMinute(MinuteForY(pos.Y));

        switch (_drag)
        {
            case DragKind.Creating:
                _dragEndDay = day;
                _dragEndMinute = minute;
                break;
            case DragKind.Moving:
            {
                var rawMinute = minute - _dragGrabOffsetMinute;
                var minuteClamped = Math.Max(0, rawMinute);
                _dragStartDay = day;
                _dragStartMinute = minuteClamped;
                var (overflowDay, overflowMinute) = vm.GetEngine().ComputeMoveOverflow(day, minuteClamped, _dragDurationMinute);
                _dragEndDay = overflowDay;
                _dragEndMinute = overflowMinute;
                break;
            }
            case DragKind.ResizingStart:
                _dragStartDay = _dragEndDay = day;
                // The start may move to at most one snap before the fixed end. For example, with
                // MinuteSnap 15 and an end at 600, the start stays at 585 or earlier.
                _dragStartMinute = Math.Max(0, Math.Min(_dragFixedMinute - CalendarMetrics.MinuteSnap, minute));
                _dragEndMinute = _dragFixedMinute;
                break;
            case DragKind.ResizingEnd:
                _dragStartDay = _dragEndDay = day;
                _dragStartMinute = _dragFixedMinute;
                // The end stays at least one snap after the fixed start and never passes 1440, the
                // end of the day.
                _dragEndMinute = Math.Max(_dragFixedMinute + CalendarMetrics.MinuteSnap, Math.Min(1440, minute));
                break;
        }

        vm.SetDragPreviewFor(_dragStartDay, _dragEndDay, _dragStartMinute, _dragEndMinute, _dragItemId);
    }

    private async void OnTimelineMouseUp(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left-button release ends a timeline drag, as in OnMonthGridMouseUp.
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        if (_drag == DragKind.None || DataContext is not CalendarViewModel vm)
        {
            ResetDrag(DataContext as CalendarViewModel);
            return;
        }

        var snapshot = _drag;
        var itemId = _dragItemId;
        var startDay = _dragStartDay;
        var endDay = _dragEndDay;
        var startMinute = _dragStartMinute;
        var endMinute = _dragEndMinute;
        var durationMinute = _dragDurationMinute;
        ResetDrag(vm);

        switch (snapshot)
        {
            case DragKind.Creating:
                // A drag shorter than one snap on the same day counts as a stray click and creates
                // nothing.
                if (startDay == endDay && Math.Abs(endMinute - startMinute) < CalendarMetrics.MinuteSnap)
                    return;
                int dayAFinal, minuteA, dayBFinal, minuteB;
                // Dragging upward or backward is allowed. The two endpoints are ordered so the
                // range always runs from earlier to later.
                if (endDay > startDay || (endDay == startDay && endMinute >= startMinute))
                {
                    dayAFinal = startDay; minuteA = startMinute; dayBFinal = endDay; minuteB = endMinute;
                }
                else
                {
                    dayAFinal = endDay; minuteA = endMinute; dayBFinal = startDay; minuteB = startMinute;
                }
                var startAt = vm.TimelineDateAt(dayAFinal)?.AddMinutes(minuteA);
                var endAt = vm.TimelineDateAt(dayBFinal)?.AddMinutes(minuteB);
                if (startAt is { } s && endAt is { } end && end > s)
                    await vm.CreateRangeAsync(s, end);
                break;
            case DragKind.Moving when itemId is not null:
            {
                var newStart = vm.TimelineDateAt(startDay)?.AddMinutes(startMinute);
                if (newStart is { } moveStart)
                    await vm.MoveItemAsync(itemId, moveStart, moveStart.AddMinutes(durationMinute));
                break;
            }
            case DragKind.ResizingStart when itemId is not null:
            {
                var newStart = vm.TimelineDateAt(startDay)?.AddMinutes(Math.Min(startMinute, endMinute));
                if (newStart is { } s1)
                    await vm.ResizeStartAsync(itemId, s1);
                break;
            }
            case DragKind.ResizingEnd when itemId is not null:
            {
                var newEnd = vm.TimelineDateAt(startDay)?.AddMinutes(Math.Max(startMinute, endMinute));
                if (newEnd is { } e1)
                    await vm.ResizeEndAsync(itemId, e1);
                break;
            }
        }
    }

    private void ResetDrag(CalendarViewModel? vm)
    {
        _drag = DragKind.None;
        _dragItemId = null;
        Cursor = null;
        _timelinePointer?.Capture(null);
        _timelinePointer = null;
        vm?.ClearDragPreview();
    }

    private bool TryDayIndex(double x, int dayCount, out int day)
    {
        day = 0;
        if (DataContext is not CalendarViewModel vm || dayCount <= 0)
            return false;
        var effective = WeekDayWidth(vm);
        if (effective <= 0)
            return false;
        if (x < CalendarMetrics.GutterWidth)
            return false;
        // _weekScrollX may sit mid-day (pointer-driven slides land at raw
        // translate positions), so day positions need the exact canvas
        // coordinate.
        day = (int)((x + _weekScrollX - CalendarMetrics.GutterWidth) / effective);
        return day >= 0 && day < dayCount;
    }

    /// <summary>
    /// Clamps an x-axis position to a valid day index, tolerating in-gutter
    /// positions (snaps to edge days).  Useful during drag/resize where the
    /// pointer may briefly leave the day area.
    /// </summary>
    private bool TryClampDayIndex(double x, int dayCount, out int day)
    {
        day = 0;
        if (DataContext is not CalendarViewModel vm || dayCount <= 0)
            return false;
        var effective = WeekDayWidth(vm);
        if (effective <= 0)
            return false;
        day = Math.Clamp(
            (int)((x + _weekScrollX - CalendarMetrics.GutterWidth) / effective),
            0, dayCount - 1);
        return true;
    }

    private static int MinuteForY(double y) =>
        Math.Clamp(
            (int)Math.Round(y / CalendarMetrics.HourHeight * 60),
            0,
            1440);

    private static int SnapMinute(int minute) =>
        Math.Clamp(
            (int)Math.Round(minute / (double)CalendarMetrics.MinuteSnap) * CalendarMetrics.MinuteSnap,
            0,
            1440);
}
