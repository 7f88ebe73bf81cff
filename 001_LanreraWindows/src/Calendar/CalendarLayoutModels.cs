/*
 * Data shapes for a calendar view: day cells, multi-day items split into segments with row,
 * columns and slot, timed items that share columns, and all-day rows with overflow counts.
 */
namespace Lanrera.Windows.Calendar;

public sealed record CalendarDayCell(
    DateOnly Day,
    bool InCurrentMonth,
    bool IsToday,
    bool IsWeekend,
    IReadOnlyList<RemindItem> Events);

public sealed record MonthSpanSegment(
    string ItemId,
    RemindItem Item,
    int Row,
    int StartCol,
    int EndCol,
    int Slot,
    bool IsFirstSegment);

public sealed class MonthSpanLayout
{
    /// <summary>
    /// The first dimension is the row and the second the column, as SlotCountAt checks them.
    /// </summary>
    private readonly int[,] _slotCounts;
    public IReadOnlyList<MonthSpanSegment> Segments { get; }
    public IReadOnlySet<string> MultiDayItemIds { get; }
    public MonthSpanLayout(IReadOnlyList<MonthSpanSegment> segments, IReadOnlySet<string> ids, int[,] slotCounts)
    { Segments = segments; MultiDayItemIds = ids; _slotCounts = slotCounts; }
    /// <summary>
    /// A row or column outside the grid, negatives included, yields 0 instead of throwing; with a 6
    /// by 7 grid, SlotCountAt(6, 0) returns 0.
    /// </summary>
    public int SlotCountAt(int row, int col) =>
        row < 0 || row >= _slotCounts.GetLength(0) || col < 0 || col >= _slotCounts.GetLength(1) ? 0 : _slotCounts[row, col];
}

public sealed record TimedLayout(
    RemindItem Item,
    int DayIndex,
    int StartMinute,
    int EndMinute,
    int Column,
    int ColumnCount);

public sealed record AllDayLayout(
    RemindItem Item,
    int DayIndex,
    int RowIndex,
    int OverflowCount);
