/*
 * Serializes update checks so that only one runs at a time. Triggers arrive from any thread, and
 * Active triggers are dropped shortly after launch. Triggers are also dropped while a run is
 * active or when they duplicate one already queued or running. The rest wait in a list whose front
 * is taken next. Before starting, each trigger must pass configuration, debounce,
 * minimum-interval, session and network checks; a failing trigger is published as skipped and put
 * back at the front after a delay. A run ends only when an outcome UpdateEvent arrives on the bus,
 * which frees the gate for the next trigger; one lock guards all of this state.
 */
using Microsoft.Extensions.Logging;
using Lanrera.Windows.Core;
namespace Lanrera.Windows.UpdateKit;
public sealed class UpdateCheckGate
{
    /// <summary>
    /// Points at the most recently constructed gate; null until one is built.
    /// </summary>
    public static UpdateCheckGate? Shared { get; private set; }
    private readonly VelopackUpdateManager _manager;
    private readonly EventBus _bus;
    private readonly ILogger _log;
    private readonly object _lock = new();
    /// <summary>
    /// Index 0 is the next trigger to run; OnLaunch and rescheduled triggers are inserted there.
    /// </summary>
    private readonly System.Collections.Generic.List<UpdateTrigger> _pending = new();
    private bool _running;
    private UpdateTrigger? _activeTrigger;
    /// <summary>
    /// Null until the first run ends, and while null the debounce and minimum-interval checks are
    /// skipped.
    /// </summary>
    private DateTimeOffset? _lastEndedAt;
    /// <summary>
    /// Captured at construction, so the launch window is measured from when the gate was built.
    /// </summary>
    private readonly DateTimeOffset _appLaunchedAt = DateTimeOffset.UtcNow;

    private static readonly TimeSpan DebounceWindow = TimeSpan.FromSeconds(0.75);
    private static readonly TimeSpan ActiveIgnoreWindowAfterLaunch = TimeSpan.FromSeconds(5);

    public UpdateCheckGate(VelopackUpdateManager manager, EventBus bus, ILoggerFactory loggerFactory)
    {
        _manager = manager;
        _bus = bus;
        _log = loggerFactory.CreateLogger("UpdateKit");
        Shared = this;

        _bus.On<UpdateEvent>().Subscribe(HandleCompletion);
    }

    public void Enqueue(UpdateTrigger trigger)
    {
        // Returns at once and does all work on the thread pool, so callers never wait on the lock;
        // two quick calls may be processed in either order.
        _ = Task.Run(() => EnqueueCore(trigger));
    }

    private void EnqueueCore(UpdateTrigger trigger)
    {
        if (trigger == UpdateTrigger.Active)
        {
            var sinceLaunch = DateTimeOffset.UtcNow - _appLaunchedAt;
            // Example: an Active trigger 3.2s after construction is skipped, while one at 5s or
            // later goes on.
            if (sinceLaunch < ActiveIgnoreWindowAfterLaunch)
            {
                Trace($"update.gate.skipped reason=activeIgnoredAtLaunch source={trigger} elapsed={sinceLaunch.TotalSeconds:F1}s");
                _bus.Publish(new UpdateGateSkipped(trigger.Description, "activeIgnoredAtLaunch"));
                return;
            }
        }

        lock (_lock)
        {
            var isUserTriggered = trigger == UpdateTrigger.OnLaunch || trigger == UpdateTrigger.Menu;
            // OnLaunch and Menu may queue behind a running check; any other trigger is dropped
            // instead of waiting.
            if (_running && !isUserTriggered)
            {
                Trace($"update.gate.skipped reason=running source={trigger}");
                _bus.Publish(new UpdateGateSkipped(trigger.Description, "running"));
                return;
            }
            // The duplicate test covers both the queue and the run in progress.
            if (!trigger.AllowsDuplicates && (_pending.Contains(trigger) || _activeTrigger == trigger))
            {
                Trace($"update.gate.skipped reason=duplicate source={trigger}");
                _bus.Publish(new UpdateGateSkipped(trigger.Description, "duplicate"));
                return;
            }

            if (trigger == UpdateTrigger.OnLaunch)
                _pending.Insert(0, trigger);
            else
                _pending.Add(trigger);

            Trace($"update.gate.enqueued source={trigger}");
            _bus.Publish(new UpdateGateEnqueued(trigger.Description));
        }

        ProcessQueue();
    }

