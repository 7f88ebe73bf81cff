/*
 * Sends domain registration, domain verification and mailbox creation requests as JSON to hosting
 * endpoints through the shared ApiClient. It turns the responses into typed records or a
 * HostingApiException. SendAsync builds a fresh request message for each send. Only mailbox
 * creation carries an idempotency key and a confirm action, which route it through ServerConfirm
 * so a 428 can be put to the user and the request repeated. Error bodies are reduced to a detail
 * code before being logged and thrown. StringOrNumberConverter reads JSON strings or numbers into
 * string values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>96E 호스팅-와이어 직통 클라이언트 — 도메인/메일박스 등록·인증.</summary>
public sealed class HostingApiClient
{
    /// <summary>
    /// Web defaults mean camelCase property names, and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ApiClient _api;
    private readonly AppLogger _log;

    public HostingApiClient(ApiClient api, AppLogger log)
    {
        _api = api;
        _log = log;
    }

    public Task<DomainRegisterResp> RegisterDomainAsync(string domain, string? orgId = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, string> { ["domain"] = domain };
        // org_id is sent only when given; null or empty leaves it out of the body.
        if (!string.IsNullOrEmpty(orgId)) body["org_id"] = orgId;
        return SendAsync<DomainRegisterResp>(HttpMethod.Post, "/hosting/domain/register", body, ct);
    }

    public Task<DomainVerifyResp> VerifyDomainAsync(string domain, CancellationToken ct = default)
        => SendAsync<DomainVerifyResp>(HttpMethod.Post, "/hosting/domain/verify",
            new Dictionary<string, string> { ["domain"] = domain }, ct);

    /// <param name="confirmReset">
    /// 메일박스 재설정 확인(428)이 오면 이 콜백으로 사용자에게 묻는다 — false/무응답이면
    /// 보내지 않은 채 <see cref="HostingApiException"/>(ConfirmDeclined) 로 끝낸다.
    /// </param>
    public Task<MailboxCreateResp> CreateMailboxAsync(
        string domain, string localpart, CancellationToken ct = default,
        Func<CancellationToken, Task<bool>>? confirmReset = null)
        => SendAsync<MailboxCreateResp>(HttpMethod.Post, "/hosting/mailbox/create",
            new Dictionary<string, string> { ["domain"] = domain, ["localpart"] = localpart }, ct,
            ServerConfirm.NewIdempotencyKey(), "hosting_mailbox.reset", confirmReset);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct,
        string? idempotencyKey = null,
        string? confirmAction = null,
        Func<CancellationToken, Task<bool>>? askOnRequired = null)
    {
        // 요청 메시지는 보낼 때마다 새로 만든다(확인 뒤 재시도 포함).
        HttpRequestMessage Build()
        {
            var req = new HttpRequestMessage(method, path);
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            if (idempotencyKey is not null)
                req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
            return req;
        }

        // One client per call, disposed when SendAsync ends, after the response body has been
        // read.
        using var http = _api.CreateClient();
        // confirmAction 이 있을 때만 428 확인 경로(ServerConfirm)를 탄다.
        HttpResponseMessage resp;
        string text;
        if (confirmAction is null)
        {
            // Without a confirm action, a 428 is handled like any other failure status below.
            resp = await http.SendAsync(Build(), ct);
        }
        else
        {
            // ServerConfirm gets the Build delegate rather than a message, so it can send a second
            // fresh request after the user confirms. Both requests carry the same idempotency key
            // captured above.
            var confirmed = await ServerConfirm.SendAsync(
                http, Build, confirmAction, false, askOnRequired, ct);
            if (confirmed.Declined)
            {
                // The declined result is disposed here. It surfaces as status 428 with
                // ConfirmDeclined set, so callers can tell it apart from a plain failure.
                confirmed.Dispose();
                _log.Info("Hosting API {Method} — 사용자가 다시 만들기를 확인하지 않음(보내지 않음) action={Action}",
                    method.Method, confirmAction);
                throw new HostingApiException(428, "confirm_required") { ConfirmDeclined = true };
            }
            resp = confirmed.Response;
        }
        using (resp)
        {
            // The body is read before the status check so that failures can log and throw its
            // detail code.
            text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // 실패 본문(detail)을 추적 필드로 남긴다 — 토큰·인증 헤더는 싣지 않는다.
                var detail = TryExtractDetail(text);
                _log.Warn("Hosting API {Method} {Path} failed: {Status} {Detail}", method.Method, path, (int)resp.StatusCode, detail);
                throw new HostingApiException((int)resp.StatusCode, detail);
            }
            // A body that deserializes to null, such as the JSON literal null, is reported with
            // the success status code.
            return JsonSerializer.Deserialize<T>(text, Json)
                   ?? throw new HostingApiException((int)resp.StatusCode, "empty response body");
        }
    }

    private static string? TryExtractDetail(string body) => ServerConfirm.ErrorCodeOf(body);
}

/// <summary>호스팅 API 실패 — 상태·실패 detail 코드를 담는다(96E API 스펙).</summary>
public sealed class HostingApiException : Exception
{
    public int StatusCode { get; }
    public string? Detail { get; }

    /// <summary>
    /// 재설정 확인이 필요했지만(428) 사용자가 확인하지 않았다(또는 응답이 없었다) — 보내지
    /// 않았고 서버 상태도 바뀌지 않았다. 호출측은 일반 실패와 달리 "요청하지 않았다"는
    /// 사실로 문구를 낸다.
    /// </summary>
    public bool ConfirmDeclined { get; init; }

    /// <summary>
    /// Example message: "hosting API failed: 428 confirm_required".
    /// </summary>
    public HostingApiException(int statusCode, string? detail)
        : base($"hosting API failed: {statusCode} {detail}")
    {
        StatusCode = statusCode;
        Detail = detail;
    }
}

/// <summary>JSON 의 문자열·숫자 값을 문자열로 읽는다.</summary>
internal sealed class StringOrNumberConverter : JsonConverter<string?>
{
    /// <summary>
    /// Integers keep their exact digits. Other numbers go through double and are formatted with the
    /// current culture, so 42 reads as "42" and 1.5 as "1.5" under an invariant-like culture.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.TryGetInt64(out var l) ? l.ToString() : reader.GetDouble().ToString(),
            JsonTokenType.Null => null,
            _ => null,
        };

    /// <summary>
    /// Always writes a JSON string, so a number that was read in is written back quoted.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
