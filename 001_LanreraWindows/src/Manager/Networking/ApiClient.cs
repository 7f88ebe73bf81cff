using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// Server REST API call helper. Does not throw on failure — logs and
/// returns false/null.
/// </summary>
public sealed class ApiClient
{
    private readonly IHttpClientFactory _factory;
    public ApiClient(IHttpClientFactory factory) { _factory = factory; }

    /// <summary>Base URL resolution — reads the endpoint from ServerEndpoints.</summary>
    public static string ResolveBaseUrl() => ServerEndpoints.BaseUrl;

    /// <summary>Named HttpClient.</summary>
    public HttpClient CreateClient() => _factory.CreateClient("lanrera-api");

    private HttpClient? _http;

    /// <summary>One long-lived "lanrera-api" client for callers that send their own requests.</summary>
    public HttpClient Http => LazyInitializer.EnsureInitialized(ref _http, CreateClient);

    /// <summary>The signed-in user's session token (null when signed out).</summary>
    public string? AccessToken => AppServices.Get<Lanrera.Windows.Manager.Auth.SessionTokenManager>()?.CurrentToken;

    /// <summary>Where the server is.</summary>
    public ApiConfig Config { get; } = new();

    public sealed class ApiConfig
    {
        public string BaseUrl => ResolveBaseUrl();
    }

