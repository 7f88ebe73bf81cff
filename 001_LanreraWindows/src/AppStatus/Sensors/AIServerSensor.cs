/*
 * Each method reports one AI server client failure to SensorHub. Every event carries the module
 * "AIServerClient", the method's own name as the function, a screen name from SafeScreen, an
 * endpoint tag and a human-readable reason tag. Most methods call Escalate at Error with
 * AutoaiResponseParseFailed. SerializeFailed uses AutoaiJsonSerializeFailed and TokenMissing uses
 * AutoaiNetworkException. DataFieldCreationFailed calls Raise at Warning with
 * AutoaiDataFieldFailed. The class keeps no state of its own, and its calls can come in any order.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// AI server client request/response telemetry.
/// Sensor seam I/O: <see cref="SensorHub.Escalate"/>.
/// </summary>
public static class AIServerSensor
{
    /// <summary>
    /// Reads TelemetryRuntime.CurrentScreenName on every call, so each event is tagged with
    /// whatever screen is current at the moment the failure is reported.
    /// </summary>
    private static string? Screen() => TelemetryRuntime.CurrentScreenName;
    /// <summary>
    /// Null or empty becomes "-", so no event goes out with a blank screen. The `!` only silences
    /// nullable analysis.
    /// </summary>
    private static string SafeScreen() { string? s = Screen(); return string.IsNullOrEmpty(s) ? "-" : s!; }

    /// <summary>JSON serialization failed.</summary>
    public static void SerializeFailed(string endpoint, Exception error)
        => SensorHub.Escalate(
            ErrorCode.AutoaiJsonSerializeFailed,
            SafeScreen(), "AIServerClient", "SerializeFailed", ErrorLevel.Error, error,
            extraTags: new() { ["endpoint"] = endpoint, ["reason"] = $"JSON 직렬화 실패 ({endpoint})" });

    /// <summary>HTTP status failed without retry.</summary>
    public static void HttpNonRetryable(string endpoint, int statusCode, string? responseHint = null)
    {
        // The op tag embeds the status code, so a 404 produces "http_404" and each status can be
        // told apart without parsing the reason text.
        var tags = new Dictionary<string, string> { ["endpoint"] = endpoint, ["op"] = $"http_{statusCode}", ["reason"] = $"HTTP {statusCode} 실패 — 재시도 불가 ({endpoint})" };
        // A null hint adds no responseHint tag. An empty string still adds one. The hint passes
        // through TextClip.Prefix with a limit of 200 before it is tagged.
        if (responseHint != null) { tags["responseHint"] = TextClip.Prefix(responseHint, 200); }
        // No exception is passed here, so the tags are the only detail this event carries.
        SensorHub.Escalate(ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "HttpNonRetryable", ErrorLevel.Error, extraTags: tags);
    }

    /// <summary>Network or timeout failure.</summary>
    public static void NetworkFailed(string endpoint, Exception error)
        => SensorHub.Escalate(
            ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "NetworkFailed", ErrorLevel.Error, error,
            extraTags: new() { ["endpoint"] = endpoint, ["op"] = "network_failed", ["reason"] = $"네트워크 실패 ({endpoint})" });

    /// <summary>All retries consumed.</summary>
    public static void MaxRetryExceeded(string endpoint, int? lastStatusCode, Exception? lastError)
        => SensorHub.Escalate(
            ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "MaxRetryExceeded", ErrorLevel.Error, lastError,
            extraTags: new() { ["endpoint"] = endpoint, ["op"] = "max_retry_exceeded", ["status"] = (lastStatusCode ?? 0).ToString(), ["reason"] = $"최대 재시도 초과 ({endpoint}, status={lastStatusCode ?? 0})" });

    /// <summary>Batch send failed after retries.</summary>
    public static void BatchSendFailed(string endpoint, int batchIndex, int? batchSize = null)
    {
        // The batch index is formatted into both the batch tag and the reason text, so batch 3
        // reads "3" in each.
        var tags = new Dictionary<string, string> { ["endpoint"] = endpoint, ["op"] = "batch_send_failed", ["batch"] = batchIndex.ToString(), ["reason"] = $"배치 {batchIndex} 전송 실패 ({endpoint})" };
        // Only an explicit size adds the tag. A size of 0 still adds "0", while null adds nothing.
        if (batchSize.HasValue) { tags["batchSize"] = batchSize.Value.ToString(); }
        // Like HttpNonRetryable, this passes no exception and relies on the tags alone.
        SensorHub.Escalate(ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "BatchSendFailed", ErrorLevel.Error, extraTags: tags);
    }

    /// <summary>Response is not an HTTP response.</summary>
    public static void InvalidResponse(string endpoint, int? statusCode = null)
    {
        // The op value "invalid_response" separates this case from the other events that share the
        // same error code.
        var tags = new Dictionary<string, string> { ["endpoint"] = endpoint, ["op"] = "invalid_response", ["reason"] = $"응답이 HTTP 응답이 아님 ({endpoint})" };
        // This tag is keyed "status_code", while MaxRetryExceeded uses "status", so a query must
        // match the key each event actually uses.
        if (statusCode.HasValue) { tags["status_code"] = statusCode.Value.ToString(); }
        // No exception is passed, so only the tags describe the bad response.
        SensorHub.Escalate(ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "InvalidResponse", ErrorLevel.Error, extraTags: tags);
    }

    /// <summary>Batch send threw an exception.</summary>
    public static void BatchException(string endpoint, Exception error)
        => SensorHub.Escalate(
            ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "BatchException", ErrorLevel.Error, error,
            extraTags: new() { ["endpoint"] = endpoint, ["op"] = "batch_exception", ["reason"] = $"배치 전송 예외 ({endpoint})" });

    /// <summary>Endpoint string is not a valid URL.</summary>
    public static void InvalidURL(string endpoint)
        => SensorHub.Escalate(
            ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "InvalidURL", ErrorLevel.Error,
            extraTags: new() { ["endpoint"] = endpoint, ["op"] = "invalid_url", ["reason"] = $"잘못된 URL ({endpoint})" });

    /// <summary>A requested field could not be exposed as a data field.</summary>
    public static void DataFieldCreationFailed(string endpoint, string identifier)
        => SensorHub.Raise(
            ErrorCode.AutoaiDataFieldFailed,
            new ErrorContext(SafeScreen(), "AIServerClient", "DataFieldCreationFailed"),
            ErrorLevel.Warning,
            tags: new() { ["endpoint"] = endpoint, ["identifier"] = identifier, ["reason"] = $"데이터 필드 생성 실패 ({identifier})" });

    /// <summary>No valid data fields could be extracted.</summary>
    public static void EmptyPayload(string endpoint, string context)
        => SensorHub.Escalate(
            ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "EmptyPayload", ErrorLevel.Error,
            extraTags: new() { ["endpoint"] = endpoint, ["op"] = "empty_payload", ["detail"] = context, ["reason"] = $"유효한 데이터 필드가 없음 ({endpoint})" });

    /// <summary>Email store fetch failed; the raw account is only sent redacted or hashed.</summary>
    public static void StoreFetchFailed(string endpoint, string account)
    {
        // The account is normalized and masked first. Only accountRef reaches the tags and the
        // reason text, and the raw account is used nowhere else except as input to
        // ComputeAccountHash.
        string accountRef = PIIRedactor.NormalizedAccountRef(account);
        // The tag set is built before the hash is known, because the hash is added only when it
        // has a value.
        var tags = new Dictionary<string, string>
        {
            ["endpoint"] = endpoint,
            ["op"] = "store_fetch_failed",
            // Normalized masked account: cardinality-safe fallback when no session account id is available.
            ["account"] = accountRef,
            ["reason"] = $"이메일 스토어 조회 실패 ({accountRef})",
        };
        // Account hash (empty pre-login).
        string accountHash = TelemetryRuntime.ComputeAccountHash(account);
        // Skipping an empty hash keeps a blank accountIdHash tag out of the event.
        if (!string.IsNullOrEmpty(accountHash)) { tags["accountIdHash"] = accountHash; }
        // This escalates without an exception, so the account reference and hash are the
        // correlating detail.
        SensorHub.Escalate(ErrorCode.AutoaiResponseParseFailed,
            SafeScreen(), "AIServerClient", "StoreFetchFailed", ErrorLevel.Error, extraTags: tags);
    }

    /// <summary>Token missing before an authenticated request.</summary>
    public static void TokenMissing(string endpoint)
        => SensorHub.Escalate(
            ErrorCode.AutoaiNetworkException,
            SafeScreen(), "AIServerClient", "TokenMissing", ErrorLevel.Error,
            extraTags: new() { ["endpoint"] = endpoint, ["reason"] = $"세션 토큰 없음 ({endpoint})" });

}
