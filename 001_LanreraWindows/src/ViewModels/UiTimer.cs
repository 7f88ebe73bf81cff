namespace Lanrera.Windows.ViewModels;

/// <summary>
/// UI-thread timers for the core. The shell hands in its factory with <see cref="Use"/>; until
/// then a thread-pool timer posts each tick to <see cref="UiThread"/>.
/// </summary>
public static class UiTimer
{
    private static IUiTimerFactory? _factory;

    public static void Use(IUiTimerFactory factory) => _factory = factory;

    /// <summary>A started timer that ticks every <paramref name="interval"/>.</summary>
    public static IUiTimer Every(TimeSpan interval, Action tick)
    {
        var timer = Create(interval, tick);
        timer.Start();
        return timer;
    }

    /// <summary>Runs <paramref name="action"/> once after <paramref name="delay"/>.</summary>
    public static IUiTimer After(TimeSpan delay, Action action)
    {
        IUiTimer? timer = null;
        timer = Create(delay, () =>
        {
            timer!.Stop();
            action();
        });
        timer.Start();
        return timer;
    }

    private static IUiTimer Create(TimeSpan interval, Action tick) =>
        _factory?.Create(interval, tick) ?? new PooledTimer(interval, tick);

    private sealed class PooledTimer : IUiTimer
    {
        private readonly System.Threading.Timer _timer;
        private TimeSpan _interval;
        private bool _running;

        public PooledTimer(TimeSpan interval, Action tick)
        {
            _interval = interval;
            _timer = new System.Threading.Timer(_ => UiThread.RunOrPost(() => { if (_running) tick(); }));
        }

        public TimeSpan Interval
        {
            get => _interval;
            set
            {
                _interval = value;
                if (_running) _timer.Change(value, value);
            }
        }

        public void Start()
        {
            _running = true;
            _timer.Change(_interval, _interval);
        }

        public void Stop()
        {
            _running = false;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            Stop();
            _timer.Dispose();
        }
    }
}
