using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Windows.Imap
{
    /// <summary>
    /// 새 메일을 감시하는 서비스다. 설정 "새 메일 자동 처리"가 켜져 있고 AI 메일 처리에 동의한 경우,
    /// AiRequestManager.EnqueueAutomaticRequest로 자동 AI 요약 요청을 큐잉한다.
    ///
    /// 본문(요약 재료)이 아직 도착 전이면 큐잉하지 않고 한시 보관(_awaitingBody)한다. 해당 메일의
    /// EmailChanged 신호가 다시 들어오면 재확인한 뒤 큐잉한다. 보관분은 BodyWaitTimeout이 지나면
    /// 정리되고, MaxAwaitingBody 상한에 닿으면 가장 오래된 것부터 축출된다.
    ///
    /// 임시 보관함과 휴지통/스팸 폴더의 메일은 제외한다. 보낸 편지함의 메일은 같은 스레드에 받은
    /// 메일이 있을 때만 대상이 된다. 도착 시각이 최근 윈도우(RecentArrivalWindow) 밖인 메일은
    /// 자동 요약하지 않는다.
    /// </summary>
    public sealed class AutoAiTriggerService
    {
        public static readonly AutoAiTriggerService Shared = new();

        private static readonly TimeSpan BodyWaitTimeout = TimeSpan.FromSeconds(600);
        private static readonly TimeSpan RecentArrivalWindow = TimeSpan.FromSeconds(600);
        private const int MaxAwaitingBody = 2000;

        private readonly object _gate = new();
        private IDisposable? _sub;
        private readonly HashSet<(string Account, string Id)> _enqueuedIds = new();
        private DateTime _cleanupAt = DateTime.UtcNow;
        private readonly Dictionary<(string Account, string Id), DateTime> _awaitingBody = new();

        // 동시에 진행할 읽기→큐 산포 최대치(본문 IMAP 왕복을 수발신 스레드풀이 점유하지 않도록 제한).
        private readonly SemaphoreSlim _slots = new(2);

        private AutoAiTriggerService() { }

        /// <summary>
        /// EmailUpdated 체인에 구독하여 새 메일을 감시한다. 이미 시작된 상태면 무시.
        /// </summary>
        public void Start()
        {
            if (AppServices.Provider?.GetService<EventBus>() is not { } bus)
            {
                Log.Warning("[AutoAI] EventBus 미해결 — 자동 AI 트리거 비활성");
                return;
            }
            lock (_gate)
            {
                // A second Start is a no-op, so events are not handled twice by duplicate
                // subscriptions.
                if (_sub != null) return;
                _sub = bus.On<EmailChangeBatch>()
                          .SelectMany(batch => batch.Changes)
                          .Where(evt => evt.Kind is EmailChangeKind.HeaderInserted or
                                         EmailChangeKind.BodyInserted or EmailChangeKind.BodyUpdated)
                          .Subscribe(Handle);
            }
            Log.Information("[AutoAI] 새 메일 자동 AI 트리거 서비스 시작");
        }

        public void Stop()
        {
            lock (_gate) { _sub?.Dispose(); _sub = null; }
        }

        private void Handle(EmailChanged evt)
        {
            var id = evt.EmailId?.Trim();
            var account = evt.AccountEmail?.Trim();
            // The id is only trimmed, while the account is trimmed here and lower-cased in
            // MakeKey. Keys are therefore case-insensitive on the account but case-sensitive on
            // the id.
            if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(account)) return;
            var isBodyUpdate = evt.Kind is EmailChangeKind.BodyInserted or EmailChangeKind.BodyUpdated;
            var accountKey = MakeKey(account, id);
            DateTime? parkedAt = null;
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                if (isBodyUpdate)
                {
                    // A body signal is acted on only for mail that is currently parked. Remove
                    // also claims the entry, so when two signals arrive together only one of them
                    // resumes processing.
                    if (!_awaitingBody.Remove(accountKey, out var firstParked))
                    {
                        SweepAwaitingBody(now);
                        return; // 대기 남기지 않은 메일의 일반 갱신 — 무시
                    }
                    parkedAt = firstParked;
                }
                // The dedup set is wiped every 600 s or once it passes 10000 keys, which bounds
                // its memory. After a wipe, an already enqueued mail can be enqueued again if a
                // new Added event arrives for it.
                if (now - _cleanupAt > TimeSpan.FromSeconds(600) || _enqueuedIds.Count > 10000)
                {
                    _enqueuedIds.Clear();
                    _cleanupAt = now;
                }
                // The sweep runs on every event, not on a timer. Expired parked entries therefore
                // linger until the next change event comes in.
                SweepAwaitingBody(now);
                if (_enqueuedIds.Contains(accountKey)) return;
            }
            // Runs detached: the caller is not kept waiting, and ProcessAsync catches its own
            // exceptions so the discarded task never faults unobserved. The lock is released first
            // so that store reads never hold _gate.
            _ = ProcessLimitedAsync(account, id, parkedAt);
        }

        /// <summary>읽기→큐 산포를 세마포어로 감싸 본문 IMAP 왕복의 스레드풀 경합을 제한한다.</summary>
        private async Task ProcessLimitedAsync(string account, string id, DateTime? parkedAt)
        {
            // At most 2 runs proceed at a time. Further calls wait asynchronously and do not block
            // a thread.
            await _slots.WaitAsync().ConfigureAwait(false);
            try
            {
                await ProcessAsync(account, id, parkedAt).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally frees the slot even if ProcessAsync throws, so a failure
                // cannot permanently reduce the available slots.
                _slots.Release();
            }
        }

        private static (string Account, string Id) MakeKey(string accountEmail, string id)
            => (accountEmail.ToLowerInvariant(), id);

        /// <summary>
        /// 본문 대기 TTL(BodyWaitTimeout) 초과분 정리. lock 안에서만 호출. 순회 중
        /// 즉시 Remove는 예외(컬렉션 변경 중 순회)를 내므로 키를 모아 두었다가 처리한다.
        /// </summary>
        private void SweepAwaitingBody(DateTime nowUtc)
        {
            if (_awaitingBody.Count == 0) return;
            List<(string Account, string Id)>? expired = null;
            foreach (var kv in _awaitingBody)
            {
                // An entry is dropped only once it is strictly older than the timeout. An age of
                // exactly 600 s is kept.
                if (nowUtc - kv.Value <= BodyWaitTimeout) continue;
                (expired ??= new()).Add(kv.Key);
            }
            if (expired == null) return;
            foreach (var key in expired) _awaitingBody.Remove(key);
            Log.Warning("[AutoAI] 본문 대기 TTL({Sec}s) 초과 {Count}건 정리 — 자동 요약 생략됨",
                        BodyWaitTimeout.TotalSeconds, expired.Count);
        }

        /// <summary>
        /// 대기 상한(MaxAwaitingBody) 도달 시 가장 오래된 항목 축출. lock 안에서만 호출.
        /// TTL 스윕이 못 따라갈 만큼 도착 메일이 폭주하는 경우의 메모리 방어 — 축출분은
        /// 자동 요약만 생략된다.
        /// </summary>
        private void EvictOldestAwaitingIfFull()
        {
            if (_awaitingBody.Count < MaxAwaitingBody) return;
            // Removes enough entries to leave room for exactly one more. For example, at Count
            // 2000 with a max of 2000 it removes 1, leaving 1999 before the insert.
            var excess = _awaitingBody.Count - MaxAwaitingBody + 1;
            var oldestFirst = _awaitingBody.OrderBy(kv => kv.Value).Take(excess)
                                           .Select(kv => kv.Key).ToList();
            foreach (var key in oldestFirst) _awaitingBody.Remove(key);
            Log.Warning("[AutoAI] 본문 대기 상한({Max}) 도달 — 가장 오래된 {Count}건 축출",
                        MaxAwaitingBody, oldestFirst.Count);
        }

        private async Task ProcessAsync(string accountEmail, string id, DateTime? parkedAt)
        {
            try
            {
                if (AppServices.Provider?.GetService<AiRequestManager>() is not { } aiRequests) return;

                // 설정이 꺼져 있으면 수행하지 않는다.
                if (!SettingsViewModel.AutoProcessNewEmailsSetting)
                {
                    Log.Debug("[AutoAI] 자동 요약 꺼짐 — 생략: {Id}", LogPrivacy.MailTag(id));
                    return;
                }
                // 사용자가 AI 메일 처리에 동의한 경우에만 진행한다.
                if (!ConsentManager.IsGranted(ConsentItem.AiMail))
                {
                    Log.Debug("[AutoAI] AI 메일 처리 동의 없음 — 생략: {Id}", LogPrivacy.MailTag(id));
                    return;
                }

                var accountKey = MakeKey(accountEmail, id);
                var email = await FetchEmailAsync(accountEmail, id);
                if (email == null) return;
                // 본문 도착 복귀(parkedAt 채워짐)는 도착 시각 대신 대기 시작 시각으로 판정한다.
                if (!parkedAt.HasValue)
                {
                    if (!IsRecentArrival(email))
                    {
                        Log.Debug("[AutoAI] 도착 시각이 최근({Sec}s) 밖 — 자동 요약 생략: {Id} (ts={Ts:o})",
                                  RecentArrivalWindow.TotalSeconds, LogPrivacy.MailTag(id), email.Timestamp);
                        return;
                    }
                }
                else if (DateTime.UtcNow - parkedAt.Value > BodyWaitTimeout)
                {
                    // 본문 갱신 신호가 돌아왔으나 대기 TTL 초과: 생략한다.
                    Log.Warning("[AutoAI] 본문 대기 상한({Sec}s) 초과 — 자동 요약 생략: {Id}",
                                BodyWaitTimeout.TotalSeconds, LogPrivacy.MailTag(id));
                    return;
                }
                var role = email.FolderRole;
                bool isSent = email.IsOutgoing || string.Equals(role, "sent", StringComparison.OrdinalIgnoreCase);
                if (email.IsDraft || string.Equals(role, "draft", StringComparison.OrdinalIgnoreCase)) return;
                // FolderRole이 trash/spam인 메일은 건너뛴다.
                if (GraphFolderRole.IsTrashOrSpam(role))
                    return;
                // 보낸 메일은 같은 스레드에 받은 메일이 있을 때만 대상이다.
                if (isSent)
                {
                    // Sent mail with no thread is skipped before any store query is made.
                    if (email.ThreadID == 0) return;
                    if (!await HasIncomingThreadMateAsync(accountEmail, email.ThreadID, id)) return;
                }

                // 본문이 아직 없으면 큐잉하지 않고 대기시킨다. 본문 저장 시 들어오는 EmailChanged로 재개한다.
                if (!AiSummaryFetchClient.HasUsableBody(email))
                {
                    var parked = parkedAt ?? DateTime.UtcNow;
                    lock (_gate)
                    {
                        EvictOldestAwaitingIfFull();
                        // parkedAt is reused on a re-park, so repeated body signals without a
                        // usable body do not restart the wait. The TTL always counts from the
                        // first time the mail was parked.
                        _awaitingBody[accountKey] = parked; // 최초 대기 시각 유지
                    }
                    Log.Information("[AutoAI] 본문 미도착 — 본문 저장까지 대기: {Id}", LogPrivacy.MailTag(id));
                    // 대기 등록 직전에 본문 저장이 커밋됐으면 신호가 다시 오지 않으므로, 즉시 재조회해
                    // 본문이 채워졌으면 대기를 회수하고 바로 큐잉한다.
                    var reFetched = await FetchEmailAsync(accountEmail, id);
                    if (reFetched == null || !AiSummaryFetchClient.HasUsableBody(reFetched)) return;
                    lock (_gate)
                    {
                        // If Remove fails, the key was already taken by a TTL sweep, an eviction,
                        // or a Handle call that picked up the body signal and started its own run.
                        // Returning here keeps the mail from being processed twice.
                        if (!_awaitingBody.Remove(accountKey)) return; // TTL 정리 등으로 이미 빠진 경우
                    }
                    email = reFetched;
                    Log.Information("[AutoAI] 본문 도착 확인(등록 후 재확인) — 대기 회수 후 즉시 진행: {Id}", LogPrivacy.MailTag(id));
                }

                lock (_gate)
                {
                    // The key is marked only here, right before enqueueing, so mail that was
                    // skipped, parked or failed can still be tried when a later signal arrives.
                    // Add returning false means another concurrent run already enqueued it.
                    if (!_enqueuedIds.Add(accountKey)) return; // 이미 시도함
                }
                aiRequests.EnqueueAutomaticRequest(new AiRequestEmailPayload(id, email.ThreadID, accountEmail));
                Log.Information("[AutoAI] 자동 AI 요약 큐 투입: {Id} (sent-reply={Sent})", LogPrivacy.MailTag(id), isSent);
            }
            catch (Exception ex)
            {
                // Every failure, including store and enqueue errors, is logged and swallowed.
                // Nothing propagates into the detached task.
                Log.Warning(ex, "[AutoAI] 자동 트리거 실패 — enqueue 생략");
            }
        }

        /// <summary>계정 메일 저장소에서 메일(+본문)을 조회한다. 저장소/행이 없으면 null.</summary>
        private static async Task<EmailEntity?> FetchEmailAsync(string accountEmail, string id)
        {
            if (AppServices.Provider?.GetService<PersistenceController>() is not { } pc) return null;
            await using var ctx = pc.OpenStoreFor(accountEmail).Create();
            return await ctx.Emails.AsNoTracking()
                            .Include(e => e.Body)
                            .FirstOrDefaultAsync(e => e.Id == id);
        }

        /// <summary>
        /// 도착 시각이 최근 윈도우(RecentArrivalWindow) 안인지. Timestamp 기준 — 보낸 편지함의 발송
        /// 시각도 포함된다. 시각을 알 수 없는 건(null)은 대상에서 제외한다.
        /// </summary>
        private static bool IsRecentArrival(EmailEntity e)
        {
            DateTime ts;
            if (e.Timestamp is { } raw) ts = raw;
            else return false;
            // Kind가 Unspecified면 UTC로 간주(EmailEntity.Timestamp는 UTC로 저장됨)
            var utc = ts.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(ts, DateTimeKind.Utc)
                : ts.ToUniversalTime();
            // A future timestamp gives a negative difference, so it counts as recent.
            return DateTime.UtcNow - utc <= RecentArrivalWindow;
        }

        /// <summary>
        /// 같은 스레드(<paramref name="threadId"/>)에 자신(<paramref name="selfId"/>)이 아닌
        /// 수신(<see cref="EmailEntity.IsOutgoing"/> == false)이 있는지. 있으면 보낸 편지함 도착은
        /// 자동 처리 대상, 없으면 건너뛴다. 스레드 정보가 없으면(threadId == 0)
        /// 보수적으로 대상에서 제외한다.
        /// </summary>
        private static async Task<bool> HasIncomingThreadMateAsync(string accountEmail, long threadId, string selfId)
        {
            if (threadId == 0) return false;
            if (AppServices.Provider?.GetService<PersistenceController>() is not { } pc) return false;
            await using var ctx = pc.OpenStoreFor(accountEmail).Create();
            return await ctx.Emails.AsNoTracking()
                            .AnyAsync(e => e.ThreadID == threadId && e.Id != selfId && !e.IsOutgoing);
        }
    }
}
