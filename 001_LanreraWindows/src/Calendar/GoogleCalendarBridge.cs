/*
 * Connects the local event store, RemindStore, to Google Calendar and Microsoft Graph calendars
 * over one shared HttpClient. Each public method picks a provider for the account through
 * ProviderOf: the account directory comes first, then the email domain. RequestAsync builds each
 * request with a bearer token from ICalendarTokenProvider. SendAsync sends it, deserializes the
 * reply and throws CalendarApiException on a non-success status, while SendRawAsync returns only
 * the status code. Sync lists the remote events of each calendar, converts them to RemindItem, and
 * ApplyAsync merges them into the store by external event id. CalendarSyncTokenStore remembers
 * when each calendar was last synced. Remote work runs inside Track, whose counter drives
 * HasInFlight.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 원격 캘린더(Google Calendar API v3 · Microsoft Graph) 와 로컬 일정 저장소(<see cref="RemindStore"/>) 사이의 다리.
/// 캘린더 목록 읽기·만들기·지우기·이름/색 바꾸기, 일정 올리기·지우기, 기간 동기화를 맡는다.
/// 계정의 프로바이더는 계정 목록(<see cref="ICalendarAccountDirectory"/>)이 먼저, 없으면 주소 도메인으로 정한다.
/// </summary>
public sealed class GoogleCalendarBridge : INotifyPropertyChanged
{
    /// <summary>
    /// Base URLs for Google requests. EventUrl and the calendar methods append their paths to this
    /// one.
    /// </summary>
    private const string GoogleBase = "https://www.googleapis.com/calendar/v3";
    /// <summary>
    /// Base URL for Graph requests, used by CalendarPath and EventUrl.
    /// </summary>
    private const string GraphBase = "https://graph.microsoft.com/v1.0";

    /// <summary>
    /// A single static client shared by every instance. Each request times out after 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading), and null properties are left out
    /// when writing. Request bodies therefore omit absent fields such as a null colorId or
    /// location. Clone uses the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ICalendarTokenProvider _tokens;
    private readonly ICalendarAccountDirectory _accounts;
    private readonly RemindStore _store;
    private readonly CalendarSyncTokenStore _syncTokens;

    /// <summary>
    /// Number of open Track scopes, changed only with Interlocked. HasInFlight is true while it is
    /// above zero.
    /// </summary>
    private int _inFlight;

    public GoogleCalendarBridge(ICalendarTokenProvider tokens, ICalendarAccountDirectory accounts,
        RemindStore store, CalendarSyncTokenStore syncTokens)
    {
        _tokens = tokens;
        _accounts = accounts;
        _store = store;
        _syncTokens = syncTokens;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>원격 호출이 진행 중인가 — 활동 표시가 본다.</summary>
    public bool HasInFlight => Volatile.Read(ref _inFlight) > 0;

    // ── 캘린더 목록 ─────────────────────────────────────────────

    /// <summary>계정들의 원격 캘린더 목록. 한 계정의 실패는 로그만 남기고 다른 계정은 계속한다.</summary>
    public async Task<List<SidebarCalendarItem>> FetchCalendarsAsync(IEnumerable<string> accountEmails, CancellationToken ct = default)
    {
        var result = new List<SidebarCalendarItem>();
        using var _ = Track();
        foreach (var account in accountEmails.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var provider = ProviderOf(account);
            // Accounts whose provider cannot be determined are skipped without logging.
            if (provider == null) continue;
            try
            {
                // Errors from one account are caught below, so the other accounts still load.
                // Cancellation is not caught and ends the whole fetch.
                result.AddRange(provider == CalendarSyncProvider.Google
                    ? await FetchGoogleCalendarsAsync(account, ct).ConfigureAwait(false)
                    : await FetchOutlookCalendarsAsync(account, ct).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning("[CalendarBridge] 캘린더 목록 실패 account={Account} code={Code}", LogPrivacy.MaskEmails(account), Code(ex));
            }
        }
        return result;
    }

    private async Task<List<SidebarCalendarItem>> FetchGoogleCalendarsAsync(string account, CancellationToken ct)
    {
        var list = await SendAsync<GoogleCalendarListResponse>(account, CalendarSyncProvider.Google, HttpMethod.Get,
            GoogleBase + "/users/me/calendarList", null, ct).ConfigureAwait(false);
        // A null response yields an empty list. Calendars marked hidden in the user's list are
        // left out. The name falls back from summaryOverride to summary to the id.
        return (list?.Items ?? new())
            .Where(c => !string.IsNullOrEmpty(c.Id) && c.Hidden != true)
            .Select(c => new SidebarCalendarItem
            {
                Id = SidebarCalendarItem.VisibilityKey(account, c.Id),
                AccountEmail = account,
                CalendarId = c.Id,
                Name = c.SummaryOverride ?? c.Summary ?? c.Id,
                ColorHex = string.IsNullOrEmpty(c.BackgroundColor) ? "#855EF7" : c.BackgroundColor!,
                IsPrimary = c.Primary == true,
                AccessRole = c.AccessRole,
                Provider = CalendarProviderExtensions.GoogleRaw,
            })
            .ToList();
    }

    private async Task<List<SidebarCalendarItem>> FetchOutlookCalendarsAsync(string account, CancellationToken ct)
    {
        var list = await SendAsync<OutlookCalendarListResponse>(account, CalendarSyncProvider.Outlook, HttpMethod.Get,
            GraphBase + "/me/calendars", null, ct).ConfigureAwait(false);
        // Graph entries need only a non-empty id. CanEdit false maps to "reader", and true or
        // missing maps to "owner". No color is set for them.
        return (list?.Value ?? new())
            .Where(c => !string.IsNullOrEmpty(c.Id))
            .Select(c => new SidebarCalendarItem
            {
                Id = SidebarCalendarItem.VisibilityKey(account, c.Id),
                AccountEmail = account,
                CalendarId = c.Id,
                Name = c.Name ?? c.Id,
                IsPrimary = c.IsDefaultCalendar == true,
                AccessRole = c.CanEdit == false ? "reader" : "owner",
                Provider = CalendarProviderExtensions.OutlookRaw,
            })
            .ToList();
    }

    // ── 캘린더 만들기·지우기·바꾸기 ─────────────────────────────

    /// <summary>새 캘린더. 색은 Google 만 적용한다(colorApplied — 색을 안 줬거나 Outlook 이면 null). 실패면 (null, null).</summary>
    public async Task<(SidebarCalendarItem? Item, bool? ColorApplied)> CreateCalendarAsync(string accountEmail, string name, string? colorHex)
    {
        var provider = ProviderOf(accountEmail);
        // An unknown provider returns (null, null) before Track, so the busy indicator is not
        // touched.
        if (provider == null) return (null, null);
        using var _ = Track();
        try
        {
            if (provider == CalendarSyncProvider.Google)
            {
                // Calendar creation runs with CancellationToken.None and cannot be cancelled once
                // started.
                var created = await SendAsync<GoogleCalendarCreateResponse>(accountEmail, provider.Value, HttpMethod.Post,
                    GoogleBase + "/calendars", new { summary = name }, CancellationToken.None).ConfigureAwait(false);
                if (created == null || string.IsNullOrEmpty(created.Id)) return (null, null);
                // The color is applied by a separate PATCH after creation. If that PATCH fails,
                // colorApplied is false and the returned item shows the fallback color instead of
                // the requested one. Example: "#ff0000" with a rejected PATCH gives (item with the
                // fallback color, false).
                bool? colorApplied = string.IsNullOrEmpty(colorHex)
                    ? null : await UpdateCalendarColorAsync(accountEmail, created.Id, colorHex!).ConfigureAwait(false);
                return (new SidebarCalendarItem
                {
                    Id = SidebarCalendarItem.VisibilityKey(accountEmail, created.Id),
                    AccountEmail = accountEmail,
                    CalendarId = created.Id,
                    Name = created.Summary ?? name,
                    ColorHex = colorApplied == true ? colorHex! : "#855EF7",
                    AccessRole = "owner",
                    Provider = CalendarProviderExtensions.GoogleRaw,
                }, colorApplied);
            }

            // On the Graph path the color is never sent, so ColorApplied is always null here.
            var outlook = await SendAsync<OutlookCalendarItem>(accountEmail, provider.Value, HttpMethod.Post,
                GraphBase + "/me/calendars", new { name }, CancellationToken.None).ConfigureAwait(false);
            if (outlook == null || string.IsNullOrEmpty(outlook.Id)) return (null, null);
            return (new SidebarCalendarItem
            {
                Id = SidebarCalendarItem.VisibilityKey(accountEmail, outlook.Id),
                AccountEmail = accountEmail,
                CalendarId = outlook.Id,
                Name = outlook.Name ?? name,
                AccessRole = "owner",
                Provider = CalendarProviderExtensions.OutlookRaw,
            }, null);
        }
        catch (Exception ex)
        {
            Log.Warning("[CalendarBridge] 캘린더 만들기 실패 account={Account} code={Code}", LogPrivacy.MaskEmails(accountEmail), Code(ex));
            return (null, null);
        }
    }

    public async Task<bool> DeleteCalendarAsync(string accountEmail, string calendarId)
    {
        var provider = ProviderOf(accountEmail);
        if (provider == null) return false;
        var url = provider == CalendarSyncProvider.Google
            ? GoogleBase + "/calendars/" + Uri.EscapeDataString(calendarId)
            : GraphBase + "/me/calendars/" + Uri.EscapeDataString(calendarId);
        // True only when the server answers with a 2xx status. Exceptions and other statuses are
        // logged inside TrySendAsync and give false.
        return await TrySendAsync(accountEmail, provider.Value, HttpMethod.Delete, url, null, "캘린더 지우기").ConfigureAwait(false);
    }

    /// <summary>캘린더 색 — Google 만 된다(Graph 는 미리 정한 색 이름만 받는다).</summary>
    public async Task<bool> UpdateCalendarColorAsync(string accountEmail, string calendarId, string colorHex)
    {
        var provider = ProviderOf(accountEmail);
        // Any provider other than Google, including an unknown one, returns false without sending
        // a request.
        if (provider != CalendarSyncProvider.Google) return false;
        // colorRgbFormat=true lets the body carry hex colors. The foreground color is always
        // white.
        return await TrySendAsync(accountEmail, provider.Value, HttpMethod.Patch,
            GoogleBase + "/users/me/calendarList/" + Uri.EscapeDataString(calendarId) + "?colorRgbFormat=true",
            new { backgroundColor = colorHex, foregroundColor = "#ffffff" }, "캘린더 색 바꾸기").ConfigureAwait(false);
    }

    public async Task<bool> RenameCalendarAsync(string accountEmail, string calendarId, string newName)
    {
        var provider = ProviderOf(accountEmail);
        if (provider == null) return false;
        // The two services use different field names for the new name: summary for Google, name
        // for Graph.
        return provider == CalendarSyncProvider.Google
            ? await TrySendAsync(accountEmail, provider.Value, HttpMethod.Patch,
                GoogleBase + "/calendars/" + Uri.EscapeDataString(calendarId), new { summary = newName }, "캘린더 이름 바꾸기").ConfigureAwait(false)
            : await TrySendAsync(accountEmail, provider.Value, HttpMethod.Patch,
                GraphBase + "/me/calendars/" + Uri.EscapeDataString(calendarId), new { name = newName }, "캘린더 이름 바꾸기").ConfigureAwait(false);
    }

    // ── 일정 올리기·지우기 ─────────────────────────────────────

    /// <summary>
    /// 일정을 원격에 올린다 — 원격 id 가 있고 같은 캘린더면 고치고, 없으면 새로 만든다.
    /// 다른 캘린더(originalCalendarId)에서 옮겨 왔으면 옛 캘린더의 것을 지운 뒤 새로 만든다.
    /// 성공이면 원격 id·캘린더·프로바이더를 채운 항목, 실패면 null.
    /// </summary>
    public async Task<RemindItem?> PushAsync(RemindItem item, SidebarCalendarItem? preferredCalendar,
        string? originalCalendarId = null, string? originalAccountEmail = null, CancellationToken ct = default)
    {
        // The account comes from the preferred calendar, then the original account, then the
        // item's EmailId. The calendar id comes from the preferred calendar, then the item.
        var account = preferredCalendar?.AccountEmail ?? originalAccountEmail ?? item.EmailId;
        var calendarId = preferredCalendar?.CalendarId ?? item.CalendarId;
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(calendarId)) return null;
        // The preferred calendar's stored provider string wins. Otherwise the provider is derived
        // from the account.
        var provider = CalendarProviderExtensions.Parse(preferredCalendar?.Provider) ?? ProviderOf(account);
        if (provider == null) return null;

        using var _ = Track();
        try
        {
            var externalId = item.ExternalEventId;
            // Counts as moved only when the item already has a remote id, an original calendar id
            // was given, and that id differs from the target by an ordinal comparison. Example:
            // remote id "e1", original "work", target "home" means moved.
            var moved = !string.IsNullOrEmpty(externalId) && !string.IsNullOrEmpty(originalCalendarId)
                        && !string.Equals(originalCalendarId, calendarId, StringComparison.Ordinal);
            if (moved)
            {
                var oldAccount = originalAccountEmail ?? account;
                var oldProvider = ProviderOf(oldAccount) ?? provider.Value;
                // SendRawAsync returns a status and does not throw on HTTP errors. The old
                // calendar's answer is not checked, so creation in the new calendar goes ahead in
                // every case.
                await SendRawAsync(oldAccount, oldProvider, HttpMethod.Delete, EventUrl(oldProvider, originalCalendarId!, externalId), null, ct)
                    .ConfigureAwait(false);
                // With no remote id, the branches below POST a new event in the target calendar
                // instead of patching.
                externalId = null;
            }

            // Works on a JSON copy, so the caller's item stays unchanged, and on failure only null
            // comes back.
            var pushed = Clone(item);
            pushed.CalendarId = calendarId;
            pushed.Provider = provider.Value.RawValue();
            if (provider == CalendarSyncProvider.Google)
            {
                var body = ToGoogle(item);
                // POST when there is no remote id; otherwise PATCH the existing event with the
                // same body.
                var remote = string.IsNullOrEmpty(externalId)
                    ? await SendAsync<EventItem>(account, provider.Value, HttpMethod.Post, EventUrl(provider.Value, calendarId, null), body, ct).ConfigureAwait(false)
                    : await SendAsync<EventItem>(account, provider.Value, HttpMethod.Patch, EventUrl(provider.Value, calendarId, externalId), body, ct).ConfigureAwait(false);
                // A response without an id, including an empty body that deserializes to null,
                // counts as failure.
                if (remote?.Id == null) return null;
                pushed.ExternalEventId = remote.Id;
                pushed.Etag = remote.Etag;
                pushed.HtmlLink = remote.HtmlLink;
            }
            else
            {
                var body = ToOutlook(item);
                var remote = string.IsNullOrEmpty(externalId)
                    ? await SendAsync<OutlookEventItem>(account, provider.Value, HttpMethod.Post, EventUrl(provider.Value, calendarId, null), body, ct).ConfigureAwait(false)
                    : await SendAsync<OutlookEventItem>(account, provider.Value, HttpMethod.Patch, EventUrl(provider.Value, calendarId, externalId), body, ct).ConfigureAwait(false);
                if (remote?.Id == null) return null;
                pushed.ExternalEventId = remote.Id;
                pushed.Etag = remote.Etag;
                // Graph's webLink is stored in HtmlLink, so both providers fill the same field.
                pushed.HtmlLink = remote.WebLink;
            }
            Log.Information("[CalendarBridge] 일정 올림 id={Id} provider={Provider} moved={Moved}", item.Id, pushed.Provider, moved);
            return pushed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[CalendarBridge] 일정 올리기 실패 id={Id} code={Code}", item.Id, Code(ex));
            return null;
        }
    }

    /// <summary>원격 일정을 지운다. 원격 id 가 없거나 이미 없으면(404/410) 성공으로 본다.</summary>
    public async Task<bool> DeleteAsync(RemindItem item, SidebarCalendarItem? calendar, CancellationToken ct = default)
    {
        // An item that was never pushed has nothing to delete remotely, so this counts as success.
        if (string.IsNullOrEmpty(item.ExternalEventId)) return true;
        var account = calendar?.AccountEmail ?? item.EmailId;
        var calendarId = calendar?.CalendarId ?? item.CalendarId;
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(calendarId)) return false;
        // Unlike PushAsync, the item's own stored provider is tried first, then the account's.
        var provider = CalendarProviderExtensions.Parse(item.Provider) ?? ProviderOf(account);
        if (provider == null) return false;

        using var _ = Track();
        try
        {
            var status = await SendRawAsync(account, provider.Value, HttpMethod.Delete,
                EventUrl(provider.Value, calendarId, item.ExternalEventId), null, ct).ConfigureAwait(false);
            // Any 2xx status, 404 or 410 returns true, and every other status returns false.
            // Example: 410 returns true because the event is already gone.
            return status is >= 200 and < 300 or (int)HttpStatusCode.NotFound or (int)HttpStatusCode.Gone;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[CalendarBridge] 일정 지우기 실패 id={Id} code={Code}", item.Id, Code(ex));
            return false;
        }
    }

    // ── 기간 동기화 ─────────────────────────────────────────────

    /// <summary>
    /// 캘린더들의 [from, to] 일정을 로컬에 맞춘다. force 가 아니면 Google 은 지난 동기화 이후 바뀐 것만 받는다.
    /// 전체로 받았을 때는 원격에 없는 로컬 일정(원격 id 있는 것)을 지운다. 바뀐(넣음·고침·지움) 수를 돌려준다.
    /// </summary>
    public async Task<int> SyncEventsAsync(IReadOnlyList<SidebarCalendarItem> calendars, DateTime from, DateTime to,
        bool force = false,
        Action<string, CalendarSyncProgress.SyncStateKind, string?, int>? onCalendarState = null,
        CancellationToken ct = default)
    {
        var total = 0;
        using var _ = Track();
        foreach (var calendar in calendars)
        {
            // Cancellation is checked before each calendar. It also reaches the requests of the
            // calendar in progress through ct.
            ct.ThrowIfCancellationRequested();
            // A calendar whose provider cannot be determined is skipped without any progress
            // callback.
            var provider = CalendarProviderExtensions.Parse(calendar.Provider) ?? ProviderOf(calendar.AccountEmail);
            if (provider == null) continue;
            onCalendarState?.Invoke(calendar.Id, CalendarSyncProgress.SyncStateKind.Syncing, null, 0);
            try
            {
                var key = SidebarCalendarItem.VisibilityKey(calendar.AccountEmail, calendar.CalendarId);
                // A null `since`, from force or from no stored timestamp, means a full listing for
                // the range.
                var since = force ? null : _syncTokens.LastSyncTimestamp(key);
                // The start time is taken before listing, so changes made remotely during the
                // fetch fall after the stored timestamp and are fetched on the next run.
                var startedAt = DateTime.Now;
                var remote = provider == CalendarSyncProvider.Google
                    ? await ListGoogleAsync(calendar, from, to, since, ct).ConfigureAwait(false)
                    : await ListOutlookAsync(calendar, from, to, ct).ConfigureAwait(false);
                var changed = await ApplyAsync(calendar, remote, fullListing: since == null, from, to, ct).ConfigureAwait(false);
                // The timestamp is saved only after the changes are applied. If listing or
                // applying throws, the old timestamp stays and the next run fetches from it again.
                _syncTokens.SetLastSyncTimestamp(startedAt, key);
                total += changed;
                onCalendarState?.Invoke(calendar.Id, CalendarSyncProgress.SyncStateKind.Completed, null, changed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The failure is logged and reported to the callback with the same code, and the
                // next calendar is still synced.
                Log.Warning("[CalendarBridge] 동기화 실패 calendar={Calendar} code={Code}", LogPrivacy.MaskEmails(calendar.CalendarId), Code(ex));
                onCalendarState?.Invoke(calendar.Id, CalendarSyncProgress.SyncStateKind.Failed, Code(ex), 0);
            }
        }
        // The sum of changes across all calendars is passed to AdaptiveSyncPolicy.
        AdaptiveSyncPolicy.RecordChanges(total);
        return total;
    }

    /// <summary>원격 일정 목록을 로컬에 반영한다. 취소된 일정은 지우고, 나머지는 원격 id 로 로컬 행을 찾아 넣거나 고친다.</summary>
    private async Task<int> ApplyAsync(SidebarCalendarItem calendar, List<(RemindItem? Item, string ExternalId, bool Cancelled)> remote,
        bool fullListing, DateTime from, DateTime to, CancellationToken ct)
    {
        var account = calendar.AccountEmail;
        // Loads every local item of the account across all dates, then keeps only those in this
        // calendar that have a remote id. Items with a duplicate remote id are reduced to the
        // first one.
        var local = (await _store.FetchRangeAsync(account, DateTime.MinValue, DateTime.MaxValue, ct).ConfigureAwait(false))
            .Where(i => string.Equals(i.CalendarId, calendar.CalendarId, StringComparison.Ordinal) && !string.IsNullOrEmpty(i.ExternalEventId))
            .GroupBy(i => i.ExternalEventId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var changed = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (item, externalId, cancelled) in remote)
        {
            // Cancelled ids are also marked as seen, so the removal step below does not count them
            // a second time.
            seen.Add(externalId);
            local.TryGetValue(externalId, out var existing);
            // A cancelled or removed remote event deletes its local copy if there is one.
            // Otherwise nothing changes.
            if (cancelled || item == null)
            {
                if (existing == null) continue;
                await _store.DeleteAsync(account, existing.Id, ct).ConfigureAwait(false);
                changed++;
                continue;
            }
            if (existing != null)
            {
                // A matching non-null etag means the event is unchanged. It is skipped and not
                // counted.
                if (existing.Etag != null && existing.Etag == item.Etag) continue;
                // The existing local id and creation time are kept, so the saved item takes the
                // place of the stored one. Remote extended properties are merged with the local
                // ones through KeepLocal.
                item.Id = existing.Id;
                item.CreatedAt = existing.CreatedAt;
                item.ExtendedProperties = CalendarEmailLink.KeepLocal(item.ExtendedProperties, existing.ExtendedProperties);
            }
            await _store.SaveAsync(item, ct).ConfigureAwait(false);
            changed++;
        }

        if (fullListing)
        {
            // 전체 목록에 없는 기간 안의 로컬 일정은 원격에서 지워진 것이다.
            foreach (var gone in local.Values.Where(i => !seen.Contains(i.ExternalEventId!) && i.Date >= from.ToLocalTime() && i.Date <= to.ToLocalTime()))
            {
                await _store.DeleteAsync(account, gone.Id, ct).ConfigureAwait(false);
                changed++;
            }
        }
        return changed;
    }

    private async Task<List<(RemindItem?, string, bool)>> ListGoogleAsync(SidebarCalendarItem calendar, DateTime from, DateTime to, DateTime? since, CancellationToken ct)
    {
        var result = new List<(RemindItem?, string, bool)>();
        string? page = null;
        do
        {
            // Up to 250 events per page. showDeleted makes removed events come back with status
            // "cancelled", so ApplyAsync can delete them.
            var url = new StringBuilder(EventUrl(CalendarSyncProvider.Google, calendar.CalendarId, null))
                .Append("?maxResults=250&showDeleted=true")
                .Append("&timeMin=").Append(Uri.EscapeDataString(Rfc3339(from)))
                .Append("&timeMax=").Append(Uri.EscapeDataString(Rfc3339(to)));
            // With updatedMin, only events changed after the last sync are returned, which makes
            // this an incremental listing.
            if (since != null) url.Append("&updatedMin=").Append(Uri.EscapeDataString(Rfc3339(since.Value)));
            if (page != null) url.Append("&pageToken=").Append(Uri.EscapeDataString(page));
            var response = await SendAsync<EventListResponse>(calendar.AccountEmail, CalendarSyncProvider.Google, HttpMethod.Get, url.ToString(), null, ct)
                .ConfigureAwait(false);
            foreach (var ev in response?.Items ?? new())
            {
                if (string.IsNullOrEmpty(ev.Id)) continue;
                var cancelled = string.Equals(ev.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
                result.Add((cancelled ? null : FromGoogle(ev, calendar), ev.Id, cancelled));
            }
            // Pages are requested until a response has no next page token; a null response also
            // ends the loop.
            page = response?.NextPageToken;
        } while (page != null);
        return result;
    }

    private async Task<List<(RemindItem?, string, bool)>> ListOutlookAsync(SidebarCalendarItem calendar, DateTime from, DateTime to, CancellationToken ct)
    {
        var result = new List<(RemindItem?, string, bool)>();
        // calendarView expands the range with up to 200 events per page. Each nextLink is a
        // complete URL and is requested as is.
        string? url = CalendarPath(calendar.CalendarId) + "/calendarView?$top=200"
                      + "&startDateTime=" + Uri.EscapeDataString(Rfc3339(from))
                      + "&endDateTime=" + Uri.EscapeDataString(Rfc3339(to));
        while (url != null)
        {
            var response = await SendAsync<OutlookEventListResponse>(calendar.AccountEmail, CalendarSyncProvider.Outlook, HttpMethod.Get, url, null, ct)
                .ConfigureAwait(false);
            foreach (var ev in response?.Value ?? new())
            {
                if (string.IsNullOrEmpty(ev.Id)) continue;
                // Entries that carry a Removed value are treated as deletions, like Google's
                // cancelled status.
                var removed = ev.Removed != null;
                result.Add((removed ? null : FromOutlook(ev, calendar), ev.Id, removed));
            }
            url = response?.NextLink;
        }
        return result;
    }

    // ── 변환 ─────────────────────────────────────────────────

    private static RemindItem FromGoogle(EventItem ev, SidebarCalendarItem calendar)
    {
        // Google all-day events carry start.date instead of start.dateTime.
        var allDay = ev.Start?.Date != null;
        return new RemindItem
        {
            Id = Guid.NewGuid().ToString(),
            EmailId = calendar.AccountEmail,
            Provider = CalendarProviderExtensions.GoogleRaw,
            CalendarId = calendar.CalendarId,
            ExternalEventId = ev.Id,
            Title = ev.Summary,
            Note = ev.Description,
            Location = ev.Location,
            IsAllDay = allDay,
            Date = ParseGoogleDate(ev.Start) ?? DateTime.Now,
            EndDate = ParseGoogleDate(ev.End),
            TimeZoneIdentifier = ev.Start?.TimeZone,
            ColorId = ev.ColorId,
            Status = ev.Status,
            HtmlLink = ev.HtmlLink,
            HangoutLink = ev.HangoutLink,
            Recurrence = ev.Recurrence,
            RecurringEventId = ev.RecurringEventId,
            OriginalStartDate = ParseGoogleDate(ev.OriginalStartTime),
            Transparency = ev.Transparency,
            Visibility = ev.Visibility,
            GuestsCanModify = ev.GuestsCanModify,
            Etag = ev.Etag,
            Sequence = ev.Sequence,
            ExtendedProperties = ev.ExtendedProperties == null ? null
                : new RemindExtendedProperties { Shared = ev.ExtendedProperties.Shared, PrivateItems = ev.ExtendedProperties.PrivateItems },
        };
    }

    private static RemindItem FromOutlook(OutlookEventItem ev, SidebarCalendarItem calendar) => new()
    {
        Id = Guid.NewGuid().ToString(),
        EmailId = calendar.AccountEmail,
        Provider = CalendarProviderExtensions.OutlookRaw,
        CalendarId = calendar.CalendarId,
        ExternalEventId = ev.Id,
        Title = ev.Subject,
        Note = ev.BodyPreview,
        Location = ev.Location?.DisplayName,
        IsAllDay = ev.IsAllDay == true,
        Date = ParseOutlookDate(ev.Start) ?? DateTime.Now,
        EndDate = ParseOutlookDate(ev.End),
        HtmlLink = ev.WebLink,
        RecurringEventId = ev.SeriesMasterId,
        Transparency = ev.ShowAs == "free" ? "transparent" : null,
        Etag = ev.Etag,
    };

    private static object ToGoogle(RemindItem item)
    {
        // When there is no end, an all-day item ends on the next day and a timed item one hour
        // later. Example: a start at 09:30 gives an end at 10:30.
        var end = item.EndDate ?? (item.IsAllDay ? item.Date.Date.AddDays(1) : item.Date.AddHours(1));
        return new
        {
            summary = item.Title,
            description = item.Note,
            location = item.Location,
            colorId = item.ColorId,
            recurrence = item.Recurrence,
            start = item.IsAllDay
                ? (object)new { date = item.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new { dateTime = Rfc3339(item.Date), timeZone = item.TimeZoneIdentifier },
            end = item.IsAllDay
                ? (object)new { date = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new { dateTime = Rfc3339(end), timeZone = item.TimeZoneIdentifier },
            extendedProperties = item.ExtendedProperties == null ? null
                : new { shared = item.ExtendedProperties.Shared, @private = item.ExtendedProperties.PrivateItems },
        };
    }

    private static object ToOutlook(RemindItem item)
    {
        var end = item.EndDate ?? (item.IsAllDay ? item.Date.Date.AddDays(1) : item.Date.AddHours(1));
        // All-day times are written as midnight as they are. Timed values are converted to UTC
        // first, and both are labelled "UTC".
        var format = item.IsAllDay ? "yyyy-MM-dd'T'00:00:00" : "yyyy-MM-dd'T'HH:mm:ss";
        return new
        {
            subject = item.Title,
            body = new { contentType = "text", content = item.Note ?? string.Empty },
            location = new { displayName = item.Location ?? string.Empty },
            isAllDay = item.IsAllDay,
            start = new { dateTime = (item.IsAllDay ? item.Date : item.Date.ToUniversalTime()).ToString(format, CultureInfo.InvariantCulture), timeZone = "UTC" },
            end = new { dateTime = (item.IsAllDay ? end : end.ToUniversalTime()).ToString(format, CultureInfo.InvariantCulture), timeZone = "UTC" },
        };
    }

    private static DateTime? ParseGoogleDate(EventDate? d)
    {
        if (d == null) return null;
        // A dateTime with an offset is converted to local time. A date-only value comes back as
        // midnight of that day with an unspecified kind.
        if (!string.IsNullOrEmpty(d.DateTime)
            && DateTimeOffset.TryParse(d.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
            return dto.LocalDateTime;
        if (!string.IsNullOrEmpty(d.Date)
            && DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return day;
        return null;
    }

    /// <summary>Graph 시각 — Prefer 머리말로 UTC 로 받는다.</summary>
    private static DateTime? ParseOutlookDate(OutlookDateTimeValue? v)
    {
        if (string.IsNullOrEmpty(v?.DateTime)) return null;
        // The Prefer header set in RequestAsync makes Graph send UTC times without an offset. They
        // are read as UTC and converted to local time.
        return DateTime.TryParse(v.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
            ? DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime()
            : null;
    }

    /// <summary>
    /// An unspecified kind is treated as local time, and the offset is written out. On a +09:00
    /// machine, 09:00 becomes "…T09:00:00+09:00".
    /// </summary>
    private static string Rfc3339(DateTime t)
        => new DateTimeOffset(t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Local) : t)
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Deep copy made by a JSON round trip with JsonOpts.
    /// </summary>
    private static RemindItem Clone(RemindItem item)
        => JsonSerializer.Deserialize<RemindItem>(JsonSerializer.Serialize(item, JsonOpts), JsonOpts)!;

    // ── HTTP ─────────────────────────────────────────────────

    private CalendarSyncProvider? ProviderOf(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return null;
        string? raw = null;
        // If the directory lookup throws, the error is ignored and the provider falls back to
        // detection from the email domain.
        try { raw = _accounts.ProviderFor(account); } catch (Exception) { /* 모르는 계정 — 도메인으로 */ }
        return CalendarProviderExtensions.Parse(raw) ?? CalendarProviderExtensions.Detect(account);
    }

    /// <summary>
    /// The id "calendar", in any letter case, maps to Graph's default-calendar path instead of an
    /// id lookup.
    /// </summary>
    private static string CalendarPath(string calendarId)
        => string.Equals(calendarId, "calendar", StringComparison.OrdinalIgnoreCase)
            ? GraphBase + "/me/calendar"
            : GraphBase + "/me/calendars/" + Uri.EscapeDataString(calendarId);

    /// <summary>
    /// Google events always sit under their calendar. Graph creates events under the calendar path
    /// but addresses existing events by id alone under /me/events.
    /// </summary>
    private static string EventUrl(CalendarSyncProvider provider, string calendarId, string? eventId)
        => provider == CalendarSyncProvider.Google
            ? GoogleBase + "/calendars/" + Uri.EscapeDataString(calendarId) + "/events" + (eventId == null ? string.Empty : "/" + Uri.EscapeDataString(eventId))
            : eventId == null
                ? CalendarPath(calendarId) + "/events"
                : GraphBase + "/me/events/" + Uri.EscapeDataString(eventId);

    private async Task<HttpRequestMessage> RequestAsync(string account, CalendarSyncProvider provider, HttpMethod method, string url, object? body)
    {
        // Google and Graph use different tokens for the same account.
        var token = provider == CalendarSyncProvider.Google
            ? await _tokens.GetAccessTokenAsync(account).ConfigureAwait(false)
            : await _tokens.GetGraphAccessTokenAsync(account).ConfigureAwait(false);
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (provider == CalendarSyncProvider.Outlook)
            request.Headers.TryAddWithoutValidation("Prefer", "outlook.timezone=\"UTC\"");
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<T?> SendAsync<T>(string account, CalendarSyncProvider provider, HttpMethod method, string url, object? body, CancellationToken ct)
        where T : class
    {
        using var request = await RequestAsync(account, provider, method, url, body).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A non-success status throws with a kind from KindOf, the numeric status and the body
        // text, which Code later turns into a log code.
        if (!response.IsSuccessStatusCode)
            throw new CalendarApiException(KindOf((int)response.StatusCode), (int)response.StatusCode, text);
        // An empty body gives null, which callers treat as failure wherever they need an id.
        return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, JsonOpts);
    }

    private async Task<int> SendRawAsync(string account, CalendarSyncProvider provider, HttpMethod method, string url, object? body, CancellationToken ct)
    {
        using var request = await RequestAsync(account, provider, method, url, body).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // Only the status is returned, and HTTP error statuses do not throw. Token or transport
        // errors still throw.
        return (int)response.StatusCode;
    }

    private async Task<bool> TrySendAsync(string account, CalendarSyncProvider provider, HttpMethod method, string url, object? body, string what)
    {
        using var _ = Track();
        try
        {
            // Runs with CancellationToken.None, so these calls cannot be cancelled.
            var status = await SendRawAsync(account, provider, method, url, body, CancellationToken.None).ConfigureAwait(false);
            if (status is >= 200 and < 300) return true;
            Log.Warning("[CalendarBridge] {What} 실패 status={Status} account={Account}", what, status, LogPrivacy.MaskEmails(account));
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning("[CalendarBridge] {What} 실패 code={Code} account={Account}", what, Code(ex), LogPrivacy.MaskEmails(account));
            return false;
        }
    }

    /// <summary>
    /// Maps 401 and 403 to Unauthorized, 409 and 412 to Conflict, 429 to RateLimited, and every
    /// other status to Http.
    /// </summary>
    private static CalendarApiErrorKind KindOf(int status) => status switch
    {
        401 or 403 => CalendarApiErrorKind.Unauthorized,
        409 or 412 => CalendarApiErrorKind.Conflict,
        429 => CalendarApiErrorKind.RateLimited,
        _ => CalendarApiErrorKind.Http,
    };

    /// <summary>
    /// Log code such as "RateLimited/429" for API errors; for other errors it is the exception type
    /// name.
    /// </summary>
    private static string Code(Exception ex) => ex is CalendarApiException api ? $"{api.Kind}/{api.StatusCode}" : ex.GetType().Name;

    private IDisposable Track()
    {
        // Only the step from 0 to 1 raises the event. Nested scopes, such as CreateCalendarAsync
        // calling UpdateCalendarColorAsync and then TrySendAsync, therefore raise it once.
        if (Interlocked.Increment(ref _inFlight) == 1) Raise();
        return new Release(this);
    }

    private void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasInFlight)));

    private sealed class Release(GoogleCalendarBridge owner) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // A second Dispose does nothing, so one scope never decrements the counter twice.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            // The last scope to close raises the event again, so HasInFlight watchers see it turn
            // false.
            if (Interlocked.Decrement(ref owner._inFlight) == 0) owner.Raise();
        }
    }
}
