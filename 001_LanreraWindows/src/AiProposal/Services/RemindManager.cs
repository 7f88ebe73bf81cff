using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// remind 실행 커널.
///
/// 메일을 캘린더 알림으로 등록한다 — 로컬 저장, 원격 캘린더 반영, 같은 메일의 이전 알림 정리,
/// 로컬 알림 예약, 메일 Action JSON 기록, 감사 로그까지 한 경로로 처리한다.
/// 사람/AI 제안에 관계없이 어떤 경로든 이 한 커널로 들어온다.
/// </summary>
public sealed class RemindManager
{
    private const string RemindLogFileName = "collab.reminds.v1.json";
    private const int    RemindLogLimit    = 200;

    private readonly RemindStore               _store;
    private readonly CalendarEventService      _events;
    private readonly ICalendarAccountDirectory _accounts;
    private readonly UserManager               _users;
    private readonly SessionManager            _session;
    private readonly EmailActionHelper         _actionHelper;
    private readonly RemindScheduler           _scheduler;
    private readonly AppPaths                  _paths;

    public RemindManager(
        RemindStore               store,
        CalendarEventService      events,
        ICalendarAccountDirectory accounts,
        UserManager               users,
        SessionManager            session,
        EmailActionHelper         actionHelper,
        RemindScheduler           scheduler,
        AppPaths                  paths)
    {
        _store       = store;
        _events      = events;
        _accounts    = accounts;
        _users       = users;
        _session     = session;
        _actionHelper = actionHelper;
        _scheduler   = scheduler;
        _paths       = paths;
    }

    /// <summary>DI 조립점 — 등록돼 있지 않으면 서비스 공급자에서 의존성을 꺼내 새로 만든다.</summary>
    public static RemindManager FromServices(IServiceProvider sp) =>
        (RemindManager?)sp.GetService(typeof(RemindManager))
        ?? new RemindManager(
            (RemindStore?)sp.GetService(typeof(RemindStore))!,
            (CalendarEventService?)sp.GetService(typeof(CalendarEventService))!,
            (ICalendarAccountDirectory?)sp.GetService(typeof(ICalendarAccountDirectory))!,
            (UserManager?)sp.GetService(typeof(UserManager))!,
            (SessionManager?)sp.GetService(typeof(SessionManager))!,
            (EmailActionHelper?)sp.GetService(typeof(EmailActionHelper))!,
            RemindScheduler.GetOrCreate(sp),
            (AppPaths?)sp.GetService(typeof(AppPaths))!);

    // ──────────────────────────────────────────────────────────────────────
    // 공개 진입점
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 단일 알림 진입점.
    /// date 와 title 은 <email.Action> JSON 의 'remind_date' / 'remind_title' 에 기록/갱신한다.
    /// 성공 true / 실패 false.
    /// </summary>
    public Task<bool> RemindAsync(
        EmailEntity email, DateTime date, string title, CancellationToken ct = default)
        => RemindAsync(email, date, title, null, ct);

    /// <summary>
    /// 캘린더 팝업에서 선택한 계정/캘린더를 그대로 받는 게이트.
    /// 기존 3-인자 호출부는 `preferredCalendar = null`로 남아 자동 선택 경로를 탄다.
    /// </summary>
    public async Task<bool> RemindAsync(
        EmailEntity email,
        DateTime date,
        string title,
        SidebarCalendarItem? preferredCalendar,
        CancellationToken ct = default)
    {
        // Ids, titles and emails pass through LogPrivacy or MaskForLog so raw addresses never
        // reach the log.
        Serilog.Log.Information(
            "[RemindManager] remind 요청 mail={Mail} mailAccount={MailAccount} folder={Folder} date={Date} title={Title} calendar={Calendar}({CalAccount})",
            LogPrivacy.MailTag(email.Id), MaskForLog(email.AccountEmail ?? "-"), email.FolderRole ?? "-",
            date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            LogPrivacy.Shape(title),
            MaskForLog(preferredCalendar?.CalendarId ?? "auto"),
            MaskForLog(preferredCalendar?.AccountEmail ?? "-"));
        var account = await ResolveAccountAsync(email, ct);
        if (account is null)
        {
            Serilog.Log.Warning("[RemindManager] 계정을 찾을 수 없습니다 — remind 중단 mail={Mail} mailAccount={MailAccount}",
                LogPrivacy.MailTag(email.Id), MaskForLog(email.AccountEmail ?? "-"));
            return false;
        }
        // A calendar picked in the popup overrides the mail's own account, so saving and pushing
        // go to the calendar's account.
        var targetAccount = string.IsNullOrWhiteSpace(preferredCalendar?.AccountEmail)
            ? account
            : preferredCalendar!.AccountEmail.Trim().ToLowerInvariant();

        try
        {
            // 단건은 다건과 같은 기록 경로로 타도록 SetRemindersAsync 를 직접 쓴다.
            var schedule = new ReminderSchedule(Start: date, End: null, IsAllDay: false);
            // The Action JSON is written only after the save succeeds; if it throws, the mail is
            // left unchanged and false is returned.
            await SetRemindersAsync([email], targetAccount, [schedule], title, preferredCalendar, ct);
            // A failure here also returns false even though the reminder is already saved and
            // pushed.
            await MergeRemindIntoActionAsync(email, date, title, ct);

            var dateStr = date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            Serilog.Log.Information(
                "[RemindManager] remind 설정 완료: {Date} ({Title}) mail={Mail} account={Account}",
                dateStr, LogPrivacy.Shape(title), LogPrivacy.MailTag(email.Id), MaskForLog(targetAccount));
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex,
                "[RemindManager] remind 실패 mail={Mail} account={Account} date={Date}",
                LogPrivacy.MailTag(email.Id), MaskForLog(targetAccount), date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            return false;
        }
    }

