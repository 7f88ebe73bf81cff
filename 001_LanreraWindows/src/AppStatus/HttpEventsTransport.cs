/*
 * Sends telemetry to the backend over HTTP. SendRow copies a row, fills in identity fields from
 * TelemetryRuntime, drops keys not in AllowedTopLevelKeys, and posts it to appstatus under an
 * "error" or "event" wrapper. When that post fails, ScheduleRetryOrArchive decides what happens
 * next: it retries after fixed delays, passes 429 to AppErrorSender, stops on 401/403/404, and
 * writes the row to disk once no send is left to try. SendBulk, SendSpans and SendLogs each make
 * one attempt and report the result to a callback. A static key map, shared by every instance
 * under a lock, limits repeated failure logs and archive writes per code and correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using Serilog;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// AppStatus telemetry transport — /appstatus (error + shipping) and /appstatus/bulk.
///
/// Endpoints:
///   - POST {baseURL}/appstatus         (error/crash single-row)
///   - POST {baseURL}/appstatus/bulk    (events + errors combined)
/// </summary>
internal sealed class HttpEventsTransport
{
    /// <summary>
    /// Holds the delay before each retry, and its length sets how many retries follow the first
    /// attempt. The default three entries allow up to four sends, with waits of 1, 3 and 10 seconds
    /// between them.
    /// </summary>
    private readonly TimeSpan[] _retryIntervals;
    private readonly HttpClient _client;
    /// <summary>
    /// Dedupe attempt-retry logs within a short window.
    /// </summary>
    private static readonly Dictionary<string, DateTime> RecentRetryKeys = new();
    /// <summary>
    /// Guards RecentRetryKeys, which is static and therefore shared by all transport instances and
    /// read and written from background tasks.
    /// </summary>
    private static readonly object RetryKeysLock = new();
    /// <summary>
    /// A key younger than this suppresses a repeat log or archive write for the same code,
    /// correlation id and attempt.
    /// </summary>
    private static readonly TimeSpan RetryKeyTtl = TimeSpan.FromMinutes(5);
    private const int RecentRetryKeysMax = 512;

    /// <summary>/appstatus body 顶层允许的字段。</summary>
    public static readonly HashSet<string> AllowedTopLevelKeys = new()
    {
        "ts","installId","appSessionId","eventSeq","code","stage","level","screen",
        "module","function","file","line","deviceModel","osVersion","appVersion",
        "networkStatus","locale","country","environment","tz_offset_min","crash_type",
        "signal","exception_name","exception_reason","callstack_short","uptime_seconds",
        "memory_mb","thread_name","recovered","orphan_session_id","userIdHash",
        "accountIdHash","account_tier","correlationId","inbox","pagination",
        "retryCount","duration_ms","timeToOpenMs","sendOrigin","isSessionValid",
        "search_surface","search_scope","resultCount","searchSessionId","fromSearch",
        "timezone","ai_window_min","ai_pass","ai_fail","ai_skip","ai_checks","ai_fail_causes",
        "ai_guides","context.prev_events","context.recent_events",
        "suppressed","suppressReason","suppressArchive","flushId",
        // 业务事件字段
        "action","resource","click_source","email_id","op","endpoint","call_id",
        "status","tool_name","tool_category","error","params_keys","result_size","result_success",
        "has_tool_calls","tool_calls_count","has_text_response","plan_step_index","plan_total_steps",
        "step_status","expected_tools","auto_retry_count","agent_turn_id","iteration","failure_count",
        "iterations","first_failure_tool","last_failure_tool","failure_summary","model",
        "prompt_tokens","completion_tokens","mode","prev_mode","prev_dwell_ms","body_state",
        "status_code","cancel_source","origin","message_count","has_workflow_id","resource_type",
        "origin_tool","count","dropped","total","question_type","choices_count","cancelled","selected_count",
        "args_account_set","args_date_set","args_sender_set","plan_tool_categories","msg_length",
        "user_msg_has_account_keyword","user_msg_has_date_keyword","user_msg_has_attachment_keyword",
        "user_msg_has_recipient_suggest_keyword","user_msg_has_at_symbol",
        "will_retry","latched","tokenType","source","expected_state","actual_state","last_login_at","reason",
        "account_count","account_providers","merge_conflict_count","processed_count","folder_paths","path",
        "existing_count","existing_object_ids","existing_has_content","recovered_object_id","recovered_has_content",
        "total_db_bodies","fixed_count","deleted_orphans",
        "opType","errorKind"
    };

    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public HttpEventsTransport(TimeSpan[]? retryIntervals = null)
    {
        // Null selects 1s, 3s and 10s. An empty array disables retries, so the first failure goes
        // straight to the final-failure branch.
        _retryIntervals = retryIntervals ?? new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10) };
        _client = new HttpClient();
    }

    /// <summary>
    /// Each transport owns its own archive, and the archive's constructor creates the FailedEvents
    /// folder.
    /// </summary>
    private readonly FailedEventsArchive _archive = new();

    /// <summary>
    /// Only null counts as absent here, so an empty-string userIdHash is kept and not replaced.
    /// </summary>
    private static bool IsNilOrNull(object? value) => value is null;

    private static void EnrichIdentity(Dictionary<string, object?> row)
    {
        // A blank or whitespace accountIdHash is removed first so that the null check below treats
        // it as missing and fills it from TelemetryRuntime.
        if (row.TryGetValue("accountIdHash", out var a) && a is string s && string.IsNullOrWhiteSpace(s))
            row.Remove("accountIdHash");
        if (IsNilOrNull(row.GetValueOrDefault("accountIdHash")))
        {
            var id = TelemetryRuntime.AccountIdHash;
            if (id is not null) row["accountIdHash"] = id;
        }
        if (IsNilOrNull(row.GetValueOrDefault("userIdHash")))
        {
            var id = TelemetryRuntime.UserIdHash;
            if (id is not null) row["userIdHash"] = id;
        }
        // The tier is overwritten when it is missing, null or exactly "free". For example, a row
        // tagged "free" is sent with whatever TelemetryRuntime.AccountTier currently holds.
        if (IsNilOrNull(row.GetValueOrDefault("account_tier")) || row.GetValueOrDefault("account_tier") as string == "free")
            row["account_tier"] = TelemetryRuntime.AccountTier;
    }

    /// <param name="stillCurrent">非 null 时每次 attempt 前检查；返回 false 则放弃发送。</param>
    public void SendRow(Dictionary<string, object?> row, Func<string?> tokenProvider, Action<bool> completion,
        Func<bool>? stillCurrent = null)
    {
        // 复制一份 row，enrich 后再过 whitelist
        var sendable = new Dictionary<string, object?>(row);
        // Enrichment runs on the copy, so the caller's dictionary is not modified. It also runs
        // before the whitelist, and every identity key it adds is on that list.
        EnrichIdentity(sendable);
        sendable = ApplyFieldWhitelist(sendable);
        // The task is not awaited. completion may run synchronously inside this call (stale row or
        // bad base URL) or later on a thread-pool thread.
        _ = PerformSendAsync(sendable, attempt: 0, tokenProvider, completion, stillCurrent);
    }

    /// <param name="stillCurrent">见 <see cref="SendRow"/>。</param>
    private async Task PerformSendAsync(Dictionary<string, object?> row, int attempt, Func<string?> tokenProvider, Action<bool> completion,
        Func<bool>? stillCurrent = null)
    {
        // This check runs before every attempt, including retries, so a row that stops being
        // current is dropped without sending or archiving.
        if (stillCurrent is not null && !stillCurrent())
        {
            completion(false);
            return;
        }
        var baseUrl = TelemetryRuntime.BaseUrl;
        // With no usable absolute base URL, the row is archived immediately and never retried.
        if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            _archive.Persist(row);
            completion(false);
            return;
        }

        // Relative resolution replaces the base's last path segment. A base path ending in /api/
        // yields /api/appstatus, but one ending in /api without the slash yields /appstatus.
        var url = new Uri(baseUri, "appstatus");
        var level = row.GetValueOrDefault("level") as string ?? "info";
        // Only "error" and "crash" go under the "error" key. Any other level, or a missing or
        // non-string one, is posted as {"event":{...}}.
        var isError = level == "error" || level == "crash";
        var envelope = new Dictionary<string, object?> { [isError ? "error" : "event"] = row };

        HttpResponseMessage? resp = null;
        Exception? sendError = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The token is fetched again on each attempt, so a retry uses a refreshed token. A
            // null or empty token sends no Authorization header.
            var token = tokenProvider();
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

            req.Content = new StringContent(SerializeJson(envelope), Encoding.UTF8, "application/json");

            resp = await _client.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by tokenProvider, is treated as a failed attempt
            // and handled by ScheduleRetryOrArchive like a bad status.
            sendError = ex;
        }

        // Only 2xx counts as success. The response is passed on because ScheduleRetryOrArchive
        // reads its status code and Retry-After header.
        if (sendError is null && resp is { StatusCode: >= (HttpStatusCode)200 and < (HttpStatusCode)300 })
        {
            completion(true);
            return;
        }
        ScheduleRetryOrArchive(row, attempt, tokenProvider, completion, sendError, resp, stillCurrent);
    }

    /// <param name="stillCurrent">见 <see cref="SendRow"/>。</param>
    private void ScheduleRetryOrArchive(Dictionary<string, object?> row, int attempt,
        Func<string?> tokenProvider, Action<bool> completion, Exception? error, HttpResponseMessage? response,
        Func<bool>? stillCurrent = null)
    {
        // This check runs again here, so a row that went stale during the failed attempt is
        // neither retried nor archived.
        if (stillCurrent is not null && !stillCurrent())
        {
            completion(false);
            return;
        }
        // Only a boxed bool is honored here. Any other value, such as the string "true", reads as
        // false and allows archiving.
        var suppressArchive = row.GetValueOrDefault("suppressArchive") as bool? ?? false;
        var codeLabel = row.GetValueOrDefault("code") as string ?? "unknown";
        var corr = row.GetValueOrDefault("correlationId") as string ?? "-";
        // For example, code "sync_fail", correlationId "abc" and attempt 2 give
        // "sync_fail_abc_retry2". Rows lacking both fields all share "unknown_-_retryN", so their
        // warnings collapse together.
        var retryKey = $"{codeLabel}_{corr}_retry{attempt}";
        if (InsertRetryKeyIfNeeded(retryKey))
        {
            var httpStatus = response is null ? null : (int?)response.StatusCode;
            var httpLabel = httpStatus.HasValue ? $"http={httpStatus}" : "http=nil";
            var errLabel = error is null ? "" : $"error={error.Message}";
            Log.Warning("⚠️ [Telemetry] send failed (attempt={Attempt}) code={Code} {Status} {Err}",
                attempt, codeLabel, httpLabel, errLabel);
        }

        // These statuses are treated as permanent, so no retry happens. The row is archived only
        // if its _final key is new, so a second matching row within five minutes is dropped
        // without logging.
        if (response is not null && new[] { 401, 403, 404 }.Contains((int)response.StatusCode))
        {
            // A 401 also makes AppErrorSender hold flushing until the session is validated.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                AppErrorSender.LockFlushUntilSessionValidated();
            if (InsertRetryKeyIfNeeded($"{codeLabel}_{corr}_final"))
            {
                Log.Error("❌ [Telemetry] final failure archived (status={Status}) for code={Code}",
                    (int)response.StatusCode, codeLabel);
                if (!suppressArchive)
                    _archive.Persist(row);
            }
            completion(false);
            return;
        }

        // A 429 is neither retried here nor archived. The Retry-After value, or 65 seconds if it
        // is absent or not a number, is handed to AppErrorSender to schedule the retry.
        if (response is { StatusCode: HttpStatusCode.TooManyRequests })
        {
            var serverWait = ParseRetryAfter(response) ?? 65.0;
            AppErrorSender.ScheduleRateLimitRetry(serverWait);
            completion(false);
            return;
        }

        // attempt indexes the delay table. If attempt n fails, the code waits _retryIntervals[n]
        // and resends as attempt n+1 with the same row, callbacks and stillCurrent.
        if (attempt < _retryIntervals.Length)
        {
            var delay = _retryIntervals[attempt];
            // completion is not called on this branch. The later attempt that ends the chain calls
            // it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                await PerformSendAsync(row, attempt + 1, tokenProvider, completion, stillCurrent).ConfigureAwait(false);
            });
        }
        else
        {
            // After the last retry, the _final key limits the error log and the archive write to
            // once per code and correlation id every five minutes. completion(false) still runs
            // every time.
            if (InsertRetryKeyIfNeeded($"{codeLabel}_{corr}_final"))
            {
                if (suppressArchive)
                    Log.Error("❌ [Telemetry] final failure (archive SUPPRESSED) for code={Code}", codeLabel);
                else
                {
                    Log.Error("❌ [Telemetry] final failure archived for code={Code}", codeLabel);
                    _archive.Persist(row);
                }
            }
            completion(false);
        }
    }

    /// <summary>
    /// Records the key and returns true when the key is new or its entry has expired. While an
    /// entry younger than five minutes exists, it returns false and leaves that entry's timestamp
    /// unchanged.
    /// </summary>
    private static bool InsertRetryKeyIfNeeded(string key)
    {
        lock (RetryKeysLock)
        {
            var now = DateTime.UtcNow;
            if (RecentRetryKeys.TryGetValue(key, out var seenAt) && !IsRetryKeyExpired(now, seenAt))
                return false;
            RecentRetryKeys[key] = now;
            // Above 512 entries, expired keys are removed first. If the map is still too large,
            // the oldest entries are removed until 512 remain; for example, 513 live entries lose
            // the single oldest.
            if (RecentRetryKeys.Count > RecentRetryKeysMax)
            {
                foreach (var kv in RecentRetryKeys.Where(kv => IsRetryKeyExpired(now, kv.Value)).Select(kv => kv.Key).ToList())
                    RecentRetryKeys.Remove(kv);
                if (RecentRetryKeys.Count > RecentRetryKeysMax)
                {
                    foreach (var k in RecentRetryKeys.OrderBy(kv => kv.Value)
                            .Take(RecentRetryKeys.Count - RecentRetryKeysMax).Select(kv => kv.Key).ToList())
                        RecentRetryKeys.Remove(k);
                }
            }
            return true;
        }
    }

    private static bool IsRetryKeyExpired(DateTime now, DateTime seenAt)
    {
        var age = now - seenAt;
        // A negative age, meaning the clock moved backwards, counts as expired, so an entry
        // stamped in the future cannot block its key.
        return age < TimeSpan.Zero || age >= RetryKeyTtl;
    }

    /// <summary>
    /// Makes one attempt with no retry and no archive. completion receives (true, null) on 2xx,
    /// (false, seconds) on 429 and (false, null) otherwise, leaving retry timing to the caller.
    /// </summary>
    public void SendBulk(List<Dictionary<string, object?>> rows, Func<string?> tokenProvider,
        Action<bool, double?> completion)
    {
        // An empty list reports success without making a request.
        if (rows.Count == 0) { completion(true, null); return; }

        var baseUrl = TelemetryRuntime.BaseUrl;
        // Unlike SendRow, a bad base URL here archives nothing.
        if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        { completion(false, null); return; }

        var url = new Uri(baseUri, "appstatus/bulk");

        // Split into events / errors buckets
        var events = new List<Dictionary<string, object?>>();
        var errors = new List<Dictionary<string, object?>>();
        // Rows are split by level and serialized as given. This method applies neither enrichment
        // nor the whitelist.
        foreach (var row in rows)
        {
            var level = row.GetValueOrDefault("level") as string ?? "info";
            if (level == "error" || level == "crash") errors.Add(row);
            else events.Add(row);
        }

        // 空桶不发送。
        var payload = new Dictionary<string, object?>();
        // Empty buckets are left out. For example, three info rows produce {"events":[...]} with
        // no "errors" key.
        if (events.Count > 0) payload["events"] = events;
        if (errors.Count > 0) payload["errors"] = errors;

        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                var token = tokenProvider();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

                req.Content = new StringContent(SerializeJson(payload), Encoding.UTF8, "application/json");

                var resp = await _client.SendAsync(req).ConfigureAwait(false);

                if (resp.StatusCode is >= (HttpStatusCode)200 and < (HttpStatusCode)300)
                {
                    completion(true, null);
                }
                else if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // The Retry-After value, or 65 seconds, is returned through completion rather
                    // than scheduled here.
                    completion(false, ParseRetryAfter(resp) ?? 65.0);
                }
                else
                {
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        AppErrorSender.LockFlushUntilSessionValidated();
                    completion(false, null);
                }
            }
            catch
            {
                // Any exception, including one from tokenProvider, reports (false, null).
                completion(false, null);
            }
        });
    }

    /// <summary>
    /// span 上报，走 /api/telemetry/spans。
    /// completion(httpStatus?, retryAfterSeconds?) — 429 时带服务端 seconds。
    /// </summary>
    public void SendSpans(string jsonBody, Func<string?> tokenProvider,
        Action<int?, double?> completion)
    {
        // The fallback applies only when BaseUrl is null. An empty string does not fall back and
        // fails the check below.
        var baseUrl = TelemetryRuntime.BaseUrl ?? ApiClient.ResolveBaseUrl();
        if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        { completion(null, null); return; }
        // This uses the same relative resolution as appstatus, so the base's trailing slash
        // decides which path segments are kept.
        var url = new Uri(baseUri, "api/telemetry/spans");

        _ = Task.Run(async () =>
        {
            int? status = null;
            double? retryAfter = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                var token = tokenProvider();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                // Every span request carries the telemetry app session id header, whether or not a
                // token was added.
                req.Headers.TryAddWithoutValidation("X-Lanrera-App-Session", AppErrorObservability.TelemetryAppSessionId);
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using var resp = await _client.SendAsync(req).ConfigureAwait(false);
                // The raw status is reported for every response, including errors, so the caller
                // decides what counts as success. A null status means no response was received.
                status = (int)resp.StatusCode;
                // retryAfter is set only for 429 and defaults to 65 seconds when the header is
                // absent or unparsable.
                if (status == 429) retryAfter = ParseRetryAfter(resp) ?? 65.0;
                if (status == 401) AppErrorSender.LockFlushUntilSessionValidated();
            }
            catch { status = null; }
            completion(status, retryAfter);
        });
    }

    /// <summary>业务日志上报 /api/telemetry/logs。</summary>
    public void SendLogs(string jsonBody, Func<string?> tokenProvider,
        Action<int?, double?> completion)
    {
        // Follows the same flow as SendSpans, including the null-only fallback and session header,
        // and differs only in posting to the logs path.
        var baseUrl = TelemetryRuntime.BaseUrl ?? ApiClient.ResolveBaseUrl();
        if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        { completion(null, null); return; }
        var url = new Uri(baseUri, "api/telemetry/logs");

        _ = Task.Run(async () =>
        {
            int? status = null;
            double? retryAfter = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                var token = tokenProvider();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                req.Headers.TryAddWithoutValidation("X-Lanrera-App-Session", AppErrorObservability.TelemetryAppSessionId);
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using var resp = await _client.SendAsync(req).ConfigureAwait(false);
                status = (int)resp.StatusCode;
                if (status == 429) retryAfter = ParseRetryAfter(resp) ?? 65.0;
                if (status == 401) AppErrorSender.LockFlushUntilSessionValidated();
            }
            catch { status = null; }
            completion(status, retryAfter);
        });
    }

    /// <summary>
    /// Only the numeric-seconds form is read. An HTTP-date value fails double.TryParse (current
    /// culture) and returns null, so callers use 65 seconds; for example, "30" yields 30.0.
    /// </summary>
    private static double? ParseRetryAfter(HttpResponseMessage resp)
    {
        if (resp.Headers.TryGetValues("Retry-After", out var values))
        {
            var v = values.FirstOrDefault();
            if (!string.IsNullOrEmpty(v) && double.TryParse(v, out var seconds)) return seconds;
        }
        return null;
    }

    /// <summary>
    /// Returns a new dictionary with only the allowed keys. Matching is case-sensitive, so "Code"
    /// is dropped while "code" is kept.
    /// </summary>
    public static Dictionary<string, object?> ApplyFieldWhitelist(Dictionary<string, object?> row) =>
        row.Where(kv => AllowedTopLevelKeys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// All row and bulk bodies go through JsonOpts, so their key spelling and escaping stay
    /// consistent.
    /// </summary>
    internal static string SerializeJson(object obj) =>
        JsonSerializer.Serialize(obj, JsonOpts);
}
