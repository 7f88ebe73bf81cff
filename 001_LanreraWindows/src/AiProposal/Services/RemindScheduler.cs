using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AiProposal.Services;

/// 리마인드가 시각이 되어 울릴 때 실리는 이벤트다.
public sealed record RemindFiredEvent(
    string Id,
    string Title,
    DateTime FireAt,
    string? EmailId,
    string? AccountEmail,
    bool Overdue)
    : AppEvent;

/// 리마인드가 예약된 직후(영속 직후) 실리는 이벤트다 — OS 맡기기 재예약의 신호다.
public sealed record RemindScheduled(
    string Id,
    string Title,
    DateTime FireAt,
    string? EmailId,
    string? AccountEmail)
    : AppEvent;

/// 리마인드가 예약에서 제거된 직후(발화·삭제) 실리는 이벤트다 — OS 맡기기 회수의 신호다.
public sealed record RemindCancelled(
    string Id,
    string? EmailId,
    string? AccountEmail)
    : AppEvent;

/// <summary>
/// 리마인드 예약을 보관하고, 그 시각이 되면 <see cref="RemindFiredEvent"/> 를 싣는 스케줄러다.
///
/// <para>리마인드는 <b>앱 재시작을 견뎌야 한다</b> —
/// 그래서 예약분(<see cref="PendingReminder"/>)을 <c>pending-reminders.json</c> 으로 영속화하고,
/// <see cref="Start"/> 가 이를 읽어 timer 를 건다.
/// 지난 시각에 발화하지 못한 항목(앱 닫힌 사이)도 <see cref="RemindFiredEvent.Overdue"/>=true 로 즉시 싣는다.</para>
/// </summary>
public sealed class RemindScheduler : IDisposable
{
    /// <summary>발화 점검 주기(초) — 30초마다 시각을 넘긴 항목을 찾는다.</summary>
    private const int TickSeconds = 30;

    /// <summary>앱 세션에서 공유하는 인스턴스다.</summary>
    private static RemindScheduler? _shared;
    private static readonly object SharedLock = new();

    private readonly object _lock = new();
    private readonly List<PendingReminder> _items = new();
    private readonly EventBus _bus;
    private readonly string _rootDir;
    private const string FileName = "pending-reminders.json";
    private string _filePath;
    private Timer? _timer;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>리마인드 파일 — 읽기/쓰기 폴백은 "빈 목록으로 시작" 이다(예약한 리마인드가 울리지 않는다).</summary>
    private readonly GuardedJsonFile<List<PendingReminder>> _file;

