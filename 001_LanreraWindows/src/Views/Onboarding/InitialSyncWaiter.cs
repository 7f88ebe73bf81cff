using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>
/// 초기 동기화 게이트. 연동 직후 "동기화 중" 화면이 첫 동기화 완료·건너뛰기·실패 중 하나로 끝날 때까지
/// 상태를 판정한다. 완료 여부와 연동 계정 수는 주입된 함수로 조회한다.
/// </summary>
public sealed class InitialSyncWaiter
{
    /// 폴 주기(초).
    public const double PollSeconds = 2;
    /// 안전 데드라인 — 넘으면 실패로 종결(게이트가 무한 대기하지 않게 보장).
    public const double DeadlineSeconds = 180;

    private readonly Func<CancellationToken, Task<bool>> _isComplete;
    private readonly Func<CancellationToken, Task<int?>> _linkedCount;
    private readonly Func<DateTime> _now;

    private DateTime _startedAt;
    private DateTime _pollStartedAt;
    private bool _zeroRecheckDue;

    public InitialSyncWaiter(
        Func<CancellationToken, Task<bool>> isComplete,
        Func<CancellationToken, Task<int?>> linkedCount,
        Func<DateTime>? now = null)
    {
        _isComplete = isComplete;
        _linkedCount = linkedCount;
        _now = now ?? (() => DateTime.UtcNow);
        _startedAt = _pollStartedAt = _now();
    }

    public InitialSyncOutcome State { get; private set; }
    public string? Reason { get; private set; }

    /// 시작: 이미 끝난 상태면 즉시 완료(재시작·다시 시도). 연동 계정 수가 0건이면 다음 폴에서 1회만 다시 센다
    /// (빈 결과로 바로 실패하지 않게). 폴은 여기서 시작하지 않는다.
    public async Task<InitialSyncOutcome> BeginAsync(CancellationToken ct = default)
    {
        _startedAt = _now();
        // Returns without resetting the poll start, so the deadline keeps counting from
        // construction or the previous begin.
        if (await _isComplete(ct)) return Complete("already");

        _pollStartedAt = _now();
        var linked = await _linkedCount(ct);
        // 0건이면 다음 폴에서 1회 재확인하고, 그래도 0건이면 실패로 넘긴다.
        if (linked == 0)
        {
            _zeroRecheckDue = true;
            Log.Warning("[첫동기화] 연동 계정 0건(1차) — 저장소 준비가 늦을 수 있어 {Sec}초 뒤 다시 센다", PollSeconds);
        }
        return State;
    }

    /// 폴 1회: Waiting에서만 진행.
    public async Task<InitialSyncOutcome> TickAsync(CancellationToken ct = default)
    {
        if (State != InitialSyncOutcome.Waiting) return State;

        if (_zeroRecheckDue)
        {
            _zeroRecheckDue = false;
            var linked = await _linkedCount(ct);
            // The count lookup awaits, so a signal, skip or all-failed call may have settled the
            // state meanwhile; this keeps a stale zero from overwriting that result.
            if (State != InitialSyncOutcome.Waiting) return State;
            // Failure durations here are measured from the poll start, while the total still runs
            // from the begin call.
            if (linked == 0) return Fail("no_linked_accounts", _pollStartedAt);
        }

        // Completion is checked before the deadline, so a sync finishing on the same tick as the
        // 180 second limit still counts as completed.
        if (await _isComplete(ct)) return Complete("poll");
        if ((_now() - _pollStartedAt).TotalSeconds >= DeadlineSeconds)
            return Fail("deadline_exceeded", _pollStartedAt);
        return State;
    }

    /// 동기화 신호에서 임의 순서·다중으로 불린다 — Waiting 또는 Failed에서만 완료를 다시 확인한다.
    public async Task<InitialSyncOutcome> OnSyncSignalAsync(CancellationToken ct = default)
    {
        // Failed is accepted here so a late sync signal can still lift the gate to Completed after
        // a deadline or no-account failure.
        if (State != InitialSyncOutcome.Waiting && State != InitialSyncOutcome.Failed) return State;
        if (await _isComplete(ct)) return Complete("signal");
        return State;
    }

    /// 기다리는 계정 전원이 실패했으니 대기할 대상이 없다. Waiting이 아니면 무시(다른 결과를 덮지 않는다).
    public InitialSyncOutcome OnAllAccountsFailed(int failedCount)
    {
        if (State != InitialSyncOutcome.Waiting) return State;
        Log.Error("[첫동기화] 기다리던 계정 전원 실패 failed={Failed} — 실패 표면", failedCount);
        return Fail("preflight_all");
    }

    /// 다시 시도: 완료·건너뛰기가 아니면 Waiting으로 되돌린다.
    public void Retry()
    {
        // Retry does not reset the poll start, so the 180 second deadline keeps running from the
        // last begin call; a tick after a late retry can fail again immediately.
        if (State == InitialSyncOutcome.Completed || State == InitialSyncOutcome.Skipped) return;
        Log.Information("[첫동기화] 사용자 다시 시도 — 동기화 재요청 · 완료 재확인 elapsedMs={Ms}", ElapsedMs(_startedAt));
        State = InitialSyncOutcome.Waiting;
        Reason = null;
        // Clears a pending zero recheck so a retry never fails at once on a stale empty count.
        _zeroRecheckDue = false;
    }

    /// 「건너뛰고 시작」 — 메인으로 이행.
    public InitialSyncOutcome Skip()
    {
        if (State == InitialSyncOutcome.Completed || State == InitialSyncOutcome.Skipped)
            return State;
        State = InitialSyncOutcome.Skipped;
        Reason = "skip";
        Log.Information("[첫동기화] 사용자 「건너뛰고 시작」 — 메인으로(동기화는 백그라운드 계속) elapsedMs={Ms}", ElapsedMs(_startedAt));
        return State;
    }

    private InitialSyncOutcome Complete(string reason)
    {
        State = InitialSyncOutcome.Completed;
        Reason = reason;
        Log.Information("[첫동기화] 완료 reason={Reason} elapsedMs={Ms}", reason, ElapsedMs(_startedAt));
        return State;
    }

    /// <summary>
    /// With no start given, the duration equals the total time since begin.
    /// </summary>
    private InitialSyncOutcome Fail(string reason, DateTime? since = null)
    {
        State = InitialSyncOutcome.Failed;
        Reason = reason;
        Log.Warning("[첫동기화] 실패 표면 reason={Reason} durationMs={Ms} totalMs={Total}",
            reason, ElapsedMs(since ?? _startedAt), ElapsedMs(_startedAt));
        return State;
    }

    private long ElapsedMs(DateTime since) => (long)(_now() - since).TotalMilliseconds;
}
