/*
 * Keeps the sidebar's calendar list for each linked account, stores per-calendar and per-account
 * visibility through a state store, and runs event sync for visible remote (google or outlook)
 * calendars. The constructor restores the cached list and both visibility maps, so the sidebar can
 * draw before any network call. Start then opens auto-sync, the network monitor and the
 * background-sync subscription, and refreshes before asking for a missing calendar permission.
 * Every list change goes through SetCalendars, which rebuilds the visibility caches used by
 * IsItemVisible and notifies CalendarsChangedHandler. Rename and recolor change the list locally
 * first and revert if the bridge call fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Views.Calendar
{
    /// <summary>
    /// 캘린더 사이드바 ViewModel — 계정별 캘린더 표시, 표시/숨김 토글,
    /// 새 캘린더 만들기 등 XP 참조 6개 기능 지원.
    /// </summary>
    public sealed partial class CalendarSidebarViewModel : ObservableObject, IDisposable
    {
        private readonly GoogleCalendarBridge _bridge;
        private readonly CalendarNetworkMonitor _network;
        private readonly PendingOperationStore _pendingOps;
        private readonly ICalendarAccountDirectory _accounts;
        /// <summary>
        /// Created here rather than injected; it holds the cached calendar list and both visibility
        /// maps across runs.
        /// </summary>
        private readonly CalendarSidebarStateStore _state;
        private readonly EventBus? _bus;
        private readonly RemindStore _store;
        // AppServices 단방향 도달 허용 — 생성자 인자 불필요.

        private static readonly Utilities.LocalizationManager? Loc =
            ViewModels.AppServices.Get<Utilities.LocalizationManager>();

        /// <summary>
        /// Returns the key itself when no localization manager is registered or the lookup yields
        /// null.
        /// </summary>
        private static string L(string key) => Loc?.L(key) ?? key;
        private static string L(string key, params object[] args) => Loc?.L(key, args) ?? key;
        /// <summary>
        /// FallbackCalendars cycles through these by position, so a seventh fallback account
        /// (offset 6) reuses the first color because 6 % 6 = 0.
        /// </summary>
        private static readonly string[] FallbackColors =
            ["#6B7280", "#0EA5E9", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6"];

        /// <summary>
        /// Read-only list of twelve hex color strings that callers can use when choosing a calendar
        /// color.
        /// </summary>
        public static readonly IReadOnlyList<string> ColorPresets =
        [
            "#D50000",
            "#E67C73",
            "#F4511E",
            "#F59E0B",
            "#F6BF26",
            "#33B679",
            "#0B8043",
            "#2DD4BF",
            "#039BE5",
            "#60A5FA",
            "#3F51B5",
            "#8E24AA"
        ];

        /// <summary>
        /// SetCalendars replaces the list instance on every change, but items are mutated in place
        /// by toggles and local edits. Copies made with ToList therefore share the same item
        /// objects.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<SidebarCalendarItem> _calendars = Array.Empty<SidebarCalendarItem>();
        /// <summary>
        /// Set only when the list starts empty or a reload is forced; manual sync and auto-sync
        /// ticks do nothing while it is true.
        /// </summary>
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isSyncing;
        /// <summary>
        /// Recomputed at the start of each sync. It is true when at least one remote calendar
        /// (google or outlook) is visible on a visible account.
        /// </summary>
        [ObservableProperty] private bool _hasVisibleGoogleCalendars;
        [ObservableProperty] private DateTime? _lastSyncedAt;
        /// <summary>
        /// Counter bumped whenever subscribers should redraw events; only the change matters, not
        /// the value.
        /// </summary>
        [ObservableProperty] private int _syncRevision;
        [ObservableProperty] private string? _syncMessage;
        /// <summary>진행 줄 모델 — 동기화 도중 캘린더별 상태가 여기서 갱신한다. null 이면 줄이 보이지 않는다.</summary>
        [ObservableProperty] private CalendarSyncProgress? _syncProgress;
        /// <summary>
        /// Receives the new list from SetCalendars and a copy of the list from
        /// ToggleAccountVisibility.
        /// </summary>
        public Action<IEnumerable<SidebarCalendarItem>>? CalendarsChangedHandler { get; set; }
        public IAsyncRelayCommand ManualSyncCommand { get; }
        public ObservableCollection<string> Accounts { get; } = [];
        /// <summary>
        /// Used as a one-shot: each tick stops it, and a new timer is created afterwards with a
        /// freshly computed interval.
        /// </summary>
        private ViewModels.IUiTimer? _autoSyncTimer;
        /// <summary>
        /// Counts only the ticks that got past the loading/syncing guard; every eighth counted tick
        /// does a full list reload.
        /// </summary>
        private int _autoSyncTick;
        /// <summary>
        /// Holds the change count from the last completed sync; it is only reported in the
        /// manual-sync log line.
        /// </summary>
        private int _lastSyncChangedCount;
        private IDisposable? _backgroundSyncSub;
        /// <summary>
        /// Holds the Ids of calendars that are visible and belong to a visible account.
        /// IsItemVisible probes it with SidebarCalendarItem.VisibilityKey, so a match depends on
        /// the calendar Id being formed the same way, as FallbackCalendars does.
        /// </summary>
        private HashSet<string> _cachedVisibleCalendarIds = new(StringComparer.Ordinal);
        private List<SidebarCalendarItem> _cachedVisibleCalendars = [];
        /// <summary>
        /// Keys are trimmed, lower-cased emails; an account with no entry counts as visible.
        /// </summary>
        private Dictionary<string, bool> _accountVisibilityByEmail = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by calendar Id. It outlives list reloads, so a user's show/hide choice is
        /// reapplied to freshly fetched calendars.
        /// </summary>
        private Dictionary<string, bool> _visibilityByKey = new(StringComparer.Ordinal);
        private bool _disposed;
        private bool _started;
        /// <summary>
        /// Together with _started, this makes EnsureLoaded a one-time call that is skipped once
        /// Start has run.
        /// </summary>
        private bool _ensureLoadRequested;

        public CalendarSidebarViewModel(GoogleCalendarBridge bridge, CalendarNetworkMonitor network, PendingOperationStore pendingOps, ICalendarAccountDirectory accounts, RemindStore store, EventBus? bus = null)
        {
            _bridge = bridge;
            _network = network;
            _pendingOps = pendingOps;
            _accounts = accounts;
            _store = store;
            _bus = bus;
            _state = new CalendarSidebarStateStore();
            ManualSyncCommand = new AsyncRelayCommand(ManualSyncNowAsync);
            // Loaded before RestoreCachedCalendars, because ApplyVisibility reads this map; an
            // empty map would record each cached item's own IsVisible as a new entry.
            _visibilityByKey = _state.LoadVisibility();
            _accountVisibilityByEmail = _state.LoadAccountVisibility();
            RestoreCachedCalendars();
            // Required when the cache is empty, since RestoreCachedCalendars then returns before
            // SetCalendars runs; otherwise it recomputes the same caches.
            RebuildVisibilityCaches();
        }

        /// <summary>
        /// 사이드바 기능 진입점 — 첫 표시 한 번만 동기화·네트워크 감시·자동 갱신을 연다.
        /// </summary>
        public void Start()
        {
            // Set first so any later EnsureLoaded call does nothing.
            _started = true;
            StartAutoSync();
            SetupNetworkMonitor();
            ObserveBackgroundSync();

            // 켜기 — 목록을 먼저 갱신하고, 캘린더 권한이 빠진 계정이 있으면 묻는다.
            _ = RefreshThenAskCalendarPermissionAsync();
        }

        /// <summary>
        /// Logs a failed refresh at debug level only, because RefreshCalendarsAndSyncAsync has
        /// already logged the warning. The permission check still runs on the Accounts it may have
        /// set.
        /// </summary>
        private async Task RefreshThenAskCalendarPermissionAsync()
        {
            try { await RefreshCalendarsAndSyncAsync(forceCalendarReload: false); }
            catch (Exception ex)
            {
                Serilog.Log.Debug("[CalendarSidebar] 켜기 — 목록 로드 실패(그 줄은 이미 남았다) 권한 판정은 이어 간다 error={Error}",
                    ex.GetType().Name);
            }
            await AskCalendarPermissionAsync("calendar_open");
        }

        /// <summary>
        /// With onlyAccount, only that account is checked; otherwise every account currently in
        /// Accounts is checked. At most one account, the first one missing permission, is prompted
        /// per call. The gate's retry forces a full reload.
        /// </summary>
        private async Task AskCalendarPermissionAsync(string source, string? onlyAccount = null)
        {
            var gate = Manager.Auth.FeaturePermissionGate.Shared;
            var accounts = onlyAccount == null ? Accounts.ToList() : new List<string> { onlyAccount };
            var account = FirstMissingCalendarAccount(accounts);
            if (account == null) return; // 권한이 빠진 계정이 없다 — 묻지 않는다
            await gate.RequestAsync(account, Manager.Auth.AccountFeature.Calendar, source,
                retry: () => RefreshCalendarsAndSyncAsync(forceCalendarReload: true));
        }

        /// <summary>
        /// Returns the first account whose Calendar feature state is Missing, or null for an empty
        /// input or when none is missing. Example: ["a@x", "b@y"] with only b missing returns
        /// "b@y".
        /// </summary>
        internal static string? FirstMissingCalendarAccount(IEnumerable<string> accounts) =>
            accounts.FirstOrDefault(a =>
                Manager.Auth.FeaturePermissionGate.Shared.StateOf(
                    a, Manager.Auth.AccountFeature.Calendar)
                == Manager.Auth.FeaturePermissionState.Missing);

        /// <summary>
        /// Loads without starting timers or monitors, for a sidebar that is shown before Start.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_started || _ensureLoadRequested) return;
            _ensureLoadRequested = true;
            _ = RefreshCalendarsAndSyncAsync();
        }

        /// <summary>
        /// Kept as a separate entry point, but it is the same non-forced refresh as EnsureLoaded,
        /// with no once-only guard.
        /// </summary>
        public void LoadAccounts()
        {
            // 라이브 계약의 이름 유지. 조정도 같은 정본(LinkedEmailsAsync)을 본다.
            _ = RefreshCalendarsAndSyncAsync();
        }

        /// <summary>수동 동기화(⟳) 명령. 목록 재조회 없이 보이는 원격 캘린더만 CalendarView 버튼과 동일하게 동기화한다.</summary>
        public async Task ManualSyncNowAsync()
        {
            // Guards only against loading; a call while an auto sync is running is not refused
            // here.
            if (IsLoading)
            {
                Serilog.Log.Information("[CalendarSidebar] 수동 동기화 거절 reason=loading");
                return;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await SyncVisibleRemoteCalendarsAsync();
            // The change count is logged as 0 when no remote calendar is visible, because the sync
            // then returns early and _lastSyncChangedCount still holds the previous run's value.
            Serilog.Log.Information("[CalendarSidebar] 수동 동기화 → remote={Remote} changed={Changed} {Ms}ms",
                HasVisibleGoogleCalendars, HasVisibleGoogleCalendars ? _lastSyncChangedCount : 0, sw.ElapsedMilliseconds);
            // 동기화 뒤 캘린더 권한이 빠진 계정이 있으면 이 진입점에서도 묻는다.
            await AskCalendarPermissionAsync("calendar_sync");
        }

        /// <summary>
        /// Fetches linked accounts, fetches their calendars, adds local fallbacks for accounts with
        /// none, applies stored visibility and saves the list, then syncs events. If any step
        /// before the sync throws, the exception propagates after IsLoading is cleared, and the
        /// sync is skipped.
        /// </summary>
        public async Task RefreshCalendarsAndSyncAsync(bool forceCalendarReload = false)
        {
            var hasCachedData = Calendars.Count > 0;
            // 목록이 비어 로딩을 표시했다면, 목록 조회가 끝났을 뿐 동기화가 진행 중인 사이에도 로딩을 해제해 줄이 먼저 보이게 한다.
            var didSetLoading = forceCalendarReload || !hasCachedData;
            // Example: a forced reload with a cached list sets loading to true; a plain refresh
            // with a cached list leaves it false, so the cached list stays on screen without a
            // spinner.
            if (didSetLoading)
                IsLoading = true;
            try
            {
                IReadOnlyList<string> linkedEmails;
                try
                {
                    linkedEmails = await _accounts.LinkedEmailsAsync();
                    // 연결된 계정 주소를 다듬고 빈 값은 뺀다.
                    var linkedAccounts = linkedEmails
                        .Select(a => a.Trim())
                        .Where(a => a.Length > 0)
                        .ToList();
                    // Accounts is an ObservableCollection, so it is updated through MarshalToUi.
                    SetAccounts(linkedAccounts);
                    // Drops visibility entries for accounts that are no longer linked and defaults
                    // newly linked accounts to visible.
                    EnsureAccountVisibility(linkedAccounts);

                    // 저장된 캘린더가 없으면 목록 조회 전에 한 번 갱신 신호를 보낸다.
                    if (!hasCachedData)
                        SyncRevision++;

                    var calendars = await _bridge.FetchCalendarsAsync(linkedAccounts);
                    // Lower-cased, trimmed emails of the accounts that returned at least one
                    // calendar.
                    var cloudAccounts = calendars.Select(c => c.AccountEmail.Trim().ToLowerInvariant()).ToHashSet();

                    // 목록 만들기 전에 기록하지 않으면 한쪽 조회가 실패한 주기에 대체된 원격 캘린더 내역을
                    // 로컬 기본에 덮어쓴 채 판정할 근거가 사라진다.
                    var fallbackAccounts = linkedAccounts
                        .Where(a => !cloudAccounts.Contains(a.Trim().ToLowerInvariant()))
                        .ToList();
                    // Must run before SetCalendars, because it counts remote items in the previous
                    // Calendars, which is about to be replaced.
                    NoteRemoteListReplaced(fallbackAccounts);

                    calendars.AddRange(FallbackCalendars(fallbackAccounts));

                    // Stored choices override the fetched IsVisible; calendars seen for the first
                    // time keep their fetched value, which is then recorded and persisted.
                    ApplyVisibility(calendars);
                    SetCalendars(SortCalendars(calendars));
                    _state.SaveCalendars(Calendars);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[CalendarSidebar] 캘린더 새로고침 실패 — 로딩 상태는 해제하고 진행");
                    // Rethrown so callers such as the permission retry and the creation flow see
                    // the failure; the finally block still clears IsLoading.
                    throw;
                }
            }
            finally
            {
                if (didSetLoading)
                    IsLoading = false;
            }

            // 캘린더 계약: 로딩/캐시 조건과 무관하게 보이는 구글 캘린더가 있으면 항상 이벤트 동기화와 진행 표시를 시작한다.
            await SyncVisibleRemoteCalendarsAsync();
        }

        /// <summary>
        /// Case-insensitive account match, re-sorted. An unknown account yields an empty list.
        /// </summary>
        public List<SidebarCalendarItem> CalendarsFor(string account)
        {
            return SortCalendars(
                Calendars
                    .Where(c => string.Equals(c.AccountEmail, account, StringComparison.OrdinalIgnoreCase))
                    .ToList());
        }

        /// <summary>
        /// Looks the calendar up by Id rather than by reference, so a stale item passed in from the
        /// view still toggles the current one.
        /// </summary>
        public void ToggleCalendarVisibility(SidebarCalendarItem calendar)
        {
            var mutableCalendars = Calendars.ToList();
            var mutableIndex = mutableCalendars.FindIndex(c => c.Id == calendar.Id);
            if (mutableIndex < 0)
            {
                Serilog.Log.Debug("[CalendarSidebar] 표시 토글 무시 — 목록에 없는 cal={Cal}",
                    ViewModels.ActionLog.Id(calendar.Id));
                return;
            }

            // The item is the same object held by Calendars, so the flip is visible through the
            // old list too. SetCalendars below still needs a new list instance, because the
            // generated setter raises change notification only when the reference differs.
            mutableCalendars[mutableIndex].IsVisible = !mutableCalendars[mutableIndex].IsVisible;
            Serilog.Log.Information("[CalendarSidebar] 표시 토글 cal={Cal} → visible={Visible}",
                ViewModels.ActionLog.Id(mutableCalendars[mutableIndex].Id),
                mutableCalendars[mutableIndex].IsVisible);
            // Recording the choice here lets the next refresh's ApplyVisibility restore it.
            _visibilityByKey[mutableCalendars[mutableIndex].Id] = mutableCalendars[mutableIndex].IsVisible;
            PersistVisibility();
            SetCalendars(mutableCalendars);
            // Started without awaiting; the toggle returns before the sync finishes.
            _ = SyncVisibleRemoteCalendarsAsync();
        }

        public IReadOnlyList<CalendarRow> RowsFor(string account)
        {
            return CalendarsFor(account).Select(c => new CalendarRow(
                c.Id, c.Name, c.ColorHex, c.IsVisible, c.IsWritable, c.IsPrimary,
                IsRemote(c))).ToList();
        }

        /// <summary>
        /// Uses the first calendar in sort order (the primary one first), so an account with mixed
        /// providers reports only that calendar's provider. Local or unknown providers give null.
        /// </summary>
        public string? ProviderLabelFor(string account)
        {
            var provider = (CalendarsFor(account).FirstOrDefault()?.Provider ?? "").ToLowerInvariant();
            return provider switch
            {
                "google" => "Google",
                "outlook" => "Outlook",
                _ => null
            };
        }

        /// <summary>
        /// Also decided by the first sorted calendar; an account holding only its local fallback
        /// calendar is not a cloud account.
        /// </summary>
        public bool IsCloudAccount(string account)
        {
            var first = CalendarsFor(account).FirstOrDefault();
            return first != null && IsRemote(first);
        }

        // ── 캘린더 명령: 이름/색/삭제 ──────────────────────────────────

        private SidebarCalendarItem? ById(string calendarId)
        {
            return Calendars.FirstOrDefault(c => c.Id == calendarId);
        }

        // 아이디로 거는 쪽 — 화면(Views)이 이 문으로 표시·색·이름·삭제 명령을 건다.
        public void ToggleVisibility(string calendarId)
        {
            // This and the sibling entry points resolve the Id against the current list and log a
            // not_found refusal when it is absent.
            if (ById(calendarId) is { } c) ToggleCalendarVisibility(c);
            else RefusedForLog("표시 토글", calendarId, "not_found");
        }

        public async Task<bool> UpdateColorAsync(string calendarId, string newColorHex)
        {
            if (ById(calendarId) is { } c) return await UpdateCalendarColorAsync(c, newColorHex);
            RefusedForLog("색 변경", calendarId, "not_found");
            return false;
        }

        public async Task<bool> RenameAsync(string calendarId, string newName)
        {
            if (ById(calendarId) is { } c) return await RenameCalendarAsync(c, newName);
            RefusedForLog("이름 변경", calendarId, "not_found");
            return false;
        }

        public async Task<bool> DeleteAsync(string calendarId)
        {
            var item = ById(calendarId);
            // Primary calendars are refused as well as unknown Ids. That includes every local
            // fallback calendar, because those are created with IsPrimary set.
            if (item is { IsPrimary: false }) return await DeleteCalendarAsync(item);
            RefusedForLog("캘린더 삭제", calendarId, item is null ? "not_found" : "primary");
            return false;
        }

        private static void RefusedForLog(string what, string calendarId, string reason) =>
            Serilog.Log.Information("[CalendarSidebar] {What} 거절 reason={Reason} cal={Cal}",
                what, reason, ViewModels.ActionLog.Id(calendarId));

        public bool IsAccountVisible(string account)
        {
            // Unknown accounts count as visible. Example: " A@x " is normalized to "a@x"; with no
            // entry for it, the result is true.
            return !_accountVisibilityByEmail.TryGetValue(NormalizeAccountKey(account), out var visible) || visible;
        }

        /// <summary>계정 단위 표시 토글 — 화면(Views)이 이 문을 건다(C13).</summary>
        public void ToggleAccountVisibility(string account)
        {
            var key = NormalizeAccountKey(account);
            // An account with no entry is treated as currently visible, so the first toggle hides
            // it.
            var current = _accountVisibilityByEmail.TryGetValue(key, out var visible) ? visible : true;
            _accountVisibilityByEmail[key] = !current;
            Serilog.Log.Information("[CalendarSidebar] 계정 표시 토글 account={Account} → visible={Visible}",
                ViewModels.ActionLog.Account(account), !current);
            PersistAccountVisibility();
            // The list itself is unchanged here, so the caches are rebuilt directly and the
            // Calendars change is raised by hand, because SetCalendars would see the same
            // reference.
            RebuildVisibilityCaches();
            OnPropertyChanged(nameof(Calendars));
            CalendarsChangedHandler?.Invoke(Calendars.ToList());
            // The next sync set leaves out every calendar of a hidden account and includes those
            // of a re-shown one.
            _ = SyncVisibleRemoteCalendarsAsync();

            // 끄는 것은 권한의 문제가 아니다(화면에서 안 보일 뿐) — 켜는 쪽만 권한을 확인한다.
            if (!current) _ = AskCalendarPermissionAsync("calendar_toggle", onlyAccount: account);
        }

        // ── C14: 캘린더 생성 ─────────────────────────────────────

        public async Task<bool> CreateCalendarAsync(string name, string? colorHex, string accountEmail)
        {
            // A null item means creation failed. colorApplied is nullable and is logged as n/a
            // when null.
            var (item, colorApplied) = await _bridge.CreateCalendarAsync(accountEmail, name, colorHex);
            if (item == null)
            {
                Serilog.Log.Warning("[CalendarSidebar] 캘린더 생성 실패 account={Account} name={Name} color={Color} — bridge null",
                    ViewModels.ActionLog.Account(accountEmail), ViewModels.ActionLog.Name(name),
                    colorHex ?? "-");
                return false;
            }
            Serilog.Log.Information("[CalendarSidebar] 캘린더 생성 → ok cal={Cal} account={Account} name={Name} color={Color} color_applied={ColorApplied}",
                ViewModels.ActionLog.Id(item.Id), ViewModels.ActionLog.Account(accountEmail),
                ViewModels.ActionLog.Name(name), colorHex ?? "-",
                colorApplied == null ? "n/a" : colorApplied.Value ? "true" : "false");

            // 새로 만든 캘린더는 사용자가 만들자마자 바로 쓰도록 보이는 상태로 시작한다.
            item.IsVisible = true;
            // The new calendar is added locally so it shows at once. The forced refresh below
            // replaces the list with the fetched one, and the visible flag survives through
            // _visibilityByKey.
            var updated = Calendars.ToList();
            updated.Add(item);
            _visibilityByKey[item.Id] = true;
            SetCalendars(SortCalendars(updated));
            PersistVisibility();
            _state.SaveCalendars(Calendars);

            // 원격 목록을 다시 읽어 정합.
            await RefreshCalendarsAndSyncAsync(forceCalendarReload: true);
            return true;
        }

        // ── C15: 캘린더 삭제 ─────────────────────────────────────

        public async Task<bool> DeleteCalendarAsync(SidebarCalendarItem calendar)
        {
            // The bridge gets the provider-side CalendarId, while the list and visibility map are
            // keyed by Id.
            var success = await _bridge.DeleteCalendarAsync(calendar.AccountEmail, calendar.CalendarId);
            if (!success)
            {
                Serilog.Log.Warning("[CalendarSidebar] 캘린더 삭제 실패 cal={Cal} provider={Provider} — 목록은 그대로",
                    ViewModels.ActionLog.Id(calendar.Id), calendar.Provider ?? "-");
                return false;
            }
            Serilog.Log.Information("[CalendarSidebar] 캘린더 삭제 → ok cal={Cal} provider={Provider}",
                ViewModels.ActionLog.Id(calendar.Id), calendar.Provider ?? "-");

            // 목록에서 제거하고 표시 기록도 지운다.
            var updated = Calendars.Where(c => c.Id != calendar.Id).ToList();
            // Removing the entry means a calendar later returning under the same Id is treated as
            // new and takes its fetched visibility.
            _visibilityByKey.Remove(calendar.Id);
            PersistVisibility();
            SetCalendars(updated);
            _state.SaveCalendars(Calendars);
            // 캘린더가 사라지면서 그 안의 이벤트도 보이지 않게 되었다 — 구독자가 새 목록 기준으로 다시 그리도록 신호를 보낸다.
            SyncRevision++;
            return true;
        }

        // ── C16: 캘린더 색 변경 ─────────────────────────────────

        public async Task<bool> UpdateCalendarColorAsync(SidebarCalendarItem calendar, string newColorHex)
        {
            // Example: changing a calendar from "#039BE5" to "#D50000" shows red at once; if the
            // bridge returns false, prev restores "#039BE5".
            var prev = calendar.ColorHex;
            // SetColorLocally saves the list and bumps SyncRevision, so a failed update causes a
            // second save and a second redraw signal when the color is reverted.
            SetColorLocally(calendar.Id, newColorHex);

            var success = await _bridge.UpdateCalendarColorAsync(calendar.AccountEmail, calendar.CalendarId, newColorHex);
            if (!success) SetColorLocally(calendar.Id, prev); // 실패 시 되돌림
            if (success)
                Serilog.Log.Information("[CalendarSidebar] 색 변경 → ok cal={Cal} {Old}→{New}",
                    ViewModels.ActionLog.Id(calendar.Id), prev, newColorHex);
            else
                Serilog.Log.Warning("[CalendarSidebar] 색 변경 실패 → 되돌림 cal={Cal} {Old}→{New}",
                    ViewModels.ActionLog.Id(calendar.Id), prev, newColorHex);
            return success;
        }

        // ── C17: 캘린더 이름 변경 ────────────────────────────────────

        public async Task<bool> RenameCalendarAsync(SidebarCalendarItem calendar, string newName)
        {
            // Same pattern as the color update: show the change first, then restore the captured
            // name if the bridge reports failure.
            var prev = calendar.Name;
            SetNameLocally(calendar.Id, newName);

            var success = await _bridge.RenameCalendarAsync(calendar.AccountEmail, calendar.CalendarId, newName);
            if (!success) SetNameLocally(calendar.Id, prev);
            if (success)
                Serilog.Log.Information("[CalendarSidebar] 이름 변경 → ok cal={Cal} {Old}→{New}",
                    ViewModels.ActionLog.Id(calendar.Id), ViewModels.ActionLog.Name(prev),
                    ViewModels.ActionLog.Name(newName));
            else
                Serilog.Log.Warning("[CalendarSidebar] 이름 변경 실패 → 되돌림 cal={Cal} {Old}→{New}",
                    ViewModels.ActionLog.Id(calendar.Id), ViewModels.ActionLog.Name(prev),
                    ViewModels.ActionLog.Name(newName));
            return success;
        }

        /// <summary>
        /// Exposes the cached set itself. Rebuilds replace it rather than mutate it, so a reference
        /// a caller holds stays as the older snapshot.
        /// </summary>
        public IReadOnlyCollection<string> VisibleCalendarIds => _cachedVisibleCalendarIds;
        public IReadOnlyList<SidebarCalendarItem> VisibleCalendars => _cachedVisibleCalendars;

        /// <summary>
        /// 이벤트 생성 기본 캘린더 — <see cref="WritableCalendarsForPicker"/> 의 첫 캘린더. 없으면 null.
        /// </summary>
        public SidebarCalendarItem? PreferredWritableCalendar
        {
            get => WritableCalendarsForPicker().FirstOrDefault();
        }

        /// <summary>이벤트 생성 캘린더 선택: 보이는 편집 가능 캘린더를 기본으로 하고, 보이는 편집 가능 캘린더가 없으면 전체 쓰기 가능 캘린더로 안전하게 폴백.</summary>
        public List<SidebarCalendarItem> WritableCalendarsForPicker()
        {
            // Local fallback calendars never qualify, because only remote providers pass IsRemote.
            var visibleWritable = Calendars
                .Where(c => IsRemote(c) && c.IsVisible && IsAccountVisible(c.AccountEmail) && c.IsWritable)
                .ToList();
            if (visibleWritable.Count > 0)
                return SortCalendars(visibleWritable);

            // This fallback includes hidden calendars and hidden accounts. If it is also empty,
            // PreferredWritableCalendar is null.
            return SortCalendars(
                Calendars
                    .Where(c => IsRemote(c) && c.IsWritable)
                    .ToList());
        }

        /// <summary>이벤트 편집/이동 캘린더 선택: 숨김 캘린더라도 편집 권한이 있으면 보존한다.</summary>
        public List<SidebarCalendarItem> WritableCalendarsForEditPicker()
        {
            return SortCalendars(
                Calendars
                    .Where(c => IsRemote(c) && c.IsWritable)
                    .ToList());
        }

        /// <summary>
        /// 이벤트 표시/기본 선택용 캘린더를 선택한다.
        /// 이벤트 row에 저장된 provider/CalendarId/AccountEmail이 일치하는 캘린더가 목록에 있으면
        /// 그 캘린더를 우선하고, 없으면 PreferredWritableCalendar로 떨어진다.
        /// </summary>
        public SidebarCalendarItem? PreferredCalendarFor(RemindItem item)
        {
            var provider = (item.Provider ?? "").ToLowerInvariant();
            if (IsRemoteProvider(provider))
            {
                // 이벤트에 최소한의 메타가 있어야 한다.
                var account = NormalizeEmailFromItem(item);
                // NormalizeEmailFromItem returns null when EmailId has no '@'.
                if (account == null)
                    return PreferredWritableCalendar;
                var calId = item.CalendarId;
                if (calId != null)
                {
                    // 캘린더가 현재 로드된 캘린더 목록에 있으면 우선한다.
                    var match = Calendars.FirstOrDefault(c =>
                        (c.Provider ?? "").ToLowerInvariant() == provider &&
                        c.CalendarId == calId &&
                        string.Equals(c.AccountEmail, account, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        return match;
                }
            }

            // 저장된 provider/CalendarId/Account로 찾지 못하면 기본 쓰기 캘린더로 간다.
            return PreferredWritableCalendar;
        }

        /// <summary>
        /// provider 기준 명시적 읽기 전용 캘린더에 저장된 이벤트인지 감지한다.
        /// - Google: owner/writer 가 아닌 역할이면 readOnly
        /// - 그 외: reader/freeBusyReader/none 이면 readOnly
        /// provider 없음/불명확이면 기본 false다.
        /// </summary>
        public bool IsItemCalendarReadOnly(RemindItem item)
        {
            // Returns false whenever provider, account, CalendarId or the listed calendar is
            // missing, so an unresolved item is never blocked as read-only.
            var provider = (item.Provider ?? "").ToLowerInvariant();
            if (!IsRemoteProvider(provider))
                return false;

            var account = NormalizeEmailFromItem(item);
            if (account == null)
                return false;
            var calId = item.CalendarId;
            if (calId == null)
                return false;

            var cal = Calendars.FirstOrDefault(c =>
                (c.Provider ?? "").ToLowerInvariant() == provider &&
                c.CalendarId == calId &&
                string.Equals(c.AccountEmail, account, StringComparison.OrdinalIgnoreCase));
            if (cal == null)
                return false;

            // Google/Outlook class 계약에서만 명시적 읽기 전용을 판단한다.
            return IsPositiveReadOnly(cal.Provider, cal.AccessRole);
        }

        /// <summary>provider 명시 읽기 전용 여부(라이브 동등성 추출). provider는 소문자 정규화 후 비교.</summary>
        internal static bool IsPositiveReadOnly(string? provider, string? accessRole)
        {
            // Example: google with "reader" is true and google with "Owner" is false after
            // lower-casing. Outlook with "writer" is false, and an unknown provider with "none" is
            // true. An empty or blank role is always false.
            var role = (accessRole ?? "").Trim().ToLowerInvariant();
            if (role.Length == 0) return false;

            return (provider ?? "").Trim().ToLowerInvariant() switch
            {
                "google" => role is not ("owner" or "writer"),
                _        => role is "reader" or "freebusyreader" or "none"
            };
        }

        /// <summary>
        /// 캘린더 필터가 이벤트 표시에 동의한다. 숨긴 계정의 이벤트는 보이지 않고,
        /// 로컬 이벤트와 CalendarId가 비어 있는 원격 이벤트는 항상 표시한다.
        /// </summary>
        public bool IsItemVisible(RemindItem item)
        {
            // The account check comes first, so even local items disappear when their account is
            // hidden; only after that do local items always show.
            var provider = (item.Provider ?? "").ToLowerInvariant();
            var account = NormalizeEmailFromItem(item);
            if (account != null && !IsAccountVisible(account))
                return false;

            // 로컬 이벤트는 항상 보인다.
            if (!IsRemoteProvider(provider))
                return true;

            // CalendarId 마커가 없는 Google/Outlook 이벤트도 캘린더 hide와 무관하게 유지한다.
            if (string.IsNullOrEmpty(item.CalendarId))
                return true;

            // 계정을 알 수 없는 원격 이벤트는 숨기지 않는다.
            var emailId = NormalizeEmailFromItem(item);
            if (emailId == null)
                return true;

            // Requires the calendar to be visible and its account visible, as recorded by the last
            // RebuildVisibilityCaches.
            var key = SidebarCalendarItem.VisibilityKey(emailId, item.CalendarId);
            return _cachedVisibleCalendarIds.Contains(key);
        }

        /// <summary>
        /// Syncs only remote calendars that are visible on visible accounts, publishes one progress
        /// row per calendar, then records the result. With incremental set, the bridge receives the
        /// same flag CalendarView uses.
        /// </summary>
        private async Task SyncVisibleRemoteCalendarsAsync(bool incremental = false)
        {
            var remoteCalendars = Calendars
                .Where(c => IsRemote(c) && c.IsVisible && IsAccountVisible(c.AccountEmail))
                .ToList();
            HasVisibleGoogleCalendars = remoteCalendars.Count > 0;
            if (remoteCalendars.Count == 0)
            {
                // This early return leaves LastSyncedAt, SyncRevision and _lastSyncChangedCount
                // unchanged.
                SyncMessage = L("cal.syncNoGoogle");
                return;
            }

            IsSyncing = true;
            SyncMessage = L("cal.syncingNow");
            // Each calendar starts as Pending; the bridge callback moves the entries along by Id.
            var progress = new CalendarSyncProgress
            {
                StartedAt = DateTime.UtcNow,
                Calendars = remoteCalendars.Select(c => new CalendarSyncProgress.CalendarStatus
                {
                    Id = c.Id, Name = c.Name, Provider = c.Provider ?? "",
                    State = CalendarSyncProgress.SyncStateKind.Pending
                }).ToList()
            };
            SyncProgress = progress;
            var now = DateTime.UtcNow;
            // The window is 12 months either side of the current UTC time.
            var minDate = now.AddMonths(-12);
            var maxDate = now.AddMonths(12);
            // CalendarView 와 같은 incremental 계약으로 부른다.
            int changed;
            try
            {
            changed = await _bridge.SyncEventsAsync(remoteCalendars, minDate, maxDate, incremental,
                onCalendarState: (calendarId, state, failure, count) => ViewModels.UiThread.Post(() =>
                {
                    // Runs on the UI thread via Post. A callback that arrives after SyncProgress
                    // was cleared finds no model and returns.
                    var entry = SyncProgress?.Calendars.FirstOrDefault(s => s.Id == calendarId);
                    if (entry == null) return;
                    entry.State = state;
                    entry.ChangedCount = count;
                    entry.FailureMessage = failure;
                    // Raised by hand because the entry is mutated inside the same SyncProgress
                    // instance.
                    OnPropertyChanged(nameof(SyncProgress));
                }));
            }
            catch
            {
                IsSyncing = false;
                SyncProgress = null;
                throw;
            }
            // LastSyncedAt uses local time, while StartedAt above uses UTC.
            LastSyncedAt = DateTime.Now;
            _lastSyncChangedCount = changed;
            SyncRevision++;
            // If the bridge throws, IsSyncing and SyncProgress are cleared before the exception
            // propagates.
            IsSyncing = false;
            SyncProgress = null;
            // The change count feeds AdaptiveSyncPolicy, whose recommended interval is read when
            // ScheduleNextAutoSync creates the next timer.
            AdaptiveSyncPolicy.RecordChanges(changed);
            SyncMessage = L("cal.syncChangedCount", changed);
        }

        private void StartAutoSync()
        {
            ScheduleNextAutoSync();
        }

        private void ScheduleNextAutoSync()
        {
            // Stops any earlier timer so only one schedule is live; the interval is re-read from
            // AdaptiveSyncPolicy each time.
            _autoSyncTimer?.Stop();
            var interval = TimeSpan.FromSeconds(AdaptiveSyncPolicy.RecommendedIntervalSeconds());
            _autoSyncTimer = ViewModels.UiTimer.Every(interval, async () =>
            {
                // Stopping at tick start keeps a slow tick from overlapping the next firing. The
                // finally block reschedules even if the tick throws, unless the view model was
                // disposed.
                _autoSyncTimer?.Stop();
                try
                {
                    await PerformAutoSyncTickAsync();
                }
                finally
                {
                    if (!_disposed) ScheduleNextAutoSync();
                }
            });
        }

        private async Task PerformAutoSyncTickAsync()
        {
            // A skipped tick does not advance _autoSyncTick, so the every-eighth cadence counts
            // only ticks that did work.
            if (IsLoading || IsSyncing) return;
            _autoSyncTick++;
            // Example: counted ticks 1 through 7 run incremental syncs, and tick 8 runs a forced
            // full reload followed by a full sync.
            if (_autoSyncTick % 8 == 0)
            {
                // Full list refresh(대형 JSON)는 저주기.
                await RefreshCalendarsAndSyncAsync(forceCalendarReload: true);
            }
            else
            {
                // 이벤트 동기화는 보이는 원격 캘린더만 증분으로 갱신.
                await SyncVisibleRemoteCalendarsAsync(incremental: true);
            }
        }

        private void SetupNetworkMonitor()
        {
            // Queued operations are replayed first, so the incremental sync that follows runs
            // after them.
            _network.OnConnectivityRestored = async () =>
            {
                await ReplayPendingOperationsAsync();
                await SyncVisibleRemoteCalendarsAsync(incremental: true);
            };
            _network.Start();
        }

        private Task ReplayPendingOperationsAsync()
            => CalendarPendingReplay.ReplayAsync(_pendingOps, _bridge, _store, "sidebar");

        private void ObserveBackgroundSync()
        {
            // Without a bus, no subscription is made and Dispose has nothing to release.
            if (_bus == null) return;
            _backgroundSyncSub = _bus.On<CalendarBackgroundSyncCompleted>()
                .Subscribe(evt => MarshalToUi(() =>
                {
                    // The handler only updates status and the redraw signal; it does not reload
                    // Calendars.
                    SyncRevision++;
                    LastSyncedAt = DateTime.Now;
                    SyncMessage = L("cal.syncChangedCount", evt.ChangedCount);
                }));
        }

        /// <summary>
        /// 원격 캘린더가 없는 계정에만 로컬 기본 캘린더를 제공한다.
        /// </summary>
        private List<SidebarCalendarItem> FallbackCalendars(List<string> nonRemoteAccounts)
        {
            // Each account gets one primary, owner, visible calendar with CalendarId
            // "local-default" and the Id VisibilityKey(email, "local-default"), so its visibility
            // persists like any other.
            return nonRemoteAccounts
                .Select((email, offset) => new SidebarCalendarItem
                {
                    AccountEmail = email,
                    CalendarId = "local-default",
                    Name = L("cal.defaultCalendar"),
                    ColorHex = FallbackColors[offset % FallbackColors.Length],
                    IsVisible = true,
                    IsPrimary = true,
                    AccessRole = "owner",
                    Provider = "local",
                    Id = SidebarCalendarItem.VisibilityKey(email, "local-default")
                })
                .ToList();
        }

        // ── 표시·정렬 기준점 ──────────────────

        private static List<SidebarCalendarItem> SortCalendars(List<SidebarCalendarItem> values)
        {
            // Example: calendars on "b@x" and "A@x" sort with A@x first; within an account the
            // primary comes first, then the rest by name, ignoring case.
            return values
                .OrderBy(c => c.AccountEmail, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(c => c.IsPrimary)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 저장된 표시 상태를 적용하고, 처음 본 캘린더는 현재 표시 상태를 기록한다.
        /// </summary>
        private void ApplyVisibility(List<SidebarCalendarItem> items)
        {
            foreach (var item in items)
            {
                if (_visibilityByKey.TryGetValue(item.Id, out var visible))
                {
                    item.IsVisible = visible;
                }
                else
                {
                    _visibilityByKey[item.Id] = item.IsVisible;
                }
            }

            // Saves on every call, even when no entry was added.
            PersistVisibility();
        }

        /// <summary>
        /// Only logs accounts whose remote calendars are about to be replaced by the local default.
        /// The catch keeps any failure in this logging from stopping the refresh.
        /// </summary>
        private void NoteRemoteListReplaced(List<string> fallbackAccounts)
        {
            try
            {
                foreach (var account in fallbackAccounts)
                {
                    var previousRemote = Calendars.Count(c =>
                        IsRemote(c) && string.Equals(c.AccountEmail?.Trim(), account.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (previousRemote > 0)
                    {
                        Serilog.Log.Warning("[CalendarSidebar] 원격 캘린더 목록이 비어 로컬 기본으로 대체 account={Account} 이전 원격 {Previous}개 — 캐시 덮음",
                            ViewModels.ActionLog.Account(account), previousRemote);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("[CalendarSidebar] 대체 판정 줄 생략 — {Kind}", ex.GetType().Name);
            }
        }

        private void RestoreCachedCalendars()
        {
            // An empty cache leaves Calendars as the empty array set at declaration.
            var cached = _state.LoadCalendars();
            if (cached.Count == 0)
                return;

            ApplyVisibility(cached);
            SetCalendars(SortCalendars(cached));
        }

        /// <summary>
        /// Example: the map {a:false, old:false} with linked [A, b] becomes {a:false, b:true};
        /// "old" is dropped and the saved map is replaced.
        /// </summary>
        private void EnsureAccountVisibility(List<string> linkedAccounts)
        {
            var normalized = linkedAccounts.Select(NormalizeAccountKey).ToList();
            var allowed = normalized.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var map = _accountVisibilityByEmail
                .Where(kv => allowed.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            foreach (var key in normalized)
            {
                if (!map.ContainsKey(key))
                    map[key] = true;
            }

            _accountVisibilityByEmail = map;
            PersistAccountVisibility();
        }

        private void RebuildVisibilityCaches()
        {
            // A calendar counts as visible only when both its own flag and its account's flag are
            // on.
            var visible = Calendars.Where(c => c.IsVisible && IsAccountVisible(c.AccountEmail)).ToList();
            _cachedVisibleCalendars = visible;
            _cachedVisibleCalendarIds = visible.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        }

        private void SetCalendars(List<SidebarCalendarItem> list)
        {
            Calendars = list;
            // Must follow the assignment because it reads Calendars.
            RebuildVisibilityCaches();
            // UI 프로퍼티 변경 후 구독자에게 한 번만 알림.
            CalendarsChangedHandler?.Invoke(list);
        }

        private void SetAccounts(List<string> linkedAccounts)
        {
            MarshalToUi(() =>
            {
                Accounts.Clear();
                foreach (var account in linkedAccounts)
                    Accounts.Add(account);
            });
        }

        /// <summary>
        /// Quietly does nothing when the Id is no longer listed, for example after a refresh
        /// removed it during the bridge call.
        /// </summary>
        private void SetColorLocally(string id, string hex)
        {
            var list = Calendars.ToList();
            var idx = list.FindIndex(c => c.Id == id);
            if (idx < 0) return;
            list[idx].ColorHex = hex;
            SetCalendars(list);
            _state.SaveCalendars(Calendars);
            SyncRevision++;
        }

        private void SetNameLocally(string id, string name)
        {
            var list = Calendars.ToList();
            var idx = list.FindIndex(c => c.Id == id);
            if (idx < 0) return;
            list[idx].Name = name;
            SetCalendars(list);
            _state.SaveCalendars(Calendars);
            SyncRevision++;
        }

        private void PersistVisibility()
        {
            _state.SaveVisibility(_visibilityByKey);
        }

        private void PersistAccountVisibility()
        {
            _state.SaveAccountVisibility(_accountVisibilityByEmail);
        }

        private static bool IsRemote(SidebarCalendarItem c)
        {
            var provider = (c.Provider ?? "").ToLowerInvariant();
            return IsRemoteProvider(provider);
        }

        /// <summary>
        /// Comparison is exact, so callers lower-case the provider first.
        /// </summary>
        private static bool IsRemoteProvider(string provider)
        {
            // 원격 범위는 google/outlook.
            return provider is "google" or "outlook";
        }

        private static string? NormalizeEmailFromItem(RemindItem item)
        {
            // Returns the trimmed, lower-cased EmailId, or null when it has no '@'; callers treat
            // null as an unknown account.
            var id = item.EmailId.Trim().ToLowerInvariant();
            if (!id.Contains('@'))
                return null;

            return id;
        }

        private static string NormalizeAccountKey(string account) => account.Trim().ToLowerInvariant();

        /// <summary>
        /// Runs the action through UiThread.Run, unlike the sync progress callback, which uses
        /// UiThread.Post.
        /// </summary>
        private static void MarshalToUi(Action action) => Lanrera.Windows.ViewModels.UiThread.Run(action);

        public void Dispose()
        {
            // Safe to call more than once; the flag also stops the timer callback from
            // rescheduling.
            if (_disposed) return;
            _disposed = true;
            _autoSyncTimer?.Stop();
            _autoSyncTimer = null;
            _backgroundSyncSub?.Dispose();
            // The callback is cleared before Stop so connectivity events no longer reach this
            // instance.
            _network.OnConnectivityRestored = null;
            _network.Stop();
        }
    }
}
