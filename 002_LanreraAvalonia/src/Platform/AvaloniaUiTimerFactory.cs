/*
 * Builds UI timers backed by Avalonia's DispatcherTimer, so every tick callback runs on the UI
 * thread, and a new timer does not fire until Start is called.
 */
using System;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>Avalonia <see cref="DispatcherTimer"/> 로 만든 UI 타이머 — Tick 은 UI 스레드에서 온다.</summary>
public sealed class AvaloniaUiTimerFactory : IUiTimerFactory
{
    public IUiTimer Create(TimeSpan interval, Action tick) => new AvaloniaTimer(interval, tick);

    private sealed class AvaloniaTimer : IUiTimer
    {
        private readonly DispatcherTimer _t;

        public AvaloniaTimer(TimeSpan interval, Action tick)
        {
            _t = new DispatcherTimer { Interval = interval };
            _t.Tick += (_, _) => tick();
        }

        public TimeSpan Interval
        {
            get => _t.Interval;
            set => _t.Interval = value;
        }

        public void Start() => _t.Start();

        public void Stop() => _t.Stop();

        /// <summary>
        /// Disposing stops ticking just as Stop does; the interval and the tick handler stay
        /// attached to the timer.
        /// </summary>
        public void Dispose() => _t.Stop();
    }
}
