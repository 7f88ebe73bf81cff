using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lanrera.Windows.Views.Calendar;
using System;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    // 슬라이딩 토글 녹(ScopeKnob·FilterKnob) 이동 시간.
    private static readonly TimeSpan KnobDuration = TimeSpan.FromMilliseconds(160);

    // 주간 밀어내기(슬라이드) 전환 시간과 이징.
    private static readonly TimeSpan WeekSlideDuration = TimeSpan.FromSeconds(0.18);
    /// <summary>
    /// Cubic-bezier control points (0.42,0)-(0.58,1) give a symmetric ease-in-out, so the week
    /// slide starts and ends slowly.
    /// </summary>
    private static readonly SplineEasing WeekSlideEasing = new SplineEasing(new KeySpline(0.42, 0d, 0.58, 1d));

    // 일정 크기 조절·이동 드래그에서 쓰는 커서.
    private static readonly Cursor SizeNsCursor = new Cursor(StandardCursorType.SizeNorthSouth);
    /// <summary>
    /// Cursors are static, so every CalendarView instance shares these cursor objects.
    /// </summary>
    private static readonly Cursor SizeAllCursor = new Cursor(StandardCursorType.SizeAll);

    // 언로드 시 진행 중인 밀어내기 전환을 모두 정착시킨다.
    private void OnUnloadedSettlePushes(object sender, RoutedEventArgs e)
    {
        // Runs on unload so no slide animation is left mid-way when the view is torn down.
        SettleAllPushes();
    }

    // 크기 변경 시 주간 캔버스·현재 시각 선을 다시 맞추고, 최초 로드 이후에는 토글 녹 위치도 갱신한다.
    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateWeekCanvas(true, false);
        UpdateNowLineGeometry();
        // Knob positions are skipped until the first load completes, so a size change before then
        // leaves the knobs untouched.
        if (!_loadedOnce) return;

        UpdateScopeKnob(animate: false);
        UpdateFilterKnob(animate: false);
    }

    private void OnFilterSwitcherGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_loadedOnce)
        {
            UpdateFilterKnob(animate: false);
        }
    }

    private void OnMonthScopeSizeChanged(object sender, SizeChangedEventArgs e)
    {
        PushMonthCellHeight();
    }

    // 인스펙터 편집 중이면 편집 내용을 저장한다.
    private void SaveInspectorEditIfEditing()
    {
        if (DataContext is CalendarViewModel viewModel && viewModel.IsInspectorEditing)
        {
            // The save is handed to GuardAsync under the label "일정 저장" and not awaited, so this
            // method returns before the save finishes.
            viewModel.GuardAsync("일정 저장", viewModel.SaveInspectorEditAsync);
        }
    }
}
