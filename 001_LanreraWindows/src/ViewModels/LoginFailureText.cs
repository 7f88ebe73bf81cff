using System;
using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 브라우저 로그인 시작 실패 결과를 해석한다.
/// <para>
/// 실패 원인은 세 부품으로 옮겨진다 — 언어와 무관한 reason 코드(<see cref="ReasonCode"/>),
/// 구체적 안내 문구(<see cref="Message"/>), reason 에서 고르는 카드 문구 키
/// (<see cref="CardMessageKey"/>).
/// </para>
/// </summary>
public static class LoginFailureText
{
    /// <summary>카드 문구 키를 고를 때 쓰는 reason 코드.</summary>
    public const string ClientTimeoutReason = "client_timeout";
    /// <summary>
    /// These reason codes are matched as constants in CardMessageKey, so renaming a value changes
    /// which card text is chosen.
    /// </summary>
    public const string AccountDeletingReason = "account_deleting";
    public const string SecondaryLoginOffReason = "secondary_login_off";
    public const string UsePrimaryAccountReason = "use_primary_account";
    /// <summary>
    /// Server codes are accepted next to the lowercase reason codes, so CardMessageKey maps either
    /// form of the same cause to one card key.
    /// </summary>
    public const string ServerCodeSecondaryLoginOff = "SECONDARY_LOGIN_OFF";
    public const string ServerCodeUsePrimaryAccount = "USE_PRIMARY_ACCOUNT";
    public const string ServerCodeAccountDeleting = "ACCOUNT_DELETING";

    /// <summary>실패 원인을 언어와 무관한 reason 코드로 옮긴다.</summary>
    public static string ReasonCode(LoginUrlFailure failure) => failure switch
    {
        LoginUrlFailure.SessionExpired => "session_expired",
        LoginUrlFailure.RateLimited => "rate_limited",
        LoginUrlFailure.Offline => "offline",
        LoginUrlFailure.Timeout => "timed_out",
        LoginUrlFailure.Server => "server_error",
        LoginUrlFailure.MalformedResponse => "bad_response",
        LoginUrlFailure.UnsupportedProvider => "unsupported_provider",
        LoginUrlFailure.UrlConstruction => "url_build_failed",
        _ => "browser_open_failed",
    };

    /// <summary>문구 결정을 순수 데이터로 드러낸 핵심 — 키 + (있으면) 포맷 인수.
    /// <see cref="Message"/> 는 이 둘을 <c>AppCopy</c> 에 꽂을 뿐이다.
    /// </summary>
    internal static (string Key, int? Arg) MessageKey(LoginStartResult result) => result.Failure switch
    {
        LoginUrlFailure.SessionExpired => ("account.oauth.err.sessionExpired", null),
        LoginUrlFailure.RateLimited when result.RetryAfterSeconds is > 0 and var s =>
            ("account.oauth.err.rateLimited", (int)Math.Ceiling((double)s)),
        LoginUrlFailure.RateLimited =>
            ("account.oauth.err.rateLimitedNoDelay", null),
        LoginUrlFailure.Offline => ("onboard.offlineSignIn", null),
        LoginUrlFailure.Timeout => ("account.oauth.err.timedOut", null),
        LoginUrlFailure.Server => ("account.oauth.err.serverError",
            result.Status ?? -1),
        LoginUrlFailure.MalformedResponse => ("account.oauth.err.badResponse", null),
        LoginUrlFailure.UnsupportedProvider => ("account.oauth.err.unsupportedProvider", null),
        LoginUrlFailure.UrlConstruction => ("account.oauth.err.urlBuildFailed", null),
        _ => ("onboard.signInFailed", null),
    };

    /// <summary>실패 결과에 맞는 로컬라이즈된 문구.</summary>
    public static string Message(LoginStartResult result)
    {
        // A null Arg means the key takes no format argument, so the overload without an argument
        // is used.
        var (key, arg) = MessageKey(result);
        // Server failures always carry an argument, -1 when Status is null, so their text never
        // shows an empty placeholder.
        return arg is { } a ? AppCopy.L(key, a) : AppCopy.L(key);
    }

    /// <summary>reason 코드를 로그인 카드 문구 키로 옮긴다. 모르는 코드는 일반 실패 문구.</summary>
    public static string CardMessageKey(string reason) => reason switch
    {
        "access_denied" => "onboard.signInCanceled",
        "invalid_state" => "onboard.signInLinkExpired",
        "client_timeout" => "onboard.signInTimedOut",
        "offline" => "onboard.offlineSignIn",
        "session_expired" => "account.oauth.err.sessionExpired",
        "rate_limited" => "account.oauth.err.rateLimitedNoDelay",
        "timed_out" => "account.oauth.err.timedOut",
        "bad_response" => "account.oauth.err.badResponse",
        "unsupported_provider" => "account.oauth.err.unsupportedProvider",
        "url_build_failed" => "account.oauth.err.urlBuildFailed",
        AccountDeletingReason or ServerCodeAccountDeleting => "onboard.signInAccountDeleting",
        SecondaryLoginOffReason or ServerCodeSecondaryLoginOff => "onboard.signInSecondaryOff",
        UsePrimaryAccountReason or ServerCodeUsePrimaryAccount => "onboard.signInUsePrimary",
        _ => "onboard.signInFailed",
    };
}
