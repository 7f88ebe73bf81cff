/*
 * Lays out calendar children from the data on each child's DataContext. Event panels use the panel
 * width minus CalendarMetrics.GutterWidth and split it into day columns. The month panels instead
 * split the full size into a 7×6 cell grid. Measure mostly reports the available size,
 * substituting a fallback or 0 when a dimension is infinite. Arrange computes each child's Rect
 * from the view model's day, column, top, height, cell or slot values. In most panels, a child
 * with an unexpected DataContext is arranged into an empty rect.
 */
using Avalonia;
using Avalonia.Controls;
using Lanrera.Windows.Views.Calendar;
using System;

namespace Lanrera.Avalonia.Views.Calendar;

/// <summary>
/// 캘린더 뷰용 배치 패널들. 모두 `DataContext` 를 안전하게 캐스팅하고(미지원 타입/null → 빈 영역에 배치),
/// 좌표 계산에 필요한 값은 ViewModel 쪽이 이미 계산해 둔다.
/// 시간 일정 타임라인 — 날짜 열과 겹침 열 기준으로 배치한다.
///</summary>
public sealed class TimelinePanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite height, as under an unbounded vertical scroll, falls back to one full day's
        // height; an infinite width falls back to 0.
        double height = double.IsInfinity(availableSize.Height) ? CalendarMetrics.DayHeight : availableSize.Height;
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        double area = Math.Max(0, width - CalendarMetrics.GutterWidth);

        foreach (Control child in Children)
        {
            if (child.DataContext is TimedEventViewModel item)
            {
                // Math.Max(1, …) keeps a zero or negative DayCount or ColumnCount from dividing by
                // zero. The same formula as arrange keeps the measured and arranged widths equal.
                double dayWidth = area / Math.Max(1, item.DayCount);
                double columnWidth = dayWidth / Math.Max(1, item.ColumnCount);
                child.Measure(new Size(Math.Max(18, columnWidth - 4), Math.Max(0, item.Height)));
            }
            else child.Measure(default);
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double gutter = CalendarMetrics.GutterWidth;
        double area = Math.Max(0, finalSize.Width - gutter);

        foreach (Control child in Children)
        {
            // Arranging into default gives a zero-size rect at the origin, so the child takes no
            // space and is not visible.
            if (child.DataContext is not TimedEventViewModel item) { child.Arrange(default); continue; }
            double dayWidth = area / Math.Max(1, item.DayCount);
            double columnWidth = dayWidth / Math.Max(1, item.ColumnCount);
            // Example: area 700, DayCount 7 → dayWidth 100; ColumnCount 2 → columnWidth 50;
            // DayIndex 3, Column 1 → left = gutter + 300 + 50 + 2, and width = 46 from the next
            // line.
            double left = gutter + item.DayIndex * dayWidth + item.Column * columnWidth + 2;
            // Subtracting 4 leaves a 2pt gap on each side; narrow columns are floored at 18, so
            // with many overlapping columns, adjacent events can overlap.
            double width = Math.Max(18, columnWidth - 4);

            child.Arrange(new Rect(left, item.Top, width, item.Height));
        }

        return finalSize;
    }
}

/// <summary>
/// 드래그 미리보기 캔버스 — 일정 드래그 시 옮겨갈 위치에 그리는 가이드.
/// </summary>
public sealed class DragPreviewPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // With an unbounded height, the preview canvas claims 24 hour rows.
        double height = double.IsInfinity(availableSize.Height) ? CalendarMetrics.HourHeight * 24 : availableSize.Height;

        foreach (Control child in Children)
        {
            child.Measure(Size.Infinity);
        }

        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double gutter = CalendarMetrics.GutterWidth;
        double area = Math.Max(0, finalSize.Width - gutter);

        foreach (Control child in Children)
        {
            if (child.DataContext is not DragPreviewViewModel preview) { child.Arrange(default); continue; }
            // Unlike the timeline, the preview ignores overlap columns and takes the whole day
            // column, inset by 2 on each side.
            double columnWidth = area / Math.Max(1, preview.DayCount);
            double left = gutter + preview.DayIndex * columnWidth + 2;
            double width = Math.Max(18, columnWidth - 4);

            child.Arrange(new Rect(left, preview.Top, width, preview.Height));
        }

        return finalSize;
    }
}

