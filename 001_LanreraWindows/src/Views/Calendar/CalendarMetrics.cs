namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// Shared calendar layout metrics.
/// </summary>
public static class CalendarMetrics
{
    /// <summary>Pixel height of one hour.</summary>
    public static double HourHeight => 56;

    /// <summary>Pixel height of a full 24-hour day.</summary>
    public static double DayHeight => HourHeight * 24;

    /// <summary>Snap interval in minutes.</summary>
    public static int MinuteSnap => 15;

    /// <summary>Width of the time-of-day gutter.</summary>
    public static double GutterWidth => 56;

    /// <summary>Row height of the all-day overflow row.</summary>
    public static double AllDayOverflowRowHeight => 16;

    /// <summary>Minimum height of the all-day band.</summary>
    public static double AllDayMinHeight => 36;
}
