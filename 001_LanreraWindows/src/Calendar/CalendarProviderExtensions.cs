/*
 * Maps CalendarSyncProvider values to and from the strings they are stored as, and guesses a
 * provider from an email address. Detect takes the text after the last '@' from DomainOf and looks
 * it up in two case-insensitive domain sets. A domain outside both sets yields null, as does an
 * unknown stored string in Parse.
 */
namespace Lanrera.Windows.Calendar;

/// <summary>
/// 동기화 제공자의 저장 문자열 변환과 주소 기반 판별.
/// </summary>
public static class CalendarProviderExtensions
{
    public const string GoogleRaw = "google";
    public const string OutlookRaw = "outlook";
    public const string LocalRaw = "local";

    /// <summary>
    /// Only Google maps to GoogleRaw; Outlook and any other enum value fall through to OutlookRaw.
    /// </summary>
    public static string RawValue(this CalendarSyncProvider provider) => provider switch
    {
        CalendarSyncProvider.Google => GoogleRaw,
        CalendarSyncProvider.Outlook => OutlookRaw,
        _ => OutlookRaw,
    };

    /// <summary>
    /// 이메일 주소에서 제공자 유도.
    /// - gmail.com / googlemail.com → Google. 커스텀 도메인은 구분할 수 없으니 지원하지 않음.
    /// - outlook.com · hotmail.com · live.com · msn.com 군 → Outlook.
    /// - 그 밖 → 판별 불가(null).
    /// </summary>
    public static CalendarSyncProvider? Detect(string email)
    {
        var domain = DomainOf(email);
        if (string.IsNullOrEmpty(domain))
        {
            return null;
        }
        if (GoogleDomains.Contains(domain))
        {
            return CalendarSyncProvider.Google;
        }
        if (MicrosoftConsumerDomains.Contains(domain))
        {
            return CalendarSyncProvider.Outlook;
        }
        return null;
    }

    /// <summary>저장된 문자열 → 제공자. 대소문자 무시; 모르는 값·빈값은 null.</summary>
    public static CalendarSyncProvider? Parse(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        GoogleRaw or "gmail" => CalendarSyncProvider.Google,
        OutlookRaw or "microsoft" => CalendarSyncProvider.Outlook,
        _ => null,
    };

    private static readonly HashSet<string> GoogleDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com",
        "googlemail.com",
    };

    /// <summary>
    /// Consumer Microsoft domains only; an address on an organization's own domain matches neither
    /// set, so Detect returns null for it.
    /// </summary>
    private static readonly HashSet<string> MicrosoftConsumerDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook.com",
        "outlook.kr",
        "outlook.jp",
        "outlook.co.uk",
        "outlook.de",
        "outlook.fr",
        "hotmail.com",
        "hotmail.co.kr",
        "hotmail.co.jp",
        "hotmail.co.uk",
        "hotmail.de",
        "hotmail.fr",
        "live.com",
        "live.co.kr",
        "live.co.uk",
        "live.de",
        "live.fr",
        "msn.com",
    };

    private static string DomainOf(string email)
    {
        // With several '@' characters only the text after the last one counts as the domain.
        var at = email.LastIndexOf('@');
        // No '@', or an '@' as the final character, gives an empty domain, which Detect turns into
        // null.
        if (at < 0 || at + 1 >= email.Length)
        {
            return "";
        }
        // Trimmed so stray spaces around the domain do not defeat the set lookup.
        return email[(at + 1)..].Trim().ToLowerInvariant();
    }
}