/// <summary>
/// 종일 줄 캔버스 — 날짜 열 단위로 배치한다.
/// 넘침 표시가 있는 항목은 행 높이에 넘침 줄 높이를 더한다.
/// </summary>
public sealed class AllDayPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        double area = Math.Max(0, width - CalendarMetrics.GutterWidth);

        foreach (Control child in Children)
        {
            if (child.DataContext is AllDayEventViewModel item)
            {
                double dayWidth = area / Math.Max(1, item.DayCount);
                // Items flagged with overflow get an extra overflow line added to their row
                // height, here and in arrange alike.
                double rowHeight = item.HasOverflow ? item.RowHeight + CalendarMetrics.AllDayOverflowRowHeight : item.RowHeight;
                child.Measure(new Size(Math.Max(16, dayWidth - 6), Math.Max(0, rowHeight)));
            }
            else child.Measure(default);
        }

        return new Size(width, double.IsInfinity(availableSize.Height) ? CalendarMetrics.AllDayMinHeight : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double gutter = CalendarMetrics.GutterWidth;
        double area = Math.Max(0, finalSize.Width - gutter);

        foreach (Control child in Children)
        {
            if (child.DataContext is not AllDayEventViewModel item) { child.Arrange(default); continue; }
            double dayWidth = area / Math.Max(1, item.DayCount);
            // Inset 3 on each side. For example, dayWidth 100 gives left = gutter + DayIndex*100 +
            // 3 and width 94, floored at 16.
            double left = gutter + item.DayIndex * dayWidth + 3;
            double width = Math.Max(16, dayWidth - 6);
            double rowHeight = item.HasOverflow ? item.RowHeight + CalendarMetrics.AllDayOverflowRowHeight : item.RowHeight;

            child.Arrange(new Rect(left, item.Top, width, rowHeight));
        }

        return finalSize;
    }
}

/// <summary>
/// 월 그리드 강조 — `int` DataContext 를 7×6 그리드의 셀 인덱스로 보고 그 셀에 배치한다.
/// </summary>
public sealed class MonthHighlightPanel : Panel
{
    private const int GridCols = 7;
    private const int GridRows = 6;

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (Control child in Children)
        {
            child.Measure(Size.Infinity);
        }

        // Reports 0 for an infinite dimension instead of guessing, so this panel relies on a
        // parent that gives it a finite size.
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                        double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double cellW = finalSize.Width / GridCols;
        double cellH = finalSize.Height / GridRows;

        foreach (Control child in Children)
        {
            // The pattern only matches a boxed int. Indexes outside 0–41 and any other type get an
            // empty rect.
            if (child.DataContext is not int index || index < 0 || index >= GridRows * GridCols)
            {
                child.Arrange(default);
                continue;
            }

            // Example: index 15 → row 2, col 1, so the child fills the cell at (cellW, 2*cellH).
            int row = index / GridCols;
            int col = index % GridCols;
            child.Arrange(new Rect(col * cellW, row * cellH, cellW, cellH));
        }

        return finalSize;
    }
}

/// <summary>
/// 월 그리드 일정 칩 — 칩을 (높이 + 간격)씩 세로로 쌓고, 높이를 넘는 칩은 그리지 않는다.
/// 다일 띠는 <see cref="MonthSpanPanel"/> 가 맡는다.
/// </summary>
public sealed class MonthBadgePanel : Panel
{
    private const double BadgeHeight = 24;
    private const double BadgeSpacing = 5;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        foreach (Control child in Children)
        {
            child.Measure(new Size(width, BadgeHeight));
        }

