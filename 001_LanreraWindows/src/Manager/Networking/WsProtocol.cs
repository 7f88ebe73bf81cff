using System.Text.Json;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// WebSocket 메시지 엔벨로프.
///
/// 서버는 본문을 payload 또는 data 봉투에 넣으므로 <see cref="Payload"/> 우선,
/// 없으면 <see cref="Data"/>로 본문을 해석한다.
/// </summary>
public sealed record WsEnvelope
{
    public required string Type { get; init; }

    /// <summary>서버 per-session 프레임 순번.</summary>
    public long Generation { get; init; }

    public JsonElement Payload { get; init; }
    public JsonElement Data { get; init; }
    /// <summary>프레임 최상위 JSON.</summary>
    public JsonElement Root { get; init; }

    /// <summary>payload 우선, 없으면 data.</summary>
    public JsonElement Body => Payload.ValueKind == JsonValueKind.Undefined ? Data : Payload;

    /// <summary><c>trace</c> 필드(최상위 → payload → data 순으로 탐색). 없으면 null.</summary>
    public string? TraceParent =>
        ReadTrace(Root) ?? ReadTrace(Payload) ?? ReadTrace(Data);

    /// <summary>
    /// Default or disposed elements can throw on access, so any failure reads as no trace.
    /// </summary>
    private static string? ReadTrace(JsonElement e)
    {
        try
        {
            return e.ValueKind == JsonValueKind.Object &&
                   e.TryGetProperty("trace", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// WS 프레이밍 상수·JSON 빌드·수신 파싱.
/// </summary>
public static class WsProtocol
{
    public const string TypeAuth = "auth";
    public const string TypeReconnect = "reconnect";
    public const string TypeAck = "ack";

    /// <summary>서버 close 4000 — 인증 타임아웃.</summary>
    public const int CloseAuthTimeout = 4000;
    /// <summary>
    /// Codes 4001 to 4003 are the ones IsSessionFatalClose treats as ending the session.
    /// </summary>
    public const int CloseTokenInvalid = 4001;
    public const int CloseTokenExpired = 4002;
    public const int CloseTokenError = 4003;
    /// <summary>서버 close 4004 — owner 등록 실패.</summary>
    public const int CloseOwnerRegisterFailed = 4004;
    /// <summary>서버 close 4005 — 동일 owner 새 세션으로 이전.</summary>
    public const int CloseSessionTakenOver = 4005;

    /// <summary>세션 소멸 close(토큰/인증 실패).</summary>
    public static bool IsSessionFatalClose(int code) =>
        code is CloseTokenInvalid or CloseTokenExpired or CloseTokenError;

    /// <summary>세션 이전 close.</summary>
    public static bool IsSessionTakenOverClose(int code) => code == CloseSessionTakenOver;

    /// <summary>레거시 인증 성공 ack 문구.</summary>
    public static bool IsAuthAck(string text) =>
        string.Equals(text, LegacyAuthAck, StringComparison.Ordinal);

    /// <summary>
    /// Compared ordinally, so any difference in characters, spacing or normalization fails the
    /// match.
    /// </summary>
    private const string LegacyAuthAck = "✅ 인증 성공. 연결 유지 중.";

    /// <summary>인증 성공 엔벨로프.</summary>
    public static WsEnvelope AuthSuccessEnvelope() => new() { Type = "auth_success" };

    public static string AuthFrame(string sessionToken) =>
        JsonSerializer.Serialize(new { type = TypeAuth, token = sessionToken });

    /// <summary>재연결 프레임 — 마지막 수신 seq 포함.</summary>
    public static string ReconnectFrame(long lastSequence) =>
        JsonSerializer.Serialize(new { type = TypeReconnect, lastSequence });

    /// <summary>수신 확인 프레임.</summary>
    public static string AckFrame(long lastSequence) =>
        JsonSerializer.Serialize(new { type = TypeAck, lastSequence });

    /// <summary>
    /// 수신 프레임 파싱. JSON 객체가 아니거나 type이 없으면 null.
    /// </summary>
    public static WsEnvelope? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        JsonDocument doc;
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, which is mapped to null.
            doc = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }

        // The document is disposed after this block, so every element kept in the envelope is
        // cloned first.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("type", out var typeEl) ||
                typeEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var type = typeEl.GetString();
            // An empty type string is rejected too, so Type is never empty on a parsed envelope.
            if (string.IsNullOrEmpty(type)) return null;

            // Generation is not read from the frame and stays 0.
            return new WsEnvelope
            {
                Type = type,
                Payload = root.TryGetProperty("payload", out var p) ? p.Clone() : default,
                Data = root.TryGetProperty("data", out var d) ? d.Clone() : default,
                Root = root.Clone(),
            };
        }
    }
}
