/*
 * Registers the calendar page's brushes, value converters and event-badge template in the
 * control's resource dictionary under string keys, and passes inspector save and cancel actions to
 * the view model through its GuardAsync wrapper. Also declares a holder for the state of a push
 * transition: host, live parts, ghost image, position, velocity and frame timing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Lanrera.Avalonia.Converters;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// Only the first four members are required, so every initializer must set them; the numeric
    /// fields start at zero, and Frame and Trash start null.
    /// </summary>
    private sealed class PushStage
    {
        public required Control Host;
        public required Control[] LiveParts;
        public required Image Ghost;
        public required bool Horizontal;
        public double Inset;
        public double Pos;
        public double Vel;
        public double EnterSign;
        public double Size;
        public Action<TimeSpan>? Frame;
        public TimeSpan LastTs;
        public long LastFrameMs;
        public IDisposable? Trash;
    }

    private async void SaveInspectorEditAsync()
    {
        // Nothing happens unless DataContext is a CalendarViewModel; the label goes to GuardAsync
        // together with the method it wraps.
        if (DataContext is CalendarViewModel body)
            await body.GuardAsync("일정 저장", body.SaveInspectorEditAsync);
    }

    private async void CancelInspectorEditAsync()
    {
        if (DataContext is CalendarViewModel body)
            await body.GuardAsync("일정 편집 취소", body.CancelInspectorEditAsync);
    }

    private void AddPageResources()
    {
        // The start and end points are relative, so each gradient runs from the bottom-left to the
        // top-right corner of whatever it paints.
        Resources["WeekAccentGradient"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0xFFAD66F2), 0),
                new GradientStop(Color.FromUInt32(0xFF7333CC), 1),
            },
        };
        Resources["MonthAccentGradient"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0xFFB873FA), 0),
                new GradientStop(Color.FromUInt32(0xFF8040D9), 1),
            },
        };
        Resources["ArgbBrushConv"] = new ArgbBrushConverter();
        Resources["ArgbGradientConverter"] = new ArgbGradientConverter();
        Resources["ArgbShadowConverter"] = new ArgbShadowConverter();
        Resources["IntNotZeroConverter"] = new IntNotZeroConverter();
        // The lambda ignores its second argument and builds the control for each
        // EventBadgeViewModel with BuildEventBadge.
        Resources["EventBadgeTemplate"] = new FuncDataTemplate<EventBadgeViewModel>(
            (badge, _) => BuildEventBadge(badge));
    }
}
