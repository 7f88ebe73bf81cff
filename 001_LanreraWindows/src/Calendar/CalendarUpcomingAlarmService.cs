using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 캘린더 일정 시작 10분 전 알람 — 로컬 전용⏰
/// </summary>
public sealed class CalendarUpcomingAlarmService
{
    /// <summary>시작 몇 분 전에 켤지(기획 기본 10분).</summary>
    private const double LeadMinutes = 10;

    /// <summary>점검 주기(초).</summary>
    private const double CheckIntervalSeconds = 60;

    /// <summary>중복 방지 저장 파일(계정별).</summary>
    private const string FileName = "calendar-upcoming-alerted.json";

    private readonly CalendarRepository _calendar;
    private readonly Func<IReadOnlyList<string>> _accountEmails;
    private readonly object _gate = new();
    private readonly HashSet<string> _alerted = new();
    private string _path = AccountDataFolder.PathFor(FileName);
    private CancellationTokenSource? _cts;
    private bool? _lastGateOpen;

    /// <summary>수동 플래그 — 알림 환경설정이 항상 우선.</summary>
    public bool Enabled { get; set; }

    /// <summary>게이트 — 알림 환경설정 「캘린더 일정 임박」 또는 수동 플래그.</summary>
    private bool IsGateOpen()
    {
        try
        {
            // The preference wins when on; when off or unreadable, the manual flag decides.
            if (NotificationPreferences.Shared.IsEnabled(NotificationCategory.CalendarUpcoming)) return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[CalendarUpcoming] 알림 환경설정 조회 실패 {Kind} — 수동 플래그로만 판단 enabled={Enabled}",
                ex.GetType().Name, Enabled);
        }

