/*
 * Re-requests AI summaries for the focus mail or its whole thread, and takes progress indicators
 * down again. A watchdog is armed per target key, which is a kind prefix plus the joined ids. It
 * wakes every StuckRetryDelaySeconds and checks whether the target is still stuck. It re-requests
 * up to MaxAutoRetries times, then gives up: it marks the requests resolved and either exposes the
 * thread retry button or clears the single mail's in-flight flag. Separate clear loops cap the
 * retrying or in-flight display at 45 seconds. The user retry is gated by AI consent and allowed
 * once per mail. Background loops touch view-model state only through RunOnUi or ReadOnUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.MainUI.EmailDetail
{
    public sealed partial class EmailDetailViewModel
    {
        /// <summary>
        /// Legacy is the mail's AiSummary when the entries were fetched. CachedAiEntries trusts the
        /// snapshot only while that text still matches the mail.
        /// </summary>
        internal sealed record AiEntriesSnapshot(string? Legacy, IReadOnlyList<EmailAIDataEntity> Entries);

        // Set while the watchdog itself re-requests a thread, so its running loop is kept.
        bool _watchdogAutoRetry;

        /// <summary>
        /// 스레드 [재시도] — 펼쳐진 묶음 전체를 강제 재요청한다. 발사한 id 목록을 돌린다.
        /// </summary>
        List<string> RetryThreadSummary() {
            // Zero or one row is not a thread. The empty result tells callers that nothing was
            // sent.
            if (Rows.Count <= 1) {
                return new List<string>();
            }

            // A row's own account wins. This fallback (the navigator's selected account, then the
            // focus mail's account) only covers rows without one.
            var account = _main.Navigator.SelectedEmailAccount ?? FocusEmail?.AccountEmail ?? string.Empty;
            var enqueued = new List<string>();
            foreach (var row in Rows) {
                var e = row.Email;
                if (string.IsNullOrEmpty(e.Id)) {
                    continue;
                }
                var sendAccount = string.IsNullOrEmpty(e.AccountEmail) ? account : e.AccountEmail!;
                // Passes true as the second argument, unlike the initial request in
                // RequestSummary. Every row with an id is recorded as sent.
                _aiRequests?.EnqueueManualRequest(new AiRequestEmailPayload(e.Id, e.ThreadID, sendAccount), true);
                enqueued.Add(e.Id);
            }
            if (enqueued.Count == 0) {
                return enqueued;
            }

            // When the watchdog itself calls this, a forced restart would cancel that very loop
            // and reset its attempt count. Only outside callers re-arm the watchdog here.
            if (!_watchdogAutoRetry) {
                RestartRetryWatchdog(force: true);
            }
            IsRetrying = true;
            // Only the newest clear loop may lower IsRetrying. The previous one is cancelled
            // before its replacement starts.
            _retryClearCts?.Cancel();
            var cts = new CancellationTokenSource();
            _retryClearCts = cts;
            _ = RetryClearLoopAsync(enqueued, cts.Token);
            return enqueued;
        }

        // 역사줄이 모두 오거나 45초가 지나면 진행 표시를 내린다.
        async Task RetryClearLoopAsync(List<string> enqueuedIds, CancellationToken ct) {
            // Polls once a second. It stops early when every enqueued id has a history line in the
            // shared cache. After completion or 45 seconds it clears IsRetrying on the UI thread.
            // A cancelled loop returns without clearing, leaving that to its replacement.
            var deadline = DateTime.UtcNow.AddSeconds(45);
            while (DateTime.UtcNow < deadline) {
                try {
                    await Task.Delay(1000, ct);
                }
                catch (OperationCanceledException) {
                    return;
                }
                if (ct.IsCancellationRequested) {
                    return;
                }
                // Double negation: this breaks only when no id is missing its history line, that
                // is, when all have arrived.
                if (!enqueuedIds.Any(id => !ThreadHistoryCache.Shared.HasLineForAnyAccount(id))) {
                    break;
                }
            }
            UiThread.RunOrPost(() => IsRetrying = false);
        }

        /// <summary>
        /// Without force, an unchanged key with a live token keeps the current loop. Otherwise the
        /// old loop is cancelled and RetryAvailable drops to false, hiding the thread retry button
        /// until the next give-up. A null key (no ids) leaves no watchdog armed.
        /// </summary>
        void RestartRetryWatchdog(bool force = false) {
            var (isThread, ids, key) = BuildWatchdogTarget();
            if (!force && key != null && key == _retryWatchdogKey && _retryWatchdogCts is { IsCancellationRequested: false }) {
                Serilog.Log.Verbose("[AiSummaryGate] 워치독 재시작 건너뜀(같은 대상) key={Key}", key);
                return;
            }

            _retryWatchdogCts?.Cancel();
            _retryWatchdogKey = key;
            RetryAvailable = false;
            if (key == null) {
                return;
            }

            var cts = new CancellationTokenSource();
            _retryWatchdogCts = cts;
            // The first two characters of the key are its kind prefix. Only the ids after them go
            // through ActionLog.Mails for the log.
            Serilog.Log.Information("[AiSummaryGate] 워치독 무장 key={Key} isThread={IsThread} force={Force} 주기={Sec}s 최대재시도={Max}",
                key.Substring(0, 2) + ActionLog.Mails(key.Substring(2).Split(',')), isThread, force, StuckRetryDelaySeconds, MaxAutoRetries);
            // The token source itself is passed on, so RetireWatchdog can tell by identity whether
            // this loop is still the current one.
            _ = RetryWatchdogLoopAsync(ids, isThread, key, cts);
        }

        (bool IsThread, List<string> Ids, string? Key) BuildWatchdogTarget() {
            // More than one row makes a thread target built from all row ids. Otherwise only the
            // focus id is used, and empty ids are dropped. Examples: rows a and b give "T:a,b",
            // focus x alone gives "S:x", and no usable id gives a null key.
            var isThread = Rows.Count > 1;
            IEnumerable<string?> source = isThread ? Rows.Select(r => r.Email.Id) : new[] { FocusEmail?.Id };
            var ids = source.Where(i => !string.IsNullOrEmpty(i)).Select(i => i!).ToList();
            return (isThread, ids, ids.Count == 0 ? null : (isThread ? "T:" : "S:") + string.Join(",", ids));
        }

        /// <summary>
        /// Clears the current fields only if they still belong to this loop, so a newer watchdog
        /// armed meanwhile stays armed. The finished token source is disposed either way.
        /// </summary>
        void RetireWatchdog(CancellationTokenSource cts) => RunOnUi(() => {
            if (ReferenceEquals(_retryWatchdogCts, cts)) {
                _retryWatchdogCts = null;
                _retryWatchdogKey = null;
            }
            cts.Dispose();
        });

        /// <summary>
        /// Cancellation ends quietly, and any other exception is logged at debug level. In both
        /// cases the finally block retires the loop's token.
        /// </summary>
        async Task RetryWatchdogLoopAsync(List<string> ids, bool isThread, string key, CancellationTokenSource cts) {
            try {
                await RetryWatchdogCoreAsync(ids, isThread, key, cts.Token);
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                Serilog.Log.Debug(ex, "[AiSummaryGate] 워치독 루프 비정상 종료 isThread={IsThread}", isThread);
            }
            finally {
                RetireWatchdog(cts);
            }
        }

        // 주기마다 막힘을 판정해 최대 횟수까지 재요청하고, 그래도 막히면 포기한다.
        async Task RetryWatchdogCoreAsync(List<string> ids, bool isThread, string key, CancellationToken ct) {
            // Worked timing with the values 60 and 3: still stuck at 60, 120 and 180 seconds means
            // re-requests raise attempts to 1, 2 and 3. Still stuck at 240 seconds means the
            // watchdog gives up. Once the target is no longer stuck, the loop ends without giving
            // up.
            var target = isThread ? null : ids.FirstOrDefault();
            var attempts = 0;
            while (true) {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(StuckRetryDelaySeconds), ct);
                }
                catch (OperationCanceledException) {
                    break;
                }
                if (ct.IsCancellationRequested) {
                    return;
                }
                // The target is rebuilt on the UI thread. If the focus or rows changed so the key
                // differs, this loop stops and leaves the new target to its own watchdog.
                if (!ReadOnUi(() => string.Equals(BuildWatchdogTarget().Key, key, StringComparison.Ordinal))) {
                    Serilog.Log.Information("[AiSummaryGate] 워치독 종료(대상 변경) key={Key}",
                        key.Length > 2 ? key.Substring(0, 2) + ActionLog.Mails(key.Substring(2).Split(',')) : key);
                    return;
                }

                // A thread is stuck while any id lacks a history line. A single mail is stuck only
                // while it is still the focus, is still marked in flight, and has no summary.
                var stuck = isThread
                    ? ids.Any(id => !ThreadHistoryCache.Shared.HasLineForAnyAccount(id))
                    : ReadOnUi(() => string.Equals(FocusEmail?.Id, target, StringComparison.Ordinal)
                                     && _inflightMailIds.Contains(target!) && !HasSummary);
                Serilog.Log.Information("[AiSummaryGate] 워치독 판정 isThread={IsThread} 막힘={Missing} 시도={Attempts}/{Max} 대상={Count}건",
                    isThread, stuck, attempts, MaxAutoRetries, ids.Count);
                if (!stuck) {
                    return;
                }
                if (attempts >= MaxAutoRetries) {
                    RunOnUi(() => OnWatchdogGaveUp(isThread, ids));
                    return;
                }
                attempts++;
                if (isThread) {
                    // The running loop and its attempt count are kept across this re-request.
                    RunOnUi(() => {
                        // The flag keeps RetryThreadSummary from force-restarting the watchdog,
                        // which would cancel this loop. The finally block clears the flag even if
                        // the retry throws.
                        _watchdogAutoRetry = true;
                        try {
                            RetryThreadSummary();
                        }
                        finally {
                            _watchdogAutoRetry = false;
                        }
                    });
                }
                else {
                    // RetryFocusSummary refuses if the focus has moved off the target. In that
                    // case the next pass sees a changed key and exits.
                    RunOnUi(() => RetryFocusSummary(target!));
                }
            }
        }

        /// <summary>
        /// The ids are marked resolved with the manager first. A thread then exposes the manual
        /// retry button. A single mail instead loses its in-flight mark, so the request button can
        /// show again.
        /// </summary>
        void OnWatchdogGaveUp(bool isThread, List<string> ids) {
            _aiRequests?.MarkRequestsResolved(ids);
            if (isThread) {
                RetryAvailable = true;
                Serilog.Log.Information("[AiSummaryGate] 워치독 소진 — 스레드: RetryAvailable=true([재시도] 버튼 게이트) 대상={Count}건", ids.Count);
                return;
            }

            var changed = false;
            foreach (var id in ids) {
                if (_inflightMailIds.Remove(id)) {
                    changed = true;
                }
            }
            NotifyInflightState();
            Serilog.Log.Information("[AiSummaryGate] 워치독 소진 — 단건: inflight 해제={Changed} → askAI 캡슐 복귀 mail={Ids} showAi={ShowAi}",
                changed, ActionLog.Mails(ids), ShowRequestSummaryButton);
        }

        /// <summary>
        /// Returns false without sending when there is no focus, when the focus is no longer the
        /// target, when there is no request manager, or when no account is known. On success the id
        /// is marked in flight so the loading card and watchdog see it.
        /// </summary>
        bool RetryFocusSummary(string targetId) {
            if (FocusEmail?.Id is not { Length: > 0 } id) {
                return false;
            }
            if (!string.Equals(id, targetId, StringComparison.Ordinal)) {
                return false;
            }
            if (_aiRequests == null) {
                return false;
            }

            // The order here is the mail's account first, then the navigator's selection. The
            // thread retry and RequestSummary try the navigator first.
            var account = !string.IsNullOrEmpty(FocusEmail.AccountEmail)
                ? FocusEmail.AccountEmail!
                : _main.Navigator.SelectedEmailAccount ?? string.Empty;
            if (string.IsNullOrEmpty(account)) {
                return false;
            }

            _aiRequests.EnqueueManualRequest(new AiRequestEmailPayload(id, FocusEmail.ThreadID, account), true);
            _inflightMailIds.Add(id);
            NotifyInflightState();
            Serilog.Log.Information("[AiSummaryGate] 단건 재요청(force) mail={Id} account={Account}", LogPrivacy.MailTag(id), LogPrivacy.MaskEmails(account));
            return true;
        }

        /// <summary>
        /// 사용자 [재시도] — 메일당 한 번만 쓴다.
        /// </summary>
        public void RetrySummaryFromUi() {
            // Without AI consent, this hands itself to the prompt as the continuation and stops.
            // It runs again only through the prompt.
            if (!ConsentPrompt.IsGranted(ConsentItem.AiMail)) {
                ConsentPrompt.Run(ConsentItem.AiMail, RetrySummaryFromUi);
                return;
            }

            if (FocusEmail?.Id is not { Length: > 0 } id) {
                Serilog.Log.Information("[AiSummaryGate] 사용자 재요청 무동작 reason=no_focus_mail");
                return;
            }

            // The budget is spent only when something was actually sent, because ids are added to
            // _uiRetriedIds after a successful send.
            if (RetryUsedForFocus) {
                Serilog.Log.Information("[AiSummaryGate] 사용자 재요청 무동작 reason=budget_used(메일당 1회) mail={Id}", LogPrivacy.MailTag(id));
                return;
            }

            // In a thread, every sent id is recorded. The once-per-mail check then also holds when
            // the user later focuses another mail of the same thread.
            if (HasThread) {
                var sent = RetryThreadSummary();
                if (sent.Count == 0) {
                    Serilog.Log.Information("[AiSummaryGate] 사용자 재요청 — 발사 0건(예산 미소진) isThread=true mail={Id}", LogPrivacy.MailTag(id));
                    return;
                }
                foreach (var sentId in sent) {
                    _uiRetriedIds.Add(sentId);
                }
                Serilog.Log.Information("[AiSummaryGate] 사용자 재요청 발사 isThread=true 대상={Count}건 mail={Id}", sent.Count, LogPrivacy.MailTag(id));
                LogSummaryRegenerated(id, true, sent.Count);
            }
            else {
                if (!RetryFocusSummary(id)) {
                    Serilog.Log.Information("[AiSummaryGate] 사용자 재요청 — 발사 0건(예산 미소진) isThread=false mail={Id}", LogPrivacy.MailTag(id));
                    return;
                }
                _uiRetriedIds.Add(id);
                LogSummaryRegenerated(id, false, 1);
                // The thread and single-mail paths share _retryClearCts, so starting either
                // cancels any clear loop still running.
                _retryClearCts?.Cancel();
                var cts = new CancellationTokenSource();
                _retryClearCts = cts;
                _ = FocusRetryClearLoopAsync(id, cts.Token);
            }
            NotifyRetryGates();
        }

        /// <summary>
        /// Records the regeneration as a "summary" reaction, with a note built by
        /// SummaryRegeneratedNote.
        /// </summary>
        static void LogSummaryRegenerated(string mailId, bool isThread, int count) {
            AiObservation.Reaction("summary", "regenerated", null, null, SummaryRegeneratedNote(mailId, isThread, count));
        }

        /// <summary>
        /// The mail id appears only through LogPrivacy.MailTag.
        /// </summary>
        internal static string SummaryRegeneratedNote(string mailId, bool isThread, int count) =>
            $"mail={LogPrivacy.MailTag(mailId)} thread={isThread} 대상={count}건";

        // 단건 재요청의 진행 표시는 45초를 넘기지 않는다.
        async Task FocusRetryClearLoopAsync(string mailId, CancellationToken ct) {
            // Ends early as soon as the id leaves the in-flight set by any other path. At 45
            // seconds it removes the id only if still present, and notifies only when it removed
            // it.
            var deadline = DateTime.UtcNow.AddSeconds(45);
            while (DateTime.UtcNow < deadline) {
                try {
                    await Task.Delay(1000, ct);
                }
                catch (OperationCanceledException) {
                    return;
                }
                if (ct.IsCancellationRequested) {
                    return;
                }
                if (!ReadOnUi(() => _inflightMailIds.Contains(mailId))) {
                    return;
                }
            }
            RunOnUi(() => {
                if (!_inflightMailIds.Remove(mailId)) {
                    return;
                }
                NotifyInflightState();
                Serilog.Log.Information("[AiSummaryGate] 단건 재요청 진행표시 해제(45s 상한) mail={Id}", LogPrivacy.MailTag(mailId));
            });
        }
    }
}
