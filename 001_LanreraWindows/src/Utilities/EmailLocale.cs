using System.Globalization;

namespace Lanrera.Windows.Utilities;

/// <summary>
/// Date formatting in the app's language (see <see cref="LocalizationManager"/>) and the user's
/// time zone. Formats are .NET custom formats; templates ("yMMMdE") pick the language's own order.
/// </summary>
public sealed class EmailLocale
{
    /// <summary>The zone dates are shown in (the machine's local zone).</summary>
    public TimeZoneInfo TimeZone { get; } = TimeZoneInfo.Local;

    /// <summary>The culture of the app language.</summary>
    public static CultureInfo AppCulture =>
        LocalizationManager.CurrentCultureFor(
            Lanrera.Windows.ViewModels.AppServices.Provider?.GetService(typeof(LocalizationManager)) as LocalizationManager);

    /// <summary>The date in <see cref="TimeZone"/>, formatted with a custom format in the app culture.</summary>
    public string Format(DateTimeOffset date, string format) =>
        TimeZoneInfo.ConvertTime(date, TimeZone).ToString(format, AppCulture);

    /// <summary>The date in <see cref="TimeZone"/>, formatted by a template in the app culture's order.</summary>
    public string FormatTemplate(DateTimeOffset date, string template)
    {
        var culture = AppCulture;
        return TimeZoneInfo.ConvertTime(date, TimeZone).ToString(PatternFor(template, culture), culture);
    }

    /// <summary>A local time in the app culture (custom format).</summary>
    public static string FormatApp(DateTimeOffset date, string format) =>
        date.ToLocalTime().ToString(format, AppCulture);

    /// <summary>A time in the app culture (custom format); UTC values are shown in local time.</summary>
    public static string FormatApp(DateTime date, string format) =>
        (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).ToString(format, AppCulture);

    /// <summary>The long date without weekday in the culture's order ("May 3, 2024", "2024년 5월 3일").</summary>
    public static string AppleLongDate(DateTime date, CultureInfo culture) =>
        date.ToString(PatternFor("yMMMMd", culture), culture);

    /// <summary>The date and time of a quoted mail's header, in the culture (app culture when null).</summary>
    public static string TemplateDateTime(DateTime date, CultureInfo? culture = null)
    {
        culture ??= AppCulture;
        var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        return local.ToString(PatternFor("yMMMdE", culture), culture) + " "
            + local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>The custom format of a template in the culture's language.</summary>
    private static string PatternFor(string template, CultureInfo culture)
    {
        var lang = culture.TwoLetterISOLanguageName;
        return (template, lang) switch
        {
            ("yMMMdE", "ko") => "yyyy년 M월 d일 (ddd)",
            ("yMMMdE", "ja") => "yyyy年M月d日(ddd)",
            ("yMMMdE", "fr") => "ddd d MMM yyyy",
            ("yMMMdE", "es") => "ddd, d MMM yyyy",
            ("yMMMdE", _) => "ddd, MMM d, yyyy",
            ("yMMMMd", "ko") => "yyyy년 M월 d일",
            ("yMMMMd", "ja") => "yyyy年M月d日",
            ("yMMMMd", "fr") => "d MMMM yyyy",
            ("yMMMMd", "es") => "d 'de' MMMM 'de' yyyy",
            ("yMMMMd", _) => "MMMM d, yyyy",
            _ => culture.DateTimeFormat.LongDatePattern,
        };
    }
}

/// <summary><see cref="EmailLocale.FormatApp(DateTime, string)"/> as an extension of the date.</summary>
public static class EmailLocaleDateExtensions
{
    public static string FormatApp(this DateTime date, string format) => EmailLocale.FormatApp(date, format);
}