    /// <summary>
    /// 다건 remind — 메일마다, 일정마다 알림 하나를 로컬에 저장하고 원격 캘린더에 반영한 뒤,
    /// 같은 메일의 이전 알림을 정리하고 로컬 알림을 예약한다.
    /// </summary>
    public async Task SetRemindersAsync(
        IReadOnlyList<EmailEntity>      emails,
        string                          account,
        IReadOnlyList<ReminderSchedule> schedules,
        string                          note,
        SidebarCalendarItem?            preferredCalendar = null,
        CancellationToken               ct = default)
    {
        // 감사 로그 — 어떤 메일에 몇 개를 다시 걸었는지 남긴다.
        if (emails.Count > 0)
            AppendRemindLog(emails.Select(e => e.Id).ToList(), schedules.Select(s => s.Start).ToList());

        // ① 로컬 저장 + 원격 반영
        var savedItems = new List<RemindItem>();
        // With no emails the loop still runs once with a null mail, so the schedules are saved as
        // unlinked reminders.
        var loopCount  = Math.Max(1, emails.Count);
        for (var i = 0; i < loopCount; i++)
        {
            var mail = i < emails.Count ? emails[i] : null;
            // 원본 메일 연결 URI — 메일 id 나 계정이 없으면 null 이고, 그때는 연결 없이 저장한다.
            var linkUri = mail is null ? null : CalendarEmailLink.Build(mail.AccountEmail ?? account, mail.Id);
            if (mail is not null && linkUri is null)
                Serilog.Log.Warning(
                    "[RemindManager] 원본 메일 연결 건너뜀 — 메일 id · 계정 없음 reason=no_mail_key mail={Mail}",
                    mail.Id is { Length: > 0 } mk ? LogPrivacy.MailTag(mk) : "(없음)");
            foreach (var schedule in schedules)
            {
                // EmailId holds the account, not the mail id; the mail is tied to the item only
                // through the link in ExtendedProperties.
                var item = new RemindItem
                {
                    Id = Guid.NewGuid().ToString(),
                    EmailId = account,
                    Date = schedule.Start,
                    EndDate = schedule.End,
                    IsAllDay = schedule.IsAllDay,
                    Title = note,
                    Note = note,
                    Status = "confirmed",
                    // 원본 메일 연결은 ExtendedProperties 에 남긴다.
                    ExtendedProperties = linkUri is null
                        ? null
                        : CalendarEmailLink.WithLink(null, linkUri),
                };
                // A null save aborts the whole batch by throwing; items saved earlier in the batch
                // stay stored and are not pushed.
                var saved = await _store.SaveAsync(item, ct)
                            ?? throw new InvalidOperationException("RemindStore save failed");
                savedItems.Add(saved);
            }
        }

        // An explicit calendar bypasses the remote account check; with none chosen and no remote
        // account, reminders stay local only.
        SidebarCalendarItem? remoteCalendar = preferredCalendar ?? await PreferredRemoteCalendarAsync(account, ct);
        if (remoteCalendar is not null)
        {
            Serilog.Log.Debug("[RemindManager] 원격 반영 대상 origin={Origin} items={Count}",
                preferredCalendar is null ? "auto-resolved" : "user-selected", savedItems.Count);
            await _events.PushAndPersistAsync(savedItems, remoteCalendar, "RemindManager", ct);
        }

        // 다시 건 remind 는 같은 메일의 이전 알림을 걷는다 — 방금 저장한 savedItems 만 남긴다.
        foreach (var mail in emails)
        {
            // The key is rebuilt the same way as linkUri above, so it matches the links just
            // written; a mail with no key skips the remote cleanup.
            var mailKey = CalendarEmailLink.Build(mail.AccountEmail ?? account, mail.Id);
            if (mailKey is not null)
                await _events.DeleteEarlierRemindersAsync(mailKey,
                    savedItems.Select(s => s.Id).ToList(), ct);
            // 이 메일에 묶인 로컬 예약도 취소한다 — 아래에서 새로 예약한다.
            _scheduler.CancelForMail(mail.Id, at: null);
        }
        // Local alerts are scheduled once with the first mail's id only; with several mails, the
        // later ones get no alert of their own after the cancellations above.
        var firstMail = emails.FirstOrDefault();

        // ② 로컬 알림
        if (_scheduler.Schedule(schedules.Select(s => s.Start).ToList(),
                note, firstMail?.Id, account))
            Serilog.Log.Information("[RemindManager] 로컬 알림 예약 완료 ({Count}건)", schedules.Count);
        else
            Serilog.Log.Warning(
                "[RemindManager] 로컬 알림 예약 실패(Schedule=false) — 저장·push 는 끝났다 mail={Mail} account={Account} {Count}건",
                firstMail?.Id is { } mid ? LogPrivacy.MailTag(mid) : "personal",
                MaskForLog(account), schedules.Count);
    }

