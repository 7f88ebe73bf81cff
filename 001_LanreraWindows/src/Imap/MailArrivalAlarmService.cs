using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.Imap;

/// <summary>
/// 백그라운드 새 메일 도착 알람 서비스. EventBus 로 발행된
/// <see cref="EmailChangeBatch"/> 안에서 *헤더 insert* 만 골라 알람 방출.
///
/// 노이즈 차단 필터:
/// 1) <b>sender==self</b> — 본인이 보낸 메일(draft/sent) 은 제외. header 의
///    <c>IsDraft</c>/<c>IsOutgoing</c>/<c>InboxType</c>/<c>FolderRole</c> 로 판단.
/// 2) <b>seen tracker / IsRead</b> — 이미 본 메일, 서버에서 읽음 표시된 메일은 알람 안 함.
/// 3) <b>(옵션) 조직 그룹 필터</b> — 특정 조직 멤버 메일만.
/// </summary>
public sealed class MailArrivalAlarmService
{
    public static readonly MailArrivalAlarmService Shared = new();

    private readonly object _gate = new();
    private IDisposable? _sub;
    private readonly HashSet<string> _alarmedIds = new();
    private DateTime _alarmedCleanupAt = DateTime.UtcNow;

    /// <summary>새 메일로 인정하는 도착 시각 윈도우.</summary>
    private static readonly TimeSpan RecentArrivalWindow = TimeSpan.FromSeconds(600); // 10분

    /// <summary>취합 윈도우 — 이 시간 안에 도착한 알림을 *한 번* 에 모은다.
    /// 마지막 입력 후 묵음 시점에 한 번만 플러시한다.</summary>
    internal static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(1);

    private readonly Subject<Unit> _arrivals = new();
    private readonly List<PendingNewMail> _pending = new();
    private IDisposable? _coalesceSub;

    /// <summary>한 방출 사이클을 다 모아도 건수가 이 값 *미만* 이면 건별 알림 유지(취합 안 함).</summary>
    internal const int ConsolidateThreshold = 8;

    private MailArrivalAlarmService() { }

    public void Start()
    {
        var bus = AppServices.Provider?.GetService<EventBus>();
        if (bus is null) { Log.Warning("[MailAlarm] EventBus 미해결 — 새 메일 알람 비활성"); return; }

        // Start may be called more than once; a non-null subscription means it is already running,
        // so a second call neither resubscribes nor double-counts events.
        lock (_gate)
        {
            if (_sub is not null) return;
            _sub = bus.On<EmailChangeBatch>()
                .SelectMany(batch => batch.Changes)
                .Where(evt => evt.Kind == EmailChangeKind.HeaderInserted)
                .ObserveOn(UiThread.Scheduler)
                .Subscribe(Handle);

            // 도착 이벤트를 CoalesceWindow 묵음 기준으로 묶어 한 번만 플러시 (ObserveOn 으로 UI 스레드).
            _coalesceSub = _arrivals
                .Throttle(CoalesceWindow)
                .ObserveOn(UiThread.Scheduler)
                .Subscribe(_ => FlushCoalesced());
        }

        // 기동 시점에 이미 관측된 메일을 seen tracker 에 시드 — 기존 메일에 알람이 뜨지 않도록.
        _ = SeedSeenTrackerAsync();

        Log.Information("[MailAlarm] 새 메일 도착 알람 서비스 시작");
    }

    public void Stop()
    {
        lock (_gate)
        {
            _sub?.Dispose();
            _sub = null;
            _coalesceSub?.Dispose();
            _coalesceSub = null;
        }

        // 종료 시점에 아직 묶지 못한 도착분을 플러시한다.
        try { FlushCoalesced(); } catch { /* 알림 인프라 미기동 등 — 종료를 막지 않음 */ }

        // 종료 시점 미저장 seen 상태 flush.
        NewMailSeenTracker.Shared.Flush();
    }

