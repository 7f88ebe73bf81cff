using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// The outcome of asking Supabase for the Google OAuth sign-in URL without opening a browser.
/// </summary>
/// <param name="Started">True once the URL the sign-in browser window should navigate to has been produced.</param>
/// <param name="Failure">Why <see cref="Started"/> is false; null on success.</param>
/// <param name="Status">The HTTP status of a rejected request, if any.</param>
/// <param name="RetryAfterSeconds">The server's <c>Retry-After</c> value, if any.</param>
/// <param name="Error">The underlying exception, if any.</param>
public sealed record LoginStartResult(
    bool Started,
    LoginUrlFailure? Failure = null,
    int? Status = null,
    double? RetryAfterSeconds = null,
    Exception? Error = null)
{
    /// <summary>A successful start, carrying no failure detail.</summary>
    public static readonly LoginStartResult Success = new(Started: true);
}

/// <summary>
/// Supabase <c>GET /auth/v1/authorize</c> (with <c>provider</c>, <c>redirect_to</c>,
/// and <c>skip_http_redirect=true</c>) returns the OAuth destination as JSON
/// under the key <c>login_url</c>.
/// </summary>
internal sealed record OAuthStartResponse(
    [property: JsonPropertyName("login_url")] string? LoginUrl);

/// <summary>Supabase Auth session response shape.</summary>
internal sealed record SessionInfoResponse(
    string? AccessToken,
    string? RefreshToken,
    int ExpiresIn);

/// <summary>check-device response shape.</summary>
internal sealed record CheckDeviceResponse(
    [property: JsonPropertyName("isfirst")] bool IsFirst,
    [property: JsonPropertyName("emails")] List<LinkedEmailMeta> Emails);

/// <summary>One entry of <see cref="CheckDeviceResponse.Emails"/>.</summary>
internal sealed record LinkedEmailMeta(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("type")] string Type);

/// <summary>The outcome of requesting a data-export verification code.</summary>
/// <param name="Outcome">What the send result means.</param>
/// <param name="SentTo">The address that received the code.</param>
/// <param name="ExpiresIn">Seconds until the code stops working.</param>
/// <param name="ResendAfter">Seconds the server makes a resend wait.</param>
public sealed record DataExportCodeResult(
    DataExportOutcome Outcome,
    string? SentTo = null,
    int ExpiresIn = 0,
    int ResendAfter = 0);

/// <summary>The outcome of presenting a data-export verification code.</summary>
/// <param name="Outcome">What the server answered.</param>
/// <param name="TempPath">The downloaded export archive.</param>
/// <param name="RequestId">The server's request id, for matching a user report to the server log.</param>
/// <param name="ManifestSha256">The server's manifest digest.</param>
/// <param name="Bytes">The archive size.</param>
public sealed record DataExportDownload(
    DataExportOutcome Outcome,
    string? TempPath = null,
    string? RequestId = null,
    string? ManifestSha256 = null,
    long Bytes = 0);
