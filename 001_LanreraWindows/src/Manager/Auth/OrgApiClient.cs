/*
 * Wraps the organization endpoints. Each public method builds a path, escaping every
 * caller-supplied segment through Seg, plus an optional flat string-dictionary JSON body, and
 * hands it to one of two senders. SendAsync issues a single request. SendConfirmedAsync passes
 * ServerConfirm.SendAsync a factory that builds a new request message on each call. Both paths end
 * in ReadAsync, which logs and throws OrgApiException on a non-success status and otherwise
 * deserializes the body into the snake_case-mapped records declared below.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Thin client for the Groups / Organizations endpoints.
/// Every request goes through the shared <see cref="ApiClient"/>.
/// </summary>
public sealed class OrgApiClient
{
    /// <summary>
    /// Source of the HttpClient for each request; every send creates its own client and disposes it
    /// when the call finishes.
    /// </summary>
    private readonly ApiClient _api;
    private readonly AppLogger _log;
    public OrgApiClient(ApiClient api, AppLogger log)
    {
        _api = api;
        _log = log;
    }

    public Task<OrgListResp> GetMineAsync(CancellationToken ct = default)
        => SendAsync<OrgListResp>(HttpMethod.Get, "/org/mine", null, ct);

    /// <summary>
    /// The idempotency key is generated once per call, so two separate CreateAsync calls with the
    /// same name carry different keys.
    /// </summary>
    public Task<OrgCreateResp> CreateAsync(string name, CancellationToken ct = default)
        => SendAsync<OrgCreateResp>(HttpMethod.Post, "/org/create",
            new Dictionary<string, string> { ["name"] = name }, ct, ServerConfirm.NewIdempotencyKey());

    public Task<OrgInviteResp> InviteAsync(string orgId, string email, string role,
        string? localpart = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, string> { ["email"] = email, ["role"] = role };
        // Null and empty localpart are treated alike: the field is left out of the body rather
        // than sent blank.
        if (!string.IsNullOrEmpty(localpart)) body["localpart"] = localpart!;
        // The last template argument is what gets logged on failure, so the warning shows
        // "{org_id}" instead of the real organization id.
        return SendConfirmedAsync<OrgInviteResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/invite",
            "org.invite.create", ct, "/org/{org_id}/invite", body, ServerConfirm.NewIdempotencyKey());
    }

    public Task<OrgInvitePreview> PreviewInviteAsync(string token, CancellationToken ct = default)
        => SendAsync<OrgInvitePreview>(HttpMethod.Post, "/org/invite/preview",
            new Dictionary<string, string> { ["token"] = token }, ct);

    public Task<OrgInviteCodeResp> SendInviteCodeAsync(string token, CancellationToken ct = default)
        => SendAsync<OrgInviteCodeResp>(HttpMethod.Post, "/org/invite/code",
            new Dictionary<string, string> { ["token"] = token }, ct);

    public Task<OrgAcceptResp> AcceptInviteByTokenAsync(string token, string? code = null,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, string> { ["token"] = token };
        if (!string.IsNullOrEmpty(code)) body["code"] = code!;
        // Accepting by token and accepting by id hit the same endpoint and differ only in whether
        // the body carries "token" (plus optional "code") or "invite_id".
        return SendAsync<OrgAcceptResp>(HttpMethod.Post, "/org/invite/accept", body, ct,
            ServerConfirm.NewIdempotencyKey());
    }

    public Task<OrgAcceptResp> AcceptInviteByIdAsync(string inviteId, CancellationToken ct = default)
        => SendAsync<OrgAcceptResp>(HttpMethod.Post, "/org/invite/accept",
            new Dictionary<string, string> { ["invite_id"] = inviteId }, ct, ServerConfirm.NewIdempotencyKey());

    public Task<OrgMembersResp> GetMembersAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgMembersResp>(HttpMethod.Get, $"/org/{Seg(orgId)}/members", null, ct);

    public Task<OrgDomainsResp> GetDomainsAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgDomainsResp>(HttpMethod.Get, $"/org/{Seg(orgId)}/domains", null, ct);

    public Task<OrgPendingResp> GetPendingForMeAsync(CancellationToken ct = default)
        => SendAsync<OrgPendingResp>(HttpMethod.Get, "/org/pending-for-me", null, ct);

    public Task<OrgInvitesResp> GetInvitesAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgInvitesResp>(HttpMethod.Get, $"/org/{Seg(orgId)}/invites", null, ct);

    public Task<OrgSharedAddressesResp> GetSharedAddressesAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgSharedAddressesResp>(HttpMethod.Get, $"/org/{Seg(orgId)}/shared-addresses", null, ct);

    public Task<OrgSharedAddressCreds> CreateSharedAddressAsync(string orgId, string localpart,
        string domain, CancellationToken ct = default)
        => SendAsync<OrgSharedAddressCreds>(HttpMethod.Post, $"/org/{Seg(orgId)}/shared-address",
            new Dictionary<string, string> { ["localpart"] = localpart, ["domain"] = domain }, ct,
            ServerConfirm.NewIdempotencyKey());

    /// <summary>
    /// This is a GET routed through confirmation with no body; both ids in the logged path are
    /// replaced by placeholders.
    /// </summary>
    public Task<OrgSharedAddressCreds> GetSharedAddressCredentialsAsync(string orgId,
        string localpart, CancellationToken ct = default)
        => SendConfirmedAsync<OrgSharedAddressCreds>(HttpMethod.Get,
            $"/org/{Seg(orgId)}/shared-address/{Seg(localpart)}/credentials",
            "shared_address.credentials", ct, "/org/{org_id}/shared-address/{localpart}/credentials");

    public Task<OrgActionResp> CancelInviteAsync(string orgId, string inviteId, CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post,
            $"/org/{Seg(orgId)}/invite/{Seg(inviteId)}/cancel", null, ct);

    public Task<OrgActionResp> DeclineInviteAsync(string inviteId, CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post, "/org/invite/decline",
            new Dictionary<string, string> { ["invite_id"] = inviteId }, ct);

    public Task<OrgActionResp> DeclineInviteByTokenAsync(string token, string? code = null,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, string> { ["token"] = token };
        if (!string.IsNullOrEmpty(code)) body["code"] = code!;
        return SendAsync<OrgActionResp>(HttpMethod.Post, "/org/invite/decline", body, ct);
    }

    /// <summary>
    /// No log template is given, so a failure logs the real escaped org id and member reference.
    /// </summary>
    public Task<OrgActionResp> RemoveMemberAsync(string orgId, string memberRef,
        CancellationToken ct = default)
        => SendConfirmedAsync<OrgActionResp>(HttpMethod.Delete,
            $"/org/{Seg(orgId)}/member/{Seg(memberRef)}", "org.member.remove", ct);

    public Task<OrgActionResp> DeleteSharedAddressAsync(string orgId, string localpart,
        CancellationToken ct = default)
        => SendConfirmedAsync<OrgActionResp>(HttpMethod.Delete,
            $"/org/{Seg(orgId)}/shared-address/{Seg(localpart)}", "shared_address.delete", ct,
            "/org/{id}/shared-address/{localpart}");

    public Task<OrgActionResp> RotateSharedPasswordAsync(string orgId, string localpart,
        CancellationToken ct = default)
        => SendConfirmedAsync<OrgActionResp>(HttpMethod.Post,
            $"/org/{Seg(orgId)}/shared-address/{Seg(localpart)}/rotate-password",
            "shared_address.password_rotate", ct, "/org/{id}/shared-address/{localpart}/rotate-password");

    public Task<OrgActionResp> LeaveAsync(string orgId, CancellationToken ct = default)
        => SendConfirmedAsync<OrgActionResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/leave",
            "org.leave", ct);

    public Task<OrgActionResp> DeleteOrgAsync(string orgId, CancellationToken ct = default)
        => SendConfirmedAsync<OrgActionResp>(HttpMethod.Delete, $"/org/{Seg(orgId)}",
            "org.delete", ct);

    /// <summary>
    /// Unlike RemoveMemberAsync, the member reference travels in the JSON body rather than as a
    /// path segment.
    /// </summary>
    public Task<OrgActionResp> OfferTransferAsync(string orgId, string memberRef,
        CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/transfer",
            new Dictionary<string, string> { ["member_ref"] = memberRef }, ct);

    public Task<OrgActionResp> AcceptTransferAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/transfer/accept", null, ct);

    public Task<OrgActionResp> DeclineTransferAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/transfer/decline", null, ct);

    public Task<OrgActionResp> CancelTransferAsync(string orgId, CancellationToken ct = default)
        => SendAsync<OrgActionResp>(HttpMethod.Post, $"/org/{Seg(orgId)}/transfer/cancel", null, ct);

    /// <summary>
    /// Web defaults use camelCase naming and case-insensitive matching, but set no dictionary key
    /// policy, so body keys such as "invite_id" serialize unchanged; the records' JsonPropertyName
    /// attributes take precedence over the naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        string? idempotencyKey = null)
    {
        // The relative path only resolves if the client from ApiClient carries a base address.
        using var http = _api.CreateClient();
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        // TryAddWithoutValidation adds the key as given, without the header parser inspecting its
        // format.
        if (idempotencyKey is not null)
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        using var resp = await http.SendAsync(req, ct);
        // Status handling lives entirely in ReadAsync; this method does not check the response
        // itself.
        return await ReadAsync<T>(resp, method, path, ct);
    }

    /// <summary>
    /// Send an action that needs server-side confirmation through <see cref="ServerConfirm"/>.
    /// </summary>
    private async Task<T> SendConfirmedAsync<T>(HttpMethod method, string path, string action,
        CancellationToken ct, string? logPath = null, object? body = null, string? idempotencyKey = null)
    {
        using var http = _api.CreateClient();
        // Closes over method, path, body and key, so every message it builds is identical,
        // including the same Idempotency-Key on every one.
        HttpRequestMessage Make()
        {
            var req = new HttpRequestMessage(method, path);
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json),
                    Encoding.UTF8, "application/json");
            if (idempotencyKey is not null)
                req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
            return req;
        }

        // Disposing the confirmed result is left to this using; only its Response is read, before
        // disposal.
        using var confirmed = await ServerConfirm.SendAsync(http, Make, action, ct: ct);
        // Falls back to the real path when the caller supplied no template for logging.
        return await ReadAsync<T>(confirmed.Response, method, logPath ?? path, ct);
    }

    private async Task<T> ReadAsync<T>(HttpResponseMessage resp, HttpMethod method, string path, CancellationToken ct)
    {
        // The body is read before the status check so that a failed response's detail can be
        // extracted and logged.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = TryExtractDetail(body);
            _log.Warn("Org API {Method} {Path} failed: {Status} {Detail}",
                method.Method, path, (int)resp.StatusCode, detail);
            // The exception carries the numeric status and the extracted code, which is null when
            // the body had no usable "detail".
            throw new OrgApiException((int)resp.StatusCode, detail);
        }
        // A body of JSON null deserializes to null and is reported as an OrgApiException carrying
        // the success status, while an empty or malformed body makes Deserialize throw
        // JsonException instead.
        return JsonSerializer.Deserialize<T>(body, Json)
               ?? throw new OrgApiException((int)resp.StatusCode, "empty response body");
    }

    /// <summary>
    /// Returns ServerConfirm's error code only when the body parses as a JSON object with a
    /// "detail" property. Non-JSON text, or a root that is an array or scalar (where TryGetProperty
    /// throws), falls into the catch and yields null.
    /// </summary>
    private static string? TryExtractDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("detail", out _)
                ? ServerConfirm.ErrorCodeOf(body) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Escapes the value so it stays a single path segment: "a b/c" becomes "a%20b%2Fc", so a slash
    /// cannot add a path level. Null becomes an empty segment, producing a double slash in the
    /// path.
    /// </summary>
    private static string Seg(string value) => Uri.EscapeDataString(value ?? string.Empty);
}

/// <summary>Non-2xx response from the org endpoints.</summary>
public sealed class OrgApiException : Exception
{
    /// <summary>
    /// The HTTP status code, which can be a 2xx value when a successful response carried a null
    /// body.
    /// </summary>
    public int StatusCode { get; }
    public string? Detail { get; }
    public OrgApiException(int statusCode, string? detail)
        : base($"org API failed: {statusCode} {detail}")
    {
        StatusCode = statusCode;
        Detail = detail;
    }
}

/// <summary>Invite preview.</summary>
public sealed record OrgInvitePreview(
    [property: JsonPropertyName("org_name")] string OrgName,
    [property: JsonPropertyName("role")] string Role)
{
    /// <summary>
    /// Stays false when the response omits the field.
    /// </summary>
    [JsonPropertyName("address_matched")] public bool AddressMatched { get; init; }
    [JsonPropertyName("invited_address")] public string? InvitedAddress { get; init; }
}

/// <summary>
/// Response to a request for an invite verification code; "sent_to", "expires_in" and
/// "resend_after" bind to the positional properties through their JsonPropertyName attributes.
/// </summary>
public sealed record OrgInviteCodeResp(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("sent_to")] string SentTo,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("resend_after")] int ResendAfter);
