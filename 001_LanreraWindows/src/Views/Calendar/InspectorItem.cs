/*
 * Wraps one reminder item for the inspector card, holding fixed display text and a palette
 * alongside an editable start/end pair. Setting DisplayStart moves the end to keep the duration,
 * while setting DisplayEnd clamps the end so it never falls before the start; both mark the dates
 * dirty. CommitDates then passes the pair to the supplied callback once and clears the flag.
 * InspectorCardPalette derives every card colour from one base colour, mixing it toward black or
 * white and varying alpha for dark or light mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.ViewModels;
using System;
using System.ComponentModel;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// 事件/任务编辑器包装器。
/// 包装底层模型对象，额外暴露行内编辑控件所需的可写日期属性；
/// 日期变更通过回调写回应用状态。
/// </summary>
public sealed class InspectorItem : INotifyPropertyChanged
{
    DateTime _displayStart;
    DateTime _displayEnd;
    readonly Action<RemindItem, DateTime, DateTime>? _onDateChange;
    /// <summary>
    /// Set by either date setter and cleared by CommitDates, so several edits are reported together
    /// in a single callback.
    /// </summary>
    bool _datesDirty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public RemindItem Item { get; }

    public string ItemId => Item.Id;
    public string Title { get; }
    public DateTime Date { get; }
    public string DateText { get; }
    public string MetadataLine { get; }
    public bool IsEditing { get; }
    public InspectorCardPalette Palette { get; }
    public bool IsLinkedEmail { get; }
    public string? SourceBadge { get; }
    public bool HasSourceBadge => !string.IsNullOrEmpty(SourceBadge);
    public string? CalendarAccountText { get; }
    public bool HasCalendarAccountText => !string.IsNullOrEmpty(CalendarAccountText);
    public bool HasSourceInfo => HasCalendarAccountText || IsLinkedEmail;
    public bool ShowsJump { get; }
    public bool IsAllDay { get; }

    public InspectorItem(
        RemindItem item,
        string title,
        DateTime date,
        string dateText,
        string metadataLine,
        bool isEditing = false,
        InspectorCardPalette? palette = null,
        bool isLinkedEmail = false,
        string? sourceBadge = null,
        string? calendarAccountText = null,
        bool showsJump = false,
        DateTime? displayEnd = null,
        bool isAllDay = false,
        Action<RemindItem, DateTime, DateTime>? onDateChange = null)
    {
        IsAllDay = isAllDay;
        _displayStart = date;
        // Without an explicit end, all-day items end on their start and timed items last one hour,
        // so a 09:00 start gets a 10:00 end.
        _displayEnd = displayEnd ?? (isAllDay ? date : date.AddHours(1));
        _onDateChange = onDateChange;
        IsEditing = isEditing;
        Item = item;
        Title = title;
        Date = date;
        DateText = dateText;
        MetadataLine = metadataLine;
        // A missing palette falls back to the untinted light-mode palette.
        Palette = palette ?? InspectorCardPalette.For(null, false);
        IsLinkedEmail = isLinkedEmail;
        SourceBadge = sourceBadge;
        CalendarAccountText = calendarAccountText;
        ShowsJump = showsJump;
    }

    public DateTime DisplayStart
    {
        get => _displayStart;
        set
        {
            if (value == _displayStart) return;
            // 移动开始时间时保持时长不变，并同步维护二者不变式以避免互相覆盖。
            var duration = _displayEnd - _displayStart;
            // A timed item whose stored span is under one hour is widened to one hour before
            // moving; for example, 09:00 to 09:30 moved to 14:00 ends at 15:00.
            var minimumDuration = IsAllDay ? TimeSpan.Zero : TimeSpan.FromHours(1);
            if (duration < minimumDuration) duration = minimumDuration;
            _displayStart = value;
            _displayEnd = value + duration;
            _datesDirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayStart)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayEnd)));
        }
    }

    public DateTime DisplayEnd
    {
        get => _displayEnd;
        set
        {
            if (value == _displayEnd) return;
            // All-day ends are compared by date only and snap to the start's midnight if earlier.
            // Timed ends at or before the start become start plus one hour, so 08:00 against a
            // 09:00 start yields 10:00.
            _displayEnd = IsAllDay
                ? value.Date < _displayStart.Date ? _displayStart.Date : value
                : value <= _displayStart ? _displayStart.AddHours(1) : value;
            _datesDirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayEnd)));
        }
    }

    /// <summary>提交待保存的日期改动；仅在有改动时回调一次。</summary>
    public void CommitDates()
    {
        if (!_datesDirty) return;
        _datesDirty = false;
        // The flag is cleared before invoking, so a repeated CommitDates without new edits does
        // nothing; with no callback, the pending edits are simply discarded.
        _onDateChange?.Invoke(Item, _displayStart, _displayEnd);
    }
}

/// <summary>
/// 查看器卡片调色板。
/// </summary>
public sealed record InspectorCardPalette(
    uint BorderArgb,
    uint HoverBorderArgb,
    uint ShadowArgb,
    uint HoverShadowArgb,
    uint ChipBorderArgb,
    uint ActionFillArgb,
    uint ActionTextArgb,
    (uint Top, uint Bottom) Gradient,
    (uint Top, uint Bottom) HoverGradient)
{
    private static readonly uint NeutralLight = ArgbColor.Rgb(0.835, 0.845, 0.885);
    private static readonly uint NeutralDark = ArgbColor.Rgb(0.28, 0.28, 0.32);

    /// <param name="calendarColor">日历着色 0xAARRGGBB；null 表示无着色</param>
    /// <param name="isDark">是否暗色模式</param>
    public static InspectorCardPalette For(uint? calendarColor, bool isDark)
    {
        // A calendar colour gets its alpha replaced through WithAlpha(…, 1) before deriving tints;
        // without one, a neutral grey chosen for the mode is used.
        uint baseColor = calendarColor is null
            ? (isDark ? NeutralDark : NeutralLight)
            : ArgbColor.WithAlpha(calendarColor.Value, 1);

        (uint Top, uint Bottom) Grad(double top, double bottom)
        {
            // Dark mode mixes the base toward black and light mode toward white, using the two
            // fractions passed in for the top and bottom stops.
            if (isDark)
            {
                return (ArgbColor.Mix(baseColor, 0xFF000000u, top),
                        ArgbColor.Mix(baseColor, 0xFF000000u, bottom));
            }
            return (ArgbColor.Mix(baseColor, 0xFFFFFFFFu, top),
                    ArgbColor.Mix(baseColor, 0xFFFFFFFFu, bottom));
        }

        // 操作按钮底色：同一调色板的加深色，衬在浅色背景上依旧可辨。
        uint actionFill = ArgbColor.Mix(baseColor, 0xFF000000u, 0.34);
        // 按底色亮度选择按钮文字色，确保底色本身无论深浅都保持可读。
        uint actionText = Luminance(actionFill) < 0.56 ? 0xFFFFFFFFu : 0xFF000000u;

        // Borders, hover shadow and chip border are the base colour at low alpha, stronger in dark
        // mode, while the plain shadow is black at low alpha.
        return new InspectorCardPalette(
            BorderArgb: ArgbColor.WithAlpha(baseColor, isDark ? 0.15 : 0.10),
            HoverBorderArgb: ArgbColor.WithAlpha(baseColor, isDark ? 0.35 : 0.25),
            ShadowArgb: ArgbColor.WithAlpha(0xFF000000u, isDark ? 0.25 : 0.04),
            HoverShadowArgb: ArgbColor.WithAlpha(baseColor, isDark ? 0.20 : 0.12),
            ChipBorderArgb: ArgbColor.WithAlpha(baseColor, 0.26),
            ActionFillArgb: actionFill,
            ActionTextArgb: actionText,
            Gradient: isDark ? Grad(0.76, 0.84) : Grad(0.92, 0.82),
            HoverGradient: isDark ? Grad(0.68, 0.78) : Grad(0.86, 0.72));
    }

    /// <summary>
    /// Reads red, green and blue from bits 16, 8 and 0 of the 0xAARRGGBB value. Because the weights
    /// sum to 1, dividing by 255 gives a value from 0 to 1; white gives 1.0, which selects black
    /// action text.
    /// </summary>
    private static double Luminance(uint argb)
    {
        // Rec.709 相对亮度
        return (0.2126 * ((argb >> 16) & 0xFF) + 0.7152 * ((argb >> 8) & 0xFF) + 0.0722 * (argb & 0xFF)) / 255;
    }
}
