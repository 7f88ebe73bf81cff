/*
 * Sends one diagnostic report to the server and can remove the server copy, returning status
 * values instead of throwing. UploadAsync reads the bundle ZIP from disk before it touches the
 * network. It then posts the ZIP with the manifest as a multipart form and classifies the reply
 * through ReadStoredId, or through ReadErrorCode and MapStatus. DeleteAsync sends a DELETE only
 * for an ID that passes DiagnosticBundleBuilder.IsReportId. Both paths end in a Finish overload,
 * which logs only the status, HTTP code, size and elapsed time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lanrera.Windows.Manager.Networking;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// 문제 보고 묶음을 서버에 한 번 올리고, 필요하면 서버에 올린 사본을 지운다. 재시도는 하지 않는다.
/// </summary>
public sealed class DiagnosticReportUploader
{
    /// <summary>업로드 요청 하나의 시간 상한.</summary>
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A relative path, so each request is resolved against the BaseAddress of the client the
    /// factory returns.
    /// </summary>
    public const string Endpoint = "/api/diagnostics/report";
    /// <summary>
    /// Multipart part names for the two parts; the bundle part also carries the file name reportId
    /// + ".zip".
    /// </summary>
    public const string ManifestField = "manifest";
    public const string BundleField = "bundle";

    /// <summary>
    /// Called once per request, and each client it returns is disposed when that request finishes.
    /// </summary>
    private readonly Func<HttpClient> _clientFactory;

    /// <summary>
    /// Binds api.CreateClient as a method group, so every upload or delete asks for a fresh client.
    /// </summary>
    public DiagnosticReportUploader(ApiClient api) : this(api.CreateClient) { }

    internal DiagnosticReportUploader(Func<HttpClient> clientFactory) => _clientFactory = clientFactory;

    /// <summary>
    /// manifest.json(UTF-8 원본 바이트)과 묶음 ZIP을 한 번만 올린다. HTTP 오류 몸통엔 Bearer·내부 주소·원본
    /// 경로가 섞일 수 있어 화면·로그에 남기지 않는다. 어떤 실패든 예외로 사람 흐름을 되돌리지 않고 상태로 돌려준다.
    /// </summary>
    public async Task<DiagnosticUploadResult> UploadAsync(string reportId, byte[] manifestJson, string zipPath, CancellationToken ct = default)
    {
        // Started before the file read, so ElapsedMs covers disk time as well as the network round
        // trip.
        var sw = Stopwatch.StartNew();

        byte[] zip;
        try
        {
            // The whole ZIP is loaded into memory before sending; a read failure ends the call
            // here and no request is made.
            zip = await File.ReadAllBytesAsync(zipPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation coming from ct counts as Cancelled here; bytes is 0 because
            // nothing was sent.
            return Finish(DiagnosticUploadStatus.Cancelled, http: null, serverId: null, bytes: 0, reportId, sw);
        }
        catch (Exception e)
        {
            Log.Warning("[문제 보고] 업로드 — report={Report} · 묶음을 못 읽음 {Error}", reportId, e.GetType().Name);
            // Any other read error, such as a missing or locked file, becomes BundleMissing, and
            // only the exception type name is logged, never the path.
            return Finish(DiagnosticUploadStatus.BundleMissing, http: null, serverId: null, bytes: 0, reportId, sw);
        }

        try
        {
            // Disposed at the end of this try block together with the form, the request and the
            // response.
            using var http = _clientFactory();
            // 이 요청의 시간 상한을 트레이스에 함께 남긴다.
            http.Timeout = UploadTimeout;
            using var form = new MultipartFormDataContent();
            var m = new ByteArrayContent(manifestJson);
            // The manifest bytes go out unchanged and are labelled as UTF-8 JSON; nothing is
            // re-encoded here.
            m.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            form.Add(m, ManifestField);
            var z = new ByteArrayContent(zip);
            z.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            form.Add(z, BundleField, reportId + ".zip");

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = form };
            ApiTraceHandler.NoteTimeLimit(request, UploadTimeout);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);

            // The status code is taken before the body, so a failed body read still leaves the
            // HTTP code for classification.
            var code = (int)response.StatusCode;
            string? body = null;
            // Body read errors other than cancellation are swallowed and body stays null; on a 2xx
            // this makes ReadStoredId report stored=false, so the status is BadResponse.
            try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception readFail) when (readFail is not OperationCanceledException)
            {
                // 몸통을 못 읽으면 저장 확인도 없으므로 성공으로 보지 않는다.
                Log.Debug("[문제 보고] 업로드 응답 몸통을 못 읽음 — {Error}", readFail.GetType().Name);
            }

            string? serverId = null;
            string? errorCode = null;
            DiagnosticUploadStatus status;
            // A 2xx code alone is not success; the JSON must also say status=stored.
            if (code is >= 200 and < 300)
            {
                // stored and serverId are decided separately, so a body with status stored but a
                // malformed report_id gives Stored with a null serverId.
                serverId = ReadStoredId(body, out var stored);
                // 서버를 신뢰하지 않는다 — 저장됐다는 확인이 없으면 성공으로 표시하지 않는다.
                status = stored ? DiagnosticUploadStatus.Stored : DiagnosticUploadStatus.BadResponse;
            }
            else
            {
                // The error code comes only from error_code, either at the root or under detail;
                // for example, 429 with daily_limit becomes DailyLimit, and 429 without it becomes
                // RateLimited.
                errorCode = ReadErrorCode(body);
                status = MapStatus(code, errorCode);
            }

            // errorCode fills both the logged error and the result's server error, and both are
            // null on a 2xx. bytes is the ZIP length, not the size of the whole multipart body.
            return Finish(status, http: code, serverId: serverId, bytes: zip.Length, reportId, sw, error: errorCode, serverError: errorCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Must come before the TaskCanceledException catch, because TaskCanceledException
            // derives from OperationCanceledException. The when filter sends only caller
            // cancellation here and lets other cancellations fall through.
            return Finish(DiagnosticUploadStatus.Cancelled, http: null, serverId: null, bytes: zip.Length, reportId, sw);
        }
        catch (TaskCanceledException)
        {
            // CancellationToken 없이 HttpClient.Timeout이 끊은 요청 — 네트워크 오류와 구분해 보고한다.
            return Finish(DiagnosticUploadStatus.Timeout, http: null, serverId: null, bytes: zip.Length, reportId, sw);
        }
        catch (HttpRequestException e)
        {
            // StatusCode is null for connection-level failures, which then count as NetworkError;
            // with a code, the exception maps like a response, for example 503 gives
            // StorageUnavailable.
            var httpStatus = (int?)e.StatusCode;
            return Finish(httpStatus.HasValue ? MapStatus(httpStatus.Value) : DiagnosticUploadStatus.NetworkError,
                http: httpStatus, serverId: null, bytes: zip.Length, reportId, sw, error: e.GetType().Name);
        }
        catch (Exception e)
        {
            // A catch-all so no exception reaches the caller; the type name is the only detail
            // kept.
            return Finish(DiagnosticUploadStatus.NetworkError, http: null, serverId: null, bytes: zip.Length, reportId, sw, error: e.GetType().Name);
        }
    }

    /// <summary>
    /// 서버에 올린 보고 원본을 지운다. 업로드와 마찬가지로 예외를 사람 흐름으로 되돌리지 않고 상태로 돌려준다.
    /// </summary>
    public async Task<DiagnosticDeleteStatus> DeleteAsync(string reportId, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // An ID that fails IsReportId is rejected locally with the fixed error bad_report_id, and
        // no request is sent.
        if (!DiagnosticBundleBuilder.IsReportId(reportId))
            return Finish(DiagnosticDeleteStatus.Rejected, http: null, reportId, sw, "bad_report_id");
        try
        {
            using var http = _clientFactory();
            // The ID is percent-escaped into the path, so reserved characters such as / stay
            // inside one segment.
            using var response = await http
                .DeleteAsync($"{Endpoint}/{Uri.EscapeDataString(reportId)}", ct)
                .ConfigureAwait(false);
            var code = (int)response.StatusCode;
            // Arms are tried in order, so 503 has to come before >= 500 and 404 before >= 400. For
            // example, 404 gives NotYours, 409 gives Rejected and 502 gives ServerError, while a
            // 1xx or 3xx code falls to the last arm and also becomes ServerError.
            var status = code switch
            {
                >= 200 and < 300 => DiagnosticDeleteStatus.Deleted,
                404 => DiagnosticDeleteStatus.NotYours,
                401 or 403 => DiagnosticDeleteStatus.Unauthorized,
                503 => DiagnosticDeleteStatus.StorageUnavailable,
                >= 500 => DiagnosticDeleteStatus.ServerError,
                >= 400 => DiagnosticDeleteStatus.Rejected,
                _ => DiagnosticDeleteStatus.ServerError,
            };
            return Finish(status, http: code, reportId, sw);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Finish(DiagnosticDeleteStatus.Cancelled, http: null, reportId, sw);
        }
        catch (TaskCanceledException)
        {
            // CancellationToken 없이 HttpClient.Timeout이 끊은 요청 — 네트워크 오류와 구분해 보고한다.
            return Finish(DiagnosticDeleteStatus.Timeout, http: null, reportId, sw);
        }
        catch (HttpRequestException e)
        {
            // Unlike upload, any status code on the exception is only logged; the result is
            // NetworkError either way.
            var httpStatus = (int?)e.StatusCode;
            return Finish(DiagnosticDeleteStatus.NetworkError, http: httpStatus, reportId, sw, error: e.GetType().Name);
        }
        catch (Exception e)
        {
            return Finish(DiagnosticDeleteStatus.NetworkError, http: null, reportId, sw, error: e.GetType().Name);
        }
    }

    /// <summary>응답 코드와 오류 코드를 장애 분류로 바꾼다. 서버 상세 문구는 쓰지 않는다(원본 경로가 섞일 수 있음).</summary>
    internal static DiagnosticUploadStatus MapStatus(int code, string? errorCode = null) => code switch
    {
        >= 200 and < 300 => DiagnosticUploadStatus.Stored,
        // 세션이 없거나 만료됨.
        401 or 403 => DiagnosticUploadStatus.Unauthorized,
        413 => DiagnosticUploadStatus.TooLarge,
        429 when string.Equals(errorCode, "daily_limit", StringComparison.OrdinalIgnoreCase) => DiagnosticUploadStatus.DailyLimit,
        429 => DiagnosticUploadStatus.RateLimited,
        503 => DiagnosticUploadStatus.StorageUnavailable,
        >= 400 and < 500 => DiagnosticUploadStatus.Rejected,
        >= 500 => DiagnosticUploadStatus.ServerError,
        _ => DiagnosticUploadStatus.BadResponse,
    };

    /// <summary>전송 상태의 고정 문자열 표현.</summary>
    public static string StatusWire(DiagnosticUploadStatus status) => status switch
    {
        DiagnosticUploadStatus.Stored => "stored",
        DiagnosticUploadStatus.TooLarge => "too_large",
        DiagnosticUploadStatus.DailyLimit => "daily_limit",
        DiagnosticUploadStatus.RateLimited => "rate_limited",
        DiagnosticUploadStatus.StorageUnavailable => "storage_unavailable",
        DiagnosticUploadStatus.Unauthorized => "unauthorized",
        DiagnosticUploadStatus.Rejected => "rejected",
        DiagnosticUploadStatus.ServerError => "server_error",
        DiagnosticUploadStatus.BadResponse => "bad_response",
        DiagnosticUploadStatus.NetworkError => "network_error",
        DiagnosticUploadStatus.Timeout => "timeout",
        DiagnosticUploadStatus.Cancelled => "cancelled",
        DiagnosticUploadStatus.BundleMissing => "bundle_missing",
        _ => status.ToString(),
    };

    /// <summary>성공 응답에서 보고 ID를 읽는다. 실패면 null.</summary>
    internal static string? ReadStoredId(string? body, out bool stored)
    {
        // Set first so that every early return below leaves stored false.
        stored = false;
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // Malformed JSON throws JsonException, which is caught below and read as not stored.
            using var doc = JsonDocument.Parse(body);
            // A root that is an array or a scalar is not an acknowledgement; for example,
            // ["stored"] gives stored=false.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Compared case-insensitively, so STORED also counts, but a non-string status such as
            // true does not.
            stored = doc.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                     && string.Equals(s.GetString(), "stored", StringComparison.OrdinalIgnoreCase);
            if (doc.RootElement.TryGetProperty("report_id", out var rid) && rid.ValueKind == JsonValueKind.String)
            {
                var id = rid.GetString();
                // 서버 응답을 그대로 믿지 않는다 — 형식이 맞지 않으면 버린다.
                if (id is { Length: <= 64 } && DiagnosticBundleBuilder.IsReportId(id)) return id;
            }
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>오류 응답에서 서비스 코드만 뽑는다(error_code/detail로 감싸진 경우 포함). 원본 몸통은 버린다.</summary>
    internal static string? ReadErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // The root error_code wins, and an object under detail is tried only when that is
            // absent or invalid. For example, {"detail":{"error_code":"daily_limit"}} yields
            // daily_limit.
            return ReadCode(r) ?? (r.ValueKind == JsonValueKind.Object &&
                r.TryGetProperty("detail", out var d) ? ReadCode(d) : null);
        }
        catch (JsonException) { return null; }
    }

    internal static string? ReadCode(JsonElement e)
    {
        // Non-object elements yield null, including a detail that is a plain string.
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty("error_code", out var c) || c.ValueKind != JsonValueKind.String) return null;
        var s = c.GetString();
        // Accepts 1 to 64 characters drawn from letters, digits, underscore, dot and hyphen;
        // daily_limit passes, but a code containing a space or a slash becomes null.
        return s is { Length: > 0 and <= 64 } && Regex.IsMatch(s, "^[A-Za-z0-9_.\\-]+$") ? s : null;
    }

    /// <summary>전송 결과·소요 시간만 남긴다. 보고 내용·몸통·주소·토큰·경로는 남기지 않는다.</summary>
    private static void LogAttempt(string? reportId, DiagnosticUploadResult r, string? error)
    {
        // Only Stored logs at Information; every other status, Cancelled included, logs as a
        // warning with the error or "-".
        if (r.Status == DiagnosticUploadStatus.Stored)
            Log.Information("[문제 보고] 업로드 — report={Report} · 상태={Status} · http={Http} · 크기={Bytes}B · {Ms}ms",
                reportId, r.Status.ToString(), r.HttpStatus?.ToString() ?? "-", r.Bytes, r.ElapsedMs);
        else
            Log.Warning("[문제 보고] 업로드 — report={Report} · 상태={Status} · http={Http} · 크기={Bytes}B · {Ms}ms · {Error}",
                reportId, r.Status.ToString(), r.HttpStatus?.ToString() ?? "-", r.Bytes, r.ElapsedMs, error ?? "-");
    }

    /// <summary>
    /// Every exit from UploadAsync goes through here, so each attempt is logged once.
    /// </summary>
    private static DiagnosticUploadResult Finish(DiagnosticUploadStatus s, int? http, string? serverId, long bytes,
        string? reportId, Stopwatch sw, string? error = null, string? serverError = null)
    {
        // The elapsed time is read here, at the moment the outcome is decided.
        var result = new DiagnosticUploadResult(s, http, serverId, bytes, sw.ElapsedMilliseconds, serverError);
        LogAttempt(reportId, result, error);
        return result;
    }

    /// <summary>삭제 결과·소요 시간만 남긴다. 업로드의 <see cref="LogAttempt"/> 대응.</summary>
    private static DiagnosticDeleteStatus Finish(DiagnosticDeleteStatus s, int? http, string? reportId, Stopwatch sw, string? error = null)
    {
        // Deleted logs at Information and every other delete status at Warning, matching the
        // upload logging.
        if (s == DiagnosticDeleteStatus.Deleted)
            Log.Information("[문제 보고] 서버 사본 지움 — report={Report} · http={Http} · {Ms}ms",
                reportId, http?.ToString() ?? "-", sw.ElapsedMilliseconds);
        else
            Log.Warning("[문제 보고] 서버 사본 지우기 — report={Report} · 상태={Status} · http={Http} · {Ms}ms · {Error}",
                reportId, s.ToString(), http?.ToString() ?? "-", sw.ElapsedMilliseconds, error ?? "-");
        // Returns the status unchanged so that DeleteAsync can return Finish(...) directly.
        return s;
    }
}