    // ──────────────────────────────────────────────────────────────────────
    // 실행 계정 판정
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 메일의 소속 계정을 고르는 순서.
    /// ① 메일의 `AccountEmail`.
    /// ② 비어 있으면 연동 계정 중 이메일이 있는 첫 계정, 없으면 대표 계정. ③ 끝까지 비면 로그인 계정.
    /// </summary>
    public async Task<string?> ResolveAccountAsync(EmailEntity email, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(email.AccountEmail))
            return email.AccountEmail!.Trim().ToLowerInvariant();

        var linked = await _users.GetLinkedEmailsAsync(ct);
        // Any linked email wins first, so the primary check only runs when no linked account has
        // an email.
        var resolved = linked
                           .Select(u => u.Email)
                           .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))
                       ?? linked
                           .Where(u => u.IsPrimary)
                           .Select(u => u.Email)
                           .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
        if (!string.IsNullOrEmpty(resolved))
            return resolved.Trim().ToLowerInvariant();

        // Trimmed before the empty check, so a whitespace-only session email yields null.
        var fallback = _session.CurrentUserEmail?.Trim();
        return string.IsNullOrEmpty(fallback) ? null : fallback.ToLowerInvariant();
    }

    // ──────────────────────────────────────────────────────────────────────
    // 헬퍼
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 원격 캘린더를 고른다. 힌트 계정이 원격 계정이면 그 계정을, 아니면 연동 계정 중 첫 원격 계정을 쓰고,
    /// 대상 캘린더가 없으면 만든다.
    /// </summary>
    private async Task<SidebarCalendarItem?> PreferredRemoteCalendarAsync(string accountHint, CancellationToken ct)
    {
        var hint = accountHint.Trim().ToLowerInvariant();
        var remote = await _accounts.LinkedEmailsAsync(ct);
        // The hint is used only if it is itself a remote account; otherwise the first remote
        // linked account is used, even when it differs from the hint.
        var account = !string.IsNullOrEmpty(hint) && IsRemoteAccount(hint)
            ? hint
            : remote.FirstOrDefault(IsRemoteAccount);
        // A null result tells the caller to skip the remote push, not to fail.
        if (account is null) return null; // 로그인 계정이 로컬이거나 연동 계정이 죄다 로컬
        return await _events.ResolveTargetCalendarAsync(account, null, allowNetworkFallback: true, ct);
    }

    private bool IsRemoteAccount(string email) => _events.IsRemoteAccount(email);

    /// <summary>
    /// Action JSON 에 확정된 remind 정보를 누적하고 완료 마킹을 한 뒤 한 번에 쓴다.
    /// Action JSON 이 깨져 있으면 기존 내용을 버리고 remind 키만으로 새로 쓴다.
    /// </summary>
    private async Task MergeRemindIntoActionAsync(EmailEntity email, DateTime date, string title, CancellationToken ct)
    {
        // remind 날짜는 분 단위 invariant 포맷으로 저장한다.
        var remindDate = date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        // email.Action 은 여러 기능이 JSON 객체로 누적 저장한다 — 교체하면 다른 필드가 사라지므로
        // read-modify-write 로 병합.
        Dictionary<string, object>? doc;
        try
        {
            // Dictionary<string, object> keeps the other features' values as JsonElement, so they
            // serialise back unchanged.
            doc = JsonSerializer.Deserialize<Dictionary<string, object>>(
                      string.IsNullOrWhiteSpace(email.Action) ? "{}" : email.Action!)
                  ?? new Dictionary<string, object>();
        }
        catch (Exception ex)
        {
            // Action JSON 깨짐을 조용히 삼키지 않는다 — 기존 값은 버리되 왜 버렸는지 남긴다.
            Serilog.Log.Warning(ex,
                "[RemindManager] Action JSON 파싱 실패 — 기존 내용을 버리고 remind 키만 쓴다 mail={Mail} account={Account} len={Len}",
                LogPrivacy.MailTag(email.Id), MaskForLog(email.AccountEmail ?? "-"), email.Action?.Length ?? 0);
            // Dropping the broken content lets the remind keys still be written instead of failing
            // the whole remind.
            doc = new Dictionary<string, object>();
        }
        doc["remind_date"]  = remindDate;
        doc["remind_title"] = title;
        // Serialised before marking because MarkActionCompletedJson works on the JSON string.
        email.Action = JsonSerializer.Serialize(doc);

        var remindMarked = EmailActionHelper.MarkActionCompletedJson(email.Action, "remind_date");
        // A null return leaves the previous JSON in place rather than clearing Action.
        if (remindMarked is not null) email.Action = remindMarked;

        var titleMarked = EmailActionHelper.MarkActionCompletedJson(email.Action, "remind_title");
        if (titleMarked is not null) email.Action = titleMarked;

        await _actionHelper.PersistRawActionAsync(email, ct);
    }

    /// <summary>
    /// 다시 리마인드 감사 로그 — 무엇이 다시 되었는지 계정별 데이터 폴더의 .json 파일로 남긴다.
    /// </summary>
    private void AppendRemindLog(List<string> emailIds, List<DateTime> dates)
    {
        // An empty list on either side writes no entry, so nothing is logged for a batch without
        // schedules.
        if (emailIds.Count == 0 || dates.Count == 0)
            return;
        try
        {
            var path = AccountDataFolder.PathUnder(_paths.RootDir, RemindLogFileName);

            // 최신 기록을 맨 앞에 넣고, RemindLogLimit 건을 넘는 오래된 기록은 잘라낸다.
            var jsonFile = new GuardedJsonFile<List<RemindLogEntry>>(
                () => path, "[RemindManager] remind 메타 로그");
            jsonFile.Update(
                empty: () => new List<RemindLogEntry>(),
                mutate: list =>
                {
                    // Newest entries go first, so trimming from index RemindLogLimit drops the
                    // oldest: with 201 entries, 1 is removed to keep 200.
                    list.Insert(0, new RemindLogEntry(DateTime.Now, "unknown", emailIds, dates));
                    if (list.Count > RemindLogLimit)
                        list.RemoveRange(RemindLogLimit, list.Count - RemindLogLimit);
                    return true;
                });
        }
        catch (Exception ex)
        {
            // 로그 쓰기 실패는 경고만 남기고 알림 등록은 계속한다.
            Serilog.Log.Warning(ex, "[RemindManager] remind 메타 로그 실패");
        }
    }

    /// <summary>
    /// Masking must never throw into a log call, so any failure becomes a fixed placeholder.
    /// </summary>
    private static string MaskForLog(string? text)
    {
        try { return LogPrivacy.MaskEmails(text); }
        catch { return "(가림 실패)"; }
    }

    /// <summary>한 번의 다시 리마인드 기록.</summary>
    private sealed record RemindLogEntry(
        DateTime At,
        string Account,
        List<string> EmailIds,
        List<DateTime> Dates);
}
