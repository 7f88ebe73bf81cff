/*
 * Runs outgoing mail sends in the background and keeps an observable status for the UI: sending,
 * sent, failed or idle. Enqueue first drops repeated identical requests. It then persists the
 * request to the outbox, sends it, and removes the outbox row on success. On failure it tries to
 * save the content back as a draft, either over the draft being edited or as a new one, and raises
 * an alarm. BeginBatch and Finish bracket each background job and share the in-flight count,
 * failure backlog and display state under one lock, and Finish schedules a delayed revert to idle.
 * All side effects go through an OutboxEffects record, so a second constructor can supply them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.WorkflowEngine.Models;

namespace Lanrera.Windows.EmailLogic;

public sealed class OutboxManager : INotifyPropertyChanged
{
    private readonly MailTransportService _transport;
    private readonly OutboxStore _outboxStore;
    private readonly DraftComposer _draftComposer;
    private readonly Lanrera.Windows.Manager.UserManager _users;
    private readonly EventBus _bus;
    private readonly ImapLogger _log;

    /// <summary>
    /// Counts jobs started by BeginBatch and not yet ended by Finish. This count, the display
    /// fields, the failure backlog, _revertCts and _lastEnqueued are changed only under _stateLock.
    /// </summary>
    private int _inFlightCount;
    private OutboxDisplayKind _displayKind;
    private int _displayCount;
    /// <summary>
    /// Failed jobs in the current batch. It is reset when a job starts with nothing in flight, or
    /// when the revert to idle fires.
    /// </summary>
    private int _failureBacklog;
    /// <summary>
    /// Cancels the pending revert-to-idle timer. A new job or a newer revert replaces it.
    /// </summary>
    private CancellationTokenSource? _revertCts;

    /// <summary>
    /// Fingerprint, client id and time of the most recent enqueue that was accepted, compared by
    /// IsDuplicateBurst.
    /// </summary>
    private (string fingerprint, string clientId, DateTime atUtc)? _lastEnqueued;
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The failure ring keeps the last 20 entries. The two hold values are the seconds the Failed
    /// or Sent state stays shown before ScheduleRevert moves to Idle.
    /// </summary>
    private const int FailureRingMax = 20;
    private const double ResultHoldFailure = 8;
    private const double ResultHoldSent = 1.6;
    private readonly OutboxEffects _fx;

    /// <summary>
    /// _failures is locked on itself rather than _stateLock, so NoteFailure and RecentFailures do
    /// not wait on status updates.
    /// </summary>
    private readonly object _stateLock = new object();
    private readonly Queue<OutboxFailureInfo> _failures = new Queue<OutboxFailureInfo>();

    /// <summary>
    /// Any exception from LogPrivacy.Shape yields "?", so logging a subject cannot throw out of
    /// Enqueue or Track.
    /// </summary>
    private static string SubjectForLog(string subject)
    {
        try { return Lanrera.Windows.ViewModels.LogPrivacy.Shape(subject); }
        catch { return "?"; }
    }

    /// <summary>
    /// Side effects performed by the manager, as delegates. RestoreOverDraft and ProviderOf are
    /// optional. Without RestoreOverDraft an edited draft is restored as a new draft, and without
    /// ProviderOf the unverified-send alarm uses the default body key.
    /// </summary>
    internal sealed record OutboxEffects(
        Func<MailSendRequest, Task<bool>> Persist,
        Func<MailSendRequest, Task> Send,
        Func<string, string, Task<bool>> RemoveRow,
        Func<MailSendRequest, Task<bool>> RestoreDraft,
        Action<string, string, string[]> ShowAlarm,
        Func<MailSendRequest, Task<bool>>? RestoreOverDraft = null,
        Func<string, Task<string?>>? ProviderOf = null);

    public OutboxManager(
        MailTransportService transport,
        OutboxStore outboxStore,
        DraftComposer draftComposer,
        Lanrera.Windows.Manager.UserManager users,
        EventBus bus,
        ImapLogger log)
    {
        _transport = transport;
        _outboxStore = outboxStore;
        _draftComposer = draftComposer;
        _users = users;
        _bus = bus;
        _log = log;
        // Persist enqueues the payload in OutboxStore, Send waits for the transport to finish,
        // RemoveRow deletes the outbox row, and ProviderOf resolves the account's provider through
        // UserManager, returning null for an unknown account.
        _fx = new OutboxEffects(
            r => _outboxStore.EnqueueAsync(r.ToPayload()),
            r => _transport.SendAndWaitAsync(r),
            (account, clientId) => _outboxStore.RemoveAsync(account, clientId),
            SurfaceFailedAsDraftAsync,
            ShowAlarmCenter,
            RestoreOverOriginDraftAsync,
            async account =>
            {
                var u = await _users.GetAsync(account).ConfigureAwait(false);
                return u?.Provider;
            });
    }

    /// <summary>
    /// The service fields stay null here. RestoreOverOriginDraftAsync and FinalizeSentDraftAsync
    /// detect that and return early; every other path uses the supplied effects.
    /// </summary>
    internal OutboxManager(OutboxEffects effects, EventBus bus, ImapLogger log)
    {
        _transport = null!;
        _outboxStore = null!;
        _draftComposer = null!;
        _users = null!;
        _bus = bus;
        _log = log;
        _fx = effects;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int InFlightCount
    {
        get { lock (_stateLock) return _inFlightCount; }
    }

    public OutboxDisplayKind DisplayKind
    {
        get { lock (_stateLock) return _displayKind; }
    }

    public int DisplayCount
    {
        get { lock (_stateLock) return _displayCount; }
    }

    public bool HasInFlight => InFlightCount > 0;

    public IReadOnlyList<OutboxFailureInfo> RecentFailures()
    {
        // Returns a copy taken under the ring lock, oldest failure first.
        lock (_failures) return _failures.ToArray();
    }

    private void NoteFailure(string? clientId, string code)
    {
        // Null or empty ids become "-", and longer ids keep their first 8 characters, e.g.
        // "abcdef123456" is stored as "abcdef12".
        var cid = string.IsNullOrEmpty(clientId) ? "-" : (clientId.Length > 8 ? clientId[..8] : clientId);
        lock (_failures)
        {
            // Once the ring exceeds FailureRingMax, the oldest entries are dropped, so the 21st
            // failure evicts the first.
            _failures.Enqueue(new OutboxFailureInfo(cid, code, DateTimeOffset.Now));
            while (_failures.Count > FailureRingMax) _failures.Dequeue();
        }
    }

    /// <summary>
    /// Returns at once; the persist, send and cleanup work runs on the thread pool. A duplicate
    /// burst returns before BeginBatch and leaves the in-flight count untouched.
    /// </summary>
    public void Enqueue(MailSendRequest request, string subject)
    {
        if (IsDuplicateBurst(request))
        {
            _log.Warn("[Outbox] ⚠ 동일 내용 재전송 차단(중복 안전망) subject={Subject} cid={Cid}",
                SubjectForLog(subject), request.ClientId);
            return;
        }

        // An account marked for reauthorization only triggers a warning alarm; the send still goes
        // ahead.
        if (AccountReauthRegistry.Shared.IsMarked(request.From))
        {
            _log.Warn("[Outbox] ⚠ 재인증 필요 계정으로 발송 시도 from={From} subject={Subject}", request.From, SubjectForLog(subject));
            SurfaceAlarm("wf.alarm.sendBlockedReauth.title", "wf.alarm.sendBlockedReauth.body",
                new[] { request.From }, "재인증 필요 사전 경고");
        }

        // BeginBatch runs synchronously before Task.Run, so the status reads Sending before the
        // caller continues. Each branch inside the task ends with one Finish call.
        BeginBatch();
        _log.Info("[Outbox] enqueue inFlight={N} subject={Subject}", InFlightCount, SubjectForLog(subject));

        _ = Task.Run(async () =>
        {
            var clientId = request.ClientId;

            bool persisted;
            try
            {
                persisted = await _fx.Persist(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[Outbox] 영속 적재 예외 cid={Cid}", clientId);
                persisted = false;
            }
            // Send starts only once the outbox row exists. A false result or an exception from
            // Persist takes this draft-fallback path and never calls Send.
            if (!persisted)
            {
                _log.Error("[Outbox] ✗ 영속 적재 실패 → 발송 중단, draft 폴백 cid={Cid}", clientId);
                NoteFailure(clientId, "persist_failed");
                // A request made by editing an existing draft goes through
                // RestoreEditedOriginDraftAsync, which tries to overwrite that draft first. Any
                // other request is saved as a new draft.
                if (!string.IsNullOrEmpty(request.OriginDraftId))
                {
                    if (!await RestoreEditedOriginDraftAsync(request).ConfigureAwait(false))
                        _log.Error("[Outbox] ✗ 편집본 초안 복원까지 실패 — 원본 초안(편집 전)만 남는다 · 편집 내용 유실 위험 cid={Cid}", clientId);
                }
                else if (!await _fx.RestoreDraft(request).ConfigureAwait(false))
                    _log.Error("[Outbox] ✗ draft 복원까지 실패 — 작성분 유실 위험 cid={Cid}", clientId);
                SurfaceSendFailed(request.From, subject);
                Finish(success: false);
                return;
            }

            _log.Info("[Outbox] ① outbox 적재 완료 → 전송 시작 cid={Cid}", clientId);
            try
            {
                await _fx.Send(request).ConfigureAwait(false);
                _log.Info("[Outbox] ② 전송 성공 cid={Cid}", clientId);
                // The row is removed only after Send returns without throwing. SafeRemoveAsync
                // logs and ignores removal errors.
                await SafeRemoveAsync(request.From, clientId).ConfigureAwait(false);
                Finish(success: true);
            }
            catch (Exception ex)
            {
                // send_unverified means the outcome is unknown. The outbox row is left in place
                // and no draft is restored; only an alarm is raised, whose body depends on whether
                // the provider keeps a sent copy.
                if (ex is MailTransportException mte && mte.Code == "send_unverified")
                {
                    NoteFailure(clientId, "send_unverified");
                    var body = await UnverifiedBodyKeyAsync(request.From).ConfigureAwait(false);
                    _log.Warn(
                        "[Outbox] 발송 여부 확인 불가 → outbox 행 보존(다음 실행 복구가 보낸편지함 재확인) · draft 복원 안 함 cid={Cid} originDraft={HasDraft} body={Body}",
                        clientId, !string.IsNullOrEmpty(request.OriginDraftId), body);
                    SurfaceAlarm("wf.alarm.sendUnverified.title", body, new[] { subject }, "발송 확인 불가 통지");
                    Finish(success: false);
                    return;
                }
                _log.Error(ex, "[Outbox] ✗ 전송 실패 subject={Subject} cid={Cid}", SubjectForLog(subject), clientId);
                NoteFailure(clientId, ex.GetType().Name);
                // For other send failures, the outbox row is removed only once the content has
                // been saved back as a draft. If restoring fails, the row stays in the outbox.
                if (!string.IsNullOrEmpty(request.OriginDraftId))
                {
                    if (await RestoreEditedOriginDraftAsync(request).ConfigureAwait(false))
                        await SafeRemoveAsync(request.From, clientId).ConfigureAwait(false);
                    else
                        _log.Warn("[Outbox] 편집본 초안 복원 실패 → outbox 행 보존(재시작 복구 대상) cid={Cid}", clientId);
                }
                else if (await _fx.RestoreDraft(request).ConfigureAwait(false))
                    await SafeRemoveAsync(request.From, clientId).ConfigureAwait(false);
                else
                    _log.Warn("[Outbox] draft 복원 실패 → outbox 행 보존(재시작 복구 대상) cid={Cid}", clientId);
                SurfaceSendFailed(request.From, subject, ex);
                Finish(success: false);
            }
        });
    }

    private void SurfaceSendFailed(string accountEmail, string subject, Exception? error = null)
    {
        // The ?: chain binds looser than ||, so token_missing or an account marked in
        // AccountReauthRegistry both give the reauth reason. A persist failure passes no error, so
        // it yields the reauth reason if the account is marked, otherwise the unknown reason.
        string? reasonKey =
            error is MailTransportException { Code: "attachment_dropped" } ? "mail.sendFail.reasonAttachment"
            : error is MailTransportException { Code: "hidden_info_left" } ? "mail.sendFail.reasonHiddenInfo"
            : error is MailTransportException { Code: "token_missing" }
              || AccountReauthRegistry.Shared.IsMarked(accountEmail) ? "mail.sendFail.reasonReauth"
            : "mail.sendFail.reasonUnknown";
        SurfaceAlarm("wf.alarm.sendFailed.title", "wf.alarm.sendFailed.body",
            new[] { subject, Lanrera.Windows.Insights.InsightLocalizer.L(reasonKey!) }, "발송 실패 통지");
    }

    private void SurfaceAlarm(string titleKey, string bodyKey, string[] bodyArgs, string what)
    {
        // Alarm errors are logged and swallowed here, so a UI problem does not escape into the
        // send task and skip its Finish call.
        try { _fx.ShowAlarm(titleKey, bodyKey, bodyArgs); }
        catch (Exception ex) { _log.Warn("[Outbox] {What} 알람 표출 실패: {Err}", what, ex.Message); }
    }

    private static void ShowAlarmCenter(string titleKey, string bodyKey, string[] bodyArgs)
    {
        // Localizes the title and body here and also passes the raw keys and arguments along.
        Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.Show(
            Lanrera.Windows.Insights.InsightLocalizer.L(titleKey),
            Lanrera.Windows.Insights.InsightLocalizer.L(bodyKey, bodyArgs),
            "exclamationmark.triangle.fill",
            Lanrera.Windows.WorkflowEngine.Models.AlarmGroup.Mail,
            null,
            titleKey,
            null,
            bodyKey,
            bodyArgs);
    }

    /// <summary>
    /// Always saves a new draft; it never passes the origin draft id for replacement.
    /// </summary>
    public Task<bool> RestoreAsDraft(MailSendRequest request) => SurfaceFailedAsDraftAsync(request);

    /// <summary>
    /// Overwrites the draft the request was edited from with the request's content. It returns
    /// false without writing when any of these hold: no origin draft, no sender, no composer or
    /// user service, no account row, or a MIME build that would drop attachments. Callers then fall
    /// back to a new draft.
    /// </summary>
    public async Task<bool> RestoreOverOriginDraftAsync(MailSendRequest request)
    {
        if (string.IsNullOrEmpty(request.OriginDraftId)) return false;

        var account = request.From?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(account))
        {
            _log.Warn("[Outbox] 원본 초안 덮어쓰기 건너뜀 — from 비어있음 reason=no_from cid={Cid}", request.ClientId);
            return false;
        }
        if (_draftComposer == null || _users == null)
        {
            _log.Warn("[Outbox] 원본 초안 덮어쓰기 건너뜀 — 초안 저장기 없음 reason=no_composer cid={Cid}", request.ClientId);
            return false;
        }

        try
        {
            var entity = await _users.GetAsync(account).ConfigureAwait(false);
            if (entity is null)
            {
                _log.Warn("[Outbox] 원본 초안 덮어쓰기 건너뜀 — 계정 행 없음 reason=user_missing cid={Cid}", request.ClientId);
                return false;
            }
            // An unset IMAP host falls back to the provider's default host, and an unset port
            // falls back to 993, the standard IMAP-over-TLS port.
            var host = string.IsNullOrEmpty(entity.ImapHost) ? ImapHostFor(entity.Provider) : entity.ImapHost;
            var port = entity.ImapPort > 0 ? entity.ImapPort : 993;

            var message = request.BuildMimeMessage(out var issues);
            // Replacing the origin draft with a message that lost attachments would also drop the
            // attachments the origin draft had, so this case is refused.
            if (issues.LosesContent)
            {
                _log.Warn(
                    "[Outbox] 원본 초안 덮어쓰기 건너뜀 — 첨부 {N}개가 빠져 원본 초안의 첨부까지 지워진다 → 새 초안으로 reason=attachments_missing draft={Draft} cid={Cid}",
                    issues.DroppedAttachments + issues.DroppedInline,
                    Lanrera.Windows.ViewModels.LogPrivacy.MailTag(request.OriginDraftId), request.ClientId);
                return false;
            }

            var newDraftId = await _draftComposer.SaveDraftAsync(account, host, port, message,
                replaceDraftId: request.OriginDraftId).ConfigureAwait(false);
            _log.Info(
                "[Outbox] 원본 초안을 보내려던 내용으로 덮어씀(편집본 보존 · 초안 1벌) draft={Old}→{New} cid={Cid}",
                Lanrera.Windows.ViewModels.LogPrivacy.MailTag(request.OriginDraftId),
                Lanrera.Windows.ViewModels.LogPrivacy.MailTag(newDraftId), request.ClientId);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "[Outbox] 원본 초안 덮어쓰기 실패 → 호출부가 새 초안으로 reason=save_failed draft={Draft} cid={Cid}",
                Lanrera.Windows.ViewModels.LogPrivacy.MailTag(request.OriginDraftId), request.ClientId);
            return false;
        }
    }

    private async Task<bool> RestoreEditedOriginDraftAsync(MailSendRequest request)
    {
        // Publishes DraftSendFailed for the origin draft whether or not restoring worked. Returns
        // whether the edited content was saved.
        var how = "new_draft";
        var restored = false;
        try
        {
            // If the overwrite delegate is absent or returns false, a new draft is saved instead.
            // An exception from either attempt ends with restored false; a throwing overwrite does
            // not go on to try a new draft.
            if (_fx.RestoreOverDraft is { } overwrite && await overwrite(request).ConfigureAwait(false))
            {
                restored = true;
                how = "overwrite";
            }
            else
            {
                restored = await _fx.RestoreDraft(request).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "[Outbox] 편집본 초안 복원 예외 cid={Cid}", request.ClientId);
            restored = false;
        }

        _bus.Publish(new DraftSendFailed(request.From, request.OriginDraftId));
        _log.Info(
            "[Outbox] 기존 초안 편집 발송 실패 → 편집본 {Result} how={How} draft={Draft} cid={Cid}",
            restored ? "보존" : "보존 실패",
            restored ? how : "-",
            Lanrera.Windows.ViewModels.LogPrivacy.MailTag(request.OriginDraftId), request.ClientId);
        return restored;
    }

    private async Task<string> UnverifiedBodyKeyAsync(string account)
    {
        // Picks the alarm body key from whether SentLookupService says the provider keeps a
        // server-side sent copy. With no ProviderOf delegate, or when the lookup throws, the
        // default body key is used.
        Func<string, Task<string?>>? providerOf = _fx.ProviderOf;
        if (providerOf is null) return "wf.alarm.sendUnverified.body";
        try
        {
            var provider = await providerOf(account).ConfigureAwait(false);
            return SentLookupService.ServerSavesSentCopy(provider)
                ? "wf.alarm.sendUnverified.body"
                : "wf.alarm.sendUnverified.bodyNoSentCopy";
        }
        catch (Exception ex)
        {
            _log.Debug("[Outbox] 확인 불가 알림 — provider 조회 실패 · 종전 문구 code={Code}", ex.GetType().Name);
            return "wf.alarm.sendUnverified.body";
        }
    }

    public void RevealOriginDraft(MailSendRequest request)
    {
        // Saves nothing; it only publishes DraftSendFailed for the origin draft, and does nothing
        // for requests not made from a draft.
        if (string.IsNullOrEmpty(request.OriginDraftId)) return;
        _bus.Publish(new DraftSendFailed(request.From, request.OriginDraftId));
    }

    public Task FinalizeSentDraftAsync(MailSendRequest request)
    {
        // Without the composer and user services this returns a completed task. Otherwise it hands
        // MailTransportService.FinalizeOriginDraftAsync lookups bound to this instance's services.
        if (_draftComposer == null || _users == null)
        {
            _log.Warn(
                "[Draft/복구] 건너뜀 — 초안 정리기 없음 · 원본 초안이 임시보관함에 남는다(재발송 위험) reason=draft_finalize_no_composer cid={Cid}",
                request.ClientId);
            return Task.CompletedTask;
        }
        return MailTransportService.FinalizeOriginDraftAsync(
            request,
            account => _users.GetAsync(account),
            (account, host, port, draftId) => _draftComposer.FinalizeAfterSendAsync(account, host, port, draftId),
            _log, "복구");
    }

    public void Track(string subject, Func<Task<bool>> op)
    {
        // Counts any async operation in the same status as sends. True counts as success; false or
        // an exception counts as a failure.
        BeginBatch();
        _log.Info("[Outbox] track inFlight={N} subject={Subject}", InFlightCount, SubjectForLog(subject));
        _ = Task.Run(async () =>
        {
            bool ok;
            try { ok = await op().ConfigureAwait(false); }
            catch (Exception ex)
            {
                _log.Error(ex, "[Outbox] track op 예외 subject={Subject}", SubjectForLog(subject));
                ok = false;
            }
            Finish(ok);
        });
    }

    /// <summary>
    /// Saves the request as a brand-new draft and returns false for a missing sender or account
    /// row. Dropped attachments are only logged and the draft is saved without them, whereas
    /// RestoreOverOriginDraftAsync refuses in that case.
    /// </summary>
    private async Task<bool> SurfaceFailedAsDraftAsync(MailSendRequest request)
    {
        var account = request.From?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(account))
        {
            _log.Warn("[Outbox] 실패 draft 복원 skip — from 비어있음 cid={Cid}", request.ClientId);
            return false;
        }

        try
        {
            var entity = await _users.GetAsync(account).ConfigureAwait(false);
            if (entity is null) return false;

            var host = string.IsNullOrEmpty(entity.ImapHost) ? ImapHostFor(entity.Provider) : entity.ImapHost;
            var port = entity.ImapPort > 0 ? entity.ImapPort : 993;

            var message = request.BuildMimeMessage(out var issues);
            if (issues.LosesContent)
                _log.Warn("[Outbox] 초안 복원에 첨부 {N}개 빠짐(일반 {Att} · 인라인 {Inline}) cid={Cid}",
                    issues.DroppedAttachments + issues.DroppedInline, issues.DroppedAttachments, issues.DroppedInline, request.ClientId);
            var newDraftId = await _draftComposer.SaveDraftAsync(account, host, port, message).ConfigureAwait(false);
            _log.Info("[Outbox] 발송 실패 → 신규작성 draft 복원 draftId={Id}", Lanrera.Windows.ViewModels.LogPrivacy.MailTag(newDraftId));
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[Outbox] 실패 draft 복원 오류 cid={Cid}", request.ClientId);
            return false;
        }
    }

    /// <summary>
    /// A request is a duplicate only when the same content arrives under a different client id
    /// within DuplicateWindow of the last accepted enqueue. A repeat with the same client id is
    /// never blocked. A blocked duplicate does not update _lastEnqueued, so with a first send at 0
    /// s a copy at 3 s is blocked but one at 6 s is accepted.
    /// </summary>
    private bool IsDuplicateBurst(MailSendRequest request)
    {
        var fingerprint = ContentFingerprint(request);
        var now = DateTime.UtcNow;
        lock (_stateLock)
        {
            if (_lastEnqueued is { } last
                && last.fingerprint == fingerprint
                && !string.Equals(last.clientId, request.ClientId, StringComparison.Ordinal)
                && (now - last.atUtc) < DuplicateWindow)
            {
                return true;
            }
            _lastEnqueued = (fingerprint, request.ClientId, now);
            return false;
        }
    }

    /// <summary>
    /// Hashes with SHA-256 the sender, recipients, subject, both bodies, and each attachment's file
    /// name or content id with its byte length. Fields are kept apart by a control character. File
    /// contents are not hashed, so two attachments with equal name and size count as the same.
    /// </summary>
    private static string ContentFingerprint(MailSendRequest r)
    {
        var sb = new StringBuilder();
        sb.Append(r.From).Append('\u001F');
        sb.Append(string.Join(",", r.To)).Append('\u001F');
        sb.Append(string.Join(",", r.Cc)).Append('\u001F');
        sb.Append(string.Join(",", r.Bcc)).Append('\u001F');
        sb.Append(r.Subject).Append('\u001F');
        sb.Append(r.HtmlBody).Append('\u001F');
        sb.Append(r.PlainBody ?? string.Empty).Append('\u001F');
        foreach (var a in r.Attachments)
            sb.Append(a.Filename).Append(':').Append(a.Data.Length).Append(';');
        sb.Append('\u001F');
        foreach (var a in r.InlineAttachments)
            sb.Append(a.ContentId).Append(':').Append(a.Data.Length).Append(';');
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// A job started with nothing in flight opens a new batch and clears the previous failure
    /// backlog. Any pending revert is cancelled so an old timer cannot overwrite Sending.
    /// </summary>
    private void BeginBatch()
    {
        lock (_stateLock)
        {
            if (_inFlightCount == 0) _failureBacklog = 0;
            _inFlightCount += 1;
            CancelRevertLocked();
            _displayKind = OutboxDisplayKind.Sending;
            _displayCount = _inFlightCount;
        }
        RaiseAll();
    }

    /// <summary>
    /// Sending is shown while jobs remain; otherwise Failed with the batch's failure count for
    /// ResultHoldFailure seconds, or Sent for ResultHoldSent. For example, three jobs with one
    /// failure show Sending 2, Sending 1, then Failed 1. Events are raised after the lock is
    /// released.
    /// </summary>
    private void Finish(bool success)
    {
        double revertAfterSeconds = 0;
        lock (_stateLock)
        {
            // Clamped at zero, so an extra Finish cannot make the count negative.
            _inFlightCount = Math.Max(0, _inFlightCount - 1);
            if (!success) _failureBacklog += 1;

            if (_inFlightCount > 0)
            {
                _displayKind = OutboxDisplayKind.Sending;
                _displayCount = _inFlightCount;
            }
            else if (_failureBacklog > 0)
            {
                _displayKind = OutboxDisplayKind.Failed;
                _displayCount = _failureBacklog;
                revertAfterSeconds = ResultHoldFailure;
            }
            else
            {
                _displayKind = OutboxDisplayKind.Sent;
                _displayCount = 0;
                revertAfterSeconds = ResultHoldSent;
            }
        }
        _log.Info("[Outbox] finish success={Ok} inFlight={N} failures={F}", success, InFlightCount, _failureBacklog);
        RaiseAll();
        if (revertAfterSeconds > 0) ScheduleRevert(revertAfterSeconds);
    }

    /// <summary>
    /// Replaces any earlier timer. After the delay it moves to Idle only if the token is still live
    /// and no job is in flight, both checked again under the lock because BeginBatch may cancel
    /// between the delay ending and this point.
    /// </summary>
    private void ScheduleRevert(double seconds)
    {
        CancellationToken token;
        lock (_stateLock)
        {
            CancelRevertLocked();
            _revertCts = new CancellationTokenSource();
            token = _revertCts.Token;
        }
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), token).ConfigureAwait(false); }
            catch { return; }

            var fire = false;
            lock (_stateLock)
            {
                if (token.IsCancellationRequested) return;
                if (_inFlightCount == 0)
                {
                    _displayKind = OutboxDisplayKind.Idle;
                    _displayCount = 0;
                    _failureBacklog = 0;
                    fire = true;
                }
            }
            if (fire) RaiseAll();
        });
    }

    /// <summary>
    /// Callers must hold _stateLock.
    /// </summary>
    private void CancelRevertLocked()
    {
        _revertCts?.Cancel();
        _revertCts?.Dispose();
        _revertCts = null;
    }

    private async Task SafeRemoveAsync(string account, string clientId)
    {
        try { await _fx.RemoveRow(account, clientId).ConfigureAwait(false); }
        catch (Exception ex) { _log.Warn("[Outbox] outbox 정리 실패(무시) cid={Cid}: {Msg}", clientId, ex.Message); }
    }

    private void RaiseAll()
    {
        // HasInFlight has no field of its own, so it is raised alongside the stored values.
        Raise(nameof(InFlightCount));
        Raise(nameof(DisplayKind));
        Raise(nameof(DisplayCount));
        Raise(nameof(HasInFlight));
    }

    /// <summary>
    /// Runs on whichever thread made the change, including thread-pool threads from the background
    /// tasks.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static string ImapHostFor(string? provider)
        => MailProviderPolicy.ResolveHosts(provider).ImapHost;
}