        return Enabled;
    }

    public CalendarUpcomingAlarmService(CalendarRepository calendar,
        Func<IReadOnlyList<string>> accountEmails)
    {
        _calendar = calendar;
        _accountEmails = accountEmails;
        Load();
        // 계정 전환 시 계정별 경로·중복키로 갈아탄다
        AccountDataFolder.Subscribe(this, static s => s.ReloadForAccount());
    }

    /// <summary>다른 계정으로 전환됐을 때 — 그 계정의 경로·중복키로 재도킹</summary>
    private void ReloadForAccount()
    {
        lock (_gate)
        {
            // Reminders shown before the account's folder first opened (signed in, nothing linked
            // yet) were shown to this user and stay shown; another account's are dropped.
            if (Path.GetFileName(Path.GetDirectoryName(_path)) != AccountDataFolder.SignedOutName) _alerted.Clear();
            // Path and set switch together under the lock so a concurrent Save never writes the
            // old account's keys to the new account's file.
            _path = AccountDataFolder.PathFor(FileName);
        }
        // Load runs outside the lock because it takes the lock itself; a missing or unreadable
        // file leaves the set as it is above.
        Load();
    }

    /// <summary>
    /// ⚠️ 백그라운드 루프 시작 — 화면을 닫아도 계속, 멱등.
    /// </summary>
    public void Start()
    {
        // Stop first makes Start idempotent: a second call cancels the earlier loop instead of
        // running two.
        Stop();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = RunLoopAsync(cts.Token);
        Log.Verbose("[CalendarUpcoming] 임박 알람 서비스 시작 (lead={Lead}분)", (int)LeadMinutes);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // First check runs immediately; PeriodicTimer would otherwise wait a full interval
            // before its first tick.
            Log.Information("[CalendarUpcoming] 첫 점검 — 계정 폴더 {State}", AccountDataFolder.IsOpen ? "열림" : "아직 안 열림");
            await TickAsync(ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(CheckIntervalSeconds));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Log.Debug("[CalendarUpcoming] 임박 알람 루프 정상 종료(취소)");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CalendarUpcoming] 임박 알람 루프 종료(예외)");
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        var gateOpen = IsGateOpen();
        NoteGateState(gateOpen);
        if (!gateOpen) return;

        var now = DateTime.Now;
        var window = now.AddMinutes(LeadMinutes);
        var items = new List<RemindItem>();
        // Blank and repeated addresses are skipped so one account is never queried twice per tick.
        var accounts = _accountEmails().Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().ToList();
        // An account's list of reminders already shown is read when its data folder opens (after
        // the session is restored at start); a check before then would show them again.
        if (!AccountDataFolder.IsOpen && accounts.Any(a => Directory.Exists(AccountDataFolder.FolderFor(AppDataFolder.Root, a))))
        {
            Log.Debug("[CalendarUpcoming] 계정 폴더가 아직 안 열림 — 점검을 미룸");
            return;
        }
        foreach (var account in accounts)
        {
            if (ct.IsCancellationRequested) return;
            try
            {
                var batch = await _calendar.GetItemsInRangeAsync(account, now, window, ct)
                    .ConfigureAwait(false);
                items.AddRange(batch);
            }
            catch (Exception ex)
            {
                // One account failing does not stop alarms for the others.
                Log.Warning(ex, "[CalendarUpcoming] 계정 {Account} 일정 조회 실패", LogPrivacy.MaskEmails(account));
            }
        }

        foreach (var item in items)
        {
            if (item.IsAllDay) continue;                // 종일 일정은 시각 알람 대상이 아님
            // Only events starting in (now, now+10 min] fire; one that already started is skipped
            // even if no tick caught it earlier, so a tick delayed past the start drops that alarm
            // instead of showing it late.
            if (item.Date <= now || item.Date > window) continue; // 경계 정확 대신 "이미 시작했으면 건너뜀"
            // The key carries the start time in Unix seconds, so a rescheduled event gets a fresh
            // key and alarms again; pruning reads the number after the last '#'.
            var key = $"{item.Id}#{ToUnix(item.Date)}"; // 같은 일정이라도 시간이 바뀌면 다른 키
            lock (_gate)
            {
                // Check and add happen under one lock so a key is claimed once even if a reload
                // clears the set concurrently.
                if (_alerted.Contains(key)) continue;
                _alerted.Add(key);
            }
            RaiseAlarm(item, now);
        }

        PruneAlerted(now);
        // Saved every tick while the gate is open, even when nothing changed.
        Save();
    }

    /// <summary>게이트 열림/닫힘 전환을 상태당 한 번만 기록(점검이 1분마다 도니 평상시엔 조용).</summary>
    private void NoteGateState(bool open)
    {
        if (_lastGateOpen == open) return;
        _lastGateOpen = open;
        Log.Information("[CalendarUpcoming] 임박 알람 게이트 {State} (lead={Lead}분 · 점검 {Sec}초)",
            open ? "열림" : "닫힘(알림 꺼짐)", (int)LeadMinutes, (int)CheckIntervalSeconds);
    }

    private void RaiseAlarm(RemindItem item, DateTime now)
    {
        // Truncates toward zero, so 9.6 minutes away reads as 9; the floor of 0 selects the
        // "starting soon" text.
        var minutes = Math.Max(0, (int)(item.Date - now).TotalMinutes);
        var title = !string.IsNullOrWhiteSpace(item.Title)
            ? item.Title.Trim()
            : InsightLocalizer.L("wf.alarm.calendarUpcoming.defaultTitle");
        var bodyParts = new List<string>
        {
            minutes <= 0
                ? InsightLocalizer.L("wf.alarm.calendarUpcoming.startingSoon")
                : FormatToken(InsightLocalizer.L("wf.alarm.calendarUpcoming.startsInMinutes"),
                    minutes.ToString(CultureInfo.InvariantCulture)),
        };
        var location = item.Location?.Trim();
        if (!string.IsNullOrEmpty(location))
            bodyParts.Add(FormatToken(InsightLocalizer.L("wf.calendar.notes.location"), location));
        var body = string.Join(" · ", bodyParts);

        // 캘린더 도메인 그룹으로 표시
        WorkflowAlarmCenter.Shared.Show(
            title, body, "calendar.badge.clock",
            group: AlarmGroup.Calendar);

        Log.Information("[CalendarUpcoming] 임박 알람: 제목 {Title} 일정 {EventId} ({Mins}분 후)",
            LogPrivacy.Shape(title), item.Id, minutes);
    }

    /// <summary>시작 시각이 1시간 넘게 지난 중복키 정리 — 파일이 끝없이 자라는 것 방지.</summary>
    private void PruneAlerted(DateTime now)
    {
        // Keys whose start is more than an hour before now are dropped; an event starting at 14:00
        // leaves the set on the first tick after 15:00.
        var cutoff = ToUnix(now.AddHours(-1));
        lock (_gate)
        {
            // Keys whose tail does not parse as a number are kept forever, since TryParse fails
            // and the predicate returns false.
            _alerted.RemoveWhere(key =>
                long.TryParse(key.Split('#').LastOrDefault(), out var epoch) &&
                epoch < cutoff);
        }
    }

    private static long ToUnix(DateTime dt) =>
        new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeSeconds();

    /// <summary>문구 토큰(%@ / {0})에 값 넣기.</summary>
    private static string FormatToken(string template, string value)
    {
        // "%@" is tried before "{0}"; a template with neither gets the value appended after a
        // space.
        if (template.Contains("%@")) return template.Replace("%@", value);
        if (template.Contains("{0}")) return template.Replace("{0}", value);
        return template + " " + value;
    }

    private void Load()
    {
        try
        {
            string path;
            lock (_gate) path = _path;
            if (!File.Exists(path)) return;
            // A JSON null yields a null list, which leaves the current set untouched.
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (list == null) return;
            lock (_gate)
            {
                _alerted.Clear();
                foreach (var key in list) _alerted.Add(key);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CalendarUpcoming] 중복키 로드 실패 — 빈 집합으로 시작");
        }
    }

    private void Save()
    {
        try
        {
            List<string> snapshot;
            string path;
            lock (_gate)
            {
                snapshot = _alerted.ToList();
                path = _path;
            }
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(snapshot));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CalendarUpcoming] 중복키 저장 실패");
        }
    }
}
