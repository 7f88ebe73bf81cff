/*
 * Sends mails to a server endpoint that names each mail's purpose, and returns a map from mail
 * index to purpose name plus summed token usage. ClassifyAsync first checks the OrgSuggest consent
 * and cuts the input into batches. It runs at most Parallel batches at once through PostBatchAsync
 * and merges the replies under one lock, checking each row against the indexes that batch sent.
 * Every batch is then recorded by ObserveBatch. A 404 or 405 reply sets a shared flag, and batches
 * that start after it are skipped for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
using Serilog.Events;

namespace Lanrera.Windows.NetworkCanvas;


/// <summary>
/// 메일 목적 분류 API 호출 — `POST /api/network/classify_mail_purpose`.
/// 조직 추천 동의(`ConsentItem.OrgSuggest`)가 있을 때만 보낸다.
/// </summary>
public sealed class MailPurposeAiClient
{
    private const string Endpoint = "/api/network/classify_mail_purpose";

    /// <summary>배치당 최대 건수. 넘는 입력은 여기서 나눈다.</summary>
    public const int BatchSize = 40;

    /// <summary>본문은 빈 줄을 뺀 앞 15줄만 보낸다.</summary>
    public const int BodyLines = 15;

    /// <summary>
    /// Size of the semaphore in ClassifyAsync, so at most this many batch requests are in flight at
    /// once.
    /// </summary>
    private const int Parallel = 2;

    private readonly ApiClient _api;
    /// <summary>
    /// Volatile because concurrently running batches read it while PostBatchAsync may set it from
    /// another thread; it is never reset, so it lasts as long as this instance.
    /// </summary>
    private volatile bool _unsupported;
    public MailPurposeAiClient(ApiClient api) => _api = api;

    /// <summary>메일을 서버에 보내 목적 이름으로 분류받는다.</summary>
    public async Task<PurposeAiOutcome> ClassifyAsync(
        IReadOnlyList<PurposeAiMail> mails, bool includeBody = true,
        CancellationToken ct = default)
    {
        // 메일 본문을 실어 보내는 경로 — 조직 추천 동의가 있어야 한다.
        if (!ConsentManager.IsGranted(ConsentItem.OrgSuggest))
        {
            Log.Information("[MailPurposeAi] 조직 추천 동의 없음 — 분류를 보내지 않는다 mails={Count}", mails.Count);
            // Without consent nothing is sent, and the caller gets an empty label map with all
            // usage counters at zero.
            return new PurposeAiOutcome(new Dictionary<int, string>(), new PurposeAiUsage(0, 0, 0, 0, 0, 0));
        }

        var labels = new Dictionary<int, string>();
        int calls = 0, failed = 0;
        long prompt = 0, completion = 0, reasoning = 0, cached = 0;
        // Lock object for labels and the counters above, which two batches can update at the same
        // time.
        var gate = new object();

        var chunks = new List<List<PurposeAiMail>>();
        // Splits the mails into consecutive slices of BatchSize; for example, 95 mails give slices
        // of 40, 40 and 15, and an empty list gives no slices and no calls.
        for (int k = 0; k < mails.Count; k += BatchSize)
        {
            chunks.Add(mails.Skip(k).Take(BatchSize).ToList());
        }

        using var slots = new SemaphoreSlim(Parallel);
        await Task.WhenAll(chunks.Select(async chunk =>
        {
            // Waiting happens before the try, so a cancellation here throws without releasing a
            // slot it never took.
            await slots.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Once a batch has found the route missing, later batches return here without
                // counting a call or writing an observation.
                if (_unsupported) return;

                // Indexes this batch sent, used to reject reply rows that refer to mails outside
                // the batch.
                var sentIdx = chunk.Select(m => m.Index).ToHashSet();
                // 본문을 끄면 body에 빈 배열을 보낸다.
                var req = new ReqBody(chunk.Select(m => new ReqMail(
                    m.Index,
                    Cut(m.Sender, 320),
                    Cut(m.Display, 200),
                    Cut(m.Subject, 500),
                    includeBody
                        ? m.Lines.Where(l => !string.IsNullOrWhiteSpace(l))
                            .Take(BodyLines).Select(l => Cut(l, 200)).ToList()
                        : [],
                    m.Replied)).ToList());
                var sw = Stopwatch.StartNew();
                var (resp, outcome, note, error) = await PostBatchAsync(req, ct).ConfigureAwait(false);
                // Counts for this batch only, passed to ObserveBatch for its checks.
                int answered = 0, unknownRefs = 0, dupRefs = 0, unknownNames = 0;

                lock (gate)
                {
                    calls++;
                    // A null body covers HTTP errors, exceptions, a missing route and a reply
                    // without "results"; each counts as one failed call.
                    if (resp?.Results is null)
                    {
                        failed++;
                    }
                    else
                    {
                        var seen = new HashSet<int>();
                        foreach (var row in resp.Results)
                        {
                            // Rows pointing at an index not in this batch, or repeating one
                            // already seen in this reply, are counted and dropped.
                            if (!sentIdx.Contains(row.I)) { unknownRefs++; continue; }
                            if (!seen.Add(row.I)) { dupRefs++; continue; }
                            var known = Known(row.P);
                            // A name that is present but not in MailPurpose.Names is counted; a
                            // missing name is not.
                            if (row.P is not null && known is null) unknownNames++;
                            // The first answer for an index wins, which matters when the same
                            // index appears in more than one batch.
                            if (labels.ContainsKey(row.I)) continue;
                            // known is null when the name is missing or unknown, so such an index
                            // still gets an entry in labels, holding null.
                            labels[row.I] = known!;
                            answered++;
                        }

                        // Token totals are added only from replies that parsed, and each absent
                        // field adds zero.
                        if (resp.Usage is { } u)
                        {
                            prompt += u.PromptTokens ?? 0;
                            completion += u.CompletionTokens ?? 0;
                            reasoning += u.ReasoningTokens ?? 0;
                            cached += u.CachedTokens ?? 0;
                        }
                    }
                }

                // Called outside the lock, so recording does not hold up the other batch.
                ObserveBatch(req, resp, outcome, note, error, sw.ElapsedMilliseconds,
                    answered, unknownRefs, dupRefs, unknownNames);
            }
            finally
            {
                // Released in finally, so a thrown cancellation or exception still frees the slot
                // for the next batch.
                slots.Release();
            }
        })).ConfigureAwait(false);
        return new PurposeAiOutcome(labels,
            new PurposeAiUsage(calls, failed, prompt, completion, reasoning, cached));
    }


    /// <summary>한 배치 호출. <c>Body</c>가 <c>null</c> = 실패 또는 서버에 경로 없음.</summary>
    private async Task<(RespBody? Body, string Outcome, string? Note, Exception? Error)> PostBatchAsync(
        ReqBody body, CancellationToken ct)
    {
        try
        {
            using var http = _api.CreateClient();
            using var content = ApiClient.JsonBody(body);
            using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content };
            // Resolves the current workflow run and node for the "classify" call, so that the
            // request headers can carry them.
            var resolved = AiObservation.Resolve("classify");
            AiHeaders.Apply(message.Headers, AiHeaders.Build(
                "classify",
                null,
                "none",
                AiGuideRules.For("classify"),
                resolved.Run is null ? null : WorkflowRunTrace.RunShort(resolved.Run),
                resolved.Node));
            using var res = await http.SendAsync(message, ct).ConfigureAwait(false);
            // Both 404 and 405 are treated as the server not having this route; other error codes
            // fail only this batch.
            if (res.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            {
                _unsupported = true;   // 서버가 아직 모르는 경로 — 이번 실행 동안 호출하지 않는다
                return (null, AiOutcome.InfraHttp((int)res.StatusCode), $"status={(int)res.StatusCode} 서버에 분류 경로 없음 — 이번 실행 동안 규칙만", null);
            }
            if (!res.IsSuccessStatusCode)
            {
                return (null, AiOutcome.InfraHttp((int)res.StatusCode), $"status={(int)res.StatusCode}", null);
            }

            var parsed = await res.Content.ReadFromJsonAsync<RespBody>(ct).ConfigureAwait(false);
            // A reply that parses but has no "results" is labelled with a schema outcome instead
            // of "ok", and the caller still counts it as failed.
            var shape = parsed?.Results is { } ? "ok" : "ai.contract.schema";
            var noteParts = $"status={(int)res.StatusCode}";
            var model = parsed?.Model;
            if (model is not null && model.Length > 0) noteParts += " model=" + model;
            return (parsed, shape, noteParts, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is passed on only when the caller's token asked for it; other
            // cancellations, such as a client timeout, fall through to the general catch.
            throw;
        }
        catch (Exception e)
        {
            // Any other error becomes a null body plus an outcome derived from the exception, so
            // one batch failing never stops the others.
            return (null, AiOutcome.FromException(e, ct.IsCancellationRequested), null, e);
        }
    }

    /// <summary>한 배치 호출의 결과와 검사 결과를 AI 관찰 기록에 남긴다.</summary>
    private static void ObserveBatch(
        ReqBody body, RespBody? resp, string outcome, string? note, Exception? error, long ms,
        int answered, int unknownRefs, int dupRefs, int unknownNames)
    {
        try
        {
            // The size of the outgoing batch, which is the denominator in the "answered of sent"
            // output.
            int sent = body.Mails.Count;
            // Subjects and body lines joined by newlines, only to describe the input's shape;
            // sender and display name are left out.
            var wire = string.Join("\n", body.Mails.Select(m => m.Subject + "\n" + string.Join("\n", m.Body)));

            var extra = note is null ? string.Empty : note + " ";
            var tok = resp?.Usage is { } u ? $"tok={u.PromptTokens ?? 0}/{u.CompletionTokens ?? 0}" : string.Empty;
            // Checks are attached only when results came back; a failed call gets none.
            var checks = resp?.Results is null ? null : new[]
            {
                unknownRefs > 0 ? AiCheck.Fail("refs.known") : AiCheck.Pass("refs.known"),
                dupRefs > 0 ? AiCheck.Fail("refs.unique") : AiCheck.Pass("refs.unique"),
                unknownNames > 0 ? AiCheck.Fail("labels.known") : AiCheck.Pass("labels.known"),
            };
            // A batch with zero mails passes 0 as the fourth argument, and any other batch passes
            // null.
            var (cause, causeBasis) = AiCause.For(outcome, null, false, sent == 0 ? 0 : null, "classify", false, null);
            // A missing route is logged at Information level; other outcomes leave Level null.
            AiObservation.Call(new AiCall("classify", outcome, ms)
            {
                GuideUser = "none",
                In = $"{sent}통·{AiObservation.ShapeIn(wire)}",
                Out = resp?.Results is null ? "-" : $"답 {answered}/{sent}통",
                Json = resp is not null ? true : null,
                Checks = checks,
                Cause = cause,
                CauseBasis = causeBasis,
                Note = extra + tok is var n && n.Trim().Length == 0 ? null : (extra + tok).Trim(),
                Level = note is { } t && t.Contains("경로 없음", StringComparison.Ordinal) ? LogEventLevel.Information : null,
            }, error);

            // Each failed check also gets its own record, giving the expected and the actual
            // count.
            if (unknownRefs > 0)
            {
                AiObservation.CheckFailed("classify", "refs.known", $"보낸 번호 {sent}개", $"모르는 번호 {unknownRefs}개");
            }
            if (dupRefs > 0)
            {
                AiObservation.CheckFailed("classify", "refs.unique", "번호마다 1번", $"중복 {dupRefs}개");
            }
            if (unknownNames > 0)
            {
                AiObservation.CheckFailed("classify", "labels.known", $"목적 이름 {MailPurpose.Names.Count}종", $"모르는 이름 {unknownNames}개");
            }
        }
        catch { /* 기록은 호출을 흔들지 않는다 */ }
    }

    /// <summary>목적 이름이 아는 값(<see cref="MailPurpose.Names"/> 원문 기준)인지 확인한다.</summary>
    private static string? Known(string? p)
        => p is not null && MailPurpose.Names.Contains(p) ? p : null;

    private static string Cut(string s, int max) => TextClip.Prefix(s, max);

    private sealed record ReqBody(
        [property: JsonPropertyName("mails")] List<ReqMail> Mails);

    private sealed record ReqMail(
        [property: JsonPropertyName("i")] int I,
        [property: JsonPropertyName("sender")] string Sender,
        [property: JsonPropertyName("display")] string Display,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("body")] List<string> Body,
        [property: JsonPropertyName("replied")] bool Replied);

    private sealed record RespBody(
        [property: JsonPropertyName("results")] List<RespRow>? Results,
        [property: JsonPropertyName("model")] string? Model,
        [property: JsonPropertyName("usage")] RespUsage? Usage);

    /// <summary>
    /// "i" echoes the index sent in ReqMail, and "p" carries the purpose name, which may be absent.
    /// </summary>
    private sealed record RespRow(
        [property: JsonPropertyName("i")] int I,
        [property: JsonPropertyName("p")] string? P);

    private sealed record RespUsage(
        [property: JsonPropertyName("prompt_tokens")] long? PromptTokens,
        [property: JsonPropertyName("completion_tokens")] long? CompletionTokens,
        [property: JsonPropertyName("reasoning_tokens")] long? ReasoningTokens,
        [property: JsonPropertyName("cached_tokens")] long? CachedTokens);
}
