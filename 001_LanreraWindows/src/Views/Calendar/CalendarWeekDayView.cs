/*
 * Immutable view models for a calendar's month grid (day cells, event badges, multi-day spans) and
 * its week or day timeline (day columns, hour labels, timed events, drag preview). The timeline
 * types all place items vertically with the same scale of 56 units per hour, so an event block and
 * a drag preview with equal minutes land at the same Top and Height. TimedEventViewModel is the
 * only type here that changes after construction: its selection flag raises change notifications
 * so that its colours update. Colours are carried as packed uint values, and RemindItem supplies
 * the identity exposed as ItemId.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
namespace Lanrera.Windows.Views.Calendar
{
    /// <summary>
    /// One cell of the month grid, holding flags already computed by the caller (current month,
    /// today, weekend, selected, past), the visible badges and a label for overflow; nothing here
    /// derives those flags from Day.
    /// </summary>
    public sealed class MonthCellViewModel
    {
        public DateOnly Day { get; }
        public bool InCurrentMonth { get; }
        public bool IsToday { get; }
        public bool IsWeekend { get; }
        public string DayLabel { get; }
        public int SpanSlotCount { get; }
        public IReadOnlyList<EventBadgeViewModel> Badges { get; }
        public string MoreLabel { get; }
        /// <summary>
        /// Vertical space reserved above the badges for multi-day span bars, at 29 units per slot;
        /// for example, 2 slots reserve 58 units and 0 slots reserve nothing.
        /// </summary>
        public double SpanReservedHeight => SpanSlotCount * 29;
        public bool IsSelected { get; }        // 日期選取
        public bool IsPast { get; }            // 過去日

        public MonthCellViewModel(DateOnly day, bool inCurrentMonth, bool isToday, bool isWeekend,
                                  string dayLabel, int spanSlotCount,
                                  IReadOnlyList<EventBadgeViewModel> badges, string moreLabel,
                                  bool isSelected = false, bool isPast = false)
        {
            Day = day; InCurrentMonth = inCurrentMonth; IsToday = isToday; IsWeekend = isWeekend;
            DayLabel = dayLabel; SpanSlotCount = spanSlotCount; Badges = badges;
            MoreLabel = moreLabel; IsSelected = isSelected; IsPast = isPast;
        }
    }

    public sealed class EventBadgeViewModel
    {
        public RemindItem Item { get; }
        public string ItemId => Item.Id;
        public string Title { get; }
        public string TimeText { get; }
        public uint Background { get; }
        public uint Border { get; }
        public uint TitleText { get; }
        public uint TimeTextArgb { get; }

        public EventBadgeViewModel(
            RemindItem item,
            string title,
            string timeText,
            uint background,
            uint border,
            uint titleText,
            uint timeTextBrush)
        {
            Item = item;
            Title = title;
            TimeText = timeText;
            Background = background;
            Border = border;
            TitleText = titleText;
            TimeTextArgb = timeTextBrush;
        }
    }

    /// <summary>
    /// A multi-day event bar within one row of the month grid, placed from StartCol to EndCol
    /// inclusive and stacked by Slot, which lines up with the cell's SpanSlotCount reservation.
    /// </summary>
    public sealed class MonthSpanViewModel
    {
        public RemindItem Item { get; }
        public string ItemId => Item.Id;
        public int Row { get; }
        public int StartCol { get; }
        public int EndCol { get; }
        /// <summary>
        /// Inclusive count of columns: StartCol 2 and EndCol 4 give 3 columns, and a single-day bar
        /// with equal ends gives 1.
        /// </summary>
        public int ColSpan => EndCol - StartCol + 1;
        public int Slot { get; }
        public string Label { get; }
        public uint Background { get; }
        public uint Border { get; }
        public uint TextArgb { get; }

        public MonthSpanViewModel(RemindItem item, int row, int startCol, int endCol, int slot,
                                  string label, uint background, uint border, uint textBrush)
        {
            Item = item; Row = row; StartCol = startCol; EndCol = endCol; Slot = slot;
            Label = label; Background = background; Border = border; TextArgb = textBrush;
        }
    }

    public sealed class DayColumnViewModel
    {
        public DateOnly Day { get; }
        public string WeekdayLabel { get; }
        public string DayNumberLabel { get; }
        /// <summary>
        /// Weekday and day number joined by one space, e.g. "Mon" and "14" give "Mon 14".
        /// </summary>
        public string HeaderLabel => WeekdayLabel + " " + DayNumberLabel;
        public bool IsToday { get; }
        /// <summary>
        /// True only for DayIndex 0, so the leftmost column can be styled differently from the
        /// others.
        /// </summary>
        public bool IsFirstColumn => DayIndex == 0;
        public int DayIndex { get; }
        public int DayCount { get; }

        public DayColumnViewModel(DateOnly day, string weekdayLabel, string dayNumberLabel,
                                  bool isToday, int dayIndex, int dayCount)
        {
            Day = day; WeekdayLabel = weekdayLabel; DayNumberLabel = dayNumberLabel;
            IsToday = isToday; DayIndex = dayIndex; DayCount = dayCount;
        }
    }

    public sealed class HourLabelViewModel
    {
        public int Hour { get; }
        public string Label { get; }
        public double Top { get; }

        public HourLabelViewModel(int hour, string label, double top)
        {
            Hour = hour; Label = label; Top = top;
        }
    }
    /// <summary>
    /// Normal and selected fill and border colours, plus the text colours, for a timed event;
    /// TimedEventViewModel picks between the normal and selected pairs from its IsSelected state.
    /// </summary>
    public readonly record struct TimelineEventPalette(
        uint Fill,
        uint FillSelected,
        uint Border,
        uint BorderSelected,
        uint TitleText,
        uint TimeText);

    public partial class TimedEventViewModel : ObservableObject
    {
        private readonly TimelineEventPalette _palette;

        public RemindItem Item { get; }
        public string ItemId => Item.Id;
        public int DayIndex { get; }
        public int DayCount { get; }
        public int StartMinute { get; }
        public int EndMinute { get; }
        public int Column { get; }
        public int ColumnCount { get; }
        public string Title { get; }
        public string TimeText { get; }

        /// <summary>
        /// The toolkit generates the IsSelected property from this field. Because it also raises
        /// change notifications for Fill and Border, views bound to those colours refresh when the
        /// selection toggles.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Fill), nameof(Border))]
        private bool _isSelected;

        public uint Fill => IsSelected ? _palette.FillSelected : _palette.Fill;
        public uint Border => IsSelected ? _palette.BorderSelected : _palette.Border;
        public uint TextArgb => _palette.TitleText;
        public uint TimeTextArgb => _palette.TimeText;
        /// <summary>
        /// Minutes map to 56 units per hour, plus a 1-unit top inset; StartMinute 90 gives
        /// 90/60*56+1 = 85.
        /// </summary>
        public double Top => StartMinute / 60d * 56d + 1;
        /// <summary>
        /// Duration is scaled the same way, minus 2 units so adjacent blocks have a gap, and never
        /// drops below 18. A 30-minute event gives 28-2 = 26, while a 15-minute event gives 14-2 =
        /// 12, which is clamped to 18.
        /// </summary>
        public double Height => Math.Max(18, (EndMinute - StartMinute) / 60d * 56d - 2);

        /// <summary>
        /// Blocks of at least 26 units have room for a second text line; with the scale above, this
        /// means events of 30 minutes or more.
        /// </summary>
        public bool SupportsSecondaryLine => Height >= 26;

        public TimedEventViewModel(
            RemindItem item,
            int dayIndex,
            int dayCount,
            int startMinute,
            int endMinute,
            int column,
            int columnCount,
            string title,
            string timeText,
            TimelineEventPalette palette,
            bool isSelected)
        {
            Item = item;
            DayIndex = dayIndex;
            DayCount = dayCount;
            StartMinute = startMinute;
            EndMinute = endMinute;
            Column = column;
            ColumnCount = columnCount;
            Title = title;
            TimeText = timeText;
            _palette = palette;
            // The backing field is assigned directly, so the initial selection raises no change
            // notification during construction.
            _isSelected = isSelected;
        }
    }

    /// <summary>
    /// Ghost block shown while dragging on the timeline; its Top and Height use the same formulas
    /// as TimedEventViewModel, so the preview matches the block the event will occupy.
    /// </summary>
    public sealed class DragPreviewViewModel
    {
        public int DayIndex { get; }
        public int DayCount { get; }
        public int StartMinute { get; }
        public int EndMinute { get; }
        public uint Fill { get; }
        public uint Border { get; }
        public double Top => StartMinute / 60d * 56d + 1;
        public double Height => Math.Max(18, (EndMinute - StartMinute) / 60d * 56d - 2);

        public DragPreviewViewModel(int dayIndex, int dayCount, int startMinute, int endMinute, uint fill, uint border)
        {
            DayIndex = dayIndex;
            DayCount = dayCount;
            StartMinute = startMinute;
            EndMinute = endMinute;
            Fill = fill;
            Border = border;
        }
    }
}
