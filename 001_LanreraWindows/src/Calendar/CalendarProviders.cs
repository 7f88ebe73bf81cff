using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// AccessTokenManager 가 내주는 접근 토큰을 캘린더 쪽에 건넨다.
/// </summary>
public sealed class AccessTokenCalendarTokenProvider : ICalendarTokenProvider
{
    private readonly AccessTokenManager _tokens;

    public AccessTokenCalendarTokenProvider(AccessTokenManager tokens) => _tokens = tokens;

    public Task<string> GetAccessTokenAsync(string accountEmail) => _tokens.GetAccessTokenAsync(accountEmail);

    public Task<string> GetGraphAccessTokenAsync(string accountEmail) => _tokens.GetGraphAccessTokenAsync(accountEmail);
}

public sealed class UserManagerCalendarAccountDirectory : ICalendarAccountDirectory
{
    private readonly UserManager _users;
    // ProviderFor 와 LinkedEmailsAsync 의 대입이 다른 스레드에서 겹쳐도 안전하게.
    private readonly object _lock = new();
    /// <summary>
    /// The whole map is replaced under the lock, never changed in place, so readers always see one
    /// complete snapshot.
    /// </summary>
    private Dictionary<string, string> _providerByEmail = new(StringComparer.OrdinalIgnoreCase);

    public UserManagerCalendarAccountDirectory(UserManager users) => _users = users;

    public string? ProviderFor(string accountEmail)
    {
        // This throws on a null email. Keys are lowercased, and the map also ignores case.
        var key = accountEmail.Trim().ToLowerInvariant();
        lock (_lock)
        {
            return _providerByEmail.TryGetValue(key, out var provider) ? provider : null;
        }
    }

    /// <summary>연동순, 중복 없음(첫 연동 순서가 이긴다). 비어 있으면 빈 목록.</summary>
    public async Task<IReadOnlyList<string>> LinkedEmailsAsync(CancellationToken ct = default)
    {
        var users = await _users.GetLinkedEmailsAsync(ct);
        var emails = new List<string>();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in users)
        {
            // This throws if Email is null.
            var email = user.Email.Trim();
            if (email.Length == 0)
            {
                continue;
            }

            // The first occurrence fixes the order. A duplicate still overwrites the provider.
            if (!map.ContainsKey(email))
            {
                emails.Add(email);
            }

            map[email] = user.Provider; // 같은 계정이 두 번 오면 나중 것의 provider 가 이긴다
        }

        lock (_lock)
        {
            _providerByEmail = map;
        }

        return emails;
    }
}

/// <summary>
/// 이벤트 연결: 캘린더 항목을 메일과 잇는다.
/// 연결 주소는 확장 속성(PrivateItems)의 'linkedEmailURI' 키에 둔다 — 'lanrera-mail://{계정}/{메일 id}'.
/// 옛 연결은 항목의 EmailId 에 남은 주소로도 읽는다.
/// </summary>
public static class CalendarEmailLink
{
    public const string Key = "linkedEmailURI";

    /// <summary>소유 URL 스킴. 값이 이 스킴(또는 NativeScheme)으로 시작하지 않으면 연결이 아니다.</summary>
    public const string Scheme = "lanrera-mail://";

    /// <summary>옛 연결이 쓰던 스킴 — 계속 연결로 읽는다.</summary>
    public const string NativeScheme = "x-coredata://";

    /// <summary>연결 주소를 만든다. 계정이나 메일 id 가 비면 null.</summary>
    public static string? Build(string account, string emailId)
    {
        var safeAccount = (account ?? string.Empty).Trim().ToLowerInvariant();
        var id = (emailId ?? string.Empty).Trim();
        if (safeAccount.Length == 0 || id.Length == 0)
        {
            return null;
        }

        return Scheme + Uri.EscapeDataString(safeAccount) + "/" + Uri.EscapeDataString(id);
    }

    /// <summary>기존 속성에 연결 키만 더한 새 모음 — 다른 키는 지우지 않는다.</summary>
    public static RemindExtendedProperties WithLink(RemindExtendedProperties? existing, string uri)
    {
        // The dictionary is copied, so the caller's existing PrivateItems is never changed.
        var merged = existing?.PrivateItems is { } source
            ? new Dictionary<string, string>(source)
            : new Dictionary<string, string>();

        merged[Key] = uri;

        // Shared 쪽은 그대로 보존한다.
        return new RemindExtendedProperties { Shared = existing?.Shared, PrivateItems = merged };
    }

    /// <summary>항목의 연결 주소. 속성의 연결 키가 먼저이고, 없으면 EmailId 가 연결 주소일 때 그것을 쓴다.</summary>
    public static string? Of(RemindItem? item)
    {
        if (item == null)
        {
            return null;
        }

        if (item.ExtendedProperties?.PrivateItems is { } priv
            && priv.TryGetValue(Key, out var uri) && IsLinkUri(uri))
        {
            return uri.Trim();
        }

        // The fallback applies only when the key is absent or is not a link address.
        return IsLinkUri(item.EmailId) ? item.EmailId!.Trim() : null;
    }

    public static bool IsLinked(RemindItem? item) => Of(item) != null;

    /// <summary>연결 주소 판별 — 소유 스킴과 옛 스킴을 모두 연결로 본다.</summary>
    internal static bool IsLinkUri(string? value)
    {
        var safe = (value ?? string.Empty).Trim();
        return safe.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)
               || safe.StartsWith(NativeScheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>연결 주소에서 계정·메일 id 를 고른다 — 둘 다 있는 주소만 성공.</summary>
    public static bool TryParse(string? uri, out string account, out string emailId)
    {
        account = string.Empty;
        emailId = string.Empty;
        var safe = (uri ?? string.Empty).Trim();
        // Only the current scheme parses. Old NativeScheme addresses count as linked but return
        // false here.
        if (!safe.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = safe.Substring(Scheme.Length);
        var slash = rest.IndexOf('/');
        // Rejects an empty account ("/id") or an empty id ("acct/").
        if (slash <= 0 || slash == rest.Length - 1)
        {
            return false;
        }

        try
        {
            account = Uri.UnescapeDataString(rest.Substring(0, slash)).Trim().ToLowerInvariant();
            emailId = Uri.UnescapeDataString(rest.Substring(slash + 1)).Trim();
        }
        catch (UriFormatException)
        {
            // 깨진 주소는 연결이 없는 것과 같이 본다.
            Log.Debug("[CalendarLink] 연결 주소를 풀지 못함 — 찾을 수 없음으로 reason=bad_escape len={Length}", safe.Length);
            account = string.Empty;
            emailId = string.Empty;
            return false;
        }

        return account.Length > 0 && emailId.Length > 0;
    }

    /// <summary>원격 속성이 있으면 그것을, 없으면 로컬 속성을 쓴다.</summary>
    public static RemindExtendedProperties? KeepLocal(RemindExtendedProperties? remote, RemindExtendedProperties? local)
        => remote ?? local;
}
