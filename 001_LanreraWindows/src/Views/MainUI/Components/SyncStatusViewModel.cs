/*
 * Turns event-bus notifications about connectivity and sync progress into a single badge state
 * that the UI binds to through derived visibility flags and a localized label. Two subscriptions,
 * both observed on the UI-thread scheduler, share the _online flag: connection events set it, and
 * sync events check it so that while offline every sync update leaves the badge at None. Create is
 * the guarded factory for when the bus may be unavailable, and Dispose detaches both
 * subscriptions.
 */
using System;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.Components;

/// <summary>
/// Drives the sync status badge.
///
/// Subscribes to <see cref="EventBus.On{T}"/> for two signals:
///   • <see cref="SyncStatusUpdated"/>        → header / body sync progress
///   • <see cref="WebSocketConnectionChanged"/> → cloud connectivity
///
/// State machine:
///   SyncStatusUpdated(HeaderSyncing | BodyDownloading) → <see cref="BadgeState.Syncing"/>       (spinner)
///   SyncStatusUpdated(Idle | Completed)                → <see cref="BadgeState.IdleUpToDate"/>  (check)
///   SyncStatusUpdated(Error) / WebSocketConnectionChanged(Connected=false)
///                                                       → <see cref="BadgeState.None"/>          (tray)
/// </summary>
public sealed partial class SyncStatusViewModel : ObservableObject, IDisposable
{
    public enum BadgeState { Syncing, Receiving, IdleNew, IdleUpToDate, None }

    /// <summary>
    /// Each assignment to State raises change notifications for every derived property listed, so
    /// the spinner, check, tray and label bindings are re-read together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSpinner), nameof(ShowCheck), nameof(ShowTray), nameof(HasLabel), nameof(BadgeLabel))]
    private BadgeState _state = BadgeState.IdleUpToDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeLabel))]
    private int _newCount;

    private readonly IDisposable _connSub;
    private readonly IDisposable _syncSub;
    /// <summary>
    /// Starts true so sync events that arrive before any connection event still update the badge.
    /// </summary>
    private bool _online = true;

    public bool ShowSpinner => State is BadgeState.Syncing or BadgeState.Receiving;
    public bool ShowCheck => State is BadgeState.IdleNew or BadgeState.IdleUpToDate;
    public bool ShowTray => State == BadgeState.None;
    public bool HasLabel => State != BadgeState.None;

    /// <summary>
    /// None yields an empty string, which matches HasLabel being false.
    /// </summary>
    public string BadgeLabel => State switch
    {
        BadgeState.Syncing => InsightLocalizer.L("mainUI.sync.syncing"),
        BadgeState.Receiving => InsightLocalizer.L("mainUI.sync.receiving"),
        BadgeState.IdleNew => InsightLocalizer.L("mainUI.sync.newMailCount", NewCount),
        BadgeState.IdleUpToDate => InsightLocalizer.L("mainUI.sync.upToDate"),
        _ => string.Empty,
    };

    /// <summary>
    /// Returns null instead of throwing when the provider is absent, the bus isn't registered, or
    /// resolution throws, so callers must handle a missing view model.
    /// </summary>
    public static SyncStatusViewModel? Create()
    {
        try
        {
            var bus = AppServices.Provider?.GetService(typeof(EventBus)) as EventBus;
            return bus is null ? null : new SyncStatusViewModel(bus);
        }
        catch
        {
            return null;
        }
    }

    public SyncStatusViewModel(EventBus bus)
    {
        _connSub = bus.On<WebSocketConnectionChanged>()
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(e =>
            {
                _online = e.Connected;
                if (!_online) { State = BadgeState.None; return; }
                // Reconnecting only lifts the badge out of None and keeps any other current state;
                // for example, disconnect sets None and a later reconnect sets IdleUpToDate.
                if (State == BadgeState.None) State = BadgeState.IdleUpToDate;
            });

        _syncSub = bus.On<SyncStatusUpdated>()
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(e =>
            {
                if (!_online) { State = BadgeState.None; return; }

                // Any phase not listed falls back to IdleUpToDate.
                State = e.Phase switch
                {
                    SyncPhase.HeaderSyncing or SyncPhase.BodyDownloading => BadgeState.Syncing,
                    SyncPhase.Idle or SyncPhase.Completed => BadgeState.IdleUpToDate,
                    SyncPhase.Error => BadgeState.None,
                    _ => BadgeState.IdleUpToDate,
                };
            });
    }

    public void Dispose()
    {
        _connSub.Dispose();
        _syncSub.Dispose();
    }
}
