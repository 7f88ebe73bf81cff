using System.Net.Http;
using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// 서버 재확인(428) 절차. 보낸 요청이 428 로 돌아오면 <c>/v1/confirm/begin</c> 에서 그 동작의
/// 재확인 번호(5분 · 한 번)를 받아, 같은 요청을 새로 만들어 번호와 함께 한 번 더 보낸다.
/// 묻는 콜백이 있으면 먼저 사용자에게 묻고, 거절(또는 무응답)이면 보내지 않고 <c>Declined</c> 로 끝낸다.
/// </summary>
public static class ServerConfirm
{
    public const string BeginPath = "/v1/confirm/begin";
    public const string TokenHeader = "X-Confirm-Token";
    public const string ConfirmRequired = "confirm_required";

    /// <summary>보낸 결과 — <see cref="Declined"/> 면 재확인을 하지 않아 두 번째 요청은 가지 않았다.</summary>
    public sealed record ConfirmedResponse(HttpResponseMessage Response, bool Declined) : IDisposable
    {
        public void Dispose() => Response.Dispose();
    }

    /// <summary>Idempotency-Key 헤더 값 — 요청 한 건(재시도 포함)에 하나.</summary>
    public static string NewIdempotencyKey() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// 실패 본문의 에러 코드 — <c>{"detail":"code"}</c> 또는 <c>{"detail":{"code":"..."}}</c>.
    /// JSON 이 아니거나 detail 이 없으면 null.
    /// </summary>
    public static string? ErrorCodeOf(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("detail", out var detail)) return null;
            return detail.ValueKind switch
            {
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Object when detail.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String => code.GetString(),
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <param name="allowPromptReply">묻는 콜백이 없을 때, detail 이 <c>confirm_required</c> 가 아닌 428 에도 재확인으로 답한다.</param>
    /// <param name="askOnRequired">428 이 오면 먼저 사용자에게 묻는 콜백 — false 면 다시 보내지 않는다.</param>
    public static async Task<ConfirmedResponse> SendAsync(
        HttpClient http,
        Func<HttpRequestMessage> build,
        string action,
        bool allowPromptReply = false,
        Func<CancellationToken, Task<bool>>? askOnRequired = null,
        CancellationToken ct = default)
    {
        var first = await http.SendAsync(build(), ct).ConfigureAwait(false);
        if ((int)first.StatusCode != 428) return new ConfirmedResponse(first, false);

        // 묻는 콜백이 있으면 어떤 428 이든 사용자에게 묻는다. 없으면 표준 재확인(confirm_required)에만,
        // allowPromptReply 면 다른 428 에도 답한다.
        if (askOnRequired is not null)
        {
            if (!await askOnRequired(ct).ConfigureAwait(false))
                return new ConfirmedResponse(first, true);
        }
        else if (!allowPromptReply
                 && !string.Equals(ErrorCodeOf(await first.Content.ReadAsStringAsync(ct).ConfigureAwait(false)), ConfirmRequired, StringComparison.Ordinal))
        {
            return new ConfirmedResponse(first, false);
        }

        string? token;
        using (var begin = new HttpRequestMessage(HttpMethod.Post, BeginPath) { Content = ApiClient.JsonBody(new { action }) })
        using (var beginResp = await http.SendAsync(begin, ct).ConfigureAwait(false))
        {
            if (!beginResp.IsSuccessStatusCode)
            {
                Log.Warning("[재확인] 번호 받기 실패 action={Action} status={Status}", action, (int)beginResp.StatusCode);
                return new ConfirmedResponse(first, false);
            }
            token = ReadToken(await beginResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        if (string.IsNullOrEmpty(token))
        {
            Log.Warning("[재확인] 번호 없는 응답 action={Action}", action);
            return new ConfirmedResponse(first, false);
        }

        first.Dispose();
        var again = build();
        again.Headers.TryAddWithoutValidation(TokenHeader, token);
        return new ConfirmedResponse(await http.SendAsync(again, ct).ConfigureAwait(false), false);
    }

    private static string? ReadToken(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("confirm_token", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
