using System.Globalization;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 목록 한 줄의 표시 문자열 — ViewModel 이 표시 형식을 미리 계산한다
/// </summary>
public static class RowFormat
{
    private static readonly uint[] Palette =
    {
        ArgbColor.FromRgb(133, 94, 247), // 보라
        ArgbColor.FromRgb(59, 130, 246), // 파랑
        ArgbColor.FromRgb(52, 199, 89), // 그린
        ArgbColor.FromRgb(245, 158, 11), // 앰버
        ArgbColor.FromRgb(236, 72, 153), // 핑크
        ArgbColor.FromRgb(6, 182, 212), // 청록
    };

    /// <summary>
    /// 표시명의 첫 글자(대문자) — 이메일 형태 값은 <, " 문자를 건너뛴다
    /// </summary>
    public static string Initial(string? displayName)
    {
        string name = (displayName ?? string.Empty).Trim();
        if (name.Length == 0)
            return "?";
        char ch = name[0];
        if (ch is '<' or '"')
            ch = name.Length > 1 ? name[1] : '?';
        return char.ToUpperInvariant(ch).ToString();
    }

    /// <summary>
    /// 키의 해시로 고른 결정적 배경색
    /// 값은 ARGB 32비트 정수이고 셸이 색으로 옮긴다 — ViewModel 계약에 색 타입이 닿지 않게
    /// </summary>
    public static uint AvatarArgb(string? key)
    {
        string text = key ?? string.Empty;
        var hash = 0;
        foreach (char ch in text)
            hash = (hash * 31 + ch) & 0x7fffffff;
        return Palette[hash % Palette.Length];
    }

    /// <summary>
    /// 메일함 한 줄의 상대 시각 — 방금, n분 전, 오늘은 HH:mm, 어제, 7일 안은 요일, 그 외 M월 d일 또는 연.M.d
    /// </summary>
    public static string TimeAgo(DateTime value, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Local and Unspecified values are both treated as local time.
        DateTime utc = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        DateTime now = DateTime.Now;
        TimeSpan delta = now - utc;
        // Future times, such as from clock skew, show as "just now" rather than a negative count.
        if (delta < TimeSpan.Zero)
            delta = TimeSpan.Zero;

        if (delta.TotalMinutes < 1)
            return L("wf.workflowDocument.justNow");
        if (delta.TotalMinutes < 60)
            return L("crew.time.minutesAgo", (int)delta.TotalMinutes);
        if (utc.Date == now.Date)
            return utc.ToString("HH:mm", culture);
        if (utc.Date == now.Date.AddDays(-1))
            return L("crew.time.yesterday");
        // Yesterday is checked first, so the weekday name only shows for two to six days back.
        if (delta.TotalDays < 7)
            return utc.ToString("ddd", culture);
        if (utc.Year == now.Year)
            return utc.ToString(Fmt("crew.time.monthDayFormat", "M월 d일"), culture);
        return utc.ToString(Fmt("insight.title.dateFormat", "yyyy.M.d"), culture);
    }

    /// <summary>
    /// 알림센터 한 줄의 상대 시각 — 방금/분/시간/일/주/달/년 계단식 문장
    /// </summary>
    public static string RelativeAgo(DateTime value)
    {
        DateTime utc = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        TimeSpan diff = DateTime.Now - utc;

        if (diff.TotalMinutes < 1) return L("wf.workflowDocument.justNow");
        if (diff.TotalMinutes < 60) return L("crew.time.minutesAgo", (int)diff.TotalMinutes);
        if (diff.TotalHours < 24) return L("crew.time.hoursAgo", (int)diff.TotalHours);
        if (diff.TotalDays < 7) return L("crew.time.daysAgo", (int)diff.TotalDays);
        // Weeks and months use fixed 7 and 30 days; 45 days shows as 1 month, 400 days as 1 year.
        if (diff.TotalDays < 30) return L("crew.time.weeksAgo", (int)(diff.TotalDays / 7));
        if (diff.TotalDays < 365) return L("crew.time.monthsAgo", (int)(diff.TotalDays / 30));
        return L("crew.time.yearsAgo", (int)(diff.TotalDays / 365));
    }

    /// <summary>
    /// 지역화 문자열
    /// </summary>
    private static string L(string key)
    {
        return InsightLocalizer.L(key);
    }

    /// <summary>
    /// 지역화 문자열 + {0} 치환
    /// </summary>
    private static string L(string key, params object[] args)
    {
        return InsightLocalizer.L(key, args);
    }

    /// <summary>
    /// 지역화 문자열이 없으면 폴백을 쓴다
    /// </summary>
    private static string Fmt(string key, string fallback)
    {
        string value = InsightLocalizer.L(key);
        // The localizer is taken to return the key itself when a string is missing, so that case
        // also falls back.
        return !string.IsNullOrEmpty(value) && value != key ? value : fallback;
    }
}
