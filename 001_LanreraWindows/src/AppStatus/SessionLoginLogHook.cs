using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.Core;
using Lanrera.Windows.Repositories;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>상주 <see cref="IHostedService"/> — 로그인 성공(<see cref="LoginCompleted"/>)마다 계정 구성을
/// 남긴다. 연결된 계정 목록만 조회해 <see cref="SessionLogHeader.WriteAccounts"/> 로 넘긴다.</summary>
public sealed class SessionLoginLogHook : IHostedService {
    /// <summary>
    /// _bus and _users are only read after construction; _sub is the one field that changes, set in
    /// StartAsync.
    /// </summary>
    private readonly EventBus _bus;
    private readonly IUserRepository _users;
    private IDisposable? _sub;

    public SessionLoginLogHook(EventBus bus, IUserRepository users) {
        _bus = bus;
        _users = users;
    }

    public Task StartAsync(CancellationToken cancellationToken) {
        try {
            // A throw from the bus subscription is swallowed, so the host keeps starting; _sub
            // then stays null and StopAsync has nothing to dispose.
            _sub = _bus.On<LoginCompleted>().Subscribe(new Observer(this));
        } catch {
            // 훅 등록 실패는 무시한다 — 로그인 자체는 계속된다
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        try { _sub?.Dispose(); } catch { /* 구독 해제는 종료 시점 */ }
        return Task.CompletedTask;
    }

    /// <summary><see cref="LoginCompleted"/> 이벤트가 올 때마다 로그에 남길 로그인 계정 구성을 갱신한다 — 이벤트 핸들러는
    /// 즉시 반환하고 DB 조회·기록은 백그라운드 태스크에서 이어 간다.</summary>
    private void OnLogin() {
        // Fire-and-forget so the bus thread that delivers LoginCompleted is never held by the
        // repository query. Two quick logins can run two queries, with no ordering between their
        // writes.
        _ = Task.Run(async () => {
            try {
                // ConfigureAwait(false) keeps the continuation on the pool, since Task.Run gives
                // no context worth returning to.
                var accounts = (await _users.ListAllAsync().ConfigureAwait(false));
                // Only the Provider of each user is passed on; an empty repository passes an empty
                // sequence rather than skipping the call.
                SessionLogHeader.WriteAccounts(accounts.Select(u => u.Provider));
            } catch (Exception ex) {
                // Logged at Debug because a missing account line must not surface as a login
                // failure.
                Log.Debug(ex, "[세션] 계정 구성 줄을 남기지 못함(무시)");
            }
        });
    }

    private sealed class Observer : IObserver<LoginCompleted> {
        private readonly SessionLoginLogHook _owner;

        public Observer(SessionLoginLogHook owner) {
            _owner = owner;
        }

        public void OnNext(LoginCompleted value) {
            _owner.OnLogin();
        }

        /// <summary>
        /// Bus errors and completion are ignored; the hook keeps no state to reset.
        /// </summary>
        public void OnError(Exception error) { }

        public void OnCompleted() { }
    }
}
