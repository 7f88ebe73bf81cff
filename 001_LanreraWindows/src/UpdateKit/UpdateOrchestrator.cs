/*
 * Turns update events arriving on the event bus into three observable values (Phase, Message and
 * CanInstallNow) that a UI can bind to. Start records the trigger, asks the manager to check in
 * the background and arms a 20-second watchdog. Each subscribed handler then moves Phase, cancels
 * the watchdog once the check has answered, and usually schedules a timed Reset back to Idle.
 * Failures from menu or retry triggers schedule a retry through UpdateCheckGate with growing
 * delays, while other failures just reset. The trigger, source, version and start time are shared
 * fields that Log reads to build one sorted key=value trace line per event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Lanrera.Windows.Core;

namespace Lanrera.Windows.UpdateKit;

/// <summary>
/// Coordinates update events produced by the Velopack manager into consumer-friendly UI state.
/// </summary>
public sealed partial class UpdateOrchestrator : ObservableObject
{
    /// <summary>
    /// Holds the most recently constructed instance, because the constructor assigns it; it is null
    /// until one is built.
    /// </summary>
    public static UpdateOrchestrator? Shared { get; private set; }

	public enum UpdatePhase { Idle, Checking, Downloading, ReadyToInstall, Installing, Succeeded, Failed }

	[ObservableProperty] private UpdatePhase _phase;
	[ObservableProperty]
	private string _message = "Waiting";
	[ObservableProperty] private bool _canInstallNow;

	private readonly VelopackUpdateManager _manager;
	private readonly EventBus _bus;
	private readonly ILogger _log;
	/// <summary>
	/// Each timer fires once and is disposed and nulled through CancelTimer before being replaced,
	/// so at most one of each kind is pending.
	/// </summary>
	private Timer? _resetTimer;
	private Timer? _retryTimer;
	private Timer? _watchdogTimer;
	private UpdateTrigger? _activeTrigger;
	private string? _activeSource;
	private string? _lastVersion;
	private DateTimeOffset? _startedAt;
	/// <summary>
	/// Points into RetryBackoff for the next automatic retry. Start keeps it for Retry triggers so
	/// the delays grow across a chain of retries, and a found update or a benign termination sets
	/// it back to 0.
	/// </summary>
	private int _retryIndex;

	/// <summary>
	/// Retry delays in order. Example: a menu check fails and index 0 gives 60 s; the Retry it
	/// schedules fails and index 1 gives 5 min; then 15 min; a fourth failure finds index 3 ≥
	/// Length and only resets.
	/// </summary>
	private static readonly TimeSpan[] RetryBackoff =
	{
		TimeSpan.FromSeconds(60),
		TimeSpan.FromMinutes(5),
		TimeSpan.FromMinutes(15)
	};

	public UpdateOrchestrator(VelopackUpdateManager manager, EventBus bus, ILoggerFactory loggerFactory)
	{
		_manager = manager;
		_bus = bus;
		_log = loggerFactory.CreateLogger("UpdateKit");
		Shared = this;
		BindEvents();
	}

	public void Start(UpdateTrigger trigger)
	{
		// Clears timers left from a previous run, so a pending reset, retry or watchdog cannot
		// overwrite the state this run sets up.
		CancelTimer(ref _resetTimer);
		CancelTimer(ref _retryTimer);
		CancelTimer(ref _watchdogTimer);

		// Only a retry continues the backoff sequence; any other trigger starts it over at the
		// first delay.
		if (trigger != UpdateTrigger.Retry)
                        _retryIndex = 0;

		_activeTrigger = trigger;
		_activeSource = trigger.Description;
		Message = CheckingMessage(trigger);
		Phase = UpdatePhase.Checking;
		// Log uses this start time for duration_ms, and Reset uses it to decide whether to log the
		// gate's end.
		_startedAt = DateTimeOffset.UtcNow;

		Log("update.gate.started");

		Trace($"orchestrator.start: trigger={trigger}, isInteractive={IsInteractive(trigger)}");
		Trace("orchestrator.start: calling checkInBackground");
		_manager.CheckInBackground(trigger);

		// The watchdog fires once after 20 s and publishes a timeout abort, which HandleAborted
		// treats as a benign termination back to Idle.
		_watchdogTimer = new Timer(_ =>
		{
			if (Phase != UpdatePhase.Checking) return;
			// Only abort if the check is still running
			Trace("orchestrator.timeout → abort");
			_bus.Publish(new UpdateAborted("timeout", null, null));
		}, null, TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
	}

	private void BindEvents()
	{
		_bus.On<UpdateFound>().Subscribe(HandleFound);
		_bus.On<UpdateNotFound>().Subscribe(HandleNotFound);
		_bus.On<UpdateDownloadFailed>().Subscribe(HandleDownloadFailed);
		_bus.On<UpdateDownloadCompleted>().Subscribe(HandleDownloadCompleted);
		_bus.On<UpdateExtracting>().Subscribe(HandleExtracting);
		_bus.On<UpdateAborted>().Subscribe(HandleAborted);
		_bus.On<UpdateGateSkipped>().Subscribe(HandleSkipped);
		_bus.On<UpdateWillInstall>().Subscribe(HandleWillInstall);
		_bus.On<UpdateReadyToInstall>().Subscribe(HandleReadyToInstall);
		_bus.On<UpdateInstallSucceeded>().Subscribe(HandleInstallSucceeded);
	}

	private void HandleFound(UpdateFound evt)
	{
		CancelTimer(ref _watchdogTimer);
		_retryIndex = 0;
		_lastVersion = evt.Version;
		// This is read before Phase is set to Downloading below, so it shows whether an earlier
		// UpdateFound already started a download or a later stage.
		var wasDownloading = Phase is UpdatePhase.Downloading or UpdatePhase.Installing or UpdatePhase.ReadyToInstall;

		Message = string.IsNullOrEmpty(_lastVersion)
			? "Preparing update download"
			: $"Preparing download for version. {_lastVersion}";
		Phase = UpdatePhase.Downloading;
		Log("update.found", ("version", _lastVersion));

		// If a download is already in progress, skip calling ShowUpdateDialog again to avoid conflicts.
		if (wasDownloading)
		{
			Trace("handleFound: download already in progress → skip duplicate");
			return;
		}

		Trace("handleFound: starting download+prepare");
		_manager.ShowUpdateDialog();
	}

	private void HandleNotFound(UpdateNotFound evt) => HandleNotFoundInternal(evt.Reason, normalizedFrom: null);

	private void HandleNotFoundInternal(string? incomingReason, string? normalizedFrom)
	{
		CancelTimer(ref _watchdogTimer);
		_lastVersion = null;
		Phase = UpdatePhase.Succeeded;
		Message = "You’re using the latest version";
		ScheduleReset(TimeSpan.FromSeconds(2.5));
		// The incoming reason is logged as given only when it came straight from UpdateNotFound
		// and is non-empty; an empty reason, or one rerouted from an abort, is logged as noUpdate.
		var logged = normalizedFrom is not null || string.IsNullOrEmpty(incomingReason) ? "noUpdate" : incomingReason;
		if (normalizedFrom is null)
		{
			Log("update.notFound", ("reason", logged));
		}
		else
		{
			Log("update.notFound", ("reason", logged), ("normalizedFrom", normalizedFrom));
		}
		_activeTrigger = null;
	}

	private void HandleDownloadFailed(UpdateDownloadFailed evt)
	{
		CancelTimer(ref _watchdogTimer);
		// Captured before _activeTrigger is cleared below, because ScheduleRetryIfPossible needs
		// it to decide whether to retry.
		var trigger = _activeTrigger;
		// The message falls back from the event's reason, to the exception message, to a fixed
		// text.
		var message = string.IsNullOrEmpty(evt.Reason) ? evt.Error?.Message ?? "Failed to download the update." : evt.Reason;
		var ver = evt.Version ?? _lastVersion;
		if (!string.IsNullOrEmpty(ver)) _lastVersion = ver;
		Message = message;
		Phase = UpdatePhase.Failed;
		AppStatus.Sensors.UpdateSensor.Failed("downloadFailed", ver, null, null);
		Log("update.download.failed", ("reason", message), ("version", ver));
		_activeTrigger = null;
		ScheduleRetryIfPossible(trigger);
	}

	private void HandleDownloadCompleted(UpdateDownloadCompleted evt)
	{
		if (!string.IsNullOrEmpty(evt.Version)) _lastVersion = evt.Version;
		Message = "Download complete. Preparing installation…";
		Log("update.download.completed", ("version", _lastVersion));
	}

	private void HandleExtracting(UpdateExtracting evt)
	{
		if (!string.IsNullOrEmpty(evt.Version)) _lastVersion = evt.Version;
		Phase = UpdatePhase.Installing;
		Message = "Extracting update…";
		Log("update.extracting", ("version", _lastVersion));
	}

	private void HandleAborted(UpdateAborted evt)
	{
		CancelTimer(ref _watchdogTimer);
		var trigger = _activeTrigger;
		var reason = string.IsNullOrEmpty(evt.Reason) ? evt.Error?.Message ?? "The update was interrupted." : evt.Reason!;
		var ver = evt.Version ?? _lastVersion;
		if (!string.IsNullOrEmpty(ver)) _lastVersion = ver;

		// A session already in progress or the watchdog timeout is not a failure: state goes to
		// Idle with no retry and no failure report.
		if (reason == "sessionInProgress" || reason == "timeout")
		{
			HandleBenignTermination(reason);
			return;
		}

		// An abort that only reports "no update" is treated as an up-to-date result.
		if (IsNoUpdateReason(reason))
		{
			// Passing normalizedFrom makes HandleNotFoundInternal log noUpdate and record that the
			// result came from an abort.
			HandleNotFoundInternal(reason, normalizedFrom: "aborted"); 
			return;
		}

		Message = reason;
		Phase = UpdatePhase.Failed;
		AppStatus.Sensors.UpdateSensor.Failed("aborted", ver, null, null);
		Log("update.aborted", ("reason", reason), ("version", ver));
		_activeTrigger = null;
		ScheduleRetryIfPossible(trigger);
	}

	private void HandleSkipped(UpdateGateSkipped evt)
	{
		// Only the sessionInProgress skip reason changes state; other skip reasons leave it
		// untouched.
		if (evt.Reason != "sessionInProgress")
            return;

		if (_activeTrigger is null && Phase != UpdatePhase.Checking)
            return; // Ignore skips from a finished operation.

		CancelTimer(ref _watchdogTimer);
		HandleBenignTermination(evt.Reason);
	}

	private void HandleWillInstall(UpdateWillInstall evt)
	{
		CancelTimer(ref _watchdogTimer);
		if (!string.IsNullOrEmpty(evt.Version)) _lastVersion = evt.Version;
		// Installation has started, so TriggerInstallNow is disabled until a later ready event
		// enables it again.
		CanInstallNow = false;
		
		Message = "Preparing installation";
		Phase = UpdatePhase.Installing;
		Log("update.willInstall", ("version", _lastVersion));
	}

	private void HandleReadyToInstall(UpdateReadyToInstall evt)
	{
		CancelTimer(ref _watchdogTimer);
		if (!string.IsNullOrEmpty(evt.Version)) _lastVersion = evt.Version;
		CanInstallNow = evt.CanInstallNow;

		Message = string.IsNullOrEmpty(_lastVersion)
			? "Update ready to install"
			: $"Version {_lastVersion} ready to install";
		Phase = UpdatePhase.ReadyToInstall;
		Log("update.readyToInstall", ("version", _lastVersion), ("canInstallNow", evt.CanInstallNow));
	}

	public void TriggerInstallNow()
	{
		// Does nothing unless the last ready event allowed installing now.
		if (!CanInstallNow) return;
		Log("update.installNow.triggered", ("version", _lastVersion));
		_manager.InstallNow();
	}

	private void HandleInstallSucceeded(UpdateInstallSucceeded evt)
	{
		CancelTimer(ref _watchdogTimer);
		var ver = evt.Version ?? _lastVersion;
		if (!string.IsNullOrEmpty(ver))
		{
			Message = $"Update installed: {ver}";
			_lastVersion = ver;
		}
		else
		{
			Message = "Update installed";
		}
		Phase = UpdatePhase.Succeeded;
		Log("update.install.succeeded", ("version", ver));
		_activeTrigger = null;
		ScheduleReset(TimeSpan.FromSeconds(2.5));
	}

	private void ScheduleRetryIfPossible(UpdateTrigger? trigger)
	{
		// Only menu and retry triggers retry automatically. A failure with no trigger, or from a
		// background trigger, is shown for 3 s and then reset.
		if (trigger is null || !IsInteractive(trigger.Value))
		{
			ScheduleReset(TimeSpan.FromSeconds(3));
			return;
		}
		if (_retryIndex >= RetryBackoff.Length)
		{
			ScheduleReset(TimeSpan.FromSeconds(3));
			return;
		}

		var delay = RetryBackoff[_retryIndex];
		_retryIndex++;
		Message += $"Auto retry after \n{(int)delay.TotalSeconds} seconds.";
		CancelTimer(ref _retryTimer);
		// The retry goes through UpdateCheckGate rather than calling Start directly; if no gate
		// exists, the timer does nothing.
		_retryTimer = new Timer(_ => UpdateCheckGate.Shared?.Enqueue(UpdateTrigger.Retry), null, delay, Timeout.InfiniteTimeSpan);
		// The failure stays on screen for at most 5 s. Example: a 60 s delay gives Min(60, 5) = 5
		// s before Reset returns to Idle, while the retry timer keeps running.
		ScheduleReset(TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds, 5)));
		// The source extra here replaces the base source pair that Log builds.
		Log("update.retry.scheduled", ("reason", "automatic"), ("delayMs", (int)delay.TotalMilliseconds), ("source", trigger.Value.Description));
	}

	private void ScheduleReset(TimeSpan delay)
	{
		CancelTimer(ref _resetTimer);
		// Replaces any pending reset, so the newest schedule wins.
		_resetTimer = new Timer(_ => Reset(), null, delay, Timeout.InfiniteTimeSpan);
	}

	private void HandleBenignTermination(string reason)
	{
		CancelTimer(ref _resetTimer);
		CancelTimer(ref _retryTimer);
		CancelTimer(ref _watchdogTimer);

		// Unlike Reset, this cancels the retry timer and restarts the backoff, so a timeout or a
		// busy session ends any retry chain.
		_retryIndex = 0;
		Message = "Waiting...";
		Phase = UpdatePhase.Idle;
		Log("update.skipped", ("reason", reason), ("userFacing", false));

		_activeTrigger = null;
		_activeSource = null;
		_lastVersion = null;
		_startedAt = null;
	}
	
	private void Reset()
	{
		CancelTimer(ref _watchdogTimer);
		// Logs the end only when a run was started, so a reset without a prior Start writes no end
		// line.
		if (_startedAt.HasValue)
			Log("update.gate.ended", ("reason", "reset"));
		_activeTrigger = null;
		_activeSource = null;
		_lastVersion = null;
		Message = "Waiting...";
		Phase = UpdatePhase.Idle;
		_startedAt = null;
	}

	private static string CheckingMessage(UpdateTrigger trigger)
		=> trigger.Type == UpdateTrigger.Kind.Retry
			? "Retrying update…"
			: "Checking for updates…";

	private static bool IsInteractive(UpdateTrigger trigger)
		=> trigger.Type is UpdateTrigger.Kind.Menu or UpdateTrigger.Kind.Retry;

	private static bool IsNoUpdateReason(string? reason)
		=> reason is "You’re up to date!" or "You're up to date!" or "noUpdate";

	private void Log(string evt, params (string Key, object? Value)[] extra)
	{
		var basePairs = new Dictionary<string, object?>
		{
			["phase"] = PhaseDescription,
			["source"] = _activeSource ?? _activeTrigger?.Description ?? "unknown",
			["duration_ms"] = (int)(DateTimeOffset.UtcNow - (_startedAt ?? DateTimeOffset.UtcNow)).TotalMilliseconds
		};
		if (!string.IsNullOrEmpty(_lastVersion)) basePairs["version"] = _lastVersion;
		// Extras with null values are dropped, and an extra whose key already exists replaces the
		// base pair.
		foreach (var (k, v) in extra) if (v is not null) basePairs[k] = v;

		// Sorting in ordinal order keeps the pair order stable from line to line; for example,
		// duration_ms sorts before phase and source.
		var joined = string.Join(" ", basePairs
			.Select(kv => $"{kv.Key}={kv.Value}")
			.OrderBy(s => s, StringComparer.Ordinal));
		Trace($"orchestrator.{evt} {joined}");
	}

	private string PhaseDescription => Phase switch
	{
		UpdatePhase.Idle => "idle",
		UpdatePhase.Checking => "checking",
		UpdatePhase.Downloading => "downloading",
		UpdatePhase.ReadyToInstall => "readyToInstall",
		UpdatePhase.Installing => "installing",
		UpdatePhase.Succeeded => "succeeded",
		UpdatePhase.Failed => "failed",
		_ => "unknown"
	};

	private void Trace(string message) => _log.LogDebug("[UpdateKit] {Message}", message);

	private static void CancelTimer(ref Timer? timer)
	{
		// Disposing stops the timer from firing again, and nulling the field lets the ?. guards
		// treat it as already cancelled.
		timer?.Dispose();
		timer = null;
	}
}
