namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// 日历指南中的一行：按键与说明。
/// </summary>
public sealed record CalendarGuideRow(string Keys, string Description);
