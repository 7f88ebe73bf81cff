using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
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
