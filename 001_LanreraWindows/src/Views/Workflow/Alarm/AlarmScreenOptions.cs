using Lanrera.Windows.Manager;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Workflow.Alarm;

/// <summary>One notification category row of the settings popover.</summary>
public sealed record NotificationRow(NotificationCategory Category, string Title, string Description, bool IsEnabled)
{
    public string Key => Category.StorageKey();

    public void SetEnabled(bool enabled) => NotificationPreferences.Shared.Set(Category, enabled);
}

/// <summary>One organisation of the new-mail filter; toggling it changes the stored selection.</summary>
public sealed record MailOrgRow(string Id, string Name, bool IsSelected)
{
    public void Toggle() => NotificationPreferences.Shared.SetMailAlarmOrg(Id, !IsSelected);
}

/// <summary>
/// The rows of the notification settings, read from <see cref="NotificationPreferences"/>, so every
/// screen shows the same state. The organisations come from the network canvas store of the linked accounts.
/// </summary>
public static class AlarmScreenOptions
{
    private static IReadOnlyList<(string Id, string Name)> _orgs = Array.Empty<(string, string)>();

    public static IReadOnlyList<NotificationRow> NotificationRows() =>
        Enum.GetValues<NotificationCategory>()
            .Select(c => new NotificationRow(c, c.Title(), c.Detail(), NotificationPreferences.Shared.IsEnabled(c)))
            .ToList();

    /// <summary>The organisation filter opens under the new-mail row while new-mail alarms are on.</summary>
    public static bool IsNewMailFilterOpen(string key) =>
        key == NotificationCategory.NewMail.StorageKey() && NotificationPreferences.Shared.IsEnabled(NotificationCategory.NewMail);

    public static IReadOnlyList<MailOrgRow> MailOrgRows() =>
        _orgs.Select(o => new MailOrgRow(o.Id, o.Name, NotificationPreferences.Shared.IsMailAlarmOrgSelected(o.Id))).ToList();

    /// <summary>Calls <paramref name="onChanged"/> on every preference change and once the organisations are loaded.</summary>
    public static IDisposable WatchNotifications(Action onChanged)
    {
        EventHandler handler = (_, _) => onChanged();
        NotificationPreferences.Shared.Changed += handler;
        _ = LoadOrganizationsAsync(onChanged);
        return new Unsubscriber(() => NotificationPreferences.Shared.Changed -= handler);
    }

    private static async Task LoadOrganizationsAsync(Action onLoaded)
    {
        try
        {
            var store = AppServices.Get<NetworkCanvasStore>();
            var users = AppServices.Get<UserManager>();
            if (store == null || users == null) return;
            var orgs = new List<(string, string)>();
            foreach (var account in users.FetchLinkedEmails())
                foreach (var org in await store.ListOrganizationsAsync(account).ConfigureAwait(false))
                    orgs.Add((org.Id.ToString(), org.Name));
            _orgs = orgs;
            onLoaded();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[Alarm] 조직 목록을 못 읽음 — {Error}", ex.GetType().Name);
        }
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
