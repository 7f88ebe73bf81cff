/*
 * Sends MIME messages and saves drafts through Microsoft Graph for a mail account, fetching a
 * bearer token per account from the injected token function. SendAsync stamps a client-id header
 * and serializes the message. It then either posts base64 MIME to sendMail or, above the raw-size
 * limit, splits attachments out, creates a draft from the remaining shell, uploads each attachment
 * and sends the draft. Both send routes run through SendWithVerifyAsync, which retries and, after
 * an attempt that ended without a usable response, searches Sent Items for the client id instead
 * of resending blindly. UpsertDraftAsync keeps a Graph draft in step with a MIME message, either
 * PATCHing it and reconciling attachments by content fingerprints or creating it anew. Two
 * concurrent dictionaries shared by all calls on one instance remember draft creations with an
 * unknown outcome and the fingerprints last uploaded per draft.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic {
    public sealed class GraphMailSender {
        private const string GraphBase = "https://graph.microsoft.com/v1.0";

        // https://learn.microsoft.com/en-us/graph/api/user-sendmail
        private const string SendMailUrl = GraphBase + "/me/sendMail";
        /// <summary>
        /// Base for draft creation, attachment upload, draft send, PATCH and delete; the draft id
        /// is URL-escaped and appended after a slash.
        /// </summary>
        private const string MessagesUrl = GraphBase + "/me/messages";
        /// <summary>
        /// Used only by FindDraftByClientIdAsync, so the client-id lookup searches the Drafts
        /// folder alone.
        /// </summary>
        private const string DraftsMessagesUrl = GraphBase + "/me/mailFolders/drafts/messages";

        // sendMail raw MIME 한도 — 여유를 두고 3,000,000 바이트.
        private const int RawMimeSendMailLimitBytes = 3_000_000;

        // https://learn.microsoft.com/en-us/graph/api/message-post-attachments — 3MB 이하 한 번에.
        private const int SingleAttachmentLimitBytes = 3_000_000;

        // https://learn.microsoft.com/en-us/graph/outlook-large-attachments
        // 청크는 320 KiB 의 배수여야 한다 — 12배수(3,932,160B)로 자른다.
        private const int UploadChunkUnitBytes = 320 * 1024;
        /// <summary>
        /// UploadChunkBytes works out to 327,680 × 12 = 3,932,160 bytes;
        /// AttachViaUploadSessionAsync cuts every chunk except the last to exactly this size.
        /// </summary>
        private const int UploadChunkUnits = 12;
        private const int UploadChunkBytes = UploadChunkUnitBytes * UploadChunkUnits;

        /// <summary>
        /// Attempt cap shared by SendWithVerifyAsync and GraphCallAsync; each makes at most three
        /// requests per operation.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// Minimum wait between send attempts and the fixed wait between GraphCallAsync attempts; a
        /// shorter Retry-After is raised to this value.
        /// </summary>
        private const int RetryDelayMs = 2000;

        /// <summary>Graph 토큰 없음 — 재시도해도 달라지지 않는 상태 오류. 호출부 폴백 판정 단일 기준.</summary>
        public const string TokenMissingError = "no graph access token";

        /// <summary>응답 유실 시 보낸편지함에서도 못 찾은 경우 — 재시도하면 이중 발송 위험이 있어 호출부가 폴백하면 안 된다.</summary>
        public const string SendUnverifiedError = "graph send unverified (no response · sent items check failed)";

        /// <summary>
        /// SendAsync stores a GUID in this MIME header before serialization, and VerifySentAsync
        /// looks the same value up in Sent Items to learn whether an attempt with no response went
        /// out.
        /// </summary>
        private const string ClientIdHeader = "X-Lanrera-Client-ID";

        /// <summary>
        /// Resolves a token per account; the send and draft entry points treat a null or empty
        /// result as TokenMissingError without sending, while VerifySentAsync treats it as an
        /// unknown lookup.
        /// </summary>
        private readonly Func<string, Task<string>> _graphToken;
        private readonly IHttpClientFactory _httpFactory;
        private readonly ImapLogger _log;

        // 테스트에서 재시도 대기를 즉시 통과시키기 위한 주입점.
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        // 응답 못 받은 발송의 보낸편지함 첫 확인 창.
        private const int AmbiguousVerifyDelayMs = 5_000;
        // 1차 확인에서 못 찾았을 때 한 번 더 확인하기 전 대기.
        private const int AmbiguousRecheckDelayMs = 25_000;
        // Retry-After 상한(초과분은 따르지 않고 끝낸다).
        private const int MaxRetryAfterMs = 120_000;

        /// <summary>
        /// UpsertDraftAsync reads this header from the message being saved and, when present,
        /// writes its value into the extended property below on creation so a later save can find
        /// the draft with a $filter query.
        /// </summary>
        private const string DraftClientIdHeader = "X-Lanrera-Client-ID";
        private const string DraftClientIdProperty = "String {6f0c7a52-2b1e-4f53-9d3a-4e1a7c9b5d10} Name LanreraDraftClientId";
        /// <summary>
        /// When this many drafts have remembered fingerprints, RememberDraftAttachments clears the
        /// whole map before adding the next one.
        /// </summary>
        private const int MaxRememberedDrafts = 64;

        // 응답 없이 끝난 초안 만들기(계정+확인 열쇠) — 다음 저장이 새로 만들기 전에 임시보관함에서 찾는다.
        private readonly ConcurrentDictionary<string, byte> _unknownDraftCreates = new(StringComparer.Ordinal);
        // 초안별로 마지막에 맞춘 첨부 지문 — 같은 첨부를 다시 올리지 않기 위한 기억.
        private readonly ConcurrentDictionary<string, HashSet<string>> _draftAttachmentPrints = new(StringComparer.Ordinal);

        /// <summary>
        /// Binds the token function to AccessTokenManager.GetGraphAccessTokenAsync and uses the
        /// real Task.Delay for retry waits.
        /// </summary>
        public GraphMailSender(AccessTokenManager tokens, IHttpClientFactory httpFactory, ImapLogger log)
            : this(email => tokens.GetGraphAccessTokenAsync(email), httpFactory, log, null) { }

        internal GraphMailSender(Func<string, Task<string>> graphToken, IHttpClientFactory httpFactory, ImapLogger log,
            Func<TimeSpan, CancellationToken, Task>? delay) {
            _graphToken = graphToken;
            _httpFactory = httpFactory;
            _log = log;
            // A null delay means real waits; only SendWithVerifyAsync and
            // VerifyAfterAmbiguousAsync go through _delay.
            _delay = delay ?? Task.Delay;
        }

        // 발송 회차 1개의 결과 — Ambiguous 는 응답을 못 받아 나갔는지 모르는 회차.
        private readonly record struct GraphSendAttempt(
            bool Ok, bool Permanent, bool Ambiguous, string? Error, string? Kind,
            int Status, long Ms, TimeSpan? RetryAfter);

        // 대용량 경로의 MIME 조각(첨부 1개).
        private sealed record OutgoingAttachment(
            string Name,
            string ContentType,
            byte[] Data,
            bool IsInline,
            string? ContentId);

        /// <summary>
        /// Result of one GraphCallAsync operation: Permanent marks 400/401/403, Status stays 0 when
        /// no HTTP response arrived, and Body and Location feed id extraction after a create.
        /// </summary>
        private readonly record struct GraphResponse(bool Ok, bool Permanent, string? Error, string? Body, string? Location, int Status = 0);

        // 호출부가 Graph 네이티브 실패 시 IMAP 폴백하는 계약:
        //   null  = 발송 결과 확정(성공 or 거절 확정 4xx) → 폴백 금지.
        //   TokenMissingError 등 '발송 시도 전' 상태 오류 → IMAP 폴백 안전.
        //   SendUnverifiedError = 발송이 나갔을 수 있음 → 폴백 금지.
        public async Task<string?> SendAsync(string accountEmail, MimeMessage message, CancellationToken ct = default) {
            // 확인 열쇠는 직렬화 전에 붙인다 — Graph 가 보낸편지함 사본에 실어 두는 표지.
            var clientId = EnsureClientId(message);
            byte[] rawMime;
            // The bytes are taken after EnsureClientId so the header is part of the payload; the
            // same array feeds the size check, the draft split and the base64 body.
            using (var ms = new MemoryStream()) { await message.WriteToAsync(ms, ct); rawMime = ms.ToArray(); }

            // raw MIME이 한도를 넘으면 draft 분해 경로를 먼저 시도하고,
            // 분리할 첨부가 없으면 기존 sendMail 로 둔다.
            if (rawMime.Length > RawMimeSendMailLimitBytes) {
                _log.Info("[#2153] Graph 대용량 발송 경로 진입 — raw MIME {Bytes}B > {Limit}B ({Email})",
                    rawMime.Length, RawMimeSendMailLimitBytes, accountEmail);
                // Handled=true means the draft route produced the final answer, success or
                // failure, including TokenMissingError; Handled=false comes only when reparsing
                // failed or nothing could be split, and then the full oversized MIME still goes to
                // sendMail below.
                var (ok, large) = await SendViaDraftAsync(accountEmail, rawMime, message.Subject, clientId, ct);
                if (ok) return large;
                _log.Warn("[#2153] 분리 가능한 첨부가 없어 대용량 경로 미적용 — 기존 sendMail 로 시도 ({Email})", accountEmail);
            }

            // sendMail 은 base64 MIME(Content-Type: text/plain) 바디를 받는다 — https://learn.microsoft.com/en-us/graph/api/user-sendmail .
            var base64Mime = Convert.ToBase64String(rawMime);

            // The base64 string is built once and reused by every attempt; the attempt number
            // passed by the loop is ignored.
            return await SendWithVerifyAsync("sendMail", accountEmail, clientId,
                _ => TrySendOnceAsync(accountEmail, base64Mime, message.Subject, ct), ct);
        }

        // sendMail 과 draft send(대용량)가 함께 쓰는 재시도 경로. 한 회차라도 응답 없음(Ambiguous)으로
        // 끝났으면 보낸편지함을 확인하고, 확인이 안 되면 최종 결과는 「모름」 — 앞 회차가 나갔을 수 있어 실패로 단정하지 않는다.
        // null = 발송 확정, non-null = 호출부에 돌려줄 실패 문자열.
        private async Task<string?> SendWithVerifyAsync(string op, string accountEmail, string? clientId,
            Func<int, Task<GraphSendAttempt>> attemptOnce, CancellationToken ct) {
            // lastError keeps the newest attempt error for a plain failure; once anyAmbiguous is
            // set, every later failure exit becomes SendUnverifiedError; attemptNo serves only the
            // cancellation log.
            string? lastError = null;
            bool anyAmbiguous = false;
            int attemptNo = 0;
            try {
                for (int attempt = 1; attempt <= MaxAttempts; attempt++) {
                    attemptNo = attempt;
                    var r = await attemptOnce(attempt);
                    if (r.Ok) return null;
                    lastError = r.Error;

                    // Permanent = HTTP 응답으로 확정된 거절(400/401/403) — 재시도하면 같은 결과.
                    if (r.Permanent) {
                        // A definite rejection after an earlier attempt with no response says
                        // nothing about that earlier attempt, so the result stays unverified
                        // rather than the rejection text.
                        if (anyAmbiguous) {
                            _log.Error("[Graph] {Op} 확인 불가 — 앞 회차가 응답 없이 끝났고 이번 회차는 거절 · 앞 회차가 나갔을 수 있어 실패로 단정하지 않는다 kind={Kind} status={Status} attempt={Attempt}/{Max} cid={Cid}",
                                op, r.Kind, r.Status, attempt, MaxAttempts, clientId ?? "-");
                            return SendUnverifiedError;
                        }
                        _log.Error("Graph {Op} permanent failure for {Email}: {Error}", op, LogPrivacy.MaskEmails(accountEmail), LogPrivacy.MaskEmails(r.Error!));
                        return r.Error;
                    }

                    // Worked numbers: Retry-After 1.2 s prints as 2 and waitMs is max(2000, 1200)
                    // = 2000; 10 s gives 10,000; no header gives 2000; 300 s exceeds the 120,000
                    // ms cap, so retryAfterTooLong is set and the loop ends below instead of
                    // waiting.
                    var retryAfterText = r.RetryAfter is { } after0 ? ((int)Math.Ceiling(after0.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";
                    // 상한(120초) 초과 Retry-After 는 따르지 않는다.
                    bool retryAfterTooLong = r.RetryAfter is { } afterTooLongCheck && afterTooLongCheck.TotalMilliseconds > MaxRetryAfterMs;
                    // Retry-After 는 올림하고 2초 하한을 둔다.
                    int waitMs = retryAfterTooLong
                        ? MaxRetryAfterMs
                        : Math.Max(RetryDelayMs, (int)Math.Ceiling(r.RetryAfter?.TotalMilliseconds ?? 0));
                    // Stays "-" for attempts that got a response; an ambiguous attempt replaces it
                    // with the lookup trace, such as not_found→found.
                    string verifiedField = "-";

                    // 응답을 못 받은 실패는 이미 보냈을 수 있다 → 바로 재시도하지 않고 보낸편지함 확인을 먼저 한다.
                    if (r.Ambiguous) {
                        anyAmbiguous = true;

                        // Cancellation during the ambiguous attempt returns here without a Sent
                        // Items lookup, since that lookup would run on the same cancelled token.
                        if (ct.IsCancellationRequested) {
                            _log.Error("[Graph] {Op} 확인 불가 — 보내기 요청 뒤 응답을 기다리다 취소됐다 · 나갔을 수 있어 취소로 단정하지 않는다 kind={Kind} {Ms}ms attempt={Attempt}/{Max} cid={Cid}",
                                op, r.Kind, r.Ms, attempt, MaxAttempts, clientId ?? "-");
                            return SendUnverifiedError;
                        }

                        // Retry-After 가 있으면 그 값을 따르되 확인 창보다 짧게 하지 않는다.
                        int verifyDelayMs = retryAfterTooLong ? AmbiguousVerifyDelayMs : Math.Max(waitMs, AmbiguousVerifyDelayMs);
                        // Example: no Retry-After gives waitMs 2000, so the first lookup waits
                        // 5000 ms; Retry-After 30 s waits 30,000 ms; an over-cap Retry-After uses
                        // 5000 ms and then ends the loop. A NotFound first lookup costs another
                        // 25,000 ms.
                        var (verified, verifyMark) = await VerifyAfterAmbiguousAsync(accountEmail, clientId, verifyDelayMs, ct);
                        verifiedField = verifyMark;

                        // 보냈음을 확인했으면 성공으로 끝낸다.
                        if (verified == SentLookupResult.Found) {
                            _log.Info("[Graph] {Op} 응답을 못 받은 발송이 보낸편지함에 있다 — 다시 보내지 않고 성공 처리 kind={Kind} {Ms}ms attempt={Attempt}/{Max} retryAfter={RetryAfter} verified={Verified} cid={Cid}",
                                op, r.Kind, r.Ms, attempt, MaxAttempts, retryAfterText, verifiedField, clientId ?? "-");
                            return null;
                        }

                        // 확인 결과가 모름이거나, 남은 회차가 없거나, Retry-After 가 상한을 넘으면 다시 보내지 않는다.
                        if (verified != SentLookupResult.NotFound || attempt >= MaxAttempts || retryAfterTooLong) {
                            // Only a NotFound result on a non-final attempt with an acceptable
                            // Retry-After gets past this check and leads to a resend.
                            _log.Error("[Graph] {Op} 발송 확인 불가 — 응답이 없었고 보낸편지함에서 찾지 못했다 · 다시 보내지 않는다(이중 발송 방지) kind={Kind} {Ms}ms attempt={Attempt}/{Max} retryAfter={RetryAfter} verified={Verified} cid={Cid}",
                                op, r.Kind, r.Ms, attempt, MaxAttempts, retryAfterText, verifiedField, clientId ?? "-");
                            return SendUnverifiedError;
                        }
                    }

                    // Retry-After 상한 초과 — 재시도하지 않고 끝낸다.
                    if (retryAfterTooLong) {
                        // An ambiguous attempt never arrives here, because its over-cap case
                        // already returned above; the flag can still be set by an earlier attempt.
                        if (anyAmbiguous) {
                            _log.Error("[Graph] {Op} 확인 불가 — 앞 회차가 응답 없이 끝났고 Retry-After 가 상한을 넘었다 kind={Kind} status={Status} attempt={Attempt}/{Max} retryAfter={RetryAfter}s cid={Cid}",
                                op, r.Kind, r.Status, attempt, MaxAttempts, retryAfterText, clientId ?? "-");
                            return SendUnverifiedError;
                        }
                        _log.Error("[Graph] {Op} 실패 — Retry-After 가 상한을 넘어 다시 보내지 않는다 kind={Kind} status={Status} {Ms}ms attempt={Attempt}/{Max} retryAfter={RetryAfter}s cap={Cap}s verified={Verified}",
                            op, r.Kind, r.Status, r.Ms, attempt, MaxAttempts, retryAfterText, MaxRetryAfterMs / 1000, verifiedField);
                        return r.Error;
                    }

                    // The last attempt skips any wait and falls through to the summary after the
                    // loop.
                    if (attempt >= MaxAttempts) break;
                    _log.Warn("[Graph] {Op} 재시도 kind={Kind} {Ms}ms attempt={Attempt}/{Max} retryAfter={RetryAfter} verified={Verified} status={Status}",
                        op, r.Kind, r.Ms, attempt, MaxAttempts, retryAfterText, verifiedField, r.Status);
                    // 이미 검증 창을 지났다면 재시도 간격은 이중으로 늘리지 않는다.
                    if (!r.Ambiguous) await _delay(TimeSpan.FromMilliseconds(waitMs), ct);
                }
            }
            // 응답 없이 끝난 회차 뒤의 취소는 「보낸 적 없음」 이 아니다 — 나갔는지 단정할 수 없다.
            catch (OperationCanceledException) when (ct.IsCancellationRequested && anyAmbiguous) {
                // Reached when the token is cancelled inside a verification delay, a Sent Items
                // lookup or a later attempt; cancellation before any ambiguous attempt is not
                // caught and reaches the caller.
                _log.Error("[Graph] {Op} 확인 불가 — 응답 없이 끝난 회차 뒤 취소됐다 · 앞 회차가 나갔을 수 있어 취소로 단정하지 않는다 attempt={Attempt}/{Max} account={Account} cid={Cid}",
                    op, attemptNo, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), clientId ?? "-");
                return SendUnverifiedError;
            }

            // The loop left by break on the third retryable failure; a single earlier no-response
            // attempt is enough to make the outcome unknown.
            if (anyAmbiguous) {
                _log.Error("[Graph] {Op} 확인 불가 — {Max}회 모두 실패했지만 응답 없이 끝난 회차가 있어 실패로 단정하지 않는다 account={Account} cid={Cid}",
                    op, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), clientId ?? "-");
                return SendUnverifiedError;
            }

            _log.Error("[Graph] {Op} 실패 — {Max}회 모두 실패 account={Account} error={Error}",
                op, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), LogPrivacy.MaskEmails(Truncate(lastError ?? "-", 200)));
            // A non-null lastError is the third attempt's message; the literal is used only if no
            // attempt supplied one.
            return lastError ?? "graph send failed";
        }

        // sendMail 회차 1개 — 토큰이 없으면 보내지 않고 거절 확정으로 돌려준다.
        private async Task<GraphSendAttempt> TrySendOnceAsync(string accountEmail, string base64Mime, string subject, CancellationToken ct) {
            // The token is fetched on every attempt, so a refreshed token is picked up on retry.
            var token = await _graphToken(accountEmail);
            if (string.IsNullOrEmpty(token)) {
                _log.Warn("No Graph access token for send {Email}", LogPrivacy.MaskEmails(accountEmail));
                // Marked permanent so the loop stops at once, and not ambiguous because nothing
                // was posted, which keeps an IMAP fallback open to the caller.
                return new GraphSendAttempt(false, true, false, TokenMissingError, "token_missing", 0, 0, null);
            }
            // Only 202 Accepted counts as success for sendMail; any other status, including other
            // 2xx codes, is classified as a failure below.
            var result = await TryPostOnceAsync("sendMail", SendMailUrl, token,
                () => new StringContent(base64Mime, Encoding.UTF8, "text/plain"),
                status => status == System.Net.HttpStatusCode.Accepted, false, ct);
            if (result.Ok) _log.Info("Graph sent {Subject} for {Email}", LogPrivacy.Shape(subject), LogPrivacy.MaskEmails(accountEmail));
            return result;
        }

        // HTTP POST 회차 1개(재시도 판정, 응답 유실 구분). 네트워크 예외의 판정 기준은 ExternalCreateGate 단일이다.
        // ambiguous404 는 draft send 전용: 같은 draft 를 두 번 보낼 수 없어 404 는 앞 회차가 나간 결과일 수 있다.
        private async Task<GraphSendAttempt> TryPostOnceAsync(string op, string url, string token,
            Func<HttpContent?> content, Func<System.Net.HttpStatusCode, bool> isSuccess, bool ambiguous404, CancellationToken ct) {
            // Throws before anything is sent, so this cancellation is not an ambiguous attempt and
            // propagates out of SendWithVerifyAsync unless an earlier attempt was ambiguous.
            ct.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            try {
                var client = _httpFactory.CreateClient();
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Each attempt needs a fresh HttpContent because disposing the request also
                // disposes its content.
                req.Content = content();

                using var resp = await client.SendAsync(req, ct);
                var respCode = (int)resp.StatusCode;
                if (isSuccess(resp.StatusCode)) return new GraphSendAttempt(true, false, false, null, "ok", respCode, sw.ElapsedMilliseconds, null);

                // The body is read only on failure, to build the error text through
                // OneDriveUploadService.GraphErrorForLog.
                var respBody = resp.Content == null ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
                var msg = $"Graph {op} {respCode} · {OneDriveUploadService.GraphErrorForLog(respBody)}";
                // Permanent and ambiguous are computed independently; the send loop checks
                // Permanent first.
                bool permanent = respCode is 400 or 401 or 403;
                // 이 요청으로 발송이 나갔을 수 있는 응답뿐 — 404 는 draft 경로만 모름이다.
                bool ambiguous = ExternalCreateGate.OfStatus(respCode) == Lanrera.Windows.Utilities.CreateFailure.Unknown
                    || (ambiguous404 && respCode == 404);
                // Retry-After is captured from every failed response, including permanent ones,
                // where the loop does not use it.
                return new GraphSendAttempt(false, permanent, ambiguous, msg, $"http_{respCode}", respCode, sw.ElapsedMilliseconds, RetryAfterOf(resp));
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                // 응답 받기 전 사용자 취소 — 이미 요청을 보낸 뒤일 수 있으니 모름으로 본다(상위에서 원인을 나눈다).
                _log.Warn("[Graph] {Op} 취소 — 요청을 보낸 뒤라 나갔을 수 있다 kind=cancelled {Ms}ms", op, sw.ElapsedMilliseconds);
                // Counted as ambiguous because the request may already have reached the server;
                // SendWithVerifyAsync then returns SendUnverifiedError without a lookup.
                return new GraphSendAttempt(false, false, true, $"Graph {op} canceled", "cancelled", 0, sw.ElapsedMilliseconds, null);
            } catch (Exception ex) {
                // Whether a network error or timeout counts as ambiguous is decided by
                // ExternalCreateGate; FailureKind supplies the label.
                return new GraphSendAttempt(false, false, IsAmbiguousFailure(ex), $"Graph {op} {FailureKind(ex)}", FailureKind(ex), 0, sw.ElapsedMilliseconds, null);
            }
        }

        // 보낸편지함 확인 — 첫 대기 뒤 확인하고, 못 찾으면 25초 더 기다려 한 번 더 확인한다.
        private async Task<(SentLookupResult Result, string VerifiedMark)> VerifyAfterAmbiguousAsync(
            string accountEmail, string? clientId, int firstWaitMs, CancellationToken ct) {
            // Both waits honour ct; a cancellation here reaches SendWithVerifyAsync, which maps it
            // to SendUnverifiedError because the attempt was ambiguous.
            await _delay(TimeSpan.FromMilliseconds(firstWaitMs), ct);
            var first = await VerifySentAsync(accountEmail, clientId, ct);
            // Found or an unknown result ends the check after the first lookup; only NotFound
            // earns the second look.
            if (first != SentLookupResult.NotFound) return (first, PresenceText(first));
            await _delay(TimeSpan.FromMilliseconds(AmbiguousRecheckDelayMs), ct);
            var second = await VerifySentAsync(accountEmail, clientId, ct);
            // The mark records both lookups, for example not_found→not_found.
            return (second, "not_found→" + PresenceText(second));
        }

        /// <summary>
        /// SentLookupResult.Error and any other value print as unknown.
        /// </summary>
        private static string PresenceText(SentLookupResult r) => r switch {
            SentLookupResult.Found => "found", SentLookupResult.NotFound => "not_found", _ => "unknown"
        };

        // 실패한 회차가 이번 요청으로 나갔을 수 있는지 — 판정 기준은 ExternalCreateGate 단일.
        // OperationCanceledException 은 여기 두지 않는다 — 사용자 취소는 호출부가 원인을 나눈다.
        internal static bool IsAmbiguousFailure(Exception ex)
            => ExternalCreateGate.OfException(ex) == Lanrera.Windows.Utilities.CreateFailure.Unknown;

        /// <summary>
        /// User cancellation is caught earlier in TryPostOnceAsync, so an
        /// OperationCanceledException here is a timeout such as HttpClient's request timeout;
        /// HttpRequestError names the network failure category.
        /// </summary>
        private static string FailureKind(Exception ex) => ex switch {
            HttpRequestException hre => $"HttpRequestException/{hre.HttpRequestError}",
            OperationCanceledException => "timeout",
            _ => ex.GetType().Name
        };

        private static TimeSpan? RetryAfterOf(HttpResponseMessage resp) {
            // Retry-After 는 초(delta-seconds) 또는 HTTP-date 로 온다. 해석 실패하면 없는 것으로 둔다.
            try {
                var after = resp.Headers.RetryAfter;
                // A negative delta is clamped to zero, after which SendWithVerifyAsync still waits
                // its 2000 ms floor.
                if (after?.Delta is { } delta) return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
                // An HTTP-date becomes the remaining time from now; a date already past becomes
                // zero.
                if (after?.Date is { } date) { var d = date - DateTimeOffset.UtcNow; return d > TimeSpan.Zero ? d : TimeSpan.Zero; }
            } catch (Exception ex) { Serilog.Log.Debug(ex, "[Graph] Retry-After 해석 실패 — 없는 것으로 둔다"); }
            // No header, or a header with neither form, yields null and the default wait.
            return null;
        }

        // 확인 열쇠를 발송할 메시지에 붙인다(이미 있으면 그 값을 돌려준다).
        // 붙이지 못하면 null — 응답을 못 받은 회차는 확인 없이 「확인 불가」 로 끝난다.
        private string? EnsureClientId(MimeMessage message) {
            try {
                // A non-blank existing header is reused, so sending the same MimeMessage object
                // again keeps one key and a lookup also matches copies from earlier sends.
                var existing = message.Headers[ClientIdHeader]?.Trim();
                if (!string.IsNullOrEmpty(existing)) return existing;
                var fresh = Guid.NewGuid().ToString();
                message.Headers.Add(ClientIdHeader, fresh);
                return fresh;
            } catch (Exception ex) {
                _log.Warn(ex, "[Graph] 확인 열쇠(X-Lanrera-Client-ID) 붙이기 실패 — 응답을 못 받으면 확인 없이 「확인 불가」 로 끝난다");
                // With null, VerifySentAsync reports unknown, so any no-response attempt ends
                // unverified.
                return null;
            }
        }

        // 보낸편지함 확인 — 확인 열쇠나 토큰이 없으면 판정 불가(unknown).
        private async Task<SentLookupResult> VerifySentAsync(string accountEmail, string? clientId, CancellationToken ct) {
            // Error stands for unknown; VerifyAfterAmbiguousAsync stops after this single result.
            if (string.IsNullOrEmpty(clientId)) { _log.Warn("[Graph] 보낸편지함 확인 건너뜀 — 확인 열쇠 없음 → unknown"); return SentLookupResult.Error; }

            string token;
            // Unlike the send paths, a throwing token call is caught here and counted as unknown
            // instead of escaping the verification.
            try { token = await _graphToken(accountEmail); }
            catch (Exception ex) { _log.Warn(ex, "[Graph] 보낸편지함 확인 — 토큰 조회 실패 → unknown cid={Cid}", clientId); return SentLookupResult.Error; }
            if (string.IsNullOrEmpty(token)) { _log.Warn("[Graph] 보낸편지함 확인 — 토큰 없음 → unknown cid={Cid}", clientId); return SentLookupResult.Error; }

            // since is null, so the scan has no start time and matches on clientId
            // alone.
            return await SentLookupService.ScanGraphSentAsync(_httpFactory.CreateClient(), token, clientId,
                since: null,
                _log, accountEmail, ct);
        }

        // Graph sendMail 은 raw MIME 본문 한도가 있어 대용량 첨부는 draft 생성 → 첨부별 업로드
        // (≤3MB 단일 / 초과는 업로드 세션 청크) → send 로 분해한다. 발송에 실패하면 draft 를 지운다.
        // 분리할 첨부가 없거나 MIME 재파싱이 불가한 메일은 false 를 돌려 기존 sendMail 경로를 유지한다.
        private async Task<(bool Handled, string? Error)> SendViaDraftAsync(
            string accountEmail, byte[] rawMime, string subject, string? clientId, CancellationToken ct) {

            // The split route fetches one token and reuses it for the draft create, every upload,
            // the send attempts and the cleanup delete.
            var token = await _graphToken(accountEmail);
            if (string.IsNullOrEmpty(token)) {
                _log.Warn("No Graph access token for large send {Email}", accountEmail);
                // Handled=true, so SendAsync returns TokenMissingError directly instead of trying
                // sendMail with the same missing token.
                return (true, TokenMissingError);
            }

            MimeMessage shell;
            try {
                using var src = new MemoryStream(rawMime, false);
                // Reparsing the serialized bytes gives a separate MimeMessage, so removing parts
                // from shell never changes the caller's message.
                shell = await MimeMessage.LoadAsync(src, ct);
            } catch (Exception ex) {
                _log.Error(ex, "[#2153] 대용량 경로: MIME 재파싱 실패 — 기존 경로로 폴백");
                return (false, null);
            }
            var outgoing = new List<OutgoingAttachment>();
            // 1차: 첨부 파트만 분리한다.
            if (shell.Body is not null) StripAttachmentParts(shell.Body, outgoing, false);
            // 2차: 첨부가 없을 때만 CID 인라인까지 분리한다.
            if (outgoing.Count == 0 && shell.Body is not null) StripAttachmentParts(shell.Body, outgoing, true);
            // Returned before any draft exists, so nothing needs cleaning up.
            if (outgoing.Count == 0) return (false, null); // 분리할 첨부 없음 — 기존 경로 폴백

            var finalMime = await SerializeAsync(shell, ct);
            // Inline parts move out only while the shell is still over the limit; if the first
            // pass already took inline parts, this call finds none left.
            if (finalMime.Length > RawMimeSendMailLimitBytes && shell.Body is not null) {
                _log.Warn("[#2153] 첨부 분리 후에도 shell {Bytes}B — 인라인(CID) 리소스까지 업로드 경로로 이관", finalMime.Length);
                StripAttachmentParts(shell.Body, outgoing, true);
                finalMime = await SerializeAsync(shell, ct);
            }
            if (finalMime.Length > RawMimeSendMailLimitBytes) _log.Warn("[#2153] shell 이 여전히 {Bytes}B — draft 생성이 413/400 으로 거부될 수 있음", finalMime.Length);
            // Total bytes of all split parts, used only in the log.
            long attachTotal = 0; foreach (var a in outgoing) attachTotal += a.Data.Length;
            _log.Info("[#2153] 대용량 분해 완료 — shell {Shell}B + 첨부 {Count}건 {Total}B ({Email})",
                finalMime.Length, outgoing.Count, attachTotal, accountEmail);

            // A create failure returns before any upload, so no draft exists to delete; the create
            // is not resent after a no-response failure.
            var (draftId, createError) = await CreateDraftAsync(token, finalMime, ct);
            if (draftId == null) return (true, createError ?? "Graph createDraft failed");

            string? failure = null;
            try {
                for (int i = 0; i < outgoing.Count; i++) {
                    var att = outgoing[i];
                    _log.Info("[#2153] Graph 첨부 {Index}/{Total} 업로드 — {Name} {Bytes}B inline={Inline}",
                        i + 1, outgoing.Count, FileForLog(att.Name), att.Data.Length, att.IsInline);
                    // Parts up to 3,000,000 bytes are posted whole as JSON; larger ones use an
                    // upload session. Example: a 2,500,000-byte part goes in one request, a
                    // 5,000,000-byte part in two chunks.
                    failure = att.Data.Length <= RawMimeSendMailLimitBytes
                        ? await AttachSmallAsync(token, draftId, att, ct)
                        : await AttachViaUploadSessionAsync(token, draftId, att, ct);
                    // The first failing upload stops the loop and the draft send is skipped.
                    if (failure != null) break;
                }
                if (failure == null) {
                    var esc = Uri.EscapeDataString(draftId);
                    // The draft send reuses the full retry and Sent Items verification, keyed by
                    // the same client id that SendAsync stamped.
                    failure = await SendWithVerifyAsync("send(draft)", accountEmail, clientId,
                        // 404 는 앞 회차로 이미 나간 draft 일 수 있어 모름으로 본다.
                        _ => TryPostOnceAsync("send(draft)", $"{MessagesUrl}/{esc}/send", token,
                            // 본문 없는 빈 POST — 빈 바이트 배열을 보낸다.
                            () => new ByteArrayContent(Array.Empty<byte>()),
                            s => (int)s is >= 200 and < 300,
                            ambiguous404: true, ct), ct);
                }
            } catch (OperationCanceledException) {
                // Cancellation thrown by the uploads lands here; cancellation inside the send
                // attempts has already become SendUnverifiedError in SendWithVerifyAsync or
                // propagated to this catch.
                failure = "graph large send canceled";
            } catch (Exception ex) {
                failure = "Graph large send exception: " + ex.Message;
            }

            // Any non-null failure falls through to the draft delete below, which runs with
            // CancellationToken.None so cleanup still happens after cancellation, and is attempted
            // even for SendUnverifiedError.
            if (failure == null) {
                _log.Info("[#2153] Graph 대용량 발송 완료 {Subject} — 첨부 {Count}건 {Total}B ({Email})",
                    LogPrivacy.Shape(subject), outgoing.Count, attachTotal, accountEmail);
                return (true, null);
            }

            // 발송 실패 draft 는 Outlook 임시보관함에 남지 않게 정리 시도한다.
            await DeleteDraftAsync(token, draftId, CancellationToken.None);
            _log.Error("[#2153] Graph 대용량 발송 실패 ({Email}): {Error} unverified={Unverified}", LogPrivacy.MaskEmails(accountEmail), LogPrivacy.MaskEmails(failure), failure == SendUnverifiedError);
            // Handled=true: the caller gets the failure and does not try sendMail.
            return (true, failure);
        }

        /// <summary>
        /// Returns "?" if log shaping throws, so logging never breaks an upload.
        /// </summary>
        private static string FileForLog(string name) { try { return LogPrivacy.ShapeFiles(new[] { name }); } catch { return "?"; } }

        private static async Task<byte[]> SerializeAsync(MimeMessage message, CancellationToken ct) {
            using var ms = new MemoryStream();
            await message.WriteToAsync(ms, ct);
            return ms.ToArray();
        }

        // 본문 분해 — Multipart 아래의 첨부 파트를 collected 로 옮기고 원본 Multipart 에서 뺀다.
        //   인라인 = Content-ID 와 파일 이름이 모두 있는 파트, 첨부 = Content-ID 없이 attachment 이거나 파일 이름이 있는 파트.
        //   includeInline 이 거짓이면 인라인 파트는 남긴다.
        private static void StripAttachmentParts(MimeEntity entity, List<OutgoingAttachment> collected, bool includeInline) {
            // A single-part body has nothing to split, so only parts under a Multipart are
            // considered.
            if (entity is not Multipart container) return;
            // Children are walked from last to first so RemoveAt(i) never shifts a child not yet
            // visited.
            for (int i = container.Count - 1; i >= 0; i--) {
                var child = container[i];
                if (child is Multipart sub) {
                    // Nested multiparts are searched in place; a nested Multipart left empty stays
                    // in the tree.
                    StripAttachmentParts(sub, collected, includeInline);
                    continue;
                }
                if (child is not MimePart part) continue;
                var cid = part.ContentId;
                bool hasCid = !string.IsNullOrEmpty(cid);
                bool hasName = !string.IsNullOrEmpty(part.FileName);
                bool dispositionAttachment = part.ContentDisposition?.IsAttachment == true;
                // Example: a part with a Content-ID and a file name is inline; a file name or
                // attachment disposition without a Content-ID makes an attachment; a Content-ID
                // without a file name makes neither, and the part stays.
                bool isInline = hasCid && hasName;
                bool isAttachment = !hasCid && (dispositionAttachment || hasName);
                if (isInline && !includeInline) continue;
                if (!isInline && !isAttachment) continue;
                byte[] data;
                try {
                    using var decoded = new MemoryStream();
                    // Decoding undoes the transfer encoding, so Data holds raw bytes; a part with
                    // null Content leaves the stream empty.
                    part.Content?.DecodeTo(decoded, CancellationToken.None);
                    data = decoded.ToArray();
                } catch (Exception decodeEx) {
                    // 디코드에 실패한 파트는 분리하지 않고 MIME 안에 둔다.
                    Serilog.Log.Warning(decodeEx, "[#2153] 첨부 파트 디코드 실패 — 분리하지 않고 MIME 안에 둔다 file={File} inline={Inline} pass={Pass}",
                        FileForLog(part.FileName), isInline, includeInline ? "inline" : "attachments");
                    continue;
                }
                // Empty parts are left in the MIME shell rather than uploaded.
                if (data.Length == 0) continue;
                // Missing names and types get the defaults "attachment" and
                // application/octet-stream; the Content-ID loses angle brackets and spaces, so
                // <img1@x> becomes img1@x.
                collected.Add(new OutgoingAttachment(
                    part.FileName ?? "attachment",
                    part.ContentType?.MimeType ?? "application/octet-stream",
                    data,
                    isInline,
                    isInline ? cid!.Trim('<', '>', ' ') : null));
                container.RemoveAt(i);
            }
        }

        // MIME shell 로 draft 를 만든다 — 응답을 못 받으면 다시 만들지 않는다(중복 draft 방지).
        private async Task<(string? Id, string? Error)> CreateDraftAsync(string token, byte[] shellMime, CancellationToken ct) {
            // Graph creates the draft from base64 MIME text, the same body format sendMail takes.
            var b64 = Convert.ToBase64String(shellMime);
            var resp = await GraphCallAsync(HttpMethod.Post, MessagesUrl, token,
                () => new StringContent(b64, Encoding.UTF8, "text/plain"), "createDraft", ct, resendUnknown: false);
            if (!resp.Ok) return (null, resp.Error);
            // The id comes from the JSON body or, failing that, from the Location header.
            var id = ExtractMessageId(resp.Body, resp.Location);
            if (string.IsNullOrEmpty(id)) return (null, "Graph createDraft: no message id in response");
            _log.Info("[#2153] Graph draft 생성 — id {Id}", LogPrivacy.MailTag(id));
            return (id, null);
        }

        private async Task<(string? Id, string? Error)> FindDraftByClientIdAsync(string token, string clientId, CancellationToken ct) {
            // Single quotes in the client id are doubled for the OData string literal, so ab'c
            // becomes ab''c; the whole filter is then URL-escaped.
            var filter = $"singleValueExtendedProperties/Any(ep: ep/id eq '{DraftClientIdProperty}' and ep/value eq '{clientId.Replace("'", "''", StringComparison.Ordinal)}')";
            // $top=1 returns at most one match, and the request carries the immutable-id
            // preference like the other draft calls.
            var resp = await GraphCallAsync(HttpMethod.Get,
                $"{DraftsMessagesUrl}?$filter={Uri.EscapeDataString(filter)}&$select=id&$top=1", token,
                () => null, "findDraftByClientId", ct, immutableId: true, resendUnknown: true);
            if (!resp.Ok) return (null, resp.Error ?? "Graph draft lookup failed");
            try {
                using var doc = JsonDocument.Parse(resp.Body!);
                if (doc.RootElement.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array) {
                    foreach (var item in value.EnumerateArray()) {
                        if (item.TryGetProperty("id", out var idEl) && idEl.GetString() is { Length: > 0 } draftId) return (draftId, null);
                    }
                }
                // (null, null) means the lookup worked and found no draft, which lets
                // UpsertDraftAsync create a new one.
                return (null, null);
            } catch (JsonException ex) { _log.Warn("[Graph] 초안 찾기 응답 해석 실패 kind={Kind}", ex.GetType().Name); return (null, "Graph draft lookup: unreadable response"); }
        }

        private static string? ExtractMessageId(string? body, string? location) {
            // A body that is not JSON, or lacks a string id, is ignored and the Location header is
            // tried.
            if (!string.IsNullOrWhiteSpace(body)) {
                try {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String) {
                        var id = idEl.GetString();
                        if (!string.IsNullOrEmpty(id)) return id;
                    }
                } catch { }
            }
            // 대체값 — 본문에 id 가 없으면 Location 헤더의 마지막 /messages/ 뒤를 쓴다.
            if (!string.IsNullOrEmpty(location)) {
                // Example: …/messages/abc%2Fdef?x=1 gives the tail abc%2Fdef; the query is cut and
                // unescaping yields abc/def.
                var marker = location.LastIndexOf("/messages/", StringComparison.OrdinalIgnoreCase);
                if (marker >= 0) {
                    var tail = location[(marker + "/messages/".Length)..].Trim();
                    int q = tail.IndexOf('?');
                    if (q >= 0) tail = tail[..q];
                    if (tail.Length > 0) return Uri.UnescapeDataString(tail);
                }
            }
            // Null when neither source has an id; callers turn that into a "no message id" error.
            return null;
        }

        /// <summary>
        /// The draft upsert paths pass immutableId true; the large-send path leaves it false.
        /// </summary>
        private async Task<string?> AttachSmallAsync(string token, string draftId, OutgoingAttachment att, CancellationToken ct, bool immutableId = false) {
            // POST /me/messages/{id}/attachments — https://learn.microsoft.com/en-us/graph/api/message-post-attachments
            var body = new Dictionary<string, object?> {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = att.Name,
                ["contentType"] = att.ContentType,
                ["contentBytes"] = Convert.ToBase64String(att.Data)
            };
            // Inline parts carry isInline and the bare Content-ID, so cid references in the HTML
            // resolve to this attachment.
            if (att.IsInline) {
                body["isInline"] = true;
                body["contentId"] = att.ContentId;
            }
            var json = JsonSerializer.Serialize(body);
            var esc = Uri.EscapeDataString(draftId);
            // With resendUnknown false, an attachment POST whose receipt is unknown is not posted
            // again, so the draft does not get the attachment twice.
            var resp = await GraphCallAsync(HttpMethod.Post, $"{MessagesUrl}/{esc}/attachments", token,
                () => new StringContent(json, Encoding.UTF8, "application/json"), "attachments", ct, immutableId, resendUnknown: false);
            return resp.Ok ? null : resp.Error;
        }

        // 큰 첨부는 업로드 세션을 만들고 청크로 PUT 한다.
        private async Task<string?> AttachViaUploadSessionAsync(string token, string draftId, OutgoingAttachment att, CancellationToken ct, bool immutableId = false) {
            var esc = Uri.EscapeDataString(draftId);
            var endpoint = $"{MessagesUrl}/{esc}/attachments/createUploadSession";
            var bodyItem = new Dictionary<string, object?> {
                ["attachmentType"] = "file",
                ["name"] = att.Name,
                ["size"] = (long)att.Data.Length,
                ["contentType"] = att.ContentType
            };
            if (att.IsInline) {
                bodyItem["isInline"] = true;
                bodyItem["contentId"] = att.ContentId;
            }
            // The session request wraps the item under AttachmentItem; size is the raw byte count,
            // not the base64 length.
            var body = new Dictionary<string, object?> { ["AttachmentItem"] = bodyItem };
            var json = JsonSerializer.Serialize(body);
            var resp = await GraphCallAsync(HttpMethod.Post, endpoint, token,
                () => new StringContent(json, Encoding.UTF8, "application/json"), "createUploadSession", ct, immutableId, resendUnknown: true);
            if (!resp.Ok) return resp.Error;

            string? uploadUrl = null;
            try {
                using var doc = JsonDocument.Parse(resp.Body!);
                if (doc.RootElement.TryGetProperty("uploadUrl", out var su)) uploadUrl = su.GetString();
            } catch { }
            // uploadUrl 은 서버가 준 URL 이라도 https 로 한정한다.
            if (uploadUrl == null || !Uri.TryCreate(uploadUrl, UriKind.Absolute, out var uploadUri)
                || !string.Equals(uploadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                // The error reports only whether a URL was present and its length, not the URL
                // itself.
                return $"Graph createUploadSession: uploadUrl 부재/비-https (present={uploadUrl != null} len={uploadUrl?.Length ?? 0})";
            }

            long total = att.Data.Length;
            // Ceiling division: 10,000,000 bytes gives (10,000,000 + 3,932,159) / 3,932,160 = 3
            // chunks.
            int chunkCount = (int)((total + UploadChunkBytes - 1) / UploadChunkBytes);
            long offset = 0;
            int index = 0;
            while (offset < total) {
                int count = (int)Math.Min(UploadChunkBytes, total - offset);
                // Content-Range ends are inclusive: 10,000,000 bytes upload as 0–3,932,159,
                // 3,932,160–7,864,319 and 7,864,320–9,999,999, the last chunk being 2,135,680
                // bytes.
                long start = offset, end = offset + count - 1;
                index++;
                _log.Info("[#2153] Graph 업로드세션 청크 {Index}/{Count} — bytes {Start}-{End}/{Total} ({Name})",
                    index, chunkCount, start, end, total, FileForLog(att.Name));
                // uploadUrl 은 자격이 포함된 URL — Authorization 을 보내지 않는다.
                var chunkResp = await GraphCallAsync(HttpMethod.Put, uploadUri.ToString(), null,
                    () => new ByteArrayContent(att.Data, (int)start, count) {
                        Headers = {
                            ContentLength = count,
                            ContentType = new MediaTypeHeaderValue("application/octet-stream"),
                            ContentRange = new ContentRangeHeaderValue(start, end, total)
                        }
                    }, $"uploadChunk[{index}/{chunkCount}]", ct, immutableId: false, resendUnknown: true);
                // A chunk failure ends the upload with that error after GraphCallAsync has retried
                // the same byte range up to three times.
                if (!chunkResp.Ok) return chunkResp.Error;
                offset += count;
            }
            return null;
        }

        /// <summary>
        /// Failures and exceptions are only logged, so cleanup never replaces the error the caller
        /// is about to return.
        /// </summary>
        private async Task DeleteDraftAsync(string token, string draftId, CancellationToken ct, bool immutableId = false) {
            try {
                var esc = Uri.EscapeDataString(draftId);
                var resp = await GraphCallAsync(HttpMethod.Delete, $"{MessagesUrl}/{esc}", token, () => null, "deleteDraft", ct, immutableId, resendUnknown: true);
                if (resp.Ok) _log.Info("[#2153] 실패한 draft 정리 완료 — id {Id}", LogPrivacy.MailTag(draftId));
                else _log.Warn("[#2153] ⚠ draft 삭제 실패 — Outlook 임시보관함에 고아가 남을 수 있음 (id {Id}): {Error}", LogPrivacy.MailTag(draftId), resp.Error);
            } catch (Exception ex) {
                _log.Warn("[#2153] ⚠ draft 삭제 예외 (id {Id}): {Error}", LogPrivacy.MailTag(draftId), ex.Message);
            }
        }

        // 초안 저장 — 기존 초안이 있으면 PATCH 로 갱신하고 첨부를 맞추며, 없거나 서버에서 사라졌으면 새로 만든다.
        public async Task<(string? Id, string? Error)> UpsertDraftAsync(string accountEmail, MimeMessage message, string? existingDraftId = null, CancellationToken ct = default) {
            // One token serves the lookup, the PATCH or create, and every attachment call.
            var token = await _graphToken(accountEmail);
            if (string.IsNullOrEmpty(token)) {
                _log.Warn("[#2154] No Graph access token for draft upsert {Email}", accountEmail);
                return (null, TokenMissingError);
            }

            MimeMessage shell;
            try {
                byte[] raw;
                // The round trip through bytes gives an independent copy, so stripping attachments
                // below leaves the caller's message unchanged.
                using (var ms = new MemoryStream()) { await message.WriteToAsync(ms, ct); raw = ms.ToArray(); }
                using var src = new MemoryStream(raw, false);
                shell = await MimeMessage.LoadAsync(src, ct);
            } catch (Exception ex) {
                return (null, "Graph draft: MIME reparse failed — " + ex.Message);
            }
            // HtmlBody and TextBody are read before stripping, so the body text comes from the
            // full message.
            var html = shell.HtmlBody;
            var text = shell.TextBody;
            var attachments = new List<OutgoingAttachment>();
            // All separable parts, inline ones included, are taken out, because the draft is built
            // from JSON, not MIME.
            if (shell.Body is not null) StripAttachmentParts(shell.Body, attachments, true);

            // 만들기 요청 본문에 함께 실을 첨부와 나중에 따로 올릴 첨부를 base64 크기로 나눈다.
            var inlined = new List<OutgoingAttachment>();
            var deferred = new List<OutgoingAttachment>();
            long inlinedBytes = 0;
            foreach (var att in attachments) {
                // Base64 size: 1,000,000 bytes encode to (1,000,002 / 3) × 4 = 1,333,336. Two such
                // parts (2,666,672) fit the 3,000,000 budget and ride in the create request; a
                // third goes to deferred, as does any part over 3,000,000 raw bytes.
                long encoded = (att.Data.Length + 2L) / 3L * 4L;
                if (att.Data.Length <= SingleAttachmentLimitBytes && inlinedBytes + encoded <= RawMimeSendMailLimitBytes) {
                    inlined.Add(att);
                    inlinedBytes += encoded;
                } else {
                    deferred.Add(att);
                }
            }

            // A blank existingDraftId counts as none.
            var reuseId = string.IsNullOrWhiteSpace(existingDraftId) ? null : existingDraftId.Trim();
            var clientId = shell.Headers[DraftClientIdHeader]?.Trim();
            // The key joins account and client id with a newline; a message without the header
            // gets no key, so an unknown create of it is not tracked.
            var unknownKey = string.IsNullOrEmpty(clientId) ? null : accountEmail + "\n" + clientId;
            // The Drafts folder is searched only when no id was supplied and the previous create
            // for this key ended without a known outcome.
            if (reuseId == null && unknownKey != null && _unknownDraftCreates.ContainsKey(unknownKey)) {
                var (foundId, findError) = await FindDraftByClientIdAsync(token, clientId!, ct);
                if (findError != null) {
                    _log.Warn("[Graph] 초안 찾기 실패 — 새로 만들지 않고 이번 저장을 실패로 둔다(다음 저장이 다시 찾는다)");
                    // The marker stays set on lookup failure, so the next save searches again
                    // instead of risking a second draft.
                    return (null, findError);
                }
                // The marker is cleared once the lookup answered; if nothing was found, reuseId
                // stays null and a new draft is created below.
                _unknownDraftCreates.TryRemove(unknownKey, out _);
                reuseId = foundId;
                _log.Info("[Graph] 지난 만들기가 모름 — 임시보관함에서 찾아 봄 found={Found}", reuseId != null);
            }

            if (reuseId != null) {
                // The PATCH body carries subject, body and recipients only; attachments are
                // reconciled separately and the client-id property is not rewritten.
                var patchBody = BuildDraftJson(shell, html, text, null);
                var patch = await GraphCallAsync(new HttpMethod("PATCH"), $"{MessagesUrl}/{Uri.EscapeDataString(reuseId)}", token,
                    () => new StringContent(patchBody, Encoding.UTF8, "application/json"),
                    "patchDraft", ct, immutableId: true, resendUnknown: true);
                if (patch.Ok) {
                    var attachErr = await ReplaceDraftAttachmentsAsync(token, reuseId, attachments, ct);
                    // The draft fields are already updated when an attachment error returns here.
                    if (attachErr != null) return (null, attachErr);
                    _log.Info("[#2154] Graph 초안 갱신(PATCH) — id {Id} 첨부 {Count}건 ({Email})", LogPrivacy.MailTag(reuseId), attachments.Count, accountEmail);
                    return (reuseId, null);
                }
                // Only 404 and 410 mean the draft is gone and fall through to creating a new one;
                // any other PATCH failure is returned.
                if (patch.Status is not (404 or 410)) return (null, patch.Error);
                _log.Warn("[#2154] Graph 초안 PATCH {Status} — 서버에 없는 초안. 신규 생성으로 폴백 (id {Id})", patch.Status, LogPrivacy.MailTag(reuseId));
            }

            // The create carries the client-id property, when there is one, and the attachments
            // that fit the inline budget.
            var createBody = BuildDraftJson(shell, html, text, inlined, clientId);
            var created = await GraphCallAsync(HttpMethod.Post, MessagesUrl, token,
                () => new StringContent(createBody, Encoding.UTF8, "application/json"),
                "createDraftJson", ct, immutableId: true, resendUnknown: false);
            // Status 0 (no response) or 5xx marks the key so the next save looks in Drafts first;
            // 4xx failures are not marked.
            if (!created.Ok) {
                // 만들어졌는지 모르는 실패면 다음 저장이 임시보관함에서 먼저 찾게 한다.
                if (unknownKey != null && (created.Status >= 500 || created.Status == 0)) _unknownDraftCreates[unknownKey] = 0;
                return (null, created.Error);
            }
            var newId = ExtractMessageId(created.Body, created.Location);
            // Without a recoverable id there is nothing to delete, so the failure is returned as
            // is.
            if (string.IsNullOrEmpty(newId)) return (null, "Graph createDraft: no message id in response");

            foreach (var att in deferred) {
                _log.Info("[#2154] Graph 초안 첨부 업로드 — {Name} {Bytes}B inline={Inline}", FileForLog(att.Name), att.Data.Length, att.IsInline);
                var err = att.Data.Length <= SingleAttachmentLimitBytes
                    ? await AttachSmallAsync(token, newId, att, ct, true)
                    : await AttachViaUploadSessionAsync(token, newId, att, ct, true);
                if (err != null) {
                    // A failed deferred upload deletes the half-built draft with
                    // CancellationToken.None and returns no id, so the caller is never handed a
                    // draft missing attachments.
                    await DeleteDraftAsync(token, newId, CancellationToken.None, true);
                    return (null, err);
                }
            }
            // Fingerprints of all attachments, inlined and deferred, are stored so the next PATCH
            // save can skip unchanged ones.
            RememberDraftAttachments(newId, attachments);
            _log.Info("[#2154] Graph 초안 생성(POST) — id {Id} 첨부 {Count}건 ({Email})", LogPrivacy.MailTag(newId), attachments.Count, accountEmail);
            return (newId, null);
        }

        public async Task<string?> DeleteDraftMessageAsync(string accountEmail, string draftId, CancellationToken ct = default) {
            // A blank id means nothing to delete and reports success.
            if (string.IsNullOrWhiteSpace(draftId)) return null;
            var token = await _graphToken(accountEmail);
            if (string.IsNullOrEmpty(token)) {
                _log.Warn("[#2154] No Graph access token for draft delete {Email}", accountEmail);
                return TokenMissingError;
            }
            var resp = await GraphCallAsync(HttpMethod.Delete, $"{MessagesUrl}/{Uri.EscapeDataString(draftId.Trim())}", token,
                () => null, "deleteDraft(finalize)", ct, immutableId: true, resendUnknown: true);
            // Fingerprints are dropped whether or not the delete succeeded.
            _draftAttachmentPrints.TryRemove(draftId.Trim(), out _);
            return resp.Ok ? null : resp.Error;
        }

        // 초안의 첨부를 desired 에 맞춘다 — 지난번에 올린 것과 같은 첨부는 그대로 두고, 새 것은 올리고, 남은 것은 지운다.
        private async Task<string?> ReplaceDraftAttachmentsAsync(string token, string draftId, List<OutgoingAttachment> desired, CancellationToken ct) {
            var escaped = Uri.EscapeDataString(draftId);
            // Lists only id, name and isInline; if that request fails it is repeated once without
            // $select before giving up.
            var listResp = await GraphCallAsync(HttpMethod.Get,
                $"{MessagesUrl}/{escaped}/attachments?$select=id,name,isInline", token, () => null, "listAttachments", ct, immutableId: true, resendUnknown: true);
            if (!listResp.Ok) {
                _log.Warn("[#2154] listAttachments($select) 실패 — 옵션 없이 재시도: {Err}", listResp.Error);
                listResp = await GraphCallAsync(HttpMethod.Get,
                    $"{MessagesUrl}/{escaped}/attachments", token, () => null, "listAttachments(plain)", ct, immutableId: true, resendUnknown: true);
            }
            if (!listResp.Ok) return listResp.Error;
            var existing = new List<(string Id, string Name, bool IsInline)>();
            try {
                using var doc = JsonDocument.Parse(listResp.Body!);
                if (doc.RootElement is JsonElement { ValueKind: JsonValueKind.Object } root
                    && root.TryGetProperty("value", out var arr) && arr.ValueKind == JsonValueKind.Array) {
                    foreach (var att in arr.EnumerateArray()) {
                        if (!att.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
                        var id = idEl.GetString();
                        if (string.IsNullOrEmpty(id)) continue;
                        // A missing or non-string name is read as an empty string.
                        var nm = att.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? string.Empty : string.Empty;
                        // isInline 이 없으면 false 로 본다.
                        bool inl = att.TryGetProperty("isInline", out var il) && il.ValueKind == JsonValueKind.True;
                        existing.Add((id, nm, inl));
                    }
                }
            } catch (Exception ex) {
                return "Graph listAttachments response parse failed: " + ex.Message;
            }
            // No attachments on either side: nothing changes and stored prints are left as they
            // are.
            if (existing.Count == 0 && desired.Count == 0) return null;

            // known is null when this instance holds no fingerprints for the draft, for example
            // after a clear or an earlier failure; then every desired attachment is uploaded and
            // every existing one deleted.
            _draftAttachmentPrints.TryGetValue(draftId, out var known);

            var targets = new List<(string Id, string Name, bool IsInline)>(existing);
            var toAdd = new List<OutgoingAttachment>();
            // Example: desired a.pdf (print known) and b.png (new), existing a.pdf and old.doc:
            // a.pdf is matched and kept, b.png uploaded, old.doc deleted. A known print matches
            // the first existing entry with the same name and inline flag, and each existing entry
            // is matched at most once.
            foreach (var item in desired) {
                // 지난번에 올린 지문과 같은 첨부만 이름·인라인 여부로 기존 항목과 짝짓는다.
                int index = known != null && known.Contains(AttachmentPrint(item))
                    ? targets.FindIndex(e => e.IsInline == item.IsInline
                                             && string.Equals(e.Name, item.Name, StringComparison.Ordinal))
                    : -1;
                if (index >= 0) targets.RemoveAt(index);
                else toAdd.Add(item);
            }
            // Everything matched: no uploads and no deletes.
            if (toAdd.Count == 0 && targets.Count == 0) {
                _log.Info("[Graph] 초안 첨부 그대로 — 다시 올리지 않는다 count={Count} reason=same_prints", desired.Count);
                return null;
            }
            // New attachments are uploaded before stale ones are deleted, so a run that stops
            // midway leaves extra attachments rather than missing ones.
            foreach (var att in toAdd) {
                string? err = att.Data.Length <= SingleAttachmentLimitBytes
                    ? await AttachSmallAsync(token, draftId, att, ct, true)
                    : await AttachViaUploadSessionAsync(token, draftId, att, ct, true);
                if (err != null) {
                    // Any upload or delete failure forgets the draft's prints, so the next save
                    // re-uploads everything and deletes all existing copies.
                    _draftAttachmentPrints.TryRemove(draftId, out _);
                    return err;
                }
            }
            foreach (var stale in targets) {
                var del = await GraphCallAsync(HttpMethod.Delete,
                    $"{MessagesUrl}/{escaped}/attachments/{Uri.EscapeDataString(stale.Id)}", token, () => null, "deleteAttachment", ct, immutableId: true, resendUnknown: true);
                if (!del.Ok) {
                    _draftAttachmentPrints.TryRemove(draftId, out _);
                    return del.Error;
                }
            }
            // Prints for the desired set are recorded only after every upload and delete
            // succeeded.
            RememberDraftAttachments(draftId, desired);
            _log.Info("[Graph] 초안 첨부 맞춤 — 올림 {Up} · 지움 {Down} · 그대로 {Same}", toAdd.Count, targets.Count, desired.Count - toAdd.Count);
            return null;
        }

        /// <summary>
        /// Name, inline flag (True or False) and SHA-256 of the bytes; a renamed file or changed
        /// content gives a new print.
        /// </summary>
        private static string AttachmentPrint(OutgoingAttachment a)
            => a.Name + "|" + a.IsInline.ToString() + "|" + Convert.ToHexString(SHA256.HashData(a.Data));

        private void RememberDraftAttachments(string draftId, IEnumerable<OutgoingAttachment> all) {
            // At 64 remembered drafts the whole map is cleared first; those drafts then re-upload
            // all attachments on their next save.
            if (_draftAttachmentPrints.Count >= MaxRememberedDrafts) _draftAttachmentPrints.Clear();
            _draftAttachmentPrints[draftId] = new HashSet<string>(all.Select(AttachmentPrint), StringComparer.Ordinal);
        }

        // Graph message JSON — 제목·본문·수신자, 확인 열쇠 확장 속성, 함께 실을 첨부.
        private static string BuildDraftJson(MimeMessage shell, string? html, string? text, List<OutgoingAttachment>? inlineAttachments, string? draftClientId = null) {
            // The HTML body wins when present; otherwise the text body is used, or an empty string
            // when there is neither.
            bool isHtml = !string.IsNullOrEmpty(html);
            var draft = new Dictionary<string, object?> {
                ["subject"] = shell.Subject ?? string.Empty,
                ["body"] = new Dictionary<string, object?> {
                    ["contentType"] = isHtml ? "html" : "text",
                    ["content"] = isHtml ? html : text ?? string.Empty
                },
                ["toRecipients"] = GraphRecipients(shell.To),
                ["ccRecipients"] = GraphRecipients(shell.Cc),
                ["bccRecipients"] = GraphRecipients(shell.Bcc),
                ["replyTo"] = GraphRecipients(shell.ReplyTo)
            };
            // The property is added only when a client id is passed, which UpsertDraftAsync does
            // on creation.
            if (!string.IsNullOrEmpty(draftClientId)) {
                draft["singleValueExtendedProperties"] = new[] {
                    new Dictionary<string, object?> { ["id"] = DraftClientIdProperty, ["value"] = draftClientId }
                };
            }
            // Attachments given here go in the same create request, in the same JSON shape
            // AttachSmallAsync posts.
            if (inlineAttachments != null && inlineAttachments.Count > 0) {
                var list = new List<Dictionary<string, object?>>(inlineAttachments.Count);
                foreach (var att in inlineAttachments) {
                    var item = new Dictionary<string, object?> {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = att.Name,
                        ["contentType"] = att.ContentType,
                        ["contentBytes"] = Convert.ToBase64String(att.Data)
                    };
                    if (att.IsInline) {
                        item["isInline"] = true;
                        item["contentId"] = att.ContentId;
                    }
                    list.Add(item);
                }
                draft["attachments"] = list;
            }
            return JsonSerializer.Serialize(draft);
        }

        private static List<Dictionary<string, object?>> GraphRecipients(InternetAddressList list) {
            var result = new List<Dictionary<string, object?>>();
            foreach (var address in list) {
                // Only mailbox addresses with a non-blank address are sent; group entries are
                // skipped, a blank display name is omitted, and an empty list serializes as [].
                if (address is MailboxAddress mailbox && !string.IsNullOrWhiteSpace(mailbox.Address)) {
                    var email = new Dictionary<string, object?> { ["address"] = mailbox.Address };
                    if (!string.IsNullOrWhiteSpace(mailbox.Name)) email["name"] = mailbox.Name;
                    result.Add(new Dictionary<string, object?> { ["emailAddress"] = email });
                }
            }
            return result;
        }

        // Graph 호출 공용 경로 — 400/401/403 은 거절 확정, 그 밖의 실패는 최대 3회 시도한다.
        // resendUnknown 이 거짓이면 받았는지 모르는 실패는 다시 보내지 않는다(중복 생성 방지).
        private async Task<GraphResponse> GraphCallAsync(HttpMethod method, string url, string? token, Func<HttpContent?> contentFactory,
            string op, CancellationToken ct, bool immutableId = false, bool resendUnknown = true) {
            // lastStatus keeps the latest HTTP failure status and stays 0 if no attempt got an
            // HTTP response.
            string? lastError = null;
            int lastStatus = 0;
            for (int attempt = 0; attempt < MaxAttempts; attempt++) {
                try {
                    var client = _httpFactory.CreateClient();
                    using var req = new HttpRequestMessage(method, url);
                    // The token is optional: upload-session PUTs pass null and send no
                    // Authorization header.
                    if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // Adds the immutable-id preference through GraphImmutableID when the caller
                    // asks for it.
                    if (immutableId) GraphImmutableID.ApplyImmutableIdPreference(req);
                    req.Content = contentFactory();

                    using var resp = await client.SendAsync(req, ct);
                    var body = resp.Content == null ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
                    var location = resp.Headers.Location?.ToString();
                    // Any 2xx is success here, unlike sendMail, which needs 202.
                    if (resp.IsSuccessStatusCode) return new GraphResponse(true, false, null, body, location, (int)resp.StatusCode);

                    var code = (int)resp.StatusCode;
                    lastStatus = code;
                    lastError = $"Graph {op} {code} [req-id {GraphRequestId(resp)}] · {OneDriveUploadService.GraphErrorForLog(body)}";
                    // Definite rejections return at once without retry.
                    if (code is 400 or 401 or 403) {
                        _log.Error("[#2153] Graph {Op} permanent failure: {Error}", op, lastError);
                        return new GraphResponse(false, true, lastError, body, location, code);
                    }
                    // With resendUnknown false, a status that ExternalCreateGate does not allow to
                    // be resent ends the loop at once, because the item may already exist.
                    if (!resendUnknown && !ExternalCreateGate.MayResend(ExternalCreateGate.OfStatus(code), false)) {
                        _log.Warn("[Graph] {Op} 받았는지 모름 — 다시 만들지 않는다 kind=http_{Code} attempt={Attempt}/{Max}", op, code, attempt + 1, MaxAttempts);
                        return new GraphResponse(false, false, lastError, body, location, code);
                    }
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    // User cancellation propagates to the caller instead of becoming an error
                    // result.
                    throw;
                } catch (Exception ex) {
                    lastError = "Graph " + op + " exception: " + ex.Message;
                    var failure = ExternalCreateGate.OfException(ex);
                    // The same no-resend rule as for statuses, applied to exceptions classified by
                    // ExternalCreateGate.
                    if (!resendUnknown && !ExternalCreateGate.MayResend(failure, false)) {
                        _log.Warn("[Graph] {Op} 받았는지 모름 — 다시 만들지 않는다 kind={Kind} attempt={Attempt}/{Max}", op, FailureKind(ex), attempt + 1, MaxAttempts);
                        return new GraphResponse(false, false, lastError, string.Empty, null, 0);
                    }
                }
                // Waits only between attempts, through Task.Delay rather than _delay, so these
                // 2000 ms waits are real even where _delay is replaced; three failures cost two
                // waits.
                if (attempt < MaxAttempts - 1) {
                    _log.Warn("[#2153] Graph {Op} 재시도 {Attempt}/{Max}: {Error}", op, attempt + 1, MaxAttempts, lastError);
                    await Task.Delay(RetryDelayMs, ct);
                }
            }
            // Every attempt failed with a retryable error; Permanent is false.
            return new GraphResponse(false, false, lastError ?? "Graph " + op + " failed", string.Empty, null, lastStatus);
        }

        /// <summary>
        /// Takes the first request-id value, then the first client-request-id, else "-".
        /// </summary>
        private static string GraphRequestId(HttpResponseMessage resp) {
            if (resp.Headers.TryGetValues("request-id", out var requestIds)) {
                foreach (var id in requestIds) return id;
            }
            if (resp.Headers.TryGetValues("client-request-id", out var clientRequestIds)) {
                foreach (var id in clientRequestIds) return id;
            }
            return "-";
        }

        /// <summary>
        /// Empty input logs as (empty); a clipped string ends with an ellipsis.
        /// </summary>
        private static string Truncate(string s, int max) {
            if (string.IsNullOrEmpty(s)) return "(empty)";
            var prefix = TextClip.Prefix(s, max);
            if (prefix.Length >= s.Length) return s;
            return prefix + "…";
        }
    }
}
