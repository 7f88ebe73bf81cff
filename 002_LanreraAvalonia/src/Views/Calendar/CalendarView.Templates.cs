using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    /// <summary>타임라인 선택 날이 바뀌면 캔버스를 다시 잰다 — 스크롤이 고른 날이면 다시 가운데로 옮기지 않는다.</summary>
    private void OnTimelineSelectionChanged(bool scrollDriven)
    {
        UpdateWeekCanvas(recenter: !scrollDriven, animate: !scrollDriven);
        UpdateNowLineGeometry();
    }

    private static readonly TimelineEventPalette TimedPalette =
        new(0x33855EF7, 0x66855EF7, 0xFF855EF7, 0xFF5B3FD1, 0xFF1F1F24, 0xFF5C5C66);

    /// <summary>
    /// 타임라인(주)의 날짜 머리, 종일 띠와 시간 일정 타일을 뷰 모델의 배치대로 다시 그린다 —
    /// 캔버스 좌표는 거터 뒤 날짜 열(dayIndex × 열 폭), 세로는 시간당 <see cref="CalendarEngine.HourHeight"/>.
    /// </summary>
    private void RenderTimelineEvents()
    {
        if (DataContext is not CalendarViewModel vm || !vm.IsTimelineScope) return;
        var dayW = WeekDayWidth(vm);
        if (dayW <= 0) return;
        TimelineHeaderDays.Children.Clear();
        for (var i = 0; i < vm.TimelineDayCount; i++)
        {
            if (vm.TimelineDateAt(i) is not { } date) continue;
            var head = new TextBlock { Text = date.ToString("ddd d", InsightLocalizer.Culture), FontSize = 11, Width = dayW, TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(head, i * dayW);
            Canvas.SetTop(head, 10);
            TimelineHeaderDays.Children.Add(head);
        }
        TimelineAllDayEvents.Children.Clear();
        foreach (var a in vm.AllDayLayouts)
        {
            var chip = new Border
            {
                Width = Math.Max(0, dayW - 4), Height = CalendarEngine.AllDayRowHeight, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromUInt32(TimedPalette.Fill)), Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock { Text = a.Item.Title, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                DataContext = a.Item,
            };
            chip.Tapped += (_, _) => vm.SelectItem(a.Item.Id);
            chip.DoubleTapped += (_, _) => OpenEditorForItem(a.Item.Id);
            Canvas.SetLeft(chip, CalendarMetrics.GutterWidth + a.DayIndex * dayW + 2);
            Canvas.SetTop(chip, CalendarEngine.AllDayVerticalInset + a.RowIndex * (CalendarEngine.AllDayRowHeight + CalendarEngine.AllDayRowSpacing));
            TimelineAllDayEvents.Children.Add(chip);
        }
        TimelinePartEvents.Children.Clear();
        foreach (var t in vm.TimedLayouts)
        {
            var (start, end) = vm.GetEngine().EventTiming(t.Item);
            var tileVm = new TimedEventViewModel(t.Item, t.DayIndex, 1, t.StartMinute, t.EndMinute, t.Column, t.ColumnCount,
                t.Item.Title ?? "", $"{start:HH:mm}–{end:HH:mm}", TimedPalette, vm.SelectedItem?.Id == t.Item.Id);
            var colW = dayW / t.ColumnCount;
            var tile = new Border
            {
                DataContext = tileVm, Width = Math.Max(0, colW - 3), Height = tileVm.Height, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromUInt32(tileVm.Fill)),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(tileVm.Border)), BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 3, 5, 3),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = tileVm.Title, FontSize = 11, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = tileVm.TimeText, FontSize = 9, IsVisible = tileVm.SupportsSecondaryLine },
                    },
                },
            };
            tile.PointerPressed += OnTimedEventMouseDown;
            tile.PointerMoved += OnTimedEventHoverMove;
            tile.DoubleTapped += (_, _) => OpenEditorForItem(t.Item.Id);
            Canvas.SetLeft(tile, CalendarMetrics.GutterWidth + t.DayIndex * dayW + t.Column * colW + 1);
            Canvas.SetTop(tile, tileVm.Top);
            TimelinePartEvents.Children.Add(tile);
        }
    }

    /// <summary>월 격자 칸의 일정 배지 한 개: 색 띠 위에 제목과 시각.</summary>
    private Control BuildEventBadge(EventBadgeViewModel badge)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(new TextBlock
        {
            Text = badge.TimeText,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromUInt32(badge.TimeTextArgb)),
            IsVisible = !string.IsNullOrEmpty(badge.TimeText),
        });
        row.Children.Add(new TextBlock
        {
            Text = badge.Title,
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.FromUInt32(badge.TitleText)),
        });
        return new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(badge.Background)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(badge.Border)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0, 4, 0),
            Height = 18,
            Child = row,
        };
    }

    /// <summary>안내 목록 한 줄: 키와 설명.</summary>
    private Control BuildGuideRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 2, 0, 2) };
        var keys = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 12, 0) };
        keys.Bind(TextBlock.TextProperty, new Binding(nameof(CalendarGuideRow.Keys)));
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding(nameof(CalendarGuideRow.Description)));
        Grid.SetColumn(description, 1);
        grid.Children.Add(keys);
        grid.Children.Add(description);
        return grid;
    }
}
