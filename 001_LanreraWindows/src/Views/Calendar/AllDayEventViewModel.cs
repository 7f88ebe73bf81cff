/*
 * Describes one all-day event chip in the calendar's all-day strip. Its day position, stacking
 * row, span, title and overflow count are fixed at construction. Selection is its only mutable
 * state, and it switches the fill and border between the palette's normal and selected colours.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Calendar;

namespace Lanrera.Windows.Views.Calendar;

public sealed partial class AllDayEventViewModel : ObservableObject
{
    private readonly TimelineEventPalette _palette;

    /// <summary>
    /// Changing selection also raises change notifications for Fill and Border, so bindings re-read
    /// the swapped colours.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Fill))]
    [NotifyPropertyChangedFor(nameof(Border))]
    private bool _isSelected;

    public RemindItem Item { get; }
    public string ItemId => Item.Id;
    public int DayIndex { get; }
    public int RowIndex { get; }
    public int DayCount { get; }
    public string Title { get; }
    public int OverflowCount { get; }

    public uint Fill => IsSelected ? _palette.FillSelected : _palette.Fill;
    public uint Border => IsSelected ? _palette.BorderSelected : _palette.Border;
    public uint TextArgb => _palette.TitleText;

    public bool HasOverflow => OverflowCount > 0;
    public string OverflowLabel => OverflowCount > 0 ? $"+{OverflowCount}" : "";

    /// <summary>
    /// Rows are stacked 24 units apart starting 5 down, which leaves a 2-unit gap below each
    /// 22-high row; for example, row 2 sits at 5 + 48 = 53.
    /// </summary>
    public double Top => 5 + RowIndex * 24;
    public double RowHeight => 22;

    public AllDayEventViewModel(
        RemindItem item,
        int dayIndex,
        int rowIndex,
        int dayCount,
        string title,
        int overflowCount,
        TimelineEventPalette palette,
        bool isSelected = false)
    {
        Item = item;
        DayIndex = dayIndex;
        RowIndex = rowIndex;
        DayCount = dayCount;
        Title = title;
        OverflowCount = overflowCount;
        _palette = palette;
        _isSelected = isSelected;
    }
}
