using Lanrera.Windows.Calendar;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 공급자별 연결 상태 맵.
/// <list type="bullet">
/// <item>키: <c>gmail</c> · <c>outlook</c> · <c>apple_mail</c> · <c>imap</c> · <c>google_calendar</c> · <c>outlook_calendar</c> · <c>apple_calendar</c>.</item>
/// <item>값: <c>connected</c> · <c>expired</c> · <c>disconnected</c>.</item>
/// </list>
/// 판정: 연동 계정 행(<see cref="UserEntity"/>)의 Provider + 이메일로 메일 키를 도출하고,
/// <see cref="AccountReauthRegistry"/> 표식이 걸리면 expired, 아니면 connected.
/// 비밀번호 공급자(IMAP/SMTP)는 <c>imap</c> 키로 모은다.
/// 캘린더 키는 캘린더 권한이 승인된 메일 계정과 <see cref="CalendarSidebarStateStore"/> 캐시(<see cref="SidebarCalendarItem"/>)의
/// 계정 이메일로 판정한다. 같은 키에 여러 계정이 있으면 connected &gt; expired &gt; disconnected 순으로 병합한다.
/// </summary>
public static class ProviderStatusBuilder
{
    /// <summary>
    /// Password accounts are recorded under "imap", one of the ResultKeys, and merge with any
    /// other password account there.
    /// </summary>
    private const string CustomKey = "imap";

    private const string StateConnected = "connected";
    private const string StateExpired = "expired";
    private const string StateDisconnected = "disconnected";

    /// <summary>결과에 항상 포함하는 키(7개).</summary>
    public static readonly IReadOnlyList<string> ResultKeys = new[]
    {
        "gmail", "outlook", "apple_mail", "imap",
        "google_calendar", "outlook_calendar", "apple_calendar"
    };

    /// <summary>UserManager 조회 결과 캐시.</summary>
    private static UserManager? _userManagerCache;

    private static UserManager? ResolveUserManager()
    {
        // A failed resolve leaves the cache null, so the next build tries the container again.
        if (_userManagerCache == null)
        {
            try
            {
                _userManagerCache = AppServices.Get<UserManager>();
            }
            catch
            {
                _userManagerCache = null; // 미등록 컨텍스트(단위 테스트 등)
            }
        }

        return _userManagerCache;
    }

    /// <summary>
    /// 상태 맵 구축 — 키 7개 전부 항상 포함(기본 <c>disconnected</c>).
    /// <para>연동 계정·캘린더 캐시 조회 실패는 던지지 않고 해당 키를 <c>disconnected</c>로 둔다. 취소(ct)는 전파.</para>
    /// </summary>
    public static async Task<Dictionary<string, object>> BuildAsync(CancellationToken ct = default)
    {
        // Every known key starts as disconnected, so the map always has all seven entries even
        // when every lookup fails.
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var key in ResultKeys)
        {
            result[key] = StateDisconnected;
        }

        // ── (1) 연동 계정 → 메일 키 ──
        var linked = await SafelyFetchLinkedAccountsAsync(ct).ConfigureAwait(false);
        foreach (var user in linked)
        {
            string email = (user.Email ?? string.Empty).Trim();
            if (email.Length == 0 || !email.Contains('@'))
            {
                continue;
            }

            string lowered = email.ToLowerInvariant();
            string domain = lowered.Split('@').LastOrDefault() ?? string.Empty;

            // iCloud 계열 주소는 메일 키 판정에서 뺀다.
            if (AppleMailSuffixes.Any(suffix => domain == suffix || domain.EndsWith("." + suffix, StringComparison.Ordinal)))
            {
                continue;
            }

            string? key = ResolveProviderKey(user.Provider, lowered);
            if (key == null)
            {
                continue; // 공급자를 판정할 수 없는 계정
            }

            // A value that is not a string is read as disconnected before merging.
            string current = result.TryGetValue(key, out var cur)
                ? (cur as string ?? StateDisconnected)
                : StateDisconnected;
            // Several accounts merge into one key. One expired and one connected gmail account
            // give gmail=connected.
            result[key] = MergeState(current, EmailTokenState(email));

            // 캘린더 권한이 승인된 메일 계정은 대응하는 캘린더 키에도 병합한다.
            MergeCalendarGrant(result, key, CalendarGrantOf(email), EmailTokenState(email));
        }