    /// <summary>
    /// <paramref name="store"/> 를 넘기면 거기서 리마인드 항목이 지워지거나 옮겨질 때
    /// 아직 울리지 않은 예약도 거두거나 다시 건다.
    /// </summary>
    public RemindScheduler(AppPaths paths, EventBus bus, RemindStore? store = null)
    {
        _bus = bus;
        if (store is not null)
        {
            store.ItemDeleted += OnStoreItemDeleted;
            store.ItemMoved += OnStoreItemMoved;
        }
        _rootDir = paths.RootDir;
        _filePath = AccountDataFolder.PathUnder(_rootDir, FileName);
        _file = new GuardedJsonFile<List<PendingReminder>>(() => _filePath, "[RemindScheduler] 미발화 리마인드", JsonOpts,
            " — 빈 목록으로 시작(예약한 리마인드가 울리지 않는다)");
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    /// <summary>
    /// 계정 전환 신호 — 메모리를 비우고 새 계정 파일로 갈아탄 뒤, 이미 돌고 있으면
    /// 새 파일로 복원한다(Start 가 멈춰 있었다면 다음 Start 가 읽는다).
    /// </summary>
    private void ReloadForAccount()
    {
        lock (_lock)
        {
            _items.Clear();
            _filePath = AccountDataFolder.PathUnder(_rootDir, FileName);
            // When Start has not run yet, the list stays empty and the next Start loads the new
            // account's file.
            if (_started) LoadLocked();
        }
    }

    /// <summary>
    /// 앱 세션에서 쓸 스케줄러 싱글톤을 돌려준다.
    /// 이미 만들어진 인스턴스가 있으면 그대로 돌려줘 대기분을 공유한다 — 발화 점검 timer 도 한 벌만 돈다.
    /// </summary>
    public static RemindScheduler GetOrCreate(IServiceProvider sp)
    {
        lock (SharedLock)
        {
            if (_shared is not null) return _shared;
            // Only a scheduler built here or resolved from the container is started; the store
            // hooks exist only if the container supplied one with a store.
            _shared = (RemindScheduler?)sp.GetService(typeof(RemindScheduler))
                ?? new RemindScheduler(
                    (AppPaths)sp.GetService(typeof(AppPaths))!,
                    (EventBus)sp.GetService(typeof(EventBus))!);
            _shared.Start();
            return _shared;
        }
    }

    private bool _started;

    /// <summary>맡겨 둔 리마인드(스냅샷)를 발화 순으로 돌려준다.</summary>
    public IReadOnlyList<PendingReminder> PendingItems
    {
        // Returns a sorted copy, so callers can enumerate it without holding the lock.
        get { lock (_lock) return _items.OrderBy(i => i.FireAt).ToList(); }
    }

    /// <summary>여러 번 불려도 한 번만 돈다 — 처음 호출 때 디스크에서 복원하고 timer 를 건다.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;
            LoadLocked();
            // The first check runs two seconds after start, so items that fell due while the app
            // was closed fire almost at once.
            _timer = new Timer(_ => OnTick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(TickSeconds));
        }
    }

    /// <summary>
    /// 지정 시각들에 리마인드를 건다. 같은 키의 알림이 이미 있으면 갈아 끼운다.
    /// </summary>
    public bool Schedule(IReadOnlyList<DateTime> dates, string? title = null, string? emailId = null, string? accountEmail = null)
    {
        // Start is called outside _lock because it takes the same lock itself.
        Start();  // 아직 돌지 않았다면 시작한다 — 멱등
        try
        {
            var fresh = new List<PendingReminder>();
            lock (_lock)
            {
                for (int i = 0; i < dates.Count; i++)
                {
                    var at = dates[i];
                    // Ids derive from the position in dates plus UTC Unix seconds, so an entry at
                    // 2025-01-01 00:00:00 UTC in slot 0 becomes "rem-0-1735689600"; scheduling the
                    // same instant in the same slot for the same mail and account replaces the
                    // earlier entry.
                    long e = new DateTimeOffset(at.ToUniversalTime()).ToUnixTimeSeconds();
                    var id = $"rem-{i}-{e}";

                    var replaceKey = ExternalCreateGate.ReminderKey(id, emailId, accountEmail);
                    // Removal compares the same key that SaveLocked uses for merging, so a
                    // replaced entry is not added back from disk unless the disk copy carries a
                    // different key.
                    int replaced = _items.RemoveAll(x =>
                        ExternalCreateGate.ReminderKey(x.Id, x.EmailId, x.AccountEmail) == replaceKey);
                    if (replaced > 0)
                        Log.Information("[RemindScheduler] 같은 알림이 이미 있다 — 바꿔 끼운다 id={Id} replaced={Count}", id, replaced);
                    var pr = new PendingReminder
                    {
                        Id = id,
                        Title = string.IsNullOrWhiteSpace(title) ? "Lanrera Reminder" : title,
                        FireAt = at,
                        EmailId = emailId,
                        AccountEmail = accountEmail
                    };
                    _items.Add(pr);
                    fresh.Add(pr);
                }
                SaveLocked();
            }

            foreach (var r in fresh)
            {
                try { _bus.Publish(new RemindScheduled(r.Id, r.Title, r.FireAt, r.EmailId, r.AccountEmail)); }
                catch (Exception ex) { Log.Warning(ex, "[RemindScheduler] OS 맡기기 신호 실패 — 앱 안 타이머만 쓴다"); }
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RemindScheduler] 예약 실패");
            return false;
        }
    }

    /// <summary>
    /// 캘린더 항목에 걸린 메일 링크에서 메일 식별자를 꺼낸다. 링크가 없으면 null 이다.
    /// </summary>
    private static string? MailIdOf(RemindItem item)
    {
        if (!CalendarEmailLink.TryParse(CalendarEmailLink.Of(item), out var _, out var mailId)) return null;
        return mailId;
    }

    /// <summary>
    /// 메일에 걸린 미발화 알림을 거둔다. <paramref name="at"/> 이 있으면 같은 분의 것만,
    /// <paramref name="accountEmail"/> 이 있으면 같은 계정의 것만 거둔다. 거둔 수를 돌려준다.
    /// </summary>
    public int CancelForMail(string? emailId, DateTime? at = null, string? accountEmail = null)
    {
        if (string.IsNullOrEmpty(emailId)) return 0;
        return RemoveLockedAndNotify(x => x.EmailId == emailId
            && (at is null || SameMinute(x.FireAt, at.Value))
            && (accountEmail is null || string.Equals(x.AccountEmail, accountEmail, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>조건에 맞는 미발화 알림을 메모리·파일에서 거두고, 파일을 갱신한 뒤 거둔 것마다 <see cref="RemindCancelled"/> 를 실어 준다.</summary>
    private int RemoveLockedAndNotify(Func<PendingReminder, bool> match)
    {
        List<PendingReminder> gone;
        lock (_lock)
        {
            gone = _items.Where(match).ToList();
            if (gone.Count == 0) return 0;
            _items.RemoveAll(x => gone.Contains(x));
            SaveLocked();   // 거두기도 디스크에 반영 — 발화 처리(OnTick)와 같은 원칙
        }
        // Publishing happens outside the lock so handlers that call back into the scheduler, such
        // as Schedule or CancelForMail, do not run while _lock is held.
        foreach (var r in gone)   // 잠금 밖에서 싣는다
        {
            Log.Information("[RemindScheduler] 알림 거둠 id={Id}", r.Id);
            try { _bus.Publish(new RemindCancelled(r.Id, r.EmailId, r.AccountEmail)); }
            catch (Exception ex) { Log.Warning(ex, "[RemindScheduler] 거두기 신호 실패 — OS 에 맡긴 알림이 남을 수 있다 id={Id}", r.Id); }
        }
        return gone.Count;
    }

    /// <summary>
    /// The comparison ignores seconds and Kind, so 09:30:00 and 09:30:59 on the same date count as
    /// equal.
    /// </summary>
    private static bool SameMinute(DateTime a, DateTime b) => a.Date == b.Date && a.Hour == b.Hour && a.Minute == b.Minute;

    private void OnStoreItemDeleted(RemindItem item)
    {
        var rem = MailIdOf(item);
        if (rem is null) return;   // 메일에 걸리지 않은 캘린더 항목 — 이 모듈 대상이 아니다
        // The calendar item's mail id is matched as the reminder's EmailId, and the item's EmailId
        // is passed as the account filter, mirroring the argument order used in OnStoreItemMoved.
        CancelForMail(rem, item.Date, item.EmailId);
    }

    /// <summary>
    /// 옮겨진 항목의 옛 시각 예약을 거두고, 새 시각이 미래면 다시 건다.
    /// 옛 시각에 거둘 것이 없었으면 아무것도 하지 않는다.
    /// </summary>
    private void OnStoreItemMoved(DateTime was, RemindItem item)
    {
        var rem = MailIdOf(item);
        if (rem is null) return;
        var src = CancelForMail(rem, was, item.EmailId);
        // Nothing is rescheduled when the old time had no pending reminder, so moving a reminder
        // that already fired or was withdrawn does not create a new one.
        if (src == 0) return;
        // A new time in the past is not rescheduled, because OnTick would fire it immediately as
        // overdue.
        if (item.Date > DateTime.Now)
            Schedule(new[] { item.Date }, item.Title, rem, item.EmailId);
    }

    private void OnTick()
    {
        var now = DateTime.Now;
        List<PendingReminder> due;
        lock (_lock)
        {
            // Due items are removed and saved before publishing, so a crash after the save drops
            // them instead of firing them twice after a restart.
            due = _items.Where(i => i.FireAt <= now).ToList();
            if (due.Count == 0) return;
            _items.RemoveAll(i => i.FireAt <= now);
            SaveLocked();
        }
        foreach (var item in due)
        {
            // A one-minute grace separates a normal firing from a late one; with a 30-second tick,
            // an on-time item is seen at most about 30 seconds late, so anything past 60 seconds
            // most likely waited while the app was closed.
            bool overdue = now - item.FireAt > TimeSpan.FromSeconds(60);
            Log.Information("[RemindScheduler] 리마인드 발화: {Id} ({Title}) overdue={Overdue}", item.Id, LogPrivacy.Shape(item.Title), overdue);
            try { _bus.Publish(new RemindFiredEvent(item.Id, item.Title, item.FireAt, item.EmailId, item.AccountEmail, overdue)); }
            catch (Exception ex) { Log.Warning(ex, "[RemindScheduler] 발화 이벤트 발행 실패"); }
        }
    }

    private void LoadLocked()
    {
        var list = _file.Load();
        // A null result leaves the current items untouched; ReloadForAccount has already cleared
        // them in that case.
        if (list is null) return;
        _items.Clear();
        _items.AddRange(list);
        Log.Information("[RemindScheduler] 미발화 리마인드 {Count}건 복원", _items.Count);
    }

    private void SaveLocked()
    {
        try
        {
            // The second callback merges entries found on disk but absent from memory back into
            // _items before writing, so records written by another holder of the file survive; it
            // therefore can also revive entries that were removed here if the file still holds
            // them.
            _file.Save(
                () => _items.ToList(),
                disk => { foreach (var r in disk) if (!_items.Any(x => KeyOf(x) == KeyOf(r))) _items.Add(r); });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RemindScheduler] 영속화 실패");
        }
    }
    private static string KeyOf(PendingReminder r) => ExternalCreateGate.ReminderKey(r.Id, r.EmailId, r.AccountEmail);

    /// <summary>OS 알림 예약의 idempotency ID — reminder 식별 단위(예약 식별자+메일+계정)에서 파생. XML 특수문자 방지 위해 해시</summary>
    public static string OsNotificationId(string id, string? emailId, string? accountEmail)
    {
        var key = ExternalCreateGate.ReminderKey(id, emailId, accountEmail);
        // The 24 hex characters keep the first 96 bits of the SHA-256 digest, so ids stay short
        // and free of characters from the mail or account values.
        return "lanrera-remind-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24).ToLowerInvariant();
    }

    public void Dispose()
    {
        // Only the timer stops; store event handlers and the account subscription are not detached
        // here.
        _timer?.Dispose();
        _timer = null;
    }

    public sealed class PendingReminder
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public DateTime FireAt { get; set; }
        public string? EmailId { get; set; }
        public string? AccountEmail { get; set; }
    }
}
