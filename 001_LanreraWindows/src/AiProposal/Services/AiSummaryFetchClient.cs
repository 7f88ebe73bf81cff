/*
 * Builds one JSON request document per email and posts the batch to the summary endpoint with a
 * bearer token. Retryable statuses are retried with a growing delay, and the outcome is reported
 * as a SummaryBatchResult. On a 2xx reply, the summaries embedded in the response body are decoded
 * and handed to the ingest service. Each returned id is then recorded in the sync cache, together
 * with the account it was sent for and the current language key. Failures in that ingest step are
 * logged but still leave the batch reported as sent.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Serilog;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// AI 요약 요청 전송.
/// POST /email/swag/fetch — 응답 docs[] 를 동기 ingest 한다.
/// </summary>
public sealed class AiSummaryFetchClient
{
    private readonly ApiClient _api;
    private readonly SyncCacheManager _swagCache;
    /// <summary>재시도 가능한 응답에 대한 시도 예산(1차 + 재시도 2).</summary>
    internal const int SwagMaxAttempts = 3;
    internal const string SwagFetchEndpoint = "/email/swag/fetch";

    /// <summary>재시도 대기(테스트 주입점, 기본값 Task.Delay).</summary>
    internal Func<TimeSpan, CancellationToken, Task> RetryDelay { get; init; } = Task.Delay;

    public AiSummaryFetchClient(ApiClient api, SyncCacheManager swagCache)
    {
        _api = api;
        _swagCache = swagCache;
    }

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 요약 요청 배치를 전송한다. 성공 응답이면 Sent=true, 그 밖의 실패는 Sent=false 로 돌려
    /// 호출부가 폴백을 판단하게 한다.
    /// </summary>
    public async Task<SummaryBatchResult> SendBatchAsync(
        IReadOnlyList<EmailEntity> emails, bool regenerate = false,
        ICollection<string>? skippedIds = null, CancellationToken ct = default)
    {
        var docs = new List<Dictionary<string, object?>>();
        var storageKey = AiSummaryLanguage.StorageKey();
        // Maps each sent email id to the distinct account addresses it went out under, so ingest
        // can choose an account for each returned summary.
        var sentAccounts = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var email in emails)
        {
            var doc = CreateDataField(email);
            if (doc == null)
            {
                skippedIds?.Add(email.Id); // 호출부 "전량 실패" 판정에서 제외 집합
                continue;
            }
            docs.Add(doc);
            if (email.AccountEmail is { Length: > 0 } acc)
            {
                // Email.Id is non-empty here because CreateDataField returns null for empty ids.
                // The same id under several accounts collects one list, and each account appears
                // in it only once.
                if (!sentAccounts.TryGetValue(email.Id!, out var accList)) sentAccounts[email.Id!] = [acc];
                else if (!accList.Contains(acc, StringComparer.Ordinal)) accList.Add(acc);
            }
        }
        // Reached when the list was empty or every email lacked an id; this counts as success
        // without any HTTP call.
        if (docs.Count == 0) return SummaryBatchResult.EmptyBatch;

        // Checked before serializing. A missing or whitespace token yields NothingToPost with
        // Attempted false, so nothing was sent.
        var token = _api.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            Log.Error("[AiSummaryFetchClient] access token 없음 — 전송 스킵");
            return SummaryBatchResult.NothingToPost;
        }

        // Serialized once and reused by every attempt. Each attempt still builds a fresh
        // HttpRequestMessage, because one request message cannot be sent twice.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, object> { ["docs"] = docs, ["regenerate"] = regenerate }, JsonOpts);

        // Setting Path replaces whatever path BaseUrl carried, keeping only scheme, host and port.
        var builder = new UriBuilder(_api.Config.BaseUrl) { Path = SwagFetchEndpoint };
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, builder.Uri)
                {
                    Content = new ByteArrayContent(payload)
                };
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                HttpResponseMessage sent;
                try
                {
                    // ResponseHeadersRead returns once headers arrive, and the body is read later
                    // by the ingest step. Any exception thrown here ends the batch at once without
                    // a retry.
                    sent = await _api.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                }
                catch (Exception ex)
                {
                    Log.Error("[AiSummaryFetchClient] 요청 실패: {Error}", ex.Message);
                    return new SummaryBatchResult(false, true, null, ex, false);
                }
                using var response = sent;

                var status = (int)response.StatusCode;
                Log.Information("[AiSummaryFetchClient] 서버 응답: {Status} ({Batch}건)", status, docs.Count);
                if (response.IsSuccessStatusCode)
                {
                    // 응답 docs ingest — 호출부 취소 시에는 생략
                    try
                    {
                        await IngestResponseDocsAsync(response, sentAccounts, storageKey, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[AiSummaryFetchClient] 응답 docs ingest 실패 — push 폴백에 기댐");
                    }
                    // Still reported as sent when ingest failed or was cancelled, because the
                    // server accepted the batch.
                    return new SummaryBatchResult(true, true, status, null, false);
                }
                // For example, 404 stops on the first attempt, while 503 is retried until the
                // third attempt is used up.
                if (!ShouldRetrySwagStatus(status, attempt))
                    return new SummaryBatchResult(false, true, status, null, false);

                Log.Warning("[AiSummaryFetchClient] {Status} 재시도 {Attempt}/{Max}", status, attempt + 1, SwagMaxAttempts);
                // Quadratic backoff with jitter: after attempt 1 the wait is 1 s plus 0–999 ms,
                // and after attempt 2 it is 4 s plus jitter. With three attempts there are at most
                // two waits.
                var delay = TimeSpan.FromSeconds(attempt * attempt)
                    + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
                // Cancellation during this wait throws OperationCanceledException, which the outer
                // filter turns into a CallerCancelled result.
                await RetryDelay(delay, ct);
            }
        }
        catch (OperationCanceledException oce) when (ct.IsCancellationRequested)
        {
            // 재시도 대기 도중 호출부 취소를 전량 실패로 오인하지 않는다
            return new SummaryBatchResult(false, true, null, oce, true);
        }
    }

    /// <summary>
    /// Only the attempt count matters, except for 400/401/403/404, which never retry. Any other
    /// non-success code, 3xx included, is retried while attempt is below 3, so 500 gives true at
    /// attempt 2 and false at attempt 3.
    /// </summary>
    internal static bool ShouldRetrySwagStatus(int status, int attempt)
    {
        bool retry = attempt < SwagMaxAttempts;
        return status switch
        {
            429 => retry,
            >= 500 and <= 599 => retry,
            400 or 401 or 403 or 404 => false, // 재시도 없음
            _ => retry
        };
    }

    /// <summary>응답 body 의 docs[] 를 디코드해 AiResultIngestService 로 ingest 하고, 문서별 요청 캐시를 남긴다.</summary>
    private async Task IngestResponseDocsAsync(
        HttpResponseMessage response, IReadOnlyDictionary<string, List<string>> sentAccounts,
        string storageKey, CancellationToken ct)
    {
        // An empty body, missing or empty docs, zero decoded entries, or no ingest service each
        // return early, and then no cache entries are written.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text)) return; // body 없는 2xx — 폴백 경로
        using var doc = JsonDocument.Parse(text);
        if (!doc.RootElement.TryGetProperty("docs", out var docs) || docs.ValueKind != JsonValueKind.Array || docs.GetArrayLength() == 0)
            return; // docs 없는 2xx — 폴백 경로
        var emails = AiWebSocketEnvelope.DecodeData(docs);
        if (emails.Count == 0)
        {
            Log.Warning("[AiSummaryFetchClient] 응답 docs {Count}건 디코드 0건 — 형태 확인 필요", docs.GetArrayLength());
            return;
        }

        // Resolved from the app-wide provider on each call; a null provider or an unregistered
        // service both lead to the early return.
        var ingest = ViewModels.AppServices.Provider?.GetService<AiResultIngestService>();
        if (ingest == null)
        {
            Log.Warning("[AiSummaryFetchClient] AiResultIngestService 미해석 — 응답 동봉 {Count}건은 push 폴백에 맡김", emails.Count);
            return;
        }
        Log.Information("[AiSummaryFetchClient] 응답 동봉 요약 {Count}건 인제스트 (pull 정본 경로)", emails.Count);
        // Cache entries are written only after HandleSwagAsync completes, so an exception here
        // leaves the cache untouched.
        await ingest.HandleSwagAsync(new AiWebSocketEnvelope { Type = "swag", Data = emails }, ct);

        foreach (var e in emails)
        {
            if (string.IsNullOrEmpty(e.Id)) continue;
            string? acc = null;
            if (sentAccounts.TryGetValue(e.Id, out var accs) && accs.Count > 0)
            {
                // Prefers the sent account matching the response account, ignoring case and
                // surrounding spaces, else the sole sent account, else null. For example, sent
                // ["a@x","b@x"] with response "B@x " gives "b@x", and a missing response account
                // gives null.
                acc = accs.Find(a => string.Equals(a?.Trim(), e.AccountEmail?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? (accs.Count == 1 ? accs[0] : null);
            }
            // Ids the request never contained are still cached, with a null account.
            _swagCache.CacheSwagRequest(e.Id, acc, storageKey);
        }
    }

    /// <summary>요청 문서 한 건의 필드 구성(본문은 plain 우선).</summary>
    private static Dictionary<string, object?>? CreateDataField(EmailEntity email)
    {
        // Null tells SendBatchAsync to skip this email and add it to the skipped set.
        if (string.IsNullOrEmpty(email.Id)) return null;
        // Any inbox name containing SENT in any case, such as "Sent Items", becomes "SENT"; every
        // other name becomes an empty string.
        var inboxType = email.InboxType?.ToUpperInvariant().Contains("SENT") == true ? "SENT" : "";
        var isSent = inboxType == "SENT";
        // The body later passes through AiSendMinimizer.TrimBody, which returns it unchanged
        // unless that minimizer is enabled.
        var (bodyValue, bodyMimeType) = ExtractBody(email);
        // The stored time is treated as UTC whatever its Kind says; a missing timestamp is sent as
        // 0.
        var unixTs = email.Timestamp.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(email.Timestamp.Value, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0L;
        var (toEmail, toName) = ProcessToEmailAndName(email, isSent);
        return new Dictionary<string, object?>
        {
            ["id"] = email.Id,
            ["accountEmail"] = email.AccountEmail ?? "",
            ["inboxType"] = inboxType,
            ["body"] = AiSendMinimizer.TrimBody(bodyValue, bodyMimeType),
            ["mimeType"] = bodyMimeType,
            ["timestamp"] = unixTs,
            ["toEmail"] = toEmail,
            ["threadID"] = email.ThreadID,
            ["toName"] = toName,
            ["fromEmail"] = email.Email ?? "",
            ["fromName"] = email.Sender ?? "",
            ["subject"] = ParseHighlightedSubject(email.Subject),
        };
    }

    /// <summary>plain 우선, 폴백 html.</summary>
    internal static (string Body, string MimeType) ExtractBody(EmailEntity email)
    {
        // Order: the plain part if it has non-whitespace text, then the HTML part, else an empty
        // body with the stored MIME type.
        var b = email.Body;
        if (b == null) return ("", "text/plain");
        if (HasText(b.ImapPlainBody)) return (b.ImapPlainBody!, "text/plain");
        if (HasText(b.ImapHtmlBody)) return (b.ImapHtmlBody!, "text/html");
        // This empty body makes HasUsableBody return false.
        return ("", b.MimeType ?? "text/plain");
    }

    private static bool HasText(string? s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>ExtractBody 결과 본문이 비어 있지 않은지.</summary>
    internal static bool HasUsableBody(EmailEntity email) => ExtractBody(email).Body.Length > 0;

    private static (string, string) ProcessToEmailAndName(EmailEntity email, bool isSent)
    {
        // Recipients are passed through as stored, and the name is always empty.
        return (email.ToRecipients ?? "", "");
    }

    private static string ParseHighlightedSubject(string? subject) => subject ?? "";
}
