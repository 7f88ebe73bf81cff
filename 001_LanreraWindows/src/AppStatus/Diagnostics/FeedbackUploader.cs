/*
 * Sends a user's feedback to the server as one multipart POST: a JSON part with the text fields
 * and environment details, then one part per image named by its position. The response status and
 * body are mapped to a single status value. Every outcome, including cancellation, timeout and
 * transport failure, passes through one local Finish step that builds the result and logs it, with
 * the text fields reduced to their shape. Helpers also classify image bytes by their leading
 * signature and name each status with a short English code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics
{
    public sealed class FeedbackUploader
    {
        public const string Endpoint = "/api/feedback";

        /// <summary>
        /// These are the form field names for the JSON part and for the images; all images share
        /// one field name.
        /// </summary>
        public const string FeedbackField = "feedback";
        public const string ImageField = "image";

        // 장당 이미지 한도(10 MiB).
        public const long MaxImageBytes = 10L * 1024 * 1024;

        // 제출 하나의 이미지 합계 한도(25 MiB).
        public const long MaxImagesBytes = 25L * 1024 * 1024;

        /// <summary>서버의 feedback_id 형식(F-날짜-시각-16진8).</summary>
        private static readonly System.Text.RegularExpressions.Regex FeedbackIdPattern =
            new("^F-\\d{8}-\\d{6}-[0-9a-f]{8}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Called once per upload, and each client is disposed when that upload ends.
        /// </summary>
        private readonly Func<HttpClient> _clientFactory;

        /// <summary>보내기 한 건의 제한 시간.</summary>
        public static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(2);

        public FeedbackUploader(ApiClient api) : this(api.CreateClient)
        {
        }

        /// <summary>
        /// Lets a caller supply the client factory directly instead of going through ApiClient.
        /// </summary>
        internal FeedbackUploader(Func<HttpClient> clientFactory)
        {
            _clientFactory = clientFactory;
        }

        public async Task<FeedbackUploadResult> UploadAsync(FeedbackPayload payload, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            // The total image size is computed before the try, so every result, failures included,
            // reports the bytes attempted.
            var bytes = payload.Images.Sum(static i => (long)i.Data.Length);

            try
            {
                using var http = _clientFactory();
                // The client-level timeout and the per-request limit noted below both use
                // UploadTimeout.
                http.Timeout = UploadTimeout;
                using var form = new MultipartFormDataContent();

                var feedback = new ByteArrayContent(BuildFeedbackJson(payload));
                feedback.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Encoding.UTF8.WebName };
                form.Add(feedback, FeedbackField);

                for (var i = 0; i < payload.Images.Count; i++)
                {
                    var image = payload.Images[i];
                    var part = new ByteArrayContent(image.Data);
                    part.Headers.ContentType = new MediaTypeHeaderValue(image.ContentType);
                    // Each part is named by its one-based position plus the image extension, so a
                    // JPEG followed by a PNG is sent as 1.jpg and 2.png.
                    form.Add(part, ImageField, $"{i + 1}.{image.Extension}");
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = form };

                // 요청에 한도를 싣지 않으면 ApiTraceHandler 가 기본 한도로 덮어써, 오래 걸리는 정상 업로드를 실패로 자른다.
                ApiTraceHandler.NoteTimeLimit(request, UploadTimeout);

                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                string? body = null;
                // A body that cannot be read is logged and left null. Cancellation is not caught
                // here and reaches the outer handlers.
                try
                {
                    body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Debug("[피드백] 응답 몸통을 못 읽음 — {Error}", ex.GetType().Name);
                }

                if (code is >= 200 and < 300)
                {
                    // A valid id is returned even when stored is false, so a BadResponse result
                    // can still carry an id.
                    var id = ReadStoredId(body, out var stored);

                    // 몸통이 stored 가 아니면 받은 것을 확정할 수 없다 — 성공으로 세지 않고 판정을 내리지 못하는 쪽으로 돌린다.
                    return Finish(stored ? FeedbackUploadStatus.Stored : FeedbackUploadStatus.BadResponse, code, id);
                }

                // 서버는 상한·일일 치 소진·오류 판정을 JSON 의 error_code 로 알려 준다.
                var errorCode = DiagnosticReportUploader.ReadErrorCode(body);
                // For a non-2xx response no feedback id is kept, and the server's error code is
                // both logged and stored on the result.
                return Finish(MapStatus(code, errorCode), code, null, error: errorCode, serverError: errorCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Finish(FeedbackUploadStatus.Cancelled);
            }
            catch (TaskCanceledException)
            {
                return Finish(FeedbackUploadStatus.Timeout);
            }
            catch (HttpRequestException ex)
            {
                // A transport error that carries an HTTP status is mapped like a response; one
                // without a status becomes NetworkError.
                var http = (int?)ex.StatusCode;
                return Finish(http is { } c ? MapStatus(c) : FeedbackUploadStatus.NetworkError,
                              http, error: ex.GetType().Name);
            }
            catch (Exception ex)
            {
                return Finish(FeedbackUploadStatus.NetworkError, error: ex.GetType().Name);
            }

            // This is the single exit for every path: it builds the result with the elapsed time
            // and byte total and logs it once.
            FeedbackUploadResult Finish(FeedbackUploadStatus status,
                                        int? http = null, string? id = null,
                                        string? error = null, string? serverError = null)
            {
                var result = new FeedbackUploadResult(status, http, id, bytes, sw.ElapsedMilliseconds, serverError);
                LogAttempt(payload, result, error);
                return result;
            }
        }

        /// <summary>
        /// Arms are tried top to bottom, so 429 and 503 are picked out before the wider ranges. For
        /// example, 404 gives Rejected, 429 with error code daily_limit in any letter case gives
        /// DailyLimit, 302 gives BadResponse, and 500 gives ServerError.
        /// </summary>
        internal static FeedbackUploadStatus MapStatus(int code, string? errorCode = null) => code switch
        {
            >= 200 and < 300 => FeedbackUploadStatus.Stored,
            401 or 403 => FeedbackUploadStatus.Unauthorized,
            413 => FeedbackUploadStatus.TooLarge,
            429 => string.Equals(errorCode, "daily_limit", StringComparison.OrdinalIgnoreCase)
                ? FeedbackUploadStatus.DailyLimit
                : FeedbackUploadStatus.RateLimited,
            503 => FeedbackUploadStatus.StorageUnavailable,
            >= 400 and < 500 => FeedbackUploadStatus.Rejected,
            < 400 => FeedbackUploadStatus.BadResponse,
            _ => FeedbackUploadStatus.ServerError
        };

        /// <summary>영단어 코드 — 토스트 L키와 `qa.byte.feedback.status` 로그의 영어 값.</summary>
        public static string StatusWire(FeedbackUploadStatus status) => status switch
        {
            FeedbackUploadStatus.Stored => "stored",
            FeedbackUploadStatus.TooLarge => "too_large",
            FeedbackUploadStatus.DailyLimit => "daily_limit",
            FeedbackUploadStatus.RateLimited => "rate_limited",
            FeedbackUploadStatus.StorageUnavailable => "storage_unavailable",
            FeedbackUploadStatus.Unauthorized => "unauthorized",
            FeedbackUploadStatus.Rejected => "rejected",
            FeedbackUploadStatus.ServerError => "server_error",
            FeedbackUploadStatus.BadResponse => "bad_response",
            FeedbackUploadStatus.NetworkError => "network_error",
            FeedbackUploadStatus.Timeout => "timeout",
            FeedbackUploadStatus.Cancelled => "cancelled",
            _ => status.ToString()
        };

        /// <summary>stored 몸통에서 feedback_id 와 stored=true 를 읽는다.</summary>
        internal static string? ReadStoredId(string? body, out bool stored)
        {
            // stored starts false, so every early return reports not stored.
            stored = false;
            if (string.IsNullOrWhiteSpace(body))
                return null;

            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return null;

                // The status must be the JSON string stored, compared without case; any other
                // value or type leaves stored false.
                stored = doc.RootElement.TryGetProperty("status", out var status)
                         && status.ValueKind == JsonValueKind.String
                         && string.Equals(status.GetString(), "stored", StringComparison.OrdinalIgnoreCase);

                if (doc.RootElement.TryGetProperty("feedback_id", out var fid) &&
                    fid.ValueKind == JsonValueKind.String)
                {
                    var id = fid.GetString();
                    // An id longer than 64 characters or not matching the pattern is dropped,
                    // while stored keeps its value.
                    if (id is { Length: <= 64 } && FeedbackIdPattern.IsMatch(id))
                        return id;
                }
                return null;
            }
            catch (JsonException ex)
            {
                Log.Debug("[피드백] 저장 응답 몸통이 JSON 이 아님 — BadResponse 로 센다 {Error}", ex.GetType().Name);
                return null;
            }
        }

        /// <summary>바이트의 머리 시그니처로 이미지 형식을 판정한다 — 확장자와 무관하게 그 바이트가 실제 이미지일 때만 채택한다.</summary>
        public static (string Extension, string ContentType)? SniffImage(byte[] data)
        {
            // Twelve bytes cover the furthest check, which reads four bytes at offset 8; shorter
            // data is never classified.
            if (data.Length < 12) return null;

            // Checks run in order and the first match wins; unmatched data returns null.
            if (StartsWith(data, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
                return ("png", "image/png");
            if (StartsWith(data, 0xFF, 0xD8, 0xFF))
                return ("jpg", "image/jpeg");
            if (StartsWithAscii(data, 0, "GIF87a") || StartsWithAscii(data, 0, "GIF89a"))
                return ("gif", "image/gif");
            if (StartsWithAscii(data, 0, "RIFF") && StartsWithAscii(data, 8, "WEBP"))
                return ("webp", "image/webp");
            if (StartsWithAscii(data, 0, "BM"))
                return ("bmp", "image/bmp");
            // This matches when the four bytes at offset 4 are ftyp and the four at offset 8 are
            // one of the listed brands; all of them are reported as HEIC.
            if (StartsWithAscii(data, 4, "ftyp") && new[] { "heic", "heix", "hevc", "hevx", "mif1", "msf1", "heif" }
                    .Any(b => StartsWithAscii(data, 8, b)))
                return ("heic", "image/heic");

            return null;
        }

        /// <summary>
        /// Blank text fields are sent as JSON null instead of whitespace; the other keys describe
        /// the running app and system.
        /// </summary>
        internal static byte[] BuildFeedbackJson(FeedbackPayload p) => JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, string?>
            {
                ["summary"] = Nullable(p.Summary),
                ["quick_wins"] = Nullable(p.QuickWins),
                ["long_term"] = Nullable(p.LongTerm),
                ["notes"] = Nullable(p.Notes),
                ["reply_to"] = Nullable(p.ReplyTo),
                ["app_version"] = AppVersion(),
                ["os"] = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}",
                ["locale"] = CultureInfo.CurrentUICulture.Name
            });

        private static string? AppVersion()
        {
            try
            {
                var info = Assembly.GetEntryAssembly()?
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                // Falls back to the assembly version when no informational version is set.
                if (string.IsNullOrEmpty(info))
                    return Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

                // Text from the plus sign on is cut, so an informational version of 2.3.1+abc123
                // is sent as 2.3.1.
                var plus = info.IndexOf('+');
                return plus < 0 ? info : info[..plus];
            }
            catch (Exception ex)
            {
                Log.Debug("[피드백] 앱 판을 못 읽음 — 빈 칸으로 보낸다 {Error}", ex.GetType().Name);
                return null;
            }
        }

        private static void LogAttempt(FeedbackPayload p, FeedbackUploadResult r, string? error)
        {
            // Only whether a reply address exists is logged, never the address itself; the
            // free-text fields go through LogPrivacy.Shape.
            var replyTo = string.IsNullOrWhiteSpace(p.ReplyTo) ? "없음" : "있음";
            // Stored outcomes log at Information with the feedback id; every other outcome logs at
            // Warning with the error name.
            if (r.Status == FeedbackUploadStatus.Stored)
            {
                Log.Information(
                    "[피드백] 보내기 — id={Id} · 상태={Status} · http={Http} · 이미지={Images} · 크기={Bytes}B · {Ms}ms · summary={Summary} quick={Quick} long={Long} notes={Notes} replyTo={ReplyTo}",
                    r.FeedbackId ?? "-", StatusWire(r.Status), r.HttpStatus?.ToString() ?? "-", p.Images.Count, r.Bytes,
                    r.ElapsedMs, LogPrivacy.Shape(p.Summary), LogPrivacy.Shape(p.QuickWins),
                    LogPrivacy.Shape(p.LongTerm), LogPrivacy.Shape(p.Notes), replyTo);
                return;
            }
            Log.Warning(
                "[피드백] 보내기 — 상태={Status} · http={Http} · 이미지={Images} · 크기={Bytes}B · {Ms}ms · {Error} · summary={Summary} quick={Quick} long={Long} notes={Notes} replyTo={ReplyTo}",
                StatusWire(r.Status), r.HttpStatus?.ToString() ?? "-", p.Images.Count, r.Bytes, r.ElapsedMs,
                error ?? "-", LogPrivacy.Shape(p.Summary), LogPrivacy.Shape(p.QuickWins),
                LogPrivacy.Shape(p.LongTerm), LogPrivacy.Shape(p.Notes), replyTo);
        }

        /// <summary>
        /// The length check runs first, so AsSpan is never asked for more bytes than the array
        /// holds.
        /// </summary>
        internal static bool StartsWith(byte[] d, params byte[] p) =>
            d.Length >= p.Length && d.AsSpan(0, p.Length).SequenceEqual(p);

        internal static bool StartsWithAscii(byte[] d, int offset, string ascii) =>
            d.Length >= offset + ascii.Length &&
            d.AsSpan(offset, ascii.Length).SequenceEqual(Encoding.ASCII.GetBytes(ascii));

        /// <summary>
        /// Turns null, empty or whitespace-only text into null.
        /// </summary>
        internal static string? Nullable(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
