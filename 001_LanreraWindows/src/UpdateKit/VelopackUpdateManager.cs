/*
 * Wraps a Velopack UpdateManager to check for, download and apply updates, and reports each
 * outcome as an event on the EventBus. Configure builds the manager from the policy's feed and
 * channel, then arms the resident triggers: a three-hour timer, a debounced network-recovery
 * listener and gate-logging subscriptions. The timer, network, menu and launch paths all enqueue
 * into the shared UpdateCheckGate. CheckNow and CheckInBackground use a lock-guarded running flag
 * so only one check runs at a time. A found update is kept until ShowUpdateDialog downloads it,
 * and InstallNow then applies it and requests shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.UpdateKit;

public sealed class VelopackUpdateManager : IDisposable
{
    /// <summary>
    /// Used when the policy gives no override or gives one that TryNormalizeFeedUrl rejects.
    /// </summary>
    private const string DefaultFeedUrl = "https://updates.example/lanrera/win/releases/";
    private readonly UpdatePolicy _policy;
    private readonly EventBus _bus;
    private IDisposable? _gateStartedSub;
    private IDisposable? _gateEndedSub;
    private readonly ILogger _log;
    private readonly ILoggerFactory _loggerFactory;
    private UpdateManager? _manager;
    private bool _isConfigured;
    private UpdateInfo? _pendingUpdate;
    private UpdateInfo? _foundUpdate;
    /// <summary>
    /// Set under _stateLock by CheckNow and CheckInBackground. It is cleared on every exit from
    /// CheckForUpdatesAsync and when a download fails.
    /// </summary>
    private bool _sparkleRunning;
    /// <summary>
    /// Makes EmitTerminalEvent publish at most one terminal event per run, until a new run resets
    /// it.
    /// </summary>
    private bool _emittedTerminalEvent;
    private bool _suppressThisSession;
    private bool _hasScheduledOnLaunchCheck;
    private Timer? _periodicTimer;
    private bool _netSubscribed;
    /// <summary>
    /// Generation counter for network rechecks. Each schedule or stop increments it, so only the
    /// most recent pending delay can still fire.
    /// </summary>
    private int _netRecheckToken;
    private bool _residentTriggersStarted;
    /// <summary>
    /// Static cache, so the locator is consulted at most once per process and the answer is shared
    /// by all instances.
    /// </summary>
    private static bool? _isInstalledApp;

    private static readonly TimeSpan PeriodicCheckInterval = TimeSpan.FromHours(3);
    private const int NetworkRecheckDebounceMs = 5_000;

    public Func<bool> IsNetworkOnline { get; set; } = () => true;
    public Func<bool> IsSessionReady { get; set; } = () => true;
    public Func<bool> IsAppActive { get; set; } = () => true;

    private readonly object _stateLock = new();
    /// <summary>
    /// Per topic, keeps the last traced message and how many identical copies have been swallowed
    /// since then.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (string Last, int Repeats)> _lastTraceByTopic = new(StringComparer.Ordinal);
    private readonly object _traceLock = new();

    public VelopackUpdateManager(UpdatePolicy policy, EventBus bus, ILoggerFactory loggerFactory)
    {
        _policy = policy;
        _bus = bus;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger("UpdateKit");
    }

    public UpdatePolicy Policy => _policy;
    public bool IsReadyForChecks => _isConfigured;
    public bool CanInstallNow => _pendingUpdate != null;

    internal static bool IsInstalledApp
    {
        get
        {
            // A false produced by the catch below is cached too, so a failing locator is not
            // retried.
            if (_isInstalledApp is { } cached) return cached;
            bool installed;
            try
            {
                installed = VelopackLocator.CreateDefaultForPlatform().CurrentlyInstalledVersion != null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[UpdateKit] 설치 여부 판정 실패 — 미설치로 간주 [#2393]");
                installed = false;
            }
            _isInstalledApp = installed;
            return installed;
        }
    }

    public void Configure()
    {
        if (_isConfigured) return;

        _sparkleRunning = false;
        _emittedTerminalEvent = false;

        string feed = ResolveFeedUrl();
        try
        {
            IUpdateSource source = UpdateFeedSignature.CreateSource(feed);
            var options = new UpdateOptions
            {
                ExplicitChannel = _policy.AllowedChannels.Contains("default") || _policy.AllowedChannels.Count == 0
                    ? null : _policy.AllowedChannels.First()
            };
            _manager = new UpdateManager(source, options);
            _isConfigured = true;
            Trace($"configure: feed={feed}, installed={_manager.IsInstalled}");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[UpdateKit] configure: failed to init UpdateManager");
            // On failure _isConfigured stays false, so no triggers start and a later Configure
            // call tries again.
            UpdateSensor.Failed("configureStart", null, ex, new Dictionary<string, string>
            {
                ["domain"] = ex.GetType().Name,
                ["code"] = ex.HResult.ToString(CultureInfo.InvariantCulture),
            });
        }

        if (_isConfigured)
            StartResidentTriggers();
    }

    private string ResolveFeedUrl()
    {
        string? feed = _policy.FeedUrlOverride;
        if (string.IsNullOrWhiteSpace(feed)) return DefaultFeedUrl;

        if (TryNormalizeFeedUrl(feed, out string normalized)) return normalized;

        _log.LogWarning("[UpdateKit] configure: FeedUrlOverride('{Override}') 가 유효한 피드 URL 이 아닙니다 (절대 http(s) / 원격은 https 필수). 무시하고 기본 피드를 사용합니다.", feed);
        return DefaultFeedUrl;
    }

    private static bool TryNormalizeFeedUrl(string feed, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(feed)) return false;
        if (!Uri.TryCreate(feed.Trim(), UriKind.Absolute, out Uri? uri)) return false;

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback) return false;

        string candidate = uri.AbsoluteUri;
        if (uri.Query.Length == 0 && uri.Fragment.Length == 0 && !candidate.EndsWith("/", StringComparison.Ordinal))
            candidate += "/";

        normalized = candidate;
        return true;
    }

    public void ScheduleOnLaunchCheck()
    {
        // The flag is per instance and is never cleared, so a reopened window does not queue a
        // second launch check.
        if (_hasScheduledOnLaunchCheck)
        {
            Trace("scheduleOnLaunchCheck: already scheduled, skip (window reopen)");
            return;
        }
        _hasScheduledOnLaunchCheck = true;
        Trace("scheduleOnLaunchCheck: enqueue onLaunch");
        UpdateCheckGate.Shared?.Enqueue(UpdateTrigger.OnLaunch);
    }

    public void StartResidentTriggers()
    {
        // The check-and-set under the lock makes concurrent or repeated calls start the triggers
        // only once.
        lock (_stateLock)
        {
            if (_residentTriggersStarted) return;
            _residentTriggersStarted = true;
        }

        // Each of the three setups has its own try, so one failing does not prevent the others.
        try
        {
            TimerCallback callback = _ => EnqueueTrigger(UpdateTrigger.Timer, "periodic timer");
            // Suppressing flow stops the timer from capturing the caller's ExecutionContext, and
            // its AsyncLocal values, for the timer's lifetime. SuppressFlow throws if flow is
            // already suppressed, hence the check.
            if (ExecutionContext.IsFlowSuppressed())
                _periodicTimer = new Timer(callback, null, PeriodicCheckInterval, PeriodicCheckInterval);
            else
                using (ExecutionContext.SuppressFlow())
                    _periodicTimer = new Timer(callback, null, PeriodicCheckInterval, PeriodicCheckInterval);
            Trace($"residentTriggers: periodic timer armed ({PeriodicCheckInterval.TotalHours:F0}h) [#2414]");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[UpdateKit] 주기 재확인 타이머 무장 실패 — 상주 중 재확인이 멈춘다 [#2414]");
        }

        try
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _netSubscribed = true;
            Trace("residentTriggers: NetworkAvailabilityChanged subscribed [#2414]");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[UpdateKit] 네트워크 복구 구독 실패 — 오프라인으로 켠 세션은 재확인이 없다 [#2414]");
        }

        try
        {
            _gateStartedSub = _bus.On<UpdateGateStarted>().Subscribe(_ => UpdateSensor.GateStarted());
            _gateEndedSub = _bus.On<UpdateGateEnded>()
                .Subscribe(e => UpdateSensor.GateEnded(string.IsNullOrEmpty(e.Event) ? "-" : e.Event));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[UpdateKit] 게이트 기록 구독 실패 — 업데이트 확인은 그대로");
        }
    }

    public void StopResidentTriggers()
    {
        lock (_stateLock)
        {
            if (!_residentTriggersStarted) return;
            _residentTriggersStarted = false;
        }

        // Invalidates any network recheck still waiting out its delay.
        Interlocked.Increment(ref _netRecheckToken);

        if (_netSubscribed)
        {
            _netSubscribed = false;
            try { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; }
            catch (Exception ex) { _log.LogDebug(ex, "[UpdateKit] 네트워크 구독 해제 실패(무시) [#2414]"); }
        }

        // The timer is disposed before the field is cleared, so a later StartResidentTriggers arms
        // a fresh one.
        try { _periodicTimer?.Dispose(); }
        catch (Exception ex) { _log.LogDebug(ex, "[UpdateKit] 주기 타이머 해제 실패(무시) [#2414]"); }
        _periodicTimer = null;

        _gateStartedSub?.Dispose();
        _gateStartedSub = null;
        _gateEndedSub?.Dispose();
        _gateEndedSub = null;

        Trace("residentTriggers: stopped [#2414]");
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) ScheduleNetworkRecheck();
    }

    /// <summary>
    /// Debounces bursts of availability changes. If the network comes back at t=0s and again at
    /// t=2s, the first task wakes at 5s, sees a newer token and quits, and only the second
    /// enqueues, at 7s.
    /// </summary>
    private void ScheduleNetworkRecheck()
    {
        int token = Interlocked.Increment(ref _netRecheckToken);
        _ = Task.Run(async () =>
        {
            await Task.Delay(NetworkRecheckDebounceMs).ConfigureAwait(false);
            if (Volatile.Read(ref _netRecheckToken) != token) return;
            // Also drops the recheck if the triggers were stopped during the delay.
            lock (_stateLock) { if (!_residentTriggersStarted) return; }
            EnqueueTrigger(UpdateTrigger.Network, "network recovered");
        });
    }

    public void CheckForUpdatesFromMenu()
    {
        EnqueueTrigger(UpdateTrigger.Menu, "user requested");
    }

    /// <summary>
    /// Failures, and a gate that does not exist yet, are traced or logged rather than thrown,
    /// because timer and network callbacks call this.
    /// </summary>
    private void EnqueueTrigger(UpdateTrigger trigger, string reason)
    {
        try
        {
            var gate = UpdateCheckGate.Shared;
            if (gate is null)
            {
                Trace($"trigger dropped: gate not ready (trigger={trigger}, reason={reason}) [#2414]");
                return;
            }
            Trace($"trigger fired: {trigger} ({reason}) [#2414]");
            gate.Enqueue(trigger);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[UpdateKit] 재확인 트리거 발화 실패 (trigger={Trigger}, reason={Reason}) [#2414]",
                trigger.Description, reason);
        }
    }

    public void Dispose() => StopResidentTriggers();

    public void SuppressPromptsForThisSession()
    {
        _suppressThisSession = true;
    }

    public void ShowUpdateDialog()
    {
        // Both checks are needed: _isConfigured is only set after _manager is assigned, and
        // CheckForUpdatesAsync can run before Configure.
        if (!_isConfigured || _manager is null)
        {
            Trace("showUpdateDialog: not configured");
            return;
        }

        Trace("showUpdateDialog: starting interactive download+apply");
        // Resets the terminal flag but leaves the running flag alone, so a dialog download can
        // overlap a check.
        lock (_stateLock) { _emittedTerminalEvent = false; }
        // Prefers the update from the last check. If both are null, DownloadAndPrepareAsync runs
        // its own check first.
        _ = DownloadAndPrepareAsync(_foundUpdate ?? _pendingUpdate, interactive: true);
    }

    public void CheckNow(UpdateTrigger trigger)
    {
        if (!_isConfigured || _manager is null)
        {
            Trace("checkNow: not configured");
            return;
        }

        // Check-and-set under the lock, so a second concurrent request sees the running flag and
        // returns without starting a check.
        lock (_stateLock)
        {
            if (_sparkleRunning)
            {
                Trace($"checkNow: skip (running) → trigger={trigger}");
                return;
            }
            _emittedTerminalEvent = false;
            _sparkleRunning = true;
        }

        Trace($"checkNow: starting foreground check (trigger={trigger})");
        _ = CheckForUpdatesAsync(background: false);
    }

    public void CheckInBackground(UpdateTrigger trigger)
    {
        if (!_isConfigured || _manager is null)
        {
            Trace("checkInBackground: not configured");
            return;
        }

        lock (_stateLock)
        {
            if (_sparkleRunning)
            {
                Trace($"checkInBackground: skip (running) → trigger={trigger}");
                return;
            }
            _emittedTerminalEvent = false;
            _sparkleRunning = true;
        }

        Trace($"checkInBackground: starting background check (trigger={trigger})");
        _ = CheckForUpdatesAsync(background: true);
    }

    public static bool IsUpdateInstallRequested { get; private set; }

    /// <summary>
    /// Returns null when installing may proceed, otherwise a reason. With a window, the strict
    /// guard's CancelClose answer gives "user_canceled". Without a window, any in-flight count
    /// above zero, such as 2, gives "in_flight_no_window". An exception from either delegate gives
    /// "guard_failed".
    /// </summary>
    internal static string? InstallBlockedByOutbox(
        bool hasWindow, Func<OutboxQuitDecision> evaluate, Func<int> inFlightCount)
    {
        try
        {
            return hasWindow
                ? (evaluate() == OutboxQuitDecision.CancelClose ? "user_canceled" : null)
                : (inFlightCount() > 0 ? "in_flight_no_window" : null);
        }
        catch (Exception)
        {
            return "guard_failed";
        }
    }

    public void InstallNow()
    {
        if (_manager is null || _pendingUpdate is null)
        {
            Trace("installNow called but no pending install");
            return;
        }

        string? blockReason = InstallBlockedByOutbox(
            AppWindow.HasWindow,
            () => OutboxQuitGuard.EvaluateStrict(null!),
            OutboxQuitGuard.InFlightCountStrict);
        if (blockReason != null)
        {
            _log.LogWarning("[UpdateKit] installNow 보류 — 전송 중 메일 가드 reason={Reason}", blockReason);
            Trace($"installNow: blocked by outbox guard reason={blockReason}");
            return;
        }

        Trace("installNow → WaitExitThenApplyUpdates + Shutdown (C′ #2413)");
        // Cleared before applying, so a repeated call finds nothing to install. A failed apply
        // leaves it null, so another download is needed before a retry.
        var captured = _pendingUpdate;
        _pendingUpdate = null;
        try
        {
            _manager.WaitExitThenApplyUpdates(captured.TargetFullRelease, false, true);
            // Set only after the apply call returned without throwing, and reset in the catch
            // below.
            IsUpdateInstallRequested = true;
            // A false return means there is no UI to close, so the apply step simply waits for the
            // process to exit.
            if (!UiThread.RequestShutdown())
                Trace("installNow: 화면 없음 — Update.exe 는 프로세스 종료를 대기");
        }
        catch (Exception ex)
        {
            IsUpdateInstallRequested = false;
            _log.LogError(ex, "[UpdateKit] installNow: apply failed");
            EmitTerminalEvent(new UpdateAborted(ex.Message ?? "install failed", captured.TargetFullRelease.Version.ToString(), ex));
        }
    }

    /// <summary>
    /// Calls CheckForUpdatesAsync directly, without setting the running flag or resetting the
    /// terminal flag that CheckNow and CheckInBackground manage.
    /// </summary>
    public async Task CheckOnStartupAsync()
    {
        if (_policy.SuppressForSession) return;
        if (!_isConfigured)
            Configure();
        await CheckForUpdatesAsync(background: true);
    }

    private async Task CheckForUpdatesAsync(bool background)
    {
        var manager = _manager;
        if (manager is null) return;

        // A non-installed run, such as a dev build, has no release to compare with: it clears the
        // running flag and reports no update, which ends the gate's run and answers a menu check.
        if (!manager.IsInstalled)
        {
            lock (_stateLock) { _sparkleRunning = false; }
            Trace("check: not an installed app — no update");
            EmitTerminalEvent(new UpdateNotFound("notInstalled"));
            return;
        }

        try
        {
            UpdateInfo? info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                Trace("event.notFound: already latest version");
                lock (_stateLock) { _sparkleRunning = false; }
                _pendingUpdate = null;
                EmitTerminalEvent(new UpdateNotFound("noUpdate"));
                return;
            }

            string version = info.TargetFullRelease.Version.ToString();
            Trace("event.found: version=" + version);
            // The running flag is cleared before UpdateFound is published, so a new check can
            // start while subscribers react.
            lock (_stateLock) { _sparkleRunning = false; }

            _foundUpdate = info;
            // With prompts suppressed the found update is still kept, so the update dialog can
            // download it later.
            if (_suppressThisSession)
            {
                Trace("event.found: suppressed for this session");
                return;
            }
            // Published directly rather than through EmitTerminalEvent, so it does not consume the
            // run's single terminal event.
            _bus.Publish(new UpdateFound(version));
        }
        catch (Exception ex)
        {
            lock (_stateLock) { _sparkleRunning = false; }
            Trace("check: aborted error=" + ex.Message);
            // The version comes from the pending update and is null when none has been downloaded.
            EmitTerminalEvent(new UpdateAborted(ex.Message, _pendingUpdate?.TargetFullRelease.Version.ToString(), ex));
        }
    }

    /// <summary>
    /// Checks first when given no update, then downloads. On success it stores the update as
    /// pending and publishes the completion, extracted and ready-to-install events in that order.
    /// Every failure ends as one terminal event.
    /// </summary>
    private async Task DownloadAndPrepareAsync(UpdateInfo? info, bool interactive)
    {
        var manager = _manager;
        if (manager is null) return;

        if (info is null)
        {
            try
            {
                info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                EmitTerminalEvent(new UpdateAborted(ex.Message, null, ex));
                return;
            }
            if (info is null)
            {
                EmitTerminalEvent(new UpdateNotFound("noUpdate"));
                return;
            }
        }

        string version = info.TargetFullRelease.Version.ToString();
        try
        {
            _bus.Publish(new UpdateExtracting(version));
            await manager.DownloadUpdatesAsync(info).ConfigureAwait(false);

            // Stored before the events are published, so CanInstallNow is already true when
            // subscribers handle UpdateReadyToInstall.
            _pendingUpdate = info;
            _bus.Publish(new UpdateDownloadCompleted(version));
            _bus.Publish(new UpdateExtracted(version));
            _bus.Publish(new UpdateReadyToInstall(version, true));
        }
        catch (Exception ex)
        {
            lock (_stateLock) { _sparkleRunning = false; }
            _log.LogError(ex, "[UpdateKit] download failed");
            EmitTerminalEvent(new UpdateDownloadFailed(ex.Message, version, ex));
        }
    }

    /// <summary>
    /// Only the first terminal event of a run is published; later failures are traced and dropped
    /// until CheckNow, CheckInBackground or ShowUpdateDialog resets the flag.
    /// </summary>
    private void EmitTerminalEvent(UpdateEvent evt)
    {
        lock (_stateLock)
        {
            if (_emittedTerminalEvent)
            {
                Trace("emitTerminalEvent: already emitted → skip " + evt.GetType().Name);
                return;
            }
            _emittedTerminalEvent = true;
        }
        Trace("emitTerminalEvent: " + evt.GetType().Name);
        _bus.Publish(evt);
    }

    /// <summary>
    /// Collapses consecutive identical messages per topic, where the topic is the text before the
    /// first colon, or the whole message when there is none. For example, "checkNow: A", "checkNow:
    /// A", "checkNow: A", "checkNow: B" logs A once, then B noted as coming after 2 more repeats.
    /// </summary>
    private void Trace(string message)
    {
        try
        {
            int colon = message.IndexOf(':');
            string topic = colon > 0 ? message.Substring(0, colon) : message;
            int repeats;
            lock (_traceLock)
            {
                if (_lastTraceByTopic.TryGetValue(topic, out var prev) &&
                    string.Equals(prev.Last, message, StringComparison.Ordinal))
                {
                    _lastTraceByTopic[topic] = (message, prev.Repeats + 1);
                    return;
                }
                // For a topic seen for the first time, prev is the default tuple, so repeats is 0.
                repeats = prev.Repeats;
                _lastTraceByTopic[topic] = (message, 0);
            }

            if (repeats > 0)
                _log.LogDebug("[UpdateKit] {Message} (직전 상태 {Repeats}회 더 반복 뒤 바뀜)", message, repeats);
            else
                _log.LogDebug("[UpdateKit] {Message}", message);
        }
        catch { /* best effort */ }
    }
}
