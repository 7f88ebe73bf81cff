/*
 * Queues send requests, sends them one at a time in the background, and completes a per-request
 * task when each finally succeeds or fails. SendAndWaitAsync adds the request and its completion
 * source under _queueLock, and TriggerProcessingAsync drains the list while holding
 * _processingLock. Each item passes through attachment offloading, a preflight check, transport
 * resolution and an optional sender-name lookup before the send. On success it finalizes the
 * originating draft and stores a provisional Sent row. On a transient failure it may probe the
 * Sent folder for a lost acknowledgement, and otherwise requeues the request for up to three
 * attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Microsoft.EntityFrameworkCore;
using MimeKit;

namespace Lanrera.Windows.EmailLogic;

public sealed class MailTransportService
{
    private readonly MailTransportResolver _resolver;
    private readonly DriveAttachmentInterceptor _driveInterceptor;
    private readonly DraftComposer _draftComposer;
    private readonly UserManager _users;
    private readonly PersistenceController _persistence;
    private readonly EventBus _bus;
    private readonly ImapLogger _log;
    /// <summary>
    /// _pending and _handlers are only touched under _queueLock. _handlers maps each ClientId to
    /// the waiter that CompleteHandler finishes.
    /// </summary>
    private readonly List<MailSendRequest> _pending = new();
    private readonly Dictionary<string, TaskCompletionSource<bool>> _handlers = new();
    private readonly object _queueLock = new();
    /// <summary>
    /// Admits one processing loop at a time. Other triggers return at once and rely on the running
    /// loop to pick up their item.
    /// </summary>
    private readonly SemaphoreSlim _processingLock = new(1, 1);
    /// <summary>
    /// Counts attempts, not retries. RetryCount 0, 1 and 2 may each fail transiently, and a failure
    /// at RetryCount 2 gives retryCount 3, which ends the request.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 2000;

    /// <summary>ack-loss 직조회 포트(Sent 조회). 미주입이면 ack-loss 조회 자체를 건너뛰고 기존 재시도 정책만 쓴다.</summary>
    private readonly ISentLookupService? _sentLookup;

    public MailTransportService(
        MailTransportResolver resolver,
        DriveAttachmentInterceptor driveInterceptor,
        DraftComposer draftComposer,
        UserManager users,
        PersistenceController persistence,
        EventBus bus,
        ImapLogger log,
        ISentLookupService? sentLookup = null)
    {
        _resolver     = resolver;
        _driveInterceptor = driveInterceptor;
        _draftComposer = draftComposer;
        _users        = users;
        _persistence  = persistence;
        _bus          = bus;
        _log          = log;
        _sentLookup   = sentLookup;
    }

    public Task SendAndWaitAsync(MailSendRequest request, CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside TrySetResult on the processing loop.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_queueLock)
        {
            // Keyed by ClientId; a second request with the same ClientId replaces the earlier
            // entry.
            _handlers[request.ClientId] = tcs;
            _pending.Add(request);
        }
        // Started without awaiting and with no token, so the caller's token does not cancel
        // processing. The task returned is the completion source's, not the loop's.
        _ = TriggerProcessingAsync(CancellationToken.None);
        return tcs.Task;
    }

    private async Task TriggerProcessingAsync(CancellationToken ct)
    {
        // A zero timeout makes this a non-blocking try. If a loop is already running, this call
        // ends, and the item just queued is taken on that loop's next pass.
        if (!await _processingLock.WaitAsync(0, ct).ConfigureAwait(false)) return;

        try
        {
            while (true)
            {
                MailSendRequest original;
                lock (_queueLock)
                {
                    // Takes from the front, so requests go out in arrival order and a requeued
                    // retry waits behind anything queued since.
                    if (_pending.Count == 0) break;
                    original = _pending[0];
                    _pending.RemoveAt(0);
                }

                // 첨부 오프로드 인터셉트 — 규칙 미달은 원본 그대로 통과한다.
                MailSendRequest request;
                try
                {
                    // Requests that don't meet the offload rules come back unchanged.
                    request = await _driveInterceptor.ProcessAsync(original, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // 여기서 예외가 새면 처리 루프 전체가 죽어 대기열이 멎는다 — 원본 그대로 진행한다.
                    _log.Warn(ex, "[MailTransport] 첨부 오프로드 인터셉트 예외 — 원본 그대로 진행 attachments={Files} cid={Cid}", FilesForLog(original), original.ClientId);
                    request = original;
                }

                // 가려진 정보(Bcc 목록·첨부 꼬리표)가 남았거나 첨부가 MIME 에 들어가지 못하면 그대로 통과시키지 않는다(영구 실패).
                var preflightRefusal = PreflightRefusal(request, _log);
                // Hidden-information markers are checked before attachment encoding. Either
                // refusal completes the waiter with a permanent error without resolving a
                // transport, and only offloaded files are removed.
                if (preflightRefusal is not null)
                {
                    OutboxSensor.TransportFailed("MailTransportService", "mime_attachment_dropped", preflightRefusal, request.From, request.RetryCount);
                    OutboxSensor.SendFailure("mime_attachment_dropped", preflightRefusal, request.RetryCount);
                    await _driveInterceptor.RemoveOffloadedAsync(request, "preflight").ConfigureAwait(false);
                    CompleteHandler(request.ClientId, preflightRefusal);
                    continue;
                }

                IMailTransport transport;
                try
                {
                    // Any resolver failure, permanent or not, ends the request here with no retry.
                    transport = await _resolver.ResolveTransportAsync(request, ct).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _log.Error(error, "[MailTransport] 전송 채널 해상 실패 cid={Cid}", request.ClientId);
                    OutboxSensor.TransportFailed("MailTransportService", "resolver_failed", error, request.From);
                    // 전송 이전 실패 — 첨부 오프로드 파일만 정리한다(초안은 지우지 않는다).
                    await _driveInterceptor.RemoveOffloadedAsync(request, "resolver").ConfigureAwait(false);
                    CompleteHandler(request.ClientId, error);
                    continue;
                }

                // The display name is looked up only when the request lacks one, and only after a
                // transport was found.
                if (string.IsNullOrWhiteSpace(request.FromName))
                {
                    request = await WithSenderNameAsync(request, ct).ConfigureAwait(false);
                }

                try
                {
                    var result = await transport.SendAsync(request, ct).ConfigureAwait(false);
                    _log.Info("[{Id}] 전송 완료: {Result}", transport.Identifier, result);
                    // Success steps run in this order: note acceptance for the sender, finalize
                    // the originating draft if one is named, insert the provisional Sent row, then
                    // complete the waiter. The draft and Sent steps log their own failures and do
                    // not throw.
                    Imap.SendBounceNotice.Shared.NoteAccepted(request.From);
                    if (!string.IsNullOrEmpty(request.OriginDraftId))
                    {
                        await FinalizeDraftAsync(request).ConfigureAwait(false);
                    }
                    await InsertOptimisticSentAsync(request).ConfigureAwait(false);
                    // The label joins the transport identifier and the result in lower case.
                    OutboxSensor.SendSuccess($"{transport.Identifier}_{result}".ToLowerInvariant());
                    CompleteHandler(request.ClientId, null);
                }
                catch (Exception error)
                {
                    _log.Error(error, "[{Id}] 전송 실패", transport.Identifier);
                    var retryI = request.RetryCount;
                    OutboxSensor.TransportFailed(transport.Identifier, "send_failed", error, request.From, retryI);
                    // The transport decides permanence, and for both transports only a
                    // MailTransportException marked permanent qualifies.
                    var permanent = transport.IsPermanent(error);
                    var retryCount = request.RetryCount + 1;

                    // Example: a transient failure at RetryCount 1 gives retryCount 2, which is
                    // below 3, so the request is requeued. The same failure at RetryCount 2 gives
                    // 3 and falls through to the final-failure branch.
                    if (!permanent && retryCount < MaxRetries)
                    {
                        // 재시도 직전 직조회 — 이번 실패가 ack 누락이었을 수 있다(서버는 받았는데 응답이 유실). found 일 때만 성공으로
                        // 확정하고, 그 밖의 결과나 조회 실패는 기존 재시도로 진행한다.
                        if (_sentLookup is not null)
                        {
                            SentLookupResult lookup;
                            try
                            {
                                // The probe searches by sender and ClientId. Any result other than
                                // Found, including a thrown lookup mapped to Error, leaves the
                                // normal retry in place.
                                lookup = await _sentLookup.LookupAsync(request.From, request.ClientId, ct: ct).ConfigureAwait(false);
                            }
                            catch (Exception lookupEx)
                            {
                                _log.Warn("[MailTransport] ack-loss lookup 실패(재시도 진행) cid={Cid}: {Msg}", request.ClientId, lookupEx.Message);
                                lookup = SentLookupResult.Error;
                            }
                            // Found counts as success. It runs the same draft and Sent steps as a
                            // normal send and does not requeue.
                            if (lookup == SentLookupResult.Found)
                            {
                                _log.Info("[{Id}] ack-loss 감지 — 이미 Sent 존재(cid={Cid}) → 재전송 스킵·성공 처리", transport.Identifier, request.ClientId);
                                if (!string.IsNullOrEmpty(request.OriginDraftId))
                                {
                                    await FinalizeDraftAsync(request).ConfigureAwait(false);
                                }
                                await InsertOptimisticSentAsync(request).ConfigureAwait(false);
                                OutboxSensor.SendSuccess($"{transport.Identifier}_ackloss_recovered".ToLowerInvariant());
                                CompleteHandler(request.ClientId, null);
                                continue;
                            }
                        }
                        lock (_queueLock)
                        {
                            // The requeued copy carries the new count and the already intercepted
                            // request, and goes to the back of the list.
                            _pending.Add(request.WithRetryCount(retryCount));
                        }
                        OutboxSensor.EnqueueAfterFail($"{transport.Identifier}_retry_{retryCount}", retryCount);
                        _log.Info("[{Id}] 재시도 {N}/{Max} — cid={Cid}", transport.Identifier, retryCount, MaxRetries, request.ClientId);
                        // The loop waits 2 seconds before taking its next item, so every queued
                        // request waits too. A cancelled delay is swallowed and the loop
                        // continues.
                        try { await Task.Delay(RetryDelayMs, ct).ConfigureAwait(false); } catch { }
                        continue;
                    }

                    // The failure label tells a permanent refusal apart from exhausted retries.
                    if (permanent)
                        OutboxSensor.SendFailure($"{transport.Identifier}_permanent", error, retryCount);
                    else
                        OutboxSensor.SendFailure($"{transport.Identifier}_max_retry", error, retryCount);

                    // 전송이 완전히 끝난 뒤(영구 실패 또는 재시도 소진) — 첨부 오프로드 파일만 정리한다. 취소와 발송 미확정(SendUnverified)은 정리하지 않는다.
                    if (error is not OperationCanceledException && !MailTransportException.IsSendUnverified(error))
                        await _driveInterceptor.RemoveOffloadedAsync(request, permanent ? "permanent" : "max_retry").ConfigureAwait(false);
                    // The waiter receives the original exception, so callers can apply
                    // IsSendUnverified or HasCode to it.
                    CompleteHandler(request.ClientId, error);
                }
            }
        }
        finally
        {
            // Released before the final check so that a new trigger can acquire it.
            _processingLock.Release();
        }

        bool hasMore;
        // Rechecks after the release. An item added after the loop saw an empty list, but before
        // the release, would otherwise sit until the next send.
        lock (_queueLock) hasMore = _pending.Count > 0;
        if (hasMore) _ = TriggerProcessingAsync(ct);
    }

    private async Task<MailSendRequest> WithSenderNameAsync(MailSendRequest request, CancellationToken ct)
    {
        try
        {
            // A missing account or a blank name leaves the request unchanged.
            var account = await _users.GetAsync(request.From, ct).ConfigureAwait(false);
            var name = account?.Name?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                return request with { FromName = name };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Lookup failures other than cancellation are logged at debug level, and the mail goes
            // out with the address alone; cancellation propagates to the loop.
            _log.Debug("[MailTransport] 발신 표시 이름 조회 실패 — 주소만으로 보낸다 ({Kind}) cid={Cid}", ex.GetType().Name, request.ClientId);
        }

        return request;
    }

    private void CompleteHandler(string clientId, Exception? error)
    {
        TaskCompletionSource<bool>? tcs;

        lock (_queueLock)
        {
            // A ClientId with no waiter, including one already completed, is ignored. The entry is
            // removed under the lock and completed outside it.
            if (!_handlers.TryGetValue(clientId, out tcs)) return;
            _handlers.Remove(clientId);
        }

        // The TrySet calls make a repeated completion harmless.
        if (error is null) tcs.TrySetResult(true);
        else tcs.TrySetException(error);
    }

    /// <summary>
    /// Binds the shared routine to the user store and to the draft composer, which is asked to move
    /// the original draft to trash.
    /// </summary>
    private Task FinalizeDraftAsync(MailSendRequest request) =>
        // 실패는 삼키고 로그만 남긴다.
        FinalizeOriginDraftAsync(
            request,
            email => _users.GetAsync(email),
            (from, host, port, id) => _draftComposer.FinalizeAfterSendAsync(from, host, port, id, toTrash: true),
            _log,
            "발송후정리");

    /// <summary>
    /// Static and driven by delegates, so the caller supplies the account lookup, the finalize
    /// operation and the stage label used in logs. Lookup and finalize failures are logged, never
    /// thrown.
    /// </summary>
    internal static async Task FinalizeOriginDraftAsync(
        MailSendRequest request,
        Func<string, Task<UserEntity?>> getUser,
        Func<string, string, int, string, Task> finalize,
        ImapLogger log,
        string stage)
    {
        if (string.IsNullOrEmpty(request.OriginDraftId)) return;

        try
        {
            // IMAP 호스트는 등록 값을 쓰고, 없으면 계정의 제공자에서 파생한다.
            var account = await getUser(request.From).ConfigureAwait(false);
            if (account is null)
            {
                log.Warn("[Draft/{Stage}] 건너뜀 — 계정 행 없음 · 원본 초안이 임시보관함에 남는다(재발송 위험) reason=draft_finalize_user_missing account={Account} draft={Draft} cid={Cid}", stage, LogPrivacy.MaskEmails(request.From), DraftIdShape(request.OriginDraftId), request.ClientId);
                return;
            }
            // The stored host wins, else the provider policy decides. A stored port of zero or
            // below means 993, so ImapPort 0 with an empty ImapHost uses the policy host on 993.
            var imapHost = string.IsNullOrEmpty(account.ImapHost) ? ImapHostFor(account.Provider) : account.ImapHost;
            var imapPort = account.ImapPort > 0 ? account.ImapPort : 993;
            await finalize(request.From, imapHost, imapPort, request.OriginDraftId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 후정리 실패 — 원본 초안이 임시보관함에 남아 재발송 위험이 있다. 발송 성공은 돌이킬 수 없으니 경고로 기록한다.
            log.Warn(ex, "[Draft/{Stage}] 실패 — 원본 초안이 임시보관함에 남을 수 있다(재발송 위험) reason=draft_finalize_failed draft={Draft} cid={Cid}", stage, DraftIdShape(request.OriginDraftId), request.ClientId);
        }
    }

    private async Task InsertOptimisticSentAsync(MailSendRequest request)
    {
        // The Sent row goes into the sender's own store, so an empty sender skips it with a
        // warning.
        var account = request.From?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(account))
        {
            _log.Warn("OptimisticSent: accountEmail is empty");
            return;
        }

        try
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            var clientId = request.ClientId;
            // The dedupe key ties this provisional row to the request's ClientId.
            var dedupeKey = "cid:" + clientId;
            // Angle brackets are stripped, so "<abc@host>" is stored as "abc@host", and an empty
            // id is stored as null.
            var messageId = (request.MessageId ?? string.Empty).Trim().Trim('<', '>');
            var subject = (request.Subject ?? string.Empty).Trim();
            var safeSubject = string.IsNullOrEmpty(subject) ? "(No Subject)" : subject;
            // Plain text is preferred for the preview, HTML is used when the plain text is blank,
            // and the result is clipped to 80 characters.
            var snippet = MakeSnippet(!string.IsNullOrWhiteSpace(request.PlainBody) ? request.PlainBody : request.HtmlBody, 80);

            // The list subject embeds the preview. Subject "Hi" with body "<p>Hello  world</p>"
            // gives "**Hi** - Hello world", and an empty subject with no body gives "**(No
            // Subject)**".
            var entity = new EmailEntity
            {
                Id              = Guid.NewGuid().ToString("N"),
                ClientID        = clientId,
                DedupeKey       = dedupeKey,
                AccountEmail    = account,
                Email           = account,
                Sender          = account,
                Subject         = string.IsNullOrEmpty(snippet) ? $"**{safeSubject}**" : $"**{safeSubject}** - {snippet}",
                Timestamp       = DateTime.UtcNow,
                Uid             = 0,
                ThreadID        = 0,
                IsOutgoing      = true,
                IsRead          = true,
                IsDraft         = false,
                IsFlagged       = false,
                FolderRole      = "sent",
                RfcMessageID    = string.IsNullOrEmpty(messageId) ? null : messageId,
                ToRecipients    = request.To.Count > 0 ? string.Join(",", request.To) : null,
            };

            // 발송한 HTML 과 수신자 정보를 본문 행으로 함께 보존해, Sent 에서 열었을 때 본문을 받기 전에도 빈 칸이 뜨지 않게 한다.
            var toText = string.Join(", ", request.To);
            var ccText = string.Join(", ", request.Cc);
            var bccText = string.Join(", ", request.Bcc);
            var replyToOne = request.ReplyTo?.FirstOrDefault()?.Trim() ?? string.Empty;
            var html = (request.HtmlBody ?? string.Empty).Trim();
            // A body row is written only when something beyond the subject is known: HTML,
            // attachments, or any recipient or reply-to field.
            var hasAnything =
                !string.IsNullOrEmpty(html)
                || request.Attachments.Count > 0
                || !string.IsNullOrWhiteSpace(toText)
                || !string.IsNullOrWhiteSpace(ccText)
                || !string.IsNullOrWhiteSpace(bccText)
                || !string.IsNullOrEmpty(replyToOne);
            if (hasAnything)
            {
                // The body row shares the email's Id. The attachment count is clamped to
                // short.MaxValue so the cast cannot overflow.
                var body = new EmailBodyEntity
                {
                    Id          = entity.Id,
                    CcRecipients  = string.IsNullOrWhiteSpace(ccText) ? null : ccText,
                    BccRecipients = string.IsNullOrWhiteSpace(bccText) ? null : bccText,
                    ReplyTo       = string.IsNullOrEmpty(replyToOne) ? null : replyToOne,
                    HasAttachmentsHint = request.Attachments.Count > 0,
                    AttachmentsCount   = (short)Math.Min(request.Attachments.Count, short.MaxValue),
                };
                // With HTML the body counts as fetched ("done"); without it the row is marked
                // "none" with an empty body.
                if (!string.IsNullOrEmpty(html))
                {
                    // The untrimmed HTML is stored; the trimmed copy only decides emptiness.
                    body.ImapHtmlBody = request.HtmlBody;
                    body.HasBodyContent = true;
                    body.BodyFetchStatus = "done";
                }
                else
                {
                    body.ImapHtmlBody = string.Empty;
                    body.HasBodyContent = false;
                    body.BodyFetchStatus = "none";
                }
                entity.Body = body;
            }

            ctx.Emails.Add(entity);
            // The count event is published only after this save succeeds.
            await ctx.SaveChangesAsync().ConfigureAwait(false);
            _log.Info("[OptimisticSent] save OK id={Id} dedupeKey={Dk} acc={Acc}", LogPrivacy.MailTag(entity.Id), dedupeKey, LogPrivacy.MaskEmails(account));

            // 발송 완료 → 보낸메일 카운트 +1.
            _bus.Publish(new SentCountChanged(account, entity.Id));
        }
        catch (Exception ex)
        {
            // 낙관 행이 안 들어가면 그 발송은 보낸메일 화면에 보이지 않는다 — 별도 단계로 기록한다.
            _log.Error(ex, "[OptimisticSent] insert FAILED cid={Cid}", request.ClientId);
            // Errors are not rethrown, so the send still completes as a success.
            OutboxSensor.OptimisticInsertFailed("save_failed", ex, account, "ef_save_failed");
        }
    }

    /// <summary>발송 직전 점검 — 가려진 정보(Bcc 목록·첨부 꼬리표)가 남았거나 첨부가 MIME 에서 빠지면 영구 실패로 거절한다.
    /// 통과하면 null.</summary>
    internal static MailTransportException? PreflightRefusal(MailSendRequest request, ImapLogger log)
    {
        // The hidden-information check runs first, so a request with both problems is refused as
        // hidden_info_left.
        var hidden = request.FirstHiddenInfo();
        if (hidden is { } found)
        {
            log.Error("[MailTransport] 발송 거절 — 가려진 정보가 남았다 field={Field} kind={Kind} cid={Cid}",
                found.Field, found.Kind, request.ClientId);
            return new MailTransportException("message still contains hidden-information markers", permanent: true)
            {
                Code = MailTransportException.HiddenInfoLeft,
            };
        }

        var issues = request.CheckFileParts();
        // Only issues that lose content refuse the send; other reported issues pass.
        if (!issues.LosesContent) return null;

        log.Error("[MailTransport] 발송 거절 — 첨부가 MIME 에 못 들어가 빠진 채 나갈 뻔했다 {Issues} first={First} attachments={Files} cid={Cid}",
            issues.ToString(), issues.FirstDrop ?? "-", FilesForLog(request), request.ClientId);
        return new MailTransportException("attachment could not be encoded into MIME", permanent: true)
        {
            Code = MailTransportException.AttachmentDropped,
        };
    }

    private static string FilesForLog(MailSendRequest r)
    {
        // 보조 로깅은 주 작업의 실패 이유가 되면 안 된다.
        try { return LogPrivacy.ShapeFiles(r.Attachments.Select(a => a?.Filename).Concat(r.InlineAttachments.Select(i => i?.Filename))); }
        catch { return "?"; }
    }

    /// <summary>draftId 의 형태만 로그에 남긴다 — 숫자면 IMAP uid, 아니면 graph id 의 길이.</summary>
    private static string DraftIdShape(string? draftId) => draftId switch
    {
        null or "" => "-",
        _ when uint.TryParse(draftId, out _) => $"uid:{draftId}",
        _ => $"graph:{draftId.Length}자",
    };

    /// <summary>
    /// Replaces anything shaped like a tag with a space, collapses whitespace runs, trims, and
    /// clips with TextClip.Prefix. Example: "&lt;b&gt;Hi&lt;/b&gt;\n\n there" becomes " Hi
    /// there" and then "Hi there". A body made only of tags yields an empty string.
    /// </summary>
    internal static string MakeSnippet(string htmlOrPlain, int limit)
    {
        if (string.IsNullOrEmpty(htmlOrPlain)) return string.Empty;
        var stripped = Regex.Replace(htmlOrPlain, "<[^>]+>", " ");
        var trimmed = Regex.Replace(stripped, @"\s+", " ").Trim();
        if (trimmed.Length == 0) return string.Empty;
        return TextClip.Prefix(trimmed, limit);
    }

    private static string? ImapHostFor(string? provider)
        => MailProviderPolicy.ResolveHosts(provider).ImapHost;   // "custom" 은 여기서 파생할 수 없다 — 계정 자신의 ImapHost 가 근거다
}
