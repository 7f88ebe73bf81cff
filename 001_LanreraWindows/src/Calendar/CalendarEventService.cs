using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Calendar
{
    /// <summary>
    /// 캘린더 이벤트 서비스.
    ///
    /// 단일 이벤트 생성과 즉시 푸시를 맡는다:
    /// 대상 캘린더 해석 → 로컬 저장 → 원격 푸시 → 결과 로컬 반영의 네 단계.
    /// - 대상 캘린더는 사이드바 캐시 → (허용 시) 브리지 목록 → 제공자 기본 캘린더 순으로 정한다.
    /// - 로컬 우선: 푸시 전에 DB 에 저장한다.
    /// - 연결된 상태에서 푸시가 실패하면 재시도 큐에 넣는다.
    /// </summary>
    public sealed class CalendarEventService
    {
        private readonly RemindStore _store;
        private readonly GoogleCalendarBridge _bridge;
        private readonly PendingOperationStore _pendingOps;
        private readonly CalendarNetworkMonitor _network;
        private readonly ICalendarAccountDirectory _accounts;
        private readonly Func<IReadOnlyList<SidebarCalendarItem>> _cachedCalendars;

        /// <summary>
        /// 제공자 기본 캘린더 별칭 — outlook 'calendar', google 옛 별칭 'primary'.
        /// 푸시 대상이 별칭인지 실제 id 인지 로그에 남길 때 쓴다.
        /// </summary>
        internal const string AliasCalendarOutlook = "calendar";
        internal const string AliasCalendarGoogleLegacy = "primary";

        /// <summary>
        /// The public constructor reads the sidebar cache fresh from CalendarSidebarStateStore on
        /// every resolve.
        /// </summary>
        public CalendarEventService(
            RemindStore store,
            GoogleCalendarBridge bridge,
            PendingOperationStore pendingOps,
            CalendarNetworkMonitor network,
            ICalendarAccountDirectory accounts)
            : this(store, bridge, pendingOps, network, accounts, () => new CalendarSidebarStateStore().LoadCalendars())
        {
        }

        /// <summary>캐시 출처는 팩터리로 받아 DB 없이 시험할 수 있다.</summary>
        internal CalendarEventService(
            RemindStore store,
            GoogleCalendarBridge bridge,
            PendingOperationStore pendingOps,
            CalendarNetworkMonitor network,
            ICalendarAccountDirectory accounts,
            Func<IReadOnlyList<SidebarCalendarItem>> cachedCalendars)
        {
            _store = store;
            _bridge = bridge;
            _pendingOps = pendingOps;
            _network = network;
            _accounts = accounts;
            _cachedCalendars = cachedCalendars;
        }

        /// <summary>
        /// 사이드바 캐시 → (허용 시에 한해) 브리지 목록 조회 → 기본 캘린더 폴백 순으로 대상 캘린더를 정한다.
        /// 명시 캘린더가 있으면 그대로 쓰고, 원격 제공자가 아닌 계정이면 null.
        /// </summary>
        public async Task<SidebarCalendarItem?> ResolveTargetCalendarAsync(
            string account,
            SidebarCalendarItem? explicitCalendar = null,
            bool allowNetworkFallback = false,
            CancellationToken ct = default)
        {
            if (explicitCalendar is not null)
            {
                return explicitCalendar;
            }
            // Accounts are compared trimmed and lowercased throughout. An empty account yields no
            // calendar.
            var normalized = (account ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return null;
            }

            var provider = ProviderForAccount(normalized);
            // Only google and outlook accounts have a remote calendar. Any other provider,
            // including null, returns null here.
            if (provider is not ("google" or "outlook"))
            {
                return null;
            }

            // 1) 사이드바 캐시(네트워크 무관)
            try
            {
                // A throwing cache factory falls through to the next step instead of failing the
                // call.
                var list = _cachedCalendars()
                    .Where(c => c.AccountEmail.Trim().ToLowerInvariant() == normalized &&
                                string.Equals(c.Provider, provider, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A primary writable calendar wins, otherwise the first writable one in cache
                // order. Read-only calendars are never picked from the cache.
                var pick = list.FirstOrDefault(c => c.IsPrimary && c.IsWritable)
                           ?? list.FirstOrDefault(c => c.IsWritable);
                if (pick is not null)
                {
                    Log.Information(
                        "[CalendarEventService] 대상 캘린더 — source=sidebar-cache account={Account} calendarId={CalendarId} provider={Provider}",
                        Mask(normalized), Mask(pick.CalendarId), provider);
                    return pick;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CalendarEventService] 캘린더 캐시 읽기 실패 — 다음 단계로 ({Kind}) account={Account}", ex.GetType().Name, Mask(normalized));
            }

            // 2) 브리지 목록(명시 허용 시에 한해)
            if (allowNetworkFallback)
            {
                try
                {
                    var fetched = await _bridge.FetchCalendarsAsync(new[] { normalized }, ct).ConfigureAwait(false);
                    // Unlike the cache step, fetched calendars are not filtered by writability or
                    // by provider.
                    var pick = fetched.FirstOrDefault(c => c.IsPrimary && c.AccountEmail.Trim().ToLowerInvariant() == normalized)
                               ?? fetched.FirstOrDefault(c => c.AccountEmail.Trim().ToLowerInvariant() == normalized);
                    if (pick is not null)
                    {
                        Log.Information(
                            "[CalendarEventService] 대상 캘린더 — source=bridge-fetch account={Account} calendarId={CalendarId} provider={Provider}",
                            Mask(normalized), Mask(pick.CalendarId), pick.Provider ?? "nil");
                        return pick;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not caught here, so a cancelled fetch ends the whole
                    // resolve.
                    Log.Warning("[CalendarEventService] 캘린더 목록 조회 실패 — 별칭으로 ({Kind}) account={Account}", ex.GetType().Name, Mask(normalized));
                }
            }

            // 3) 기본 캘린더 폴백 — google 은 계정 주소, outlook 은 'calendar'
            Log.Warning(
                "[CalendarEventService] 캐시 · 목록 모두 대상 캘린더 없음 — 별칭 폴백 account={Account} provider={Provider}",
                Mask(normalized), provider);
            // Reached whenever nothing was found, so a google or outlook account always gets a
            // calendar from this method.
            return AliasCalendar(normalized, provider);
        }

        private static SidebarCalendarItem AliasCalendar(string account, string provider)
        {
            var isGoogle = provider == "google";
            var alias = isGoogle ? account : AliasCalendarOutlook;
            return new SidebarCalendarItem
            {
                Id = $"{account}::{alias}",
                AccountEmail = account,
                CalendarId = alias,
                Name = isGoogle ? "Default Calendar" : "Calendar",
                ColorHex = isGoogle ? "#4285F4" : "#0078D4",
                IsVisible = true,
                IsPrimary = true,
                AccessRole = "owner",
                Provider = provider,
            };
        }

        /// <summary>
        /// 항목을 원격으로 밀고, 성공한 결과를 (로컬에 있을 때) 로컬에 반영한다.
        /// 연결된 상태에서 푸시가 실패하면 재전송 큐(`PendingOperationStore`)에 넣는다.
        /// 연결이 끊긴 때의 실패는 여기서 큐잉하지 않는다.
        /// </summary>
        public async Task<IReadOnlyList<RemindItem>> PushAndPersistAsync(
            IReadOnlyList<RemindItem> items,
            SidebarCalendarItem calendar,
            string module,
            CancellationToken ct = default)
        {
            // The log calls the target an alias only when the calendar id is one of the two
            // provider default names. The Google fallback uses the account address as its id, so
            // the log counts it as real.
            var aliasTarget = string.Equals(calendar.CalendarId, AliasCalendarGoogleLegacy, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(calendar.CalendarId, AliasCalendarOutlook, StringComparison.OrdinalIgnoreCase);
            Log.Information(
                "[{Module}] push target — account={Account} calendarId={CalendarId} provider={Provider} idKind={IdKind} items={Count}",
                module, Mask(calendar.AccountEmail), Mask(calendar.CalendarId), calendar.Provider ?? "nil",
                aliasTarget ? "alias" : "real", items.Count);
            var synced = new List<RemindItem>();
            foreach (var item in items)
            {
                // Items are pushed one at a time in input order. A null result means that push
                // failed, and the loop goes on to the next item.
                var pushed = await _bridge.PushAsync(item, calendar, ct: ct).ConfigureAwait(false);
                if (pushed is not null)
                {
                    // When the item is not stored locally, the pushed value is kept as it is. The
                    // result therefore holds exactly one entry per successful push.
                    synced.Add(await _store.SaveIfExistsAsync(pushed, ct).ConfigureAwait(false) ?? pushed);
                }
                else if (_network.IsConnected)
                {
                    // A failed push is queued only while connected. When offline, the item is left
                    // out of the result and nothing is queued.
                    Log.Warning("[{Module}] push 실패 — 재시도 큐잉: {Id} account={Account} calendarId={CalendarId}", module, item.Id, Mask(calendar.AccountEmail), Mask(calendar.CalendarId));
                    _pendingOps.Enqueue(PendingOperationType.Push, item, calendar);
                }
            }
            // The result holds only pushed items, so an empty list means no push succeeded.
            return synced;
        }

        /// <summary>
        /// 다시 걸기 중 같은 메일에서 나온 옛 리마인드를 지운다(신규 + 옛것 두 벌 방지).
        /// keepIds = 방금 저장한 신규 — Id 로 직접 제외한다.
        /// 원격 삭제가 실패하면 재시도 큐에 넣고, 계정별 실패는 로그만 남긴다.
        /// </summary>
        public async Task<int> DeleteEarlierRemindersAsync(
            string linkUri,
            IReadOnlyCollection<string> keepIds,
            CancellationToken ct = default)
        {
            var removed = 0;
            IReadOnlyList<string> accounts;
            // If the account list cannot be read, nothing is deleted and 0 is returned.
            // Cancellation still propagates.
            try { accounts = await _accounts.LinkedEmailsAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(
                    "[CalendarEventService] 옛 리마인드 찾기 건너뜀 — 계정 목록 실패 reason={Code}",
                    ex.GetType().Name);
                return 0;
            }
            // Local time, because IsReminderOf compares r.Date against this same value.
            var now = DateTime.Now;
            // Accounts are trimmed, lowercased and deduplicated, so a mailbox that is listed twice
            // is scanned once.
            foreach (var account in accounts.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim().ToLowerInvariant()).Distinct())
            {
                try
                {
                    // Only reminders dated between now and ten years from now are scanned.
                    // Anything later is never removed.
                    var range = await _store.FetchRangeAsync(account, now, now.AddYears(10), ct).ConfigureAwait(false);
                    // keepIds is checked first, so a reminder that was just saved is never taken
                    // for an earlier copy, even when it matches every other test.
                    foreach (var old in range.Where(r => !keepIds.Contains(r.Id) && IsReminderOf(r, linkUri, now)))
                    {
                        // A calendar is resolved only for items that have a remote id, and never
                        // with network fallback. It is therefore either the sidebar pick or the
                        // alias calendar.
                        var calendar = string.IsNullOrEmpty(old.ExternalEventId)
                            ? null : await ResolveTargetCalendarAsync(account, null, false, ct).ConfigureAwait(false);
                        // 원격 실패는 재시도 큐잉으로 남긴다.
                        if (!string.IsNullOrEmpty(old.ExternalEventId) && !(await _bridge.DeleteAsync(old, calendar, ct).ConfigureAwait(false)))
                        {
                            Log.Warning("[CalendarEventService] 옛 리마인드 원격 삭제 실패 — 재시도 큐잉 id={Id}", old.Id);
                            _pendingOps.Enqueue(PendingOperationType.Delete, old, calendar);
                        }
                        // The local row is deleted even when the remote delete failed. The queued
                        // Delete operation keeps the item so the remote delete can be retried.
                        await _store.DeleteAsync(account, old.Id, ct).ConfigureAwait(false);
                        removed++;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An exception stops only this account's remaining items. Other accounts are
                    // still processed.
                    Log.Warning("[CalendarEventService] 옛 리마인드 지우기 실패 — 두 벌이 남을 수 있다 account={Account} reason={Code}", Mask(account), ex.GetType().Name);
                }
            }
            if (removed > 0) Log.Information("[CalendarEventService] 다시 걸기 — 옛 리마인드 일정 정리 count={Count}", removed);
            return removed;
        }

        /// <summary>
        /// "같은 리마인드"인가:
        /// 출처 메일 링크가 일치 + 아직 도래 전 + 취소되지 않음 + 반복 마스터 아님 + 스스로 만든 순수 알림.
        /// </summary>
        internal static bool IsReminderOf(RemindItem r, string linkUri, DateTime now)
            => string.Equals(CalendarEmailLink.Of(r), linkUri, StringComparison.Ordinal)
               && r.Date > now
               && !string.Equals(r.Status, "cancelled", StringComparison.OrdinalIgnoreCase)
               && !CalendarRecurrenceExpander.IsRecurringMaster(r)
               // 순수 리마인드는 참석자가 없고 제목·메모가 같다.
               && (r.Attendees is null || r.Attendees.Count == 0)
               && string.Equals(r.Title ?? string.Empty, r.Note ?? string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// 단일 이벤트 생성:
        /// 대상 캘린더 해석(사이드바 캐시 → 브리지 목록 → 기본 캘린더) → 로컬 1회 저장 → 원격 푸시.
        /// linkedEmailUri 가 있으면 메일 → 일정 링크를 확장 속성으로 함께 저장한다.
        /// 반환의 Pushed 는 원격 푸시 성공 여부.
        /// </summary>
        public async Task<(RemindItem Item, bool Pushed)?> CreateEventAsync(
            string title,
            DateTime start,
            DateTime? end,
            bool isAllDay,
            string? location,
            string? notes,
            string account,
            string? linkedEmailUri = null,
            SidebarCalendarItem? explicitCalendar = null,
            bool allowNetworkCalendarFallback = false,
            bool requireRemoteCalendar = false,
            string module = nameof(CalendarEventService),
            CancellationToken ct = default)
        {
            var normalized = (account ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                Log.Warning("[{Module}] 일정 만들기 거절 — 계정 없음", module);
                return null;
            }

            var target = await ResolveTargetCalendarAsync(normalized, explicitCalendar, allowNetworkCalendarFallback, ct).ConfigureAwait(false);
            // Without requireRemoteCalendar a null target is accepted, and the event is then
            // stored locally only.
            if (requireRemoteCalendar && target is null)
            {
                // 원격 캘린더가 필수인데 정하지 못했다 — 로컬에만 저장하지 않고 거절한다.
                Log.Warning(
                    "[{Module}] 일정 만들기 거절 — 원격 캘린더 필수인데 대상 없음(provider={Provider}) account={Account}",
                    module, ProviderForAccount(normalized) ?? "nil", Mask(normalized));
                return null;
            }
            // CreatedAt and UpdatedAt are UTC, while Date keeps the caller's start value
            // unchanged.
            var now = DateTime.UtcNow;
            var item = new RemindItem
            {
                Id = Guid.NewGuid().ToString(),
                EmailId = normalized,
                Date = start,
                EndDate = end,
                IsAllDay = isAllDay,
                Note = notes,
                Title = title,
                Location = location,
                Provider = target?.Provider,
                CalendarId = target?.CalendarId,
                Status = "confirmed",
                TimeZoneIdentifier = TimeZoneInfo.Local.Id,
                CreatedAt = now,
                UpdatedAt = now,
                ExtendedProperties = string.IsNullOrWhiteSpace(linkedEmailUri)
                    ? null : CalendarEmailLink.WithLink(null, linkedEmailUri.Trim()),
            };
            // The event is saved locally before any push, so it survives a failed or offline push.
            var saved = await _store.SaveAsync(item, ct).ConfigureAwait(false);
            if (saved is null)
            {
                Log.Warning("[{Module}] 일정 만들기 실패 — 기기 저장 실패 account={Account}", module, Mask(normalized));
                return null;
            }
            if (target is null)
            {
                // 원격 캘린더를 못 정했다 — 로컬까지만 저장. pushed=false 로 호출부가 판단한다.
                return (saved, false);
            }
            // A single-item push. An empty result means the push failed, and it was queued if the
            // network was connected.
            var pushed = await PushAndPersistAsync([saved], target, module, ct).ConfigureAwait(false);
            // 푸시에 성공했으면 원격 결과를 반영한 값을, 아니면 로컬 저장값을 돌려준다
            return (pushed.FirstOrDefault() ?? saved, pushed.Count > 0);
        }

        /// <summary>
        /// 연결된 계정의 제공자.
        /// 계정 디렉터리 값을 소문자로 정규화해 google / outlook(microsoft 포함)이면 채택하고,
        /// 그 밖이면 주소의 도메인에서 유도한다.
        /// </summary>
        public string? ProviderForAccount(string email)
        {
            // The directory value takes precedence over the domain, so an account on a custom
            // domain is still remote if the directory names its provider.
            var raw = _accounts.ProviderFor(email)?.Trim().ToLowerInvariant();
            if (raw == "google")
            {
                return "google";
            }
            if (raw is "outlook" or "microsoft")
            {
                return "outlook";
            }
            // Falls back to the address domain when the directory gives nothing or an unknown
            // value.
            return DetectProvider(email);
        }

        public bool IsRemoteAccount(string email)
        {
            var provider = ProviderForAccount(email);
            return provider is "google" or "outlook";
        }

        /// <summary>
        /// 주소(도메인)에서 제공자 유도. 알 수 없는 도메인이면 null.
        /// </summary>
        public static string? DetectProvider(string email)
        {
            // The domain is the part after the last '@'. An address without '@' uses the whole
            // string, which matches no list.
            var domain = (email ?? string.Empty).Trim().ToLowerInvariant().Split('@').LastOrDefault() ?? string.Empty;
            if (domain is "gmail.com" or "googlemail.com")
            {
                return "google";
            }
            // The same domains appear in MicrosoftConsumerDomains in CalendarProviderExtensions.
            // Keep both lists in step when adding one.
            if (domain is "outlook.com" or "hotmail.com" or "outlook.kr" or "hotmail.co.kr" or "hotmail.co.jp"
                or "hotmail.co.uk" or "live.com" or "live.co.kr" or "msn.com" or "hotmail.de" or "hotmail.fr"
                or "live.de" or "live.fr" or "outlook.jp" or "outlook.co.uk" or "outlook.de" or "outlook.fr"
                or "live.co.uk")
            {
                return "outlook";
            }
            return null;
        }

        /// <summary>
        /// 진단 로그용 가림 — 이메일 주소·캘린더 ID 가 로그에 그대로 남지 않게 한다.
        /// </summary>
        private static string Mask(string? text)
        {
            // Null or empty input prints "nil", so log fields are never blank.
            if (string.IsNullOrEmpty(text))
            {
                return "nil";
            }
            // Masking must not break the caller, so any exception becomes a fixed placeholder.
            try
            {
                return LogPrivacy.MaskEmails(text);
            }
            catch (Exception ex)
            {
                Log.Debug("[CalendarEventService] 가림 실패 ({Kind})", ex.GetType().Name);
                return "(가림 실패)";
            }
        }
    }
}
