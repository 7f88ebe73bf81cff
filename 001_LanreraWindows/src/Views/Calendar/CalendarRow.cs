namespace Lanrera.Windows.Views.Calendar;

/// <summary>日历管理列表中的一行。</summary>
public sealed record CalendarRow(
    string Id, string Name, string ColorHex,
    bool IsVisible, bool IsWritable, bool IsPrimary, bool IsRemote);