        // ── (2) 캘린더 캐시 → 캘린더 키 ──
        foreach (var calendar in LoadCachedCalendars())
        {
            // Only Google and Outlook calendars are mapped, so this loop never changes
            // apple_calendar from disconnected.
            string? calKey = CalendarProviderExtensions.Parse(calendar.Provider) switch
            {
                CalendarSyncProvider.Google => "google_calendar",
                CalendarSyncProvider.Outlook => "outlook_calendar",
                _ => null
            };
            if (calKey == null)
            {
                continue;
            }

            string email = (calendar.AccountEmail ?? string.Empty).Trim();
            if (email.Length == 0)
            {
                continue; // 계정 이메일이 없는 캐시 행은 건너뛴다
            }

            string current = result.TryGetValue(calKey, out var cur)
                ? (cur as string ?? StateDisconnected)
                : StateDisconnected;
            result[calKey] = MergeState(current, EmailTokenState(email));
        }

        return result;
    }

    /// <summary>로그용 한 줄 문자열 — 알려진 키 순서, 그 밖의 키는 이름순.</summary>
    public static string FormatForLog(Dictionary<string, object>? status)
    {
        if (status == null || status.Count == 0)
        {
            return "(none)";
        }

        var sb = new System.Text.StringBuilder();
        // Known keys come first in a fixed order, so log lines line up between runs.
        foreach (var key in ResultKeys)
        {
            if (status.TryGetValue(key, out var value))
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(key).Append('=').Append(value as string ?? StateDisconnected);
            }
        }

        // 알려진 키 외의 항목은 키 이름순으로 뒤에 붙인다.
        foreach (var kv in status
                     .Where(k => !ResultKeys.Contains(k.Key))
                     .OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(kv.Key).Append('=').Append(kv.Value as string ?? StateDisconnected);
        }

        return sb.ToString();
    }

    // ---- 내부 -------------------------------------------------------

    /// <summary>
    /// 연동 계정 목록 조회. UserManager 가 없거나 조회가 실패하면 빈 목록.
    /// </summary>
    /// <param name="ct">취소 토큰(취소는 전파).</param>
    private static async Task<IReadOnlyList<UserEntity>> SafelyFetchLinkedAccountsAsync(CancellationToken ct)
    {
        var userManager = ResolveUserManager();
        if (userManager == null)
        {
            return Array.Empty<UserEntity>();
        }

        try
        {
            return await userManager.GetLinkedEmailsAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // 취소는 전파
        }
        catch (Exception ex)
        {
            Log.Warning("[ProviderStatus] 연동 계정 조회 실패 — 전 키 disconnected 로 폴백: {Err}", ex.Message);
            return Array.Empty<UserEntity>();
        }
    }

    /// <summary>
    /// 연동 계정 행 → 결과 키. 비밀번호 공급자는 <see cref="CustomKey"/>, 그 밖에는 저장된 Provider,
    /// 그것으로 판정되지 않으면 이메일 도메인으로 판정한다.
    /// </summary>
    private static string? ResolveProviderKey(string storedProvider, string loweredEmail)
    {
        // The password check comes first, so a password account never falls through to provider or
        // domain detection.
        if (MailProviderPolicy.UsesPasswordAuth(storedProvider))
        {
            return CustomKey;
        }

        var hinted = CalendarProviderExtensions.Parse(storedProvider);
        if (hinted == CalendarSyncProvider.Google)
        {
            return "gmail";
        }

        if (hinted == CalendarSyncProvider.Outlook)
        {
            return "outlook";
        }

        // When the stored Provider gives no answer, the lowered email is used. An unrecognised
        // domain returns null and the account is skipped.
        return CalendarProviderExtensions.Detect(loweredEmail) switch
        {
            CalendarSyncProvider.Google => "gmail",
            CalendarSyncProvider.Outlook => "outlook",
            _ => null
        };
    }

    /// <summary>
    /// 메일 키 → 대응하는 캘린더 키(gmail → google_calendar, outlook → outlook_calendar). 그 밖은 <c>null</c>.
    /// </summary>
    internal static string? CalendarKeyForMailKey(string mailKey) => mailKey switch
    {
        "gmail" => "google_calendar",
        "outlook" => "outlook_calendar",
        _ => null
    };

    /// <summary>
    /// 캘린더 권한이 승인(<see cref="FeaturePermissionState.Granted"/>)된 경우에만
    /// 메일 계정의 토큰 상태를 대응하는 캘린더 키에 병합한다.
    /// </summary>
    internal static void MergeCalendarGrant(
        Dictionary<string, object> result,
        string mailKey,
        FeaturePermissionState calendarGrant,
        string tokenState
    )
    {
        // Unknown, including a failed permission lookup, counts as not granted, so the calendar
        // key then relies on the cache pass alone.
        if (calendarGrant != FeaturePermissionState.Granted)
        {
            return;
        }

        if (CalendarKeyForMailKey(mailKey) is not { } calKey)
        {
            return;
        }

        string current = result.TryGetValue(calKey, out var cur)
            ? (cur as string ?? StateDisconnected)
            : StateDisconnected;
        result[calKey] = MergeState(current, tokenState);
    }

    /// <summary>계정의 캘린더 권한 상태. 판정 실패 시 <see cref="FeaturePermissionState.Unknown"/>.</summary>
    private static FeaturePermissionState CalendarGrantOf(string email)
    {
        try
        {
            return FeaturePermissionGate.Shared.StateOf(email, AccountFeature.Calendar);
        }
        catch (Exception ex)
        {
            Log.Warning("[ProviderStatus] 캘린더 권한 판정 실패 — 캐시 판정으로 ({Kind})", ex.GetType().Name);
            return FeaturePermissionState.Unknown;
        }
    }

    /// <summary>재인증 표식이 걸린 계정은 expired, 아니면 connected.</summary>
    private static string EmailTokenState(string email)
    {
        return AccountReauthRegistry.Shared.IsMarked(email) ? StateExpired : StateConnected;
    }

    /// <summary>병합 — connected 가 하나라도 있으면 connected, 그다음 expired, 나머지는 disconnected.</summary>
    private static string MergeState(string current, string incoming)
    {
        // The precedence is connected > expired > disconnected. For example, expired plus
        // disconnected gives expired, and expired plus connected gives connected.
        if (current == StateConnected || incoming == StateConnected)
        {
            return StateConnected;
        }

        if (current == StateExpired || incoming == StateExpired)
        {
            return StateExpired;
        }

        return StateDisconnected;
    }

    /// <summary>캘린더 캐시 조회(실패 시 빈 목록 — 캘린더 키는 disconnected 유지).</summary>
    private static List<SidebarCalendarItem> LoadCachedCalendars()
    {
        try
        {
            // A new store is created on every call, so each build reads the current cache
            // contents.
            var stateStore = new CalendarSidebarStateStore();
            var list = stateStore.LoadCalendars();
            return list;
        }
        catch (Exception ex)
        {
            Log.Warning("[ProviderStatus] 캘린더 캐시 조회 실패 — 캘린더 키 disconnected 유지: {Err}", ex.Message);
            return new List<SidebarCalendarItem>();
        }
    }

    /// <summary>메일 키 판정에서 제외하는 iCloud 계열 도메인.</summary>
    private static readonly string[] AppleMailSuffixes = ["icloud.com", "me.com", "mac.com"];
}
