namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Globalization;

/// <summary>
/// 캘린더 프롬프트에 넣는 텍스트 정책.
/// </summary>
public static class CalendarTextTool
{
    /// <summary>시간대 오프셋 표기(예 +09:00, -05:00). 컬처와 무관하게 InvariantCulture로 포맷한다.
    /// </summary>
    public static string TimezoneOffsetString(DateTimeOffset? at = null, TimeZoneInfo? tz = null)
    {
        var zone = tz ?? TimeZoneInfo.Local;
        // Whole seconds keep the sign on the total, so -5:30 gives -19800 and formats as -05:30.
        var offset = (int)zone.GetUtcOffset(at ?? DateTimeOffset.Now).TotalSeconds;
        var sign = offset >= 0 ? "+" : "-";
        var abs = Math.Abs(offset);
        // Division on the absolute value yields two-digit hours and minutes, e.g. 19800 gives 05
        // and 30.
        return string.Create(CultureInfo.InvariantCulture, $"{sign}{abs / 3600:00}:{abs % 3600 / 60:00}");
    }
}