    /// <summary>
    /// 연결된 계정들의 관측 메일을 tracker 에 *시드* — 기동 시점 관측된 메일은 모두
    /// "이미 본 것" 으로 등록되어, 이후 새로 도착하는 메일만 배너 발사.
    /// </summary>
    private static async Task SeedSeenTrackerAsync()
    {
        try
        {
            // Seeding happens once; both Start and the first EmitAsync may call it, and the
            // tracker's SeedIfNeeded also guards against a second seed.
            if (NewMailSeenTracker.Shared.IsSeeded) return;
            var persistence = AppServices.Provider?.GetService<PersistenceController>();
            var userMgr = AppServices.Provider?.GetService<UserManager>();
            if (persistence is null || userMgr is null) return;

            var linked = await userMgr.GetLinkedEmailsAsync();
            var pairs = new List<(DateTime? Timestamp, string Id)>();
            foreach (var user in linked)
            {
                if (string.IsNullOrWhiteSpace(user.Email)) continue;
                try
                {
                    await using var ctx = persistence.OpenStoreFor(user.Email!).Create();
                    var rows = await ctx.Emails.AsNoTracking()
                        .Select(e => new { e.Id, e.Timestamp })
                        .ToListAsync();
                    foreach (var r in rows) pairs.Add((r.Timestamp, r.Id));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[MailAlarm] 시드 스냅샷 실패: {Email}", LogPrivacy.MaskEmails(user.Email!));
                }
            }
            // 도착 시각 오름차순으로 정렬해서 넘김 (시각 없음은 가장 앞).
            var ordered = pairs
                .OrderBy(p => p.Timestamp ?? DateTime.MinValue)
                .Select(p => p.Id)
                .ToList();
            NewMailSeenTracker.Shared.SeedIfNeeded(ordered);
            Log.Information("[MailAlarm] 처음 관측 baseline 시드 — {Count}건", ordered.Count);
        }
        catch (Exception ex) { Log.Warning(ex, "[MailAlarm] 시드 실패 — 빈 baseline 으로 진행"); }
    }

    private void Handle(EmailChanged evt)
    {
        // 반송(NDR) 알림 후보 검토는 SendBounceNotice.Shared 에 위임.
        SendBounceNotice.Shared.Consider(evt.AccountEmail, evt.EmailId?.Trim());

        // 새 메일 알림이 꺼져 있으면 중단.
        if (!NotificationPreferences.Shared.IsEnabled(NotificationCategory.NewMail)) return;

        var id = evt.EmailId?.Trim();
        if (string.IsNullOrEmpty(id)) return;

        lock (_gate)
        {
            // _alarmedIds 가 오래되었거나 폭증하면 dedup 집합 초기화.
            if (DateTime.UtcNow - _alarmedCleanupAt > TimeSpan.FromSeconds(600) || _alarmedIds.Count > 10_000)
            {
                _alarmedIds.Clear();
                _alarmedCleanupAt = DateTime.UtcNow;
            }
            // This check happens before the async fetch, so two inserts of the same id arriving
            // together can both pass here; the id is only added after all filters succeed.
            if (_alarmedIds.Contains(id)) return;
        }

        // Fire-and-forget: EmitAsync catches and logs its own exceptions, so nothing escapes into
        // the Rx pipeline and ends the subscription.
        _ = EmitAsync(evt.AccountEmail, id);
    }

