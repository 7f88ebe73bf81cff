namespace Lanrera.Windows.WorkflowEngine.Managers;

/// <summary>
/// 메일 건별 동기화(⑦)의 직렬화 코디네이터 — 같은 메시지의 LLM 반영 호출을 FIFO 체인으로 직렬화.
/// 같은 메시지 잡을 도착순으로 한 줄에 세우고, 전진-가드(seq 이하 폐기)로 늦게 끝난 옛 잡이
/// 새 결과를 덮어쓰지 못하게 한다. 한 잡의 예외는 격리되어 뒤 잡을 막지 않는다.
/// </summary>
public sealed class AlarmSyncCoordinator
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Task> _tail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ulong> _lastApplied = new(StringComparer.OrdinalIgnoreCase);
    private long _inFlight;
 
    /// <summary>
    /// 잡을 FIFO로 제출한다. <paramref name="id"/>(정규 메시지 ID)별 한 줄에서 직전 잡 종료 뒤에 실행,
    /// 전진-가드(seq 이하 폐기)로 경주를 막는다.
    /// </summary>
    public Task Submit(string id, ulong seq, Func<Task<bool>> op)
    {
        lock (_gate)
        {
            // The tail is read and replaced under one lock, so two submits for the same id can
            // never both chain onto the same predecessor; ids match case-insensitively.
            var prev = _tail.TryGetValue(id, out var t) ? t : Task.CompletedTask;
            var next = ChainAsync(prev, id, seq, op);
            _tail[id] = next;
            return next;
        }
    }
 
    private async Task ChainAsync(Task prev, string id, ulong seq, Func<Task<bool>> op)
    {
        // 예외 격리 — 한 잡의 예외가 뒤 잡을 막으면 큐가 어긋난다.
        try { await prev.ConfigureAwait(false); }
        catch
        {
            /* fail-open (이전 잡 실패는 뒤 잡을 막지 않는다) */
        }
 
        // Seq must rise per id: a job whose seq is at or below the last started one is dropped, so
        // equal or repeated seqs run only once.
        if (!BeginIfFresh(id, seq))
            return; // 새 잡에 밀린 옛 잡 → 폐기
 
        Interlocked.Increment(ref _inFlight);
        // The op's bool result is ignored; only exceptions are caught and logged, so the chain's
        // task never faults.
        try { await op().ConfigureAwait(false); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[AlarmSync] coordinator op 예외(격리)");
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }
 
    private bool BeginIfFresh(string id, ulong seq)
    {
        lock (_gate)
        {
            // The seq is recorded when a job starts, not when it finishes, so a failing op still
            // advances the guard.
            if (_lastApplied.TryGetValue(id, out var last) && last >= seq) return false;
            _lastApplied[id] = seq;
            return true;
        }
    }

    /// <summary>실행 중인 잡 수.</summary>
    public long InFlightCount() => Interlocked.Read(ref _inFlight);
}
