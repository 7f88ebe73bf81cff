using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>
    /// 시작 시 outbox 누락 복구. outbox 는 디바이스 로컬 전송 중 상태(OutboxStore, 계정별)라
    /// 크래시/강종/네트워크 단절로 마무리 기록 없이 남은 행을 여기서 판정해 복구한다.
    /// RunIfNeededAsync 는 인스턴스당 1회 실행되며 연결된 모든 계정의 잔존 행을 보낸함 조회(ClientId)와 대조해 분기한다:
    ///   · 보냄 확정 → 자동 정리(원본 초안이 있으면 FinalizeSentDraft 로 마무리한 뒤 행 삭제)
    ///   · 미전송 확정 → 사용자 선택: 재전송 · 임시보관함 · 버리기
    ///   · 모름(발신자 없음·조회 예외·조회 실패) → 묻지 않고 보류 — 자동으로 보내지 않으며 행은 다음 실행에 다시 판정한다.
    /// </summary>
    public sealed class OutboxRecoveryCoordinator
    {
        private readonly OutboxStore? _outboxStore;
        private readonly OutboxManager? _outboxManager;
        private readonly UserManager? _users;
        private readonly ImapLogger _log;
        private readonly ISentLookupService? _sentLookup;
        private readonly RecoveryEffects _fx;
        private int _didRun; // 인스턴스당 1회 가드(재진입/이중 실행 방지)

        public OutboxRecoveryCoordinator(OutboxStore outboxStore, OutboxManager outboxManager, UserManager users, ImapLogger log,
                                         ISentLookupService? sentLookup = null)
        {
            _outboxStore = outboxStore;
            _outboxManager = outboxManager;
            _users = users;
            _log = log;
            _sentLookup = sentLookup;
            // 실제 의존성에 연결한다(테스트 생성자는 RecoveryEffects 를 직접 주입한다).
            _fx = new RecoveryEffects(
                ct => _users.GetLinkedEmailsAsync(ct),
                (account, ct) => _outboxStore.ScanPendingAsync(account, ct),
                (account, clientId) => _outboxStore.RemoveAsync(account, clientId),
                request => _outboxManager.FinalizeSentDraftAsync(request),
                request => _outboxManager.RestoreAsDraft(request),
                request => _outboxManager.RevealOriginDraft(request),
                request => _outboxManager.RestoreOverOriginDraftAsync(request));
        }

        /// <summary>
        /// 테스트 전용 생성자: 시임(<see cref="RecoveryEffects"/>) 으로 조회·저장소·UI 부작용을 주입한다 —
        /// <see cref="RunIfNeededAsync"/> 를 실제 세션/DB/다이얼로그 없이 수행한다.
        /// 저장소·매니저·사용자 의존성은 null 로 남는다.
        /// </summary>
        internal OutboxRecoveryCoordinator(RecoveryEffects effects, ImapLogger log, ISentLookupService? sentLookup)
        {
            _outboxStore = null;
            _outboxManager = null;
            _users = null;
            _log = log;
            _sentLookup = sentLookup;
            _fx = effects;
        }

        /// <summary>
        /// 계정별로 outbox 잔존을 판정해 정리/선택으로 분기한다. 인스턴스당 1회만 실행되며 오류는 흡수해 로그만 남긴다
        /// (모름·조회 실패는 행을 그대로 남겨 보류 — 다음 실행에 재시도).
        /// UI 가 없으면(UiThread.HasUi == false) 다이얼로그 없이 임시보관함 선택으로 처리한다.
        /// </summary>
        public async Task RunIfNeededAsync(CancellationToken ct = default)
        {
            // Interlocked.Exchange sets the flag and returns the old value in one step, so only
            // the first caller sees 0 and runs; a concurrent or later call sees 1 and returns at
            // once without waiting for the first run.
            if (Interlocked.Exchange(ref _didRun, 1) == 1) return; // 인스턴스당 1회 — 재진입 방지

            try
            {
                IReadOnlyList<UserEntity> accounts = await _fx.ListAccounts(ct).ConfigureAwait(false);

                List<(OutboxItem item, bool unverifiable)> keptItems = new();
                int cleaned = 0, deferred = 0, total = 0, undecodable = 0, scanFailed = 0, unverifiableCount = 0;
                foreach (UserEntity user in accounts)
                {
                    string account = user.Email;
                    IReadOnlyList<OutboxItem> pending;
                    try
                    {
                        OutboxPendingScan scan = await _fx.ScanPending(account, ct).ConfigureAwait(false);
                        pending = scan.Items;
                        // Undecodable rows are only counted, never judged, and they stay in the
                        // store. The count shows up in the final log line.
                        undecodable += scan.Undecodable;
                    }
                    catch (Exception ex)
                    {
                        // 계정 하나의 조회 실패가 다른 계정의 복구를 막지 않게 건너뛴다.
                        scanFailed++;
                        _log.Error(ex, "[OutboxRecovery] pending 조회 실패 {Email}", LogPrivacy.MaskEmails(account));
                        continue;
                    }

                    // An account with no leftover rows adds nothing to total, so if every account
                    // is empty or fails its scan, the run ends below without any prompt.
                    if (pending.Count == 0)
                    {
                        continue;
                    }

                    total += pending.Count;
                    _log.Info("[OutboxRecovery] {Email} 잔존 {N}건 판정", LogPrivacy.MaskEmails(account), pending.Count);

                    foreach (OutboxItem item in pending)
                    {
                        // 보냄 확정(Found) → 정리
                        // 미전송 확정(NotFound) → 사용자 선택 — 판정 불가(Error)는 묻지 않고 보류
                        SentLookupResult existence = await SentLookupAsync(item, ct).ConfigureAwait(false);
                        switch (existence)
                        {
                            case SentLookupResult.Found:
                                // 원본 초안이 있으면 FinalizeSentDraft 로 마무리한 뒤 outbox 행을 지운다.
                                if (!string.IsNullOrEmpty(item.Payload.OriginDraftId))
                                {
                                    await _fx.FinalizeSentDraft(MailSendRequest.FromPayload(item.Payload)).ConfigureAwait(false);
                                }
                                await SafeRemoveAsync(item).ConfigureAwait(false);
                                cleaned++;
                                _log.Info("[OutboxRecovery] 보냄 확정 → 자동정리 cid={Cid}", item.ClientId);
                                break;

                            case SentLookupResult.NotFound:
                                // 보낸 흔적 없음 → 사용자에게 묻는다. 조회기가 없거나 서버가 보낸 사본을 저장하지 않는 계정은
                                // 보낸 흔적을 확인할 수 없는 것으로 표시한다.
                                bool unverifiable = _sentLookup == null || !SentLookupService.ServerSavesSentCopy(user.Provider);
                                if (unverifiable) unverifiableCount++; // 보낸 흔적을 확인할 수 없는 계정 — 확인 불가 문구로 묻는다
                                keptItems.Add((item, unverifiable));
                                break;

                            case SentLookupResult.Error: // 모름 — 자동으로 보내지 않고 보류
                                deferred++;
                                _log.Info("[OutboxRecovery] 조회 실패(모름) → 보류 cid={Cid}", item.ClientId);
                                break;
                        }
                    }
                }

                // A zero total means no dialogs are needed. The log level depends only on whether
                // rows were skipped because they could not be decoded or because a scan failed.
                if (total == 0)
                {
                    // 판정 0건이어도 디코드 실패·계정 조회 실패가 있으면 복구하지 못한 행이 남으니 Warn 으로 알린다.
                    if (undecodable > 0 || scanFailed > 0)
                    {
                        _log.Warn("[OutboxRecovery] 판정할 잔존 0건 — 단 디코드 실패 {U}건 · 조회 실패 계정 {F}개는 복구하지 못했다(행은 그대로 남는다) accounts={A}", undecodable, scanFailed, accounts.Count);
                        return;
                    }
                    _log.Info("[OutboxRecovery] 잔존 0건 — 정리할 것 없음 accounts={A}", accounts.Count);
                    return;
                }
                _log.Info("[OutboxRecovery] 완료 — 보냄정리 {C} / 미전송유지 {K}(확인 불가 {V}) / 보류 {D} / 디코드 실패 {U} / 조회 실패 계정 {F}", cleaned, keptItems.Count, unverifiableCount, deferred, undecodable, scanFailed);

                // 미전송 확정 건은 하나씩 사용자에게 묻고 선택대로 처리한다.
                foreach ((OutboxItem item, bool unverifiable) in keptItems)
                {
                    RecoveryChoice choice = await ShowRecoveryChoiceAsync(item, unverifiable).ConfigureAwait(false);
                    await EnactAsync(choice, item).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any error here ends the whole run, including the prompts that remain. Rows that
                // were not yet handled stay for the next start, and the guard flag stays set for
                // this instance.
                _log.Error(ex, "[OutboxRecovery] 복구 스캔 오류(흡수)");
            }
        }

        /// <summary>ClientId 로 보낸 흔적을 조회한다. 발신자가 없거나 조회가 예외를 던지면 모름(Error)으로 보류하고,
        /// 조회기가 주입되지 않았으면 NotFound 로 본다.</summary>
        private async Task<SentLookupResult> SentLookupAsync(OutboxItem item, CancellationToken ct)
        {
            // The sender address is both the account passed to the lookup and the store key used
            // by SafeRemoveAsync. An empty or whitespace-only value cannot be checked, so the item
            // is held back instead of being treated as unsent.
            string account = item.Payload.From?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(account))
            {
                _log.Warn("[OutboxRecovery] 발신자 없음 — 판정 불가(보류) cid={Cid}", item.ClientId);
                return SentLookupResult.Error;
            }

            // With no lookup service, every item with a sender counts as unsent and goes to the
            // user. The caller then marks it unverifiable, so the dialog uses the unverified
            // wording.
            if (_sentLookup == null) return SentLookupResult.NotFound; // 조회기 미주입

            try
            {
                return await _sentLookup.LookupAsync(account, item.ClientId, item.CreatedAt, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "[OutboxRecovery] 보낸함 조회 예외 — 모름으로 보류 cid={Cid}", item.ClientId);
                return SentLookupResult.Error;
            }
        }

        private async Task<RecoveryChoice> ShowRecoveryChoiceAsync(OutboxItem item, bool unverifiable)
        {
            // With no UI, draft is the default because it keeps the mail without sending or losing
            // it.
            if (!UiThread.HasUi) return RecoveryChoice.Draft; // UI 없음 — 다이얼로그 없이 임시보관함으로

            (string title, string message, bool allowResend) = RecoveryPrompt(item, unverifiable);
            return UiThread.Run(() => ShowChoiceDialog(title, message, allowResend));
        }

        /// <summary>
        /// 시작 시 복구 다이얼로그의 제목·문구.
        /// unverifiable(보낸 흔적을 확인할 수 없는 계정)이면 확인 불가용 제목·문구를 쓴다.
        /// allowResend: 되살리지 못한 첨부가 있으면 false(재전송 선택지를 빼고 그 개수를 문구에 덧붙인다).
        /// </summary>
        internal static (string title, string message, bool allowResend) RecoveryPrompt(OutboxItem item, bool unverifiable)
        {
            // Only the first recipient is shown in the prompt. An empty recipient list or a null
            // subject shows as empty text instead of failing.
            string toDisplay = item.Payload.To.Count > 0 ? item.Payload.To[0] : "";
            string subject = item.Payload.Subject ?? "";
            string title = unverifiable ? InsightLocalizer.L("outbox.recovery.unverifiedTitle") : InsightLocalizer.L("outbox.recovery.title");
            string message = unverifiable
                ? InsightLocalizer.L("outbox.recovery.unverifiedMessage", toDisplay, subject) // 보낸 흔적을 확인할 수 없는 계정용 문구
                : InsightLocalizer.L("outbox.recovery.message", toDisplay, subject);

            // The missing count comes from rebuilding the send request from the payload, which is
            // the same step EnactAsync uses, so the prompt and the enactment agree on the number.
            // For example, if 2 attachments are missing, resend is hidden and the message ends
            // with a line about the 2 missing attachments.
            int missing = MailSendRequest.FromPayload(item.Payload).MissingAttachments;
            if (missing > 0)
                message += "\n\n" + InsightLocalizer.L("outbox.recovery.attachmentMissing", missing); // 되살리지 못한 첨부 개수 안내
            return (title, message, missing == 0);
        }

        internal static RecoveryChoice ShowChoiceDialog(string title, string message, bool allowResend)
        {
            PromptChoice[] choices = new[]
            {
                new PromptChoice(InsightLocalizer.L("outbox.recovery.resend"), PromptRole.Normal),
                new PromptChoice(InsightLocalizer.L("outbox.recovery.saveDraft"), PromptRole.Prominent),
                new PromptChoice(InsightLocalizer.L("outbox.recovery.discard"), PromptRole.Destructive),
            };

            if (!allowResend)
            {
                // The reduced list holds only draft and discard, so index 1 here means discard,
                // not draft as in the full list. Any other result, including the default 0, maps
                // to draft.
                int drop = UserPrompt.AskRequired(title, message, new[] { choices[1], choices[2] }, defaultIndex: 0); // 기본 = 임시보관함
                return drop == 1 ? RecoveryChoice.Discard : RecoveryChoice.Draft;
            }

            // The full list is resend, draft, discard in that order, and the switch below depends
            // on that order. Any index other than 0 or 2 falls back to draft, so an unexpected
            // result never resends or discards.
            int idx = UserPrompt.AskRequired(title, message, choices, defaultIndex: 1); // 기본 = 임시보관함(파괴 동작 옵트인)
            return idx switch
            {
                0 => RecoveryChoice.Resend,
                2 => RecoveryChoice.Discard,
                _ => RecoveryChoice.Draft,
            };
        }

        private async Task EnactAsync(RecoveryChoice choice, OutboxItem item)
        {
            MailSendRequest request = MailSendRequest.FromPayload(item.Payload);

            // 가드: 첨부 일부를 되살리지 못한 항목은 재전송하지 않고 임시보관함으로 돌린다(다이얼로그도 막지만 방어).
            if (choice == RecoveryChoice.Resend && request.MissingAttachments > 0)
            {
                _log.Warn("[OutboxRecovery] 사용자 선택=발송 거절 — 되살리지 못한 첨부 {N}개 → 임시보관함으로 cid={Cid}", request.MissingAttachments, item.ClientId);
                choice = RecoveryChoice.Draft;
            }

            switch (choice)
            {
                case RecoveryChoice.Resend:
                    // The row is removed before the request is queued, so the queued send is no
                    // longer a leftover row on the next start. If removal fails, the row stays and
                    // the next start will judge it again.
                    await SafeRemoveAsync(item).ConfigureAwait(false);
                    _outboxManager!.Enqueue(request, item.Payload.Subject ?? "");
                    _log.Info("[OutboxRecovery] 사용자 선택=발송 → 재전송 cid={Cid}", item.ClientId);
                    break;
                case RecoveryChoice.Draft:
                    // When the mail came from a draft, overwriting that draft in place is tried
                    // first, so the edited text replaces it instead of creating a duplicate.
                    if (!string.IsNullOrEmpty(request.OriginDraftId))
                    {
                        // 원본 자리 덮어쓰기를 먼저 시도한다 — 실패하거나 시임이 없으면 새 초안으로 폴백.
                        string how = "overwrite";
                        bool restored = false;
                        // If the record was built without RestoreOverOriginDraft, this is null and
                        // the overwrite is skipped. A false result, or a missing delegate, moves
                        // on to a new draft.
                        Func<MailSendRequest, Task<bool>>? overwrite = _fx.RestoreOverOriginDraft;
                        if (overwrite != null)
                            restored = await overwrite(request).ConfigureAwait(false);
                        if (!restored)
                        {
                            how = "new_draft";
                            restored = await _fx.RestoreAsDraft(request).ConfigureAwait(false);
                        }
                        // This runs even when both restores fail, so the user still sees the
                        // original draft while the outbox row stays for the next run.
                        _fx.RevealOriginDraft(request); // 복원 결과와 무관하게 원본 초안을 보여 준다
                        if (restored)
                        {
                            await SafeRemoveAsync(item).ConfigureAwait(false);
                            _log.Info("[OutboxRecovery] 사용자 선택=임시보관함 — 원본 초안 있음 · 편집본 보존 how={How} cid={Cid}", how, item.ClientId);
                        }
                        else
                        {
                            _log.Warn("[OutboxRecovery] 임시보관함 복원 실패(원본 덮어쓰기 · 새 초안 모두) → outbox 보존(재시작 재처리) cid={Cid}", item.ClientId);
                        }
                        break;
                    }
                    // Without an origin draft, only a new draft is possible. The row is removed
                    // only after the restore succeeds, so a failed restore asks again on the next
                    // start.
                    if (await _fx.RestoreAsDraft(request).ConfigureAwait(false))
                    {
                        await SafeRemoveAsync(item).ConfigureAwait(false);
                        _log.Info("[OutboxRecovery] 사용자 선택=임시보관함 cid={Cid}", item.ClientId);
                    }
                    else
                    {
                        // 복원 실패 → outbox 행 보존 — 다음 실행에 다시 묻는다
                        _log.Warn("[OutboxRecovery] 임시보관함 복원 실패 → outbox 보존(재시작 재처리) cid={Cid}", item.ClientId);
                    }
                    break;
                case RecoveryChoice.Discard:
                    await SafeRemoveAsync(item).ConfigureAwait(false);
                    _log.Info("[OutboxRecovery] 사용자 선택=버리기 cid={Cid}", item.ClientId);
                    break;
            }
        }

        private async Task SafeRemoveAsync(OutboxItem item)
        {
            string account = item.Payload.From?.Trim() ?? string.Empty;
            // An item with no sender has no account key for the store, so there is no row to
            // remove here. Such items are already held back in SentLookupAsync and never reach a
            // removal path.
            if (string.IsNullOrEmpty(account)) return;

            try
            {
                await _fx.RemoveRow(account, item.ClientId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // 정리 실패는 흡수하고 Warn 으로 남긴다 — 행이 남으면 다음 재시작에 다시 묻는다.
                _log.Warn(ex, "[OutboxRecovery] 정리 실패(무시) — 다음 재시작에 다시 묻는다 cid={Cid}", item.ClientId);
            }
        }

        /// <summary>테스트 시임 — <see cref="RunIfNeededAsync"/> 가 쓰는 조회·저장소·UI 부작용.
        /// 각 멤버는 UserManager·OutboxStore·OutboxManager 호출 하나에 대응한다.
        /// RestoreOverOriginDraft 가 null 이면 원본 덮어쓰기를 건너뛰고 새 초안 복원(RestoreAsDraft)으로 간다.</summary>
        internal sealed record RecoveryEffects(
            Func<CancellationToken, Task<IReadOnlyList<UserEntity>>> ListAccounts,
            Func<string, CancellationToken, Task<OutboxPendingScan>> ScanPending,
            Func<string, string, Task<bool>> RemoveRow,
            Func<MailSendRequest, Task> FinalizeSentDraft,
            Func<MailSendRequest, Task<bool>> RestoreAsDraft,
            Action<MailSendRequest> RevealOriginDraft,
            Func<MailSendRequest, Task<bool>>? RestoreOverOriginDraft = null);

        /// <summary>
        /// The order of these values does not matter to the dialog, because ShowChoiceDialog maps
        /// indexes explicitly.
        /// </summary>
        internal enum RecoveryChoice
        {
            Resend,
            Draft,
            Discard,
        }
    }
}