    private async Task EmitAsync(string accountEmail, string id)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(accountEmail)) return;
            var email = await FetchEmailAsync(accountEmail, id);
            if (email is null) return;

            // 1) sender==self 제외 (draft/sent), 휴지통/스팸·오래된 메일 제외.
            if (!IsRecentIncoming(email)) return;

            // 2) 시드된 *seen 집합* 에 있으면 "이미 본 메일" → 알람 억제.
            //    아직 시드되지 않았다면 시드를 먼저 시도한다.
            if (!NewMailSeenTracker.Shared.IsSeeded)
            {
                await SeedSeenTrackerAsync();
            }
            // ConsiderNew both tests and records the id, so this runs after the self/trash/age
            // filters; mail dropped earlier never enters the seen set.
            if (NewMailSeenTracker.Shared.ConsiderNew(new[] { id }).Count == 0) return;
            // 서버에서 읽음 표시된 메일도 제외.
            if (email.IsRead) return;

            // 3) 조직 필터 (옵션).
            var orgIds = NotificationPreferences.Shared.MailAlarmOrgIds();
            // An empty org set means no filter; a sender without an address is dropped only when a
            // filter is active.
            if (orgIds.Count > 0)
            {
                var sender = email.Email?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(sender)) return;
                var members = await MemberEmailsAsync(accountEmail, orgIds);
                // If the member lookup fails it returns an empty set, so with a filter configured
                // every mail is suppressed rather than shown.
                if (!members.Contains(sender)) return;
            }

            lock (_gate)
            {
                // The id is recorded under the same lock as the pending item so a later flush and
                // the dedup set stay consistent.
                _alarmedIds.Add(id);
                _pending.Add(new PendingNewMail(
                    id, email.Sender, email.Subject,
                    string.IsNullOrWhiteSpace(email.AccountEmail) ? accountEmail : email.AccountEmail!.Trim()));
            }

            // 즉시 배너 발사 대신 취합 윈도우에 적재.
            _arrivals.OnNext(Unit.Default);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MailAlarm] emit 실패 — 알람 생략");
        }
    }

    /// <summary>취합 윈도우가 조용해지면 누적된 도착분을 한 번에 꺼낸다.</summary>
    private void FlushCoalesced()
    {
        List<PendingNewMail> batch;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            // The list is copied and cleared under the lock, so arrivals during the banner calls
            // go to the next flush instead of being lost or shown twice.
            batch = new List<PendingNewMail>(_pending);
            _pending.Clear();
        }

        try
        {
            // With the threshold of 8, a burst of 7 gives 7 banners while a burst of 8 gives one
            // combined banner.
            if (ShouldConsolidate(batch.Count))
            {
                // The combined banner names and routes to the first queued item, which is the
                // earliest-completed emit, not necessarily the earliest timestamp.
                var (title, body) = DescribeConsolidated(batch[0].Sender, batch.Count);
                // 묶음은 *대표 1건* 의 account/mail 로 라우팅.
                WorkflowAlarmCenter.Shared.Show(title, body, "envelope.badge.fill", AlarmGroup.Mail,
                    routeMailId: batch[0].Id, routeMailAccount: batch[0].Account);
                Log.Information("[MailAlarm] 새 메일 통합 알람: {Count}건 → 배너 1건", batch.Count);
            }
            else
            {
                // 8건 미만은 건별 알림 유지 — 한 건마다 개별 클릭 라우팅.
                foreach (var item in batch)
                {
                    var (title, body) = DescribeSingle(item.Sender, item.Subject);
                    WorkflowAlarmCenter.Shared.Show(title, body, "envelope.badge.fill", AlarmGroup.Mail,
                        routeMailId: item.Id, routeMailAccount: item.Account);
                    Log.Information("[MailAlarm] 새 메일 알람: 제목 {Title} mail={Mail}",
                        LogPrivacy.Shape(title), LogPrivacy.MailTag(item.Id));
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the batch has already been removed from the pending list, so those alarms
            // are dropped, not retried.
            Log.Warning(ex, "[MailAlarm] flush 실패 — {Count}건 알람 생략", batch.Count);
        }
    }

    /// <summary>한 방출 사이클의 대상 건수 → 발사할 배너 수.
    /// <see cref="ConsolidateThreshold"/> 이상이면 통합 1건, 미만이면 건별. 0건은 발사 없음(0).</summary>
    internal static int PlannedBannerCount(int alertableCount)
    {
        // Zero or negative counts give no banners, so a count of 0 never reaches
        // ShouldConsolidate.
        if (alertableCount <= 0) return 0;
        return ShouldConsolidate(alertableCount) ? 1 : alertableCount;
    }

    internal static bool ShouldConsolidate(int alertableCount) => alertableCount >= ConsolidateThreshold;

    /// <summary>취합 대기 중인 새 메일 건 — 화면 문구·라우팅에 필요한 최소 필드.
    /// <c>Id</c>=mailId(클릭 포커스), <c>Account</c>=배너의 계정.</summary>
    private sealed record PendingNewMail(string Id, string? Sender, string? Subject, string Account);

    private static async Task<Lanrera.Windows.Models.EmailEntity?> FetchEmailAsync(string accountEmail, string id)
    {
        var persistence = AppServices.Provider?.GetService<PersistenceController>();
        if (persistence is null) return null;
        await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
    }

    /// <summary>알람 후보 자격 — *발신자가 본인이 아니고* 도착 시각이 충분히 최근.</summary>
    private static bool IsRecentIncoming(Lanrera.Windows.Models.EmailEntity e)
    {
        if (IsSelfAuthored(e)) return false;
        // 휴지통/스팸 폴더 메일은 새 메일 알람 제외.
        if (GraphFolderRole.IsTrashOrSpam(e.FolderRole)) return false;
        if (e.Timestamp is not { } ts) return false;

        // 도착 시각이 짧은 윈도우(10분) 안에 있어야 새 메일 — 백필/재동기 시 옛 메일에
        // 알람이 쏟아지는 사고 방지. 시각 종류 미지정은 UTC 로 간주해서 비교.
        var threshold = RecentArrivalWindow;
        // Unspecified kind is treated as UTC rather than local; a Local-kind value is converted.
        // For example, a stored 09:00 Unspecified is compared as 09:00 UTC.
        var utc = ts.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(ts, DateTimeKind.Utc) : ts.ToUniversalTime();
        // The difference is only bounded above, so a timestamp in the future still counts as
        // recent.
        return DateTime.UtcNow - utc <= threshold;
    }

    internal static bool IsSelfAuthored(Lanrera.Windows.Models.EmailEntity e)
    {
        if (e.IsDraft) return true;
        if (e.IsOutgoing) return true;
        if (string.Equals(e.InboxType, "Draft", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(e.InboxType, "Sent", StringComparison.OrdinalIgnoreCase)) return true;
        // FolderRole can hold several comma-separated roles; any draft or sent role marks the mail
        // as self-authored. A null role gives an empty list.
        var roles = (e.FolderRole ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return roles.Any(r => string.Equals(r, "draft", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(r, "sent", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>조직의 사람 멤버 이메일 집합 (lower-cased). 조회 실패 시 빈 집합.</summary>
    private static async Task<HashSet<string>> MemberEmailsAsync(string accountEmail, IReadOnlySet<string> orgIds)
    {
        var result = new HashSet<string>();
        try
        {
            // Org ids that are not valid GUIDs are ignored; if none parse the result is empty,
            // which suppresses every alarm while a filter is set.
            var guids = orgIds.Select(s => Guid.TryParse(s, out var g) ? (Guid?)g : null)
                              .Where(g => g.HasValue)
                              .Select(g => g!.Value)
                              .ToHashSet();
            if (guids.Count == 0) return result;
            var persistence = AppServices.Provider?.GetService<PersistenceController>();
            if (persistence is null) return result;
            await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
            var emails = await ctx.NetworkOrganizationMemberships.AsNoTracking()
                .Where(m => guids.Contains(m.OrganizationId))
                .Join(ctx.NetworkContacts.AsNoTracking(), m => m.ContactId, c => c.Id, (m, c) => c.PrimaryEmail)
                .ToListAsync();
            foreach (var raw in emails)
            {
                // Addresses are trimmed and lower-cased to match the sender normalisation in
                // EmitAsync.
                var e = raw?.Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(e)) result.Add(e);
            }
        }
        catch (Exception ex) { Log.Warning(ex, "[MailAlarm] 조직 구성원 조회 실패 — 필터 미적용(빈 집합)"); }
        return result;
    }

    /// <summary>단건 배너의 제목/본문 — 발신자 있으면 제목=발신자, 없으면 라벨 폴백.
    /// 제목이 비면 본문은 라벨 폴백으로 메움.</summary>
    private static (string title, string body) DescribeSingle(string? rawSender, string? rawSubject)
    {
        var sender = rawSender?.Trim();
        var subject = CleanSubject(rawSubject);
        var hasSender = !string.IsNullOrEmpty(sender);
        var hasSubject = !string.IsNullOrEmpty(subject);
        var title = hasSender ? sender! : InsightLocalizer.L("wf.alarm.newMail.title");
        var body = hasSubject ? subject! : InsightLocalizer.L("wf.alarm.newMail.arrived");
        return (title, body);
    }

    /// <summary>N건 통합 배너의 제목/본문 — 대표 발신자가 없으면 라벨 폴백.</summary>
    private static (string title, string body) DescribeConsolidated(string? rawLeadSender, int count)
    {
        var sender = rawLeadSender?.Trim();
        var speaker = string.IsNullOrEmpty(sender) ? InsightLocalizer.L("wf.alarm.newMail.multipleSenders") : sender!;
        return (InsightLocalizer.L("wf.alarm.newMail.countTitle", count),
                InsightLocalizer.L("wf.alarm.newMail.countBody", speaker, count));
    }

    /// <summary>CleanSubject — markdown `**` 제거 + 양쪽 trim.</summary>
    private static string CleanSubject(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Only paired asterisks are removed; a single asterisk stays. If the result is empty,
        // DescribeSingle falls back to the label.
        var s = raw.Replace("**", "");
        return s.Trim();
    }
}