    private void HandleCompletion(UpdateEvent evt)
    {
        // Only outcome events end a run. The gate's own Enqueued, Started and Ended events do not
        // end it. Skips it publishes carry other reasons, so they do not end a run either.
        if (evt is not (UpdateFound or UpdateNotFound or UpdateDownloadFailed or UpdateAborted or UpdateWillInstall)
            && evt is not UpdateGateSkipped { Reason: "sessionInProgress" })
            return;

        var eventName = evt.GetType().Name;
        lock (_lock)
        {
            // A second outcome event for the same run finds the flag cleared and changes nothing.
            if (!_running) return;
            _running = false;
            _lastEndedAt = DateTimeOffset.UtcNow;
            var src = _activeTrigger?.Description ?? "unknown";
            Trace($"update.gate.ended source={src} event={eventName}");
            _bus.Publish(new UpdateGateEnded(src, eventName));
            _activeTrigger = null;
        }

        ProcessQueue();
    }

    private void ProcessQueue()
    {
        UpdateTrigger next;
        lock (_lock)
        {
            // The trigger is removed under the lock, but readiness is judged outside it, which is
            // why Start checks again.
            if (_running) return;
            if (_pending.Count == 0) return;
            next = _pending[0];
            _pending.RemoveAt(0);
        }

        var readiness = EvaluateReadiness(next);
        switch (readiness.State)
        {
            case ReadinessState.Ready:
                Start(next);
                break;

            case ReadinessState.Reschedule:
                Trace($"update.gate.skipped reason={readiness.Reason} source={next}");
                _bus.Publish(new UpdateGateSkipped(next.Description, readiness.Reason));
                // Every delay EvaluateReadiness returns is positive, so the trigger comes back
                // only after Task.Delay.
                Schedule(next, readiness.Delay);
                // Moves on to the next queued trigger so one waiting trigger does not hold up the
                // others.
                ProcessQueue();
                break;

            case ReadinessState.Drop:
                Trace($"update.gate.skipped reason={readiness.Reason} source={next}");
                _bus.Publish(new UpdateGateSkipped(next.Description, readiness.Reason));
                ProcessQueue();
                break;
        }
    }

    private void Start(UpdateTrigger trigger)
    {
        lock (_lock)
        {
            // Another thread may have started a run after readiness passed; put the trigger back at
            // the front so it is taken up when that run ends.
            if (_running)
            {
                _pending.Insert(0, trigger);
                return;
            }
            _running = true;
            _activeTrigger = trigger;
        }
        Trace($"update.gate.started source={trigger}");
        _bus.Publish(new UpdateGateStarted(trigger.Description));
        UpdateOrchestrator.Shared?.Start(trigger);
    }

    private void Schedule(UpdateTrigger trigger, TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
        {
            lock (_lock) { _pending.Insert(0, trigger); }
            ProcessQueue();
            return;
        }
        // On return the trigger goes to the front, ahead of anything enqueued during the wait.
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            lock (_lock) { _pending.Insert(0, trigger); }
            ProcessQueue();
        });
    }

    private Readiness EvaluateReadiness(UpdateTrigger trigger)
    {
        var now = DateTimeOffset.UtcNow;

        if (!_manager.IsReadyForChecks)
            return Readiness.Resched(TimeSpan.FromSeconds(1), "notConfigured");

        if (_lastEndedAt is { } lastEnd)
        {
            var since = now - lastEnd;
            // Example: a run that ended 0.3s ago gives a reschedule in 0.45s.
            if (since < DebounceWindow)
                return Readiness.Resched(DebounceWindow - since, "debounce");

            if (trigger.RespectsMinInterval)
            {
                var minInterval = _manager.Policy.MinBackgroundInterval;
                // A negative policy value is treated as zero, which imposes no wait.
                if (minInterval < TimeSpan.Zero) minInterval = TimeSpan.Zero;
                // Example: a 60s minimum with 20s elapsed reschedules in 40s.
                if (since < minInterval)
                    return Readiness.Resched(minInterval - since, "minBackgroundInterval");
            }
        }

        if (trigger.RequiresSessionReady && !_manager.IsSessionReady())
            return Readiness.Resched(TimeSpan.FromSeconds(5), "sessionNotReady");

        if (trigger.RequiresNetwork && !_manager.IsNetworkOnline())
            return Readiness.Resched(TimeSpan.FromSeconds(5), "networkOffline");

        lock (_lock)
        {
            // A run may have begun since this trigger was dequeued, so the flag is read again
            // here.
            if (_running)
                return Readiness.Resched(TimeSpan.FromSeconds(0.5), "alreadyRunning");
        }

        return Readiness.Ready;
    }

    private readonly record struct Readiness(ReadinessState State, TimeSpan Delay, string Reason)
    {
        public static Readiness Ready => new(ReadinessState.Ready, TimeSpan.Zero, "");
        public static Readiness Resched(TimeSpan delay, string reason) => new(ReadinessState.Reschedule, delay, reason);
        public static Readiness DropWith(string reason) => new(ReadinessState.Drop, TimeSpan.Zero, reason);
    }

    private enum ReadinessState
    {
        Ready,
        Reschedule,
        Drop
    }

    private void Trace(string message) => _log.LogDebug("[UpdateKit] {Message}", message);
}
