using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas
{
    /// <summary>
    /// 확정 그룹 수렴기 — 로그인 완료·초기 IMAP 동기화 완료 신호에 서버 목록을 받아 로컬에 반영한다.
    /// 로그아웃 진행 중(loggingOut)엔 로그인 신호를 무시한다 — 구독은 유지해 다음 로그인에 재개.
    /// </summary>
    public sealed class ConfirmedOrgConvergeService : INotifyPropertyChanged
    {
        private readonly UserManager _users;
        private readonly NetworkCanvasStore _store;
        private readonly ConfirmedOrgSync _sync;
        private readonly IDisposable _loginSub;
        private readonly IDisposable _syncDoneSub;
        private int _running;

        private volatile bool _hasInFlight;

        /// <summary>
        /// 수렴 요청이 지금 처리 중인지 — UI 입력 게이트.
        /// 값이 바뀔 때만 알린다.
        /// </summary>
        public bool HasInFlight
        {
            get => _hasInFlight;
            private set
            {
                // Setting the same value raises no PropertyChanged, so true then true notifies
                // once.
                if (_hasInFlight == value) return;
                _hasInFlight = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasInFlight)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // 세션 내 계정별 성공 후 재시도하지 않음.
        private readonly HashSet<string> _succeeded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ConfirmedOrgConvergeService(EventBus bus, UserManager users,
            NetworkCanvasStore store, ConfirmedOrgSync sync)
        {
            _users = users;
            _store = store;
            _sync = sync;
            _loginSub = bus.On<LoginCompleted>().Subscribe(_ => OnLoginCompleted());
            // 계정 다시 연결·세션 복원·첫 로그인의 초기 동기화 완료 — 수렴 신호.
            _syncDoneSub = bus.On<InitialImapSyncCompleted>().Subscribe(e =>
                _ = Task.Run(() => ConvergeForAsync(e.AccountEmail)));
        }

        /// <summary>기동 로그만 남긴다 — 구독은 생성자에서 건다.</summary>
        public void EnsureStarted()
        {
            Log.Debug("[OrgConverge] 기동 — LoginCompleted 구독 활성");
        }

        private void OnLoginCompleted()
        {
            // 로그아웃 진행 중의 LoginCompleted 는 무시.
            if (AppErrorSender.IsLoggingOut)
            {
                Log.Information("[OrgConverge] LoginCompleted 무시 — 로그아웃 진행 중");
                return;
            }
            // 새 로그인 — 앞 세션의 성공 표는 여기서 비운다.
            lock (_succeeded)
            {
                var cleared = _succeeded.Count;
                // Clearing on each accepted login lets a new session converge accounts that
                // already succeeded in the previous one.
                _succeeded.Clear();
                if (cleared > 0)
                    Log.Information("[OrgConverge] 새 로그인 — 앞 세션 성공 표 비움 n={N}", cleared);
            }
            // This runs on the thread pool so the event bus callback returns at once. Exceptions
            // thrown before the try block, such as a cancelled wait, are lost with the discarded
            // task.
            _ = Task.Run(() => ConvergeAsync());
        }

        /// <summary>현재 계정 수렴 — 계정 키가 서지 않으면 이번 신호는 건너뛴다.</summary>
        public async Task ConvergeAsync(CancellationToken ct = default)
        {
            var account = await WaitForAccountKeyAsync(ct).ConfigureAwait(false);
            if (account is null)
            {
                Log.Warning("[OrgConverge] 계정 키 미확정(캐시 레이스) → 이번 신호는 skip (동기화 완료 신호로 재구동 대기)");
                return;
            }

            await ConvergeForAsync(account, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// 특정 계정 수렴 — 신호가 전달한 `AccountEmail` 로 판정한다.
        /// 이미 성공한 계정이거나 연결 목록에 없는 주소면 건너뛴다.
        /// </summary>
        public async Task ConvergeForAsync(string accountEmail, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(accountEmail)) return;
            var account = accountEmail.Trim().ToLowerInvariant();
            lock (_succeeded) if (_succeeded.Contains(account)) return;
            // 연결 목록이 비었으면 계정 키가 설 때까지 기다린 뒤 대조한다.
            if (_users.FetchLinkedEmails().Count == 0)
                await WaitForAccountKeyAsync(ct).ConfigureAwait(false);
            if (!IsLinkedAccount(account))
            {
                Log.Information("[OrgConverge] 수렴 건너뜀 — 지금 연결 목록에 없는 주소의 신호 loggingOut={LoggingOut}", AppErrorSender.IsLoggingOut);
                return;
            }
            // 받기 전에 세션을 잡아 둔다 — 받는 사이 세션이 바뀌면 받은 것을 버린다.
            var stamp = SessionStamp.Capture(null);
            // Only one convergence runs at a time across all accounts. A signal that arrives while
            // another is running is dropped, not queued, and that account is not marked as
            // succeeded, so a later signal can retry it.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            HasInFlight = true;
            try
            {
                // 삭제 대기열 먼저 비운다.
                var (dSent, dLeft) = await _store.RetryPendingDeletesAsync(account, ct).ConfigureAwait(false);
                if (dSent > 0 || dLeft > 0)
                    Log.Information("[OrgConverge] 삭제 대기열 — 재시도 {Sent}건 · 남음 {Left}건 (account={Account})", dSent, dLeft, account);
                var pull = await _sync.PullAsync(ct).ConfigureAwait(false);
                // A null pull leaves the account out of the succeeded set. The finally block still
                // clears the in-flight flag and the running gate.
                if (pull is null) return;                            // 받기 실패 — 로컬 불변, 다음 신호에 재시도
                // 받는 사이 세션이 바뀌었으면 받은 것을 버린다(SessionStamp).
                if (!stamp.IsCurrent(null))
                {
                    Log.Information("[OrgConverge] 받은 목록 버림 — 받는 사이 세션이 바뀌었다 loggingOut={LoggingOut}", AppErrorSender.IsLoggingOut);
                    return;
                }
                var (up, del) = await _store.ApplyDownloadedOrganizationsAsync(
                    account, pull.Organizations, pull.Tombstones, ct).ConfigureAwait(false);
                var mergedOrgs = await _store.MergeDuplicateOrganizationsAsync(
                    account, ct).ConfigureAwait(false);
                // 색 이주 — 로컬 쓰기 후.
                var repainted = await _store.NormalizeOrganizationColorsAsync(account, ct).ConfigureAwait(false);
                // The account is marked succeeded only after all four store steps finish. If any
                // step throws, the catch skips this line, and the next signal for the account runs
                // again.
                lock (_succeeded) _succeeded.Add(account);
                Log.Information("[OrgConverge] 수렴 완료 — 반영 {Up}건 · 삭제 {Del}건 · 중복병합 {Merged}건 · 색 이주 {Repainted}건 (account={Account})",
                    up, del, mergedOrgs, repainted, account);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[OrgConverge] 수렴 실패 — 로컬 불변(다음 신호에 재시도)");
            }
            finally
            {
                HasInFlight = false;
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>연결 목록에 있는 주소일 때만 수렴.</summary>
        private bool IsLinkedAccount(string account)
            => _users.FetchLinkedEmails().Any(e =>
                string.Equals(e?.Trim(), account, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// 신호와 계정 키 캐시 게시가 레이스(드문 타이밍) → 즉시 포기 대신 짧게 폴링한 뒤 결과를 돌려준다.
        /// </summary>
        private async Task<string?> WaitForAccountKeyAsync(CancellationToken ct, int maxAttempts = 20, int delayMs = 150)
        {
            for (var i = 0; i < maxAttempts; i++)
            {
                var k = _users.CurrentPrimaryEmail;
                if (!string.IsNullOrEmpty(k)) return k.Trim().ToLowerInvariant();
                // Defaults give 20 tries × 150 ms, so the wait is about 3 s at most before one
                // last read. Cancellation throws from Task.Delay instead of returning null.
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            var last = _users.CurrentPrimaryEmail;
            // An empty or null primary email returns null. A whitespace-only value is returned as
            // an empty string after trimming.
            return string.IsNullOrEmpty(last) ? null : last.Trim().ToLowerInvariant();
        }
    }
}