    public async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct = default) where T : class
    {
        try
        {
            using var http = CreateClient();
            // A 2xx response with a JSON null body also yields null, the same as a failure.
            return await http.GetFromJsonAsync<T>(path, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GET {Path} failed status={Status}", PathForLog(path), StatusText(ex));
            ReportApiFailure("GetJsonAsync", path, ex);
            return null;
        }
    }

    private static void ReportApiFailure(string function, string endpoint, Exception ex)
    {
        try
        {
            endpoint = PathForLog(endpoint);
            // Any HTTP status is classified by range: 500 and above as a server error, 400–499 as
            // a rejected request, anything else that still threw as unexpected.
            if (ex is HttpRequestException { StatusCode: { } status })
            {
                int code = (int)status;
                if (code >= 500) NetworkAPISensor.ServerError(function, endpoint, code);
                else if (code >= 400) NetworkAPISensor.RequestFailed(function, endpoint, code);
                else NetworkAPISensor.UnexpectedError(function, endpoint, ex);
            }
            else
            {
                if (IsNoResponseNetworkFailure(ex))
                    NetworkAPISensor.NetworkFailure(function, endpoint, ex);
                else
                    NetworkAPISensor.UnexpectedError(function, endpoint, ex);
                // Connection-level health is only updated when no status came back; a 4xx/5xx
                // proves the host was reachable.
                if (ex is HttpRequestException || ex is TaskCanceledException || ex is System.Net.Sockets.SocketException)
                    NetworkStatusSensor.Shared.NoteRequestFailure("api_client");
            }
        }
        catch { }
    }

    /// <summary>Did the request fail with NO HTTP response at all? (Timeout/socket.)
    /// A request that got ANY response (even 5xx/4xx) reached a reachable host, so it
    /// must NOT be reported as a network failure.</summary>
    internal static bool IsNoResponseNetworkFailure(Exception ex)
        => ex is HttpRequestException { StatusCode: null }
           || ex is System.Net.Sockets.SocketException
           || (ex is TaskCanceledException && ex.InnerException is TimeoutException);

    public static ByteArrayContent JsonBody<T>(T body, JsonSerializerOptions? options = null)
    {
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, options ?? JsonOpts))
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
        };
        return content;
    }

    public async Task<TRes?> PostJsonAsync<TReq, TRes>(string path, TReq body, CancellationToken ct = default)
    {
        // Declared outside the try so the catch block can log it; it stays null when the failure
        // happens before any response arrives.
        string? failBody = null;
        try
        {
            using var http = CreateClient();
            using var content = JsonBody(body);
            var response = await http.PostAsync(path, content, ct);
            // The failure body is read before EnsureSuccessStatusCode throws, since afterwards the
            // response is out of reach in the catch block.
            failBody = await FailureBodyAsync(response, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TRes>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "POST {Path} failed status={Status} body={Body}",
                PathForLog(path), StatusText(ex), failBody ?? "");
            ReportApiFailure("PostJsonAsync", path, ex);
            // For a reference TRes this is null; for a value type it is the type's default, which
            // a caller cannot tell apart from a real result.
            return default;
        }
    }

    public async Task<bool> PostJsonAsync<TReq>(string path, TReq body, CancellationToken ct = default)
    {
        string? failBody = null;
        try
        {
            using var http = CreateClient();
            using var content = JsonBody(body);
            var response = await http.PostAsync(path, content, ct);
            failBody = await FailureBodyAsync(response, ct);
            response.EnsureSuccessStatusCode();
            Log.Debug("POST {Path} ok status={Status}", PathForLog(path), (int)response.StatusCode);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "POST {Path} failed status={Status} body={Body} (호출처에 false)",
                PathForLog(path), StatusText(ex), failBody ?? "");
            ReportApiFailure("PostJsonAsync", path, ex);
            return false;
        }
    }

    /// <summary>On a non-success response, read the body the server attached (a status-only log
    /// otherwise hides which error fired). <b>Shape-only — never logs the raw error body</b>,
    /// since it may carry account figures and identifiers.</summary>
    private static async Task<string?> FailureBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return null;
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            DebugBodyIfDiagnostic($"POST {response.RequestMessage?.RequestUri?.AbsolutePath ?? "?"}", body);
            return BodyShapeForLog(body);
        }
        catch (Exception ex) { return $"(본문 읽기 실패: {ex.GetType().Name})"; }
    }

    /// <summary>Safe, NON-IDENTIFYING summary of a failure body for logs: JSON → the error
    /// code/status/type tokens ONLY plus the body's shape; a bare code token → the token itself;
    /// otherwise the body's shape. Never raw text, emails, or IDs.</summary>
    public static string BodyShapeForLog(string? body)
    {
        try
        {
            // Example: a null or whitespace body gives "0자" instead of reaching the parser.
            if (string.IsNullOrWhiteSpace(body)) return "0자";
            var codes = new List<string>();
            var t = body.TrimStart();
            if (t.StartsWith('{') || t.StartsWith('['))
            {
                try
                {
                    // The untrimmed body is parsed; leading whitespace is valid JSON, so only the
                    // prefix check needs the trimmed copy.
                    using var doc = JsonDocument.Parse(body);
                    CollectErrorCodes(doc.RootElement, codes, 0);
                }
                catch { /* not valid JSON after all — shape summary below */ }
            }
            else if (IsCodeToken(body.Trim()))
            {
                // A bare server error-code response (no JSON wrapper) is exactly what this
                // summary names — pass it through verbatim.
                return body.Trim();
            }
            var kind = Lanrera.Windows.ViewModels.LogPrivacy.Shape(body);
            // Example: {"error":{"code":"NOT_FOUND","status":404}} gives "code=NOT_FOUND
            // status=404 (shape)", with repeats removed by Distinct.
            return codes.Count == 0 ? kind : string.Join(" ", codes.Distinct()) + " (" + kind + ")";
        }
        catch { return "(몸통 요약 실패)"; }
    }

    /// <summary>A NON-JSON error text worth echoing verbatim for diagnosis: short, single-token
    /// machine codes carry no sender/body text, so they're kept as is. Anything else falls back
    /// to the shape summary of <see cref="BodyShapeForLog"/>.</summary>
    public static string ErrorTextForLog(string? text)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text)) return "-";
            var t = text.Trim();
            return IsCodeToken(t) ? t : BodyShapeForLog(t);
        }
        catch { return "?"; }
    }

    /// <summary>Diagnostic-mode-gated fuller companion: emits a scrubbed (secret-redacted,
    /// bounded, email-masked), clearly-labelled extra debug line when diagnostic mode is on, so a
    /// developer can see past the count/shape summaries above. A NO-OP when diagnostic mode is off,
    /// and never a replacement for those count/shape logs when it's on.</summary>
    public static void DebugBodyIfDiagnostic(string where, string? body)
    {
        try
        {
            // An empty body or diagnostic mode being off returns at once, so the scrubbing work
            // only runs when the line will be written.
            if (string.IsNullOrEmpty(body) || !DiagnosticMode.IsOn) return;
            Log.Debug("[진단] {Where} 응답 몸통 {Body}", where,
                LogPrivacy.MaskEmails(WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(body))));
        }
        catch { /* diagnostic-only — never affects normal flow */ }
    }

    private static readonly HashSet<string> ErrorCodeKeys = new(StringComparer.OrdinalIgnoreCase)
    { "code", "status", "reason", "error", "type", "detail", "errorCode", "error_code", "statusCode" };

    private static void CollectErrorCodes(JsonElement e, List<string> acc, int depth)
    {
        // Caps bound the cost on large or hostile bodies: at most six codes, nesting depth four,
        // and only the first three items of each array.
        if (depth > 4 || acc.Count >= 6) return;
        if (e.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in e.EnumerateObject())
            {
                if (acc.Count >= 6) break;
                if (ErrorCodeKeys.Contains(p.Name))
                {
                    // A string value is kept only when it is a code token, so free text under keys
                    // such as "detail" never reaches the log.
                    if (p.Value.ValueKind == JsonValueKind.String && IsCodeToken(p.Value.GetString()))
                        acc.Add($"{p.Name}={p.Value.GetString()}");
                    else if (p.Value.ValueKind == JsonValueKind.Number)
                        acc.Add($"{p.Name}={p.Value.GetRawText()}");
                }
                // Recursion continues into nested values even under matched keys, so
                // {"error":{"code":"X"}} still yields code=X.
                if (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    CollectErrorCodes(p.Value, acc, depth + 1);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            int n = 0;
            foreach (var item in e.EnumerateArray())
            {
                if (n++ >= 3) break;
                CollectErrorCodes(item, acc, depth + 1);
            }
        }
    }

    /// <summary>Only short single-token machine codes (e.g. NOT_FOUND, INSUFFICIENT_CREDITS, ENVELOPE_INVALID)
    /// — never free text that might carry user content.</summary>
    private static bool IsCodeToken(string? s)
        => s is { Length: > 0 and <= 64 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or ':');

    /// <summary>Log-safe path: the query string is replaced by its length.</summary>
    private static string PathForLog(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return "-";
            var q = path.IndexOf('?');
            // Example: "/v1/items?id=42&x=1" becomes "/v1/items?…(9자)", hiding query values that
            // may identify the user.
            return q < 0 ? path : $"{path[..q]}?…({path.Length - q - 1}자)";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads, shared by every request and
    /// response here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only an HttpRequestException that carries a status gives a number; timeouts and socket
    /// errors log "-".
    /// </summary>
    private static string StatusText(Exception ex)
        => ex is HttpRequestException { StatusCode: { } s } ? ((int)s).ToString() : "-";
}