        int childCount = Children.Count;
        // Example: 3 chips → 3*24 + 2*5 = 82. No trailing spacing is added after the last chip.
        double contentHeight = childCount == 0 ? 0 : (childCount * BadgeHeight) + ((childCount - 1) * BadgeSpacing);
        // The desired height is capped at the finite available height, so arrange can receive less
        // than the full stack.
        double height = double.IsInfinity(availableSize.Height) ? contentHeight : Math.Min(contentHeight, Math.Max(0, availableSize.Height));
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (int index = 0; index < Children.Count; index++)
        {
            double y = index * (BadgeHeight + BadgeSpacing);
            // Each chip starts 29pt below the previous one. The 0.5 tolerance absorbs fractional
            // layout sizes. For example, with a final height of 80, the third chip (y 58, bottom
            // 82) is hidden.
            if (y + BadgeHeight > finalSize.Height + 0.5)
            {
                // 높이를 넘는 칩은 그리지 않는다.
                Children[index].Arrange(default);
                continue;
            }

            // 부모 너비를 그대로 쓴다.
            Children[index].Arrange(new Rect(0, y, Math.Max(0, finalSize.Width), BadgeHeight));
        }

        return finalSize;
    }
}

/// <summary>
/// 월 그리드 다일(여러 날짜) 일정의 가로 띠.
/// 행 원점 + 48pt + Slot*(24pt 높이 + 5pt 간격)에, 너비 ColSpan*셀 - 16(좌우 8pt 여백)으로 놓인다.
/// </summary>
public sealed class MonthSpanPanel : Panel
{
    private const int GridCols = 7;
    private const int GridRows = 6;
    private const double SpanTopInset = 48;
    private const double SpanBadgeHeight = 24;
    private const double SpanBadgeSpacing = 5;
    private const double CellHPad = 8;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        double cellW = width / GridCols;
        foreach (Control child in Children)
        {
            // Children without a MonthSpanViewModel are measured at zero width.
            double childWidth = child.DataContext is MonthSpanViewModel span ? Math.Max(0, (span.ColSpan * cellW) - (CellHPad * 2)) : 0;
            child.Measure(new Size(childWidth, SpanBadgeHeight));
        }

        return new Size(width, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double cellW = finalSize.Width / GridCols;
        double cellH = finalSize.Height / GridRows;
        foreach (Control child in Children)
        {
            if (child.DataContext is not MonthSpanViewModel span)
            {
                child.Arrange(default);
                continue;
            }

            double cellTop = span.Row * cellH;
            double x = (span.StartCol * cellW) + CellHPad;
            double childWidth = Math.Max(0, (span.ColSpan * cellW) - (CellHPad * 2));
            // Example: final width 700 → cellW 100; StartCol 2, ColSpan 3 → x 208, width 284; Slot
            // 1 → y = Row*cellH + 48 + 5 + 24 = Row*cellH + 77.
            double y = cellTop + SpanTopInset + (span.Slot * SpanBadgeSpacing) + (span.Slot * SpanBadgeHeight);
            child.Arrange(new Rect(x, y, childWidth, SpanBadgeHeight));
        }

        return finalSize;
    }
}

/// <summary>
/// 시간축 수평선 캔버스 — 각 시간 행의 Top 위치에 배치.
/// </summary>
public sealed class HourLinePanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double availableWidth = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;

        foreach (Control child in Children)
        {
            // Each line is measured at the full width and one hour tall.
            child.Measure(new Size(availableWidth, CalendarMetrics.HourHeight));
        }

        double height = double.IsInfinity(availableSize.Height) ? CalendarMetrics.DayHeight : availableSize.Height;
        return new Size(availableWidth, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control child in Children)
        {
            if (child.DataContext is not HourLabelViewModel label) { child.Arrange(default); continue; }

            // No gutter offset is applied, so each hour row spans the whole width starting at x 0,
            // placed at the label's precomputed Top.
            child.Arrange(new Rect(0, label.Top, finalSize.Width, CalendarMetrics.HourHeight));
        }

        return finalSize;
    }
}
