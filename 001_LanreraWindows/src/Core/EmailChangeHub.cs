using Lanrera.Windows.AppStatus;

namespace Lanrera.Windows.Core;

// 메일 데이터 바뀜 알림 — 같은 창에 든 것들을 계정별 묶음 하나로 낸다. 메일이 많이 들어와도
// 보는 쪽이 알림마다 목록을 다시 그리지 않도록 모아서 보낸다.
public sealed class EmailChangeHub : IDisposable
{
    // 모으는 창 — 첫 변경이 들어온 뒤 이만큼 기다렸다가 묶음을 낸다.
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(250);

    // 받아둔 것이 이만큼 차면 창을 기다리지 않고 곧장 낸다.
    public const int MaxPending = 500;

    private readonly Action<EmailChangeBatch> _publish;
    private readonly object _gate = new();          // 받아둔 것·개수·타이머·닫힘 지키기
    private readonly object _publishGate = new();   // 전달 차례 — 가져온 묶음을 차례대로 쏜다
    private readonly List<string> _order = [];
    /// <summary>
    /// Buckets are keyed by exact account string; the same address in different casing becomes two
    /// batches.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private int _count;       // 전체 받아둔 것 수
    private bool _armed;      // 타이머가 기다리는 중인가
    private bool _disposed;   // 닫혔는가
    private Timer? _timer;    // 창 타이머

    private sealed class Pending
    {
        public readonly List<EmailChanged> Items = [];
        /// <summary>
        /// Dedupe key per bucket; it lives only until the next flush, so a repeat after a flush is
        /// delivered again.
        /// </summary>
        public readonly HashSet<(EmailChangeKind, string)> Seen = [];
    }

    public EmailChangeHub(Action<EmailChangeBatch> publish) { _publish = publish; }

    public void Report(string account, EmailChangeKind kind, string id) =>
        ReportMany(account, [(kind, id)]);

    public void ReportMany(string account,
        IEnumerable<(EmailChangeKind Kind, string Id)> changes)
    {
        bool full = false;
        lock (_gate)
        {
            if (_disposed) return;
            if (!_pending.TryGetValue(account, out var bucket))
            {
                bucket = new Pending();
                _pending[account] = bucket;
                _order.Add(account);
            }
            foreach (var (kind, id) in changes)
            {
                // 아이디 없는 변경은 받지 않는다.
                if (id == null) continue;
                // 같은 window 안의 (종류,아이디) 되풀이는 한 번으로.
                if (!bucket.Seen.Add((kind, id))) continue;
                bucket.Items.Add(new EmailChanged(account, kind, id));
                _count++;
            }
            // The cap counts all accounts together, e.g. 300 changes on one account and 200 on
            // another flush at once.
            if (_count >= MaxPending) { full = true; }
            else if (_count > 0 && !_armed)
            {
                _armed = true;
                // 타이머는 첫 기다림 때 만든다.
                _timer ??= CreateTimer();
                // The timer is one-shot and armed only on the first change after a flush, so the
                // window runs from that first change and later reports never push it back.
                _timer.Change(Window, Timeout.InfiniteTimeSpan);
            }
        }
        // 밖에서 — 전달 받는 쪽이 여기로 되돌아올 수 있어 쥔 자물쇠 안에서 부르지 않는다.
        if (full) Flush();
    }

    // 창 타이머 — 만들 때 ExecutionContext 흐름을 끊어 부른 쪽 문맥을 붙들지 않는다.
    private Timer CreateTimer()
    {
        if (ExecutionContext.IsFlowSuppressed())
            return new Timer(s => ((EmailChangeHub)s!).Flush(), this, Timeout.Infinite, Timeout.Infinite);
        // Without suppression, a new timer would capture the caller's ExecutionContext and keep it
        // alive and flowing into every later flush callback.
        using var _ = ExecutionContext.SuppressFlow();
        return new Timer(s => ((EmailChangeHub)s!).Flush(), this, Timeout.Infinite, Timeout.Infinite);
    }

    // 한 창이 지나면 — 받아둔 묶음을 계정별로 한 건씩 쏘고 비운다.
    public void Flush()
    {
        // 전달 차례 자물쇠로 묶음이 들어온 차례대로 나가게 하고, 전달 자체는 _gate 밖에서 부른다.
        lock (_publishGate)
        {
            List<EmailChangeBatch> toPublish;
            int total;
            lock (_gate)
            {
                _armed = false;
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                // A timer tick that fires after a size-triggered flush, or after Dispose, ends
                // here with nothing to send.
                if (_count == 0) return;      // 이미 비워졌으면 전달하지 않는다
                toPublish = new(_order.Count);
                foreach (var account in _order)
                    if (_pending[account].Items.Count > 0)
                        toPublish.Add(new(account, _pending[account].Items));
                total = _count;
                _pending.Clear();
                _order.Clear();
                _count = 0;
            }
            // The pending changes are already cleared at this point, so changes dropped during
            // logout are gone for good.
            if (AppErrorSender.IsLoggingOut)
            {
                Serilog.Log.Information("[ChangeHub] 로그아웃 중 — 묶음 버림 accounts={Accounts} changes={Changes}",
                    toPublish.Count, total);
                return;   // 로그아웃 중에는 묶음을 버린다
            }
            // 받는 쪽 예외가 타이머 스레드로 번지지 않게 묶음마다 잡아 남긴다.
            foreach (var batch in toPublish)
            {
                try { _publish(batch); }
                catch (Exception ex)
                {
                    Serilog.Log.Warning("[ChangeHub] 묶음 전달 중 받는 쪽 예외 changes={Changes} cause={Cause}",
                        batch.Changes.Count, ex.GetType().Name);
                }
            }
        }
    }

    public void Dispose()
    {
        // 닫힌 뒤엔 타이머를 풀고 남은 것을 비운다. 이후 들어오는 변경은 받지 않는다.
        lock (_gate)
        {
            _disposed = true;
            // After the timer is disposed, a callback already running can still call Flush, which
            // returns early because the count is zero.
            _timer?.Dispose();
            _timer = null;
            _pending.Clear();
            _order.Clear();
            _count = 0;
        }
    }
}
