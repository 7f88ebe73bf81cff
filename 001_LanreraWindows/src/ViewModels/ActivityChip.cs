using System.ComponentModel;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// The single aggregate activity indicator's whole state as plain data. The
/// view builds this from live activity instances; <see cref="ActivityChip.Decide"/>
/// is the pure precedence rule.
/// </summary>
public sealed record ActivitySnapshot(
    int SendingCount,
    bool CalendarBusy,
    bool DraftBusy,
    bool OrgSyncBusy,
    SendIndicatorKind SendKind = SendIndicatorKind.Idle,
    int SendCount = 0)
{
    /// <summary>
    /// IsBusy reflects only the live axes; SendKind and SendCount do not count, so a Sent or Failed
    /// beat alone reads as not busy.
    /// </summary>
    public bool IsBusy => SendingCount > 0 || CalendarBusy || DraftBusy || OrgSyncBusy;
}

/// <summary>One chip state's render instructions, decided by data alone.</summary>
public sealed record ActivityChipDisplay(
    ActivityChipKind Kind, string Text, string Symbol, string TintKey, bool Pulsing)
{
    /// <summary>The hidden display — nothing in flight.</summary>
    public static readonly ActivityChipDisplay None =
        new(ActivityChipKind.Nothing, string.Empty, string.Empty, string.Empty, false);
}

/// <summary>
/// The left activity indicator's precedence policy: sending → calendar saving →
/// draft saving → sync. One global concurrent count decides everything — no
/// last-write-wins slot.
/// </summary>
public static class ActivityChip
{
    /// <summary>The chip tint keys — the accent-colored trio.</summary>
    public const string AccentTintKey = "LanreraAccentColorBrush";

    /// <summary>House green — the Sent flag beat.</summary>
    public const string GreenTintKey = "LanreraSystemGreenBrush";

    /// <summary>House orange — the failed flag.</summary>
    public const string OrangeTintKey = "LanreraSystemOrangeBrush";

    /// <summary>
    /// The outbox's send display (sending, sent, failed) comes first, with its
    /// own count. Otherwise the live precedence applies: sending, then
    /// calendar, then draft, then sync, fixed.
    /// </summary>
    public static ActivityChipDisplay Decide(
        ActivitySnapshot s, Func<string, object[], string> l)
    {
        // The outbox's own display overrides the live count, so a Sent or Failed beat stays
        // visible even while calendar, draft or sync work is running. Math.Max(1, …) keeps the
        // text from reading zero when the outbox reports Sending or Failed with a count of 0; a
        // count of 3 still shows 3.
        return s.SendKind switch
        {
            SendIndicatorKind.Sending => new ActivityChipDisplay(
                ActivityChipKind.Sending,
                l("outbox.sendingCount", new object[] { Math.Max(1, s.SendCount) }),
                "paperplane.fill", AccentTintKey, Pulsing: true),
            SendIndicatorKind.Sent => new ActivityChipDisplay(
                ActivityChipKind.Sent,
                l("outbox.sent", Array.Empty<object>()),
                "checkmark.circle.fill", GreenTintKey, Pulsing: false),
            SendIndicatorKind.Failed => new ActivityChipDisplay(
                ActivityChipKind.Failed,
                l("outbox.failedCount", new object[] { Math.Max(1, s.SendCount) }),
                "exclamationmark.triangle.fill", OrangeTintKey, Pulsing: false),
            _ => s.SendingCount > 0
                ? new ActivityChipDisplay(ActivityChipKind.Sending,
                    l("outbox.sendingCount", new object[] { s.SendingCount }),
                    "paperplane.fill", AccentTintKey, Pulsing: true)
                : s.CalendarBusy
                    ? new ActivityChipDisplay(ActivityChipKind.CalendarSaving,
                        Trim(l("cal.savingEvent", Array.Empty<object>())),
                        "calendar.badge.plus", AccentTintKey, Pulsing: true)
                    : s.DraftBusy
                        ? new ActivityChipDisplay(ActivityChipKind.DraftSaving,
                            Trim(l("compose.savingDraft", Array.Empty<object>())),
                            "tray", AccentTintKey, Pulsing: true)
                        : s.OrgSyncBusy
                            ? new ActivityChipDisplay(ActivityChipKind.OrgSyncing,
                                Trim(l("network.syncing", Array.Empty<object>())),
                                "network", AccentTintKey, Pulsing: true)
                            : ActivityChipDisplay.None,
        };
    }

    /// <summary>
    /// Localized strings may carry a trailing ellipsis; the activity line
    /// does not take it.
    /// </summary>
    private static string Trim(string text) =>
        string.IsNullOrEmpty(text) ? string.Empty : text.TrimEnd(' ', '.', '…');
}

/// <summary>
/// The app-wide activity source. The services are resolved from the container
/// (AppServices); instances that cannot be resolved read idle.
/// </summary>
public static class ActivityAxes
{
    /// <summary>
    /// Only reference types can be requested because the result is cast with as, which returns null
    /// on a type mismatch.
    /// </summary>
    private static T? Resolve<T>() where T : class
    {
        // Any resolution failure, or a missing provider, yields null, and every caller treats null
        // as idle rather than throwing during a property read.
        try { return AppServices.Provider?.GetService(typeof(T)) as T; }
        catch { return null; }
    }

    /// <summary>The current cross-axis activity, read fresh.</summary>
    public static ActivitySnapshot Current
    {
        get
        {
            // The outbox is resolved once so the in-flight count, display kind and display count
            // all come from the same instance within one snapshot.
            var outbox = Resolve<OutboxManager>();
            return new ActivitySnapshot(
                outbox?.InFlightCount ?? 0,
                Resolve<GoogleCalendarBridge>()?.HasInFlight ?? false,
                Resolve<DraftComposer>()?.HasInFlight ?? false,
                Resolve<ConfirmedOrgConvergeService>()?.HasInFlight ?? false,
                outbox is null ? SendIndicatorKind.Idle : ToIndicator(outbox.DisplayKind),
                outbox?.DisplayCount ?? 0);
        }
    }

    /// <summary>
    /// Any outbox kind other than Sending, Sent or Failed maps to Idle, which lets Decide fall
    /// through to the live precedence.
    /// </summary>
    private static SendIndicatorKind ToIndicator(OutboxDisplayKind kind) => kind switch
    {
        OutboxDisplayKind.Sending => SendIndicatorKind.Sending,
        OutboxDisplayKind.Sent => SendIndicatorKind.Sent,
        OutboxDisplayKind.Failed => SendIndicatorKind.Failed,
        _ => SendIndicatorKind.Idle,
    };

    /// <summary>
    /// Raises <paramref name="onChanged"/> whenever any axis source raises
    /// PropertyChanged. Dispose unsubscribes.
    /// </summary>
    public static IDisposable Watch(Action onChanged)
    {
        // A single delegate instance is shared so that the later -= matches the earlier += on each
        // source.
        PropertyChangedEventHandler relay = (_, _) => onChanged();
        // The sources are captured at subscription time; the same array is walked on dispose, so
        // unsubscribing removes the relay from exactly the instances it was added to, even if the
        // container would now resolve others.
        var sources = new System.ComponentModel.INotifyPropertyChanged?[]
        {
            Resolve<OutboxManager>(),
            Resolve<GoogleCalendarBridge>(),
            Resolve<DraftComposer>(),
            Resolve<ConfirmedOrgConvergeService>(),
        };
        // Null entries are sources that could not be resolved; they are skipped and never raise a
        // change.
        foreach (var source in sources)
            if (source is not null) source.PropertyChanged += relay;
        return new Unsubscriber(() =>
        {
            foreach (var source in sources)
                if (source is not null) source.PropertyChanged -= relay;
        });
    }

    private sealed class Unsubscriber(Action off) : IDisposable
    {
        private Action? _off = off;
        public void Dispose()
        {
            // Clearing the action makes Dispose idempotent: a second call does nothing instead of
            // unsubscribing twice.
            _off?.Invoke();
            _off = null;
        }
    }
}
