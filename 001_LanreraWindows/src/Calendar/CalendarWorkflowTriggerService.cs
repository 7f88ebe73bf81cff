namespace Lanrera.Windows.Calendar;

using System.Globalization;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;
using Logp = Lanrera.Windows.ViewModels.LogPrivacy;

/// <summary>
/// 캘린더 일정 시각을 시작점으로 쓰는 기생 워크플로의 유일한 발화자.
///
/// ── 발화 계약 ──
/// - 일정의 시간성 속성은 시작 시각뿐 — 종료 시각은 발화 판정에 쓰지 않는다(표기에만 쓴다).
/// - 점화 시점 = 일정 시작 시각 − 노드의 「몇 분 전」(<c>WorkflowNodeConfig.CalendarTriggerLeadMinutes</c>).
/// - 감시 대상: 캘린더 트리거 노드가 붙은 캘린더 노드 × 선택 캘린더
///   (이벤트의 소속 캘린더 ∈ 노드 config.CalendarSelectedCalendars, 빈 목록이면 전체).
/// - 종일 일정과 이미 시작한 일정은 제외.
///
/// ── 발화 조건 ──
/// - 60s 폴링 + 발화 창 75s — 점화 시점이 지난 뒤 창 안이면 발화, 창을 넘기면 늦은 발화는 하지 않는다.
/// - 중복키 `wf:{id}#evt:{eventId}#lead:{lead}#start:{unix}` — 일정 시작 시각과 「몇 분 전」 에서
///   유도 → 일정 시각이 바뀌면 새 키라 다시 발화.
///   파일: 계정 폴더의 <c>calendar-wf-trigger-fired.json</c>, 시작 시각이 1시간 넘게 지난 키는 정리.
///
/// ── 이벤트 객체(Context Vars) ──
/// 일정의 제목은 메일 스냅샷의 Subject 에, 일시 범위는 AiSummary 에 싣는다 — 메일 변수를 그대로 쓸 수 있다.
/// AccountEmail 에는 일정의 계정 이메일을 넣는다. 스냅샷 Id 는 "calendar-" 접두로 메일과 구분.
/// 추가 변수 `calendar_event_title` · `calendar_event_range` 도 싣는다.
///
/// ── 조회 ──
/// 틱마다 계정별로 직접 조회한다 — 조회 창은 작아서(now … 최대 오프셋+2분) 부담이 미미하다.
/// 조회 실패 계정은 건너뛰고 다음 틱에 재시도. 발화는 백그라운드 태스크에서 실행.
/// </summary>
public sealed class CalendarWorkflowTriggerService {
  /// <summary>폴링 간격 60s. 창 75s 는 60s 폴링이 틈 없이 덮도록 +15s.</summary>
  const double CheckIntervalSeconds = 60.0;

  /// <summary>발화 창(초) — 점화 시점이 지난 뒤 이 시간 안이면 발화한다.</summary>
  const double FireWindowSeconds = 75.0;

  private readonly CalendarRepository _calendar;
  private readonly WorkflowPersistenceController _workflows;
  private readonly WorkflowOrchestrator _orchestrator;
  private readonly Func<IReadOnlyList<string>> _accountEmails;
  private readonly LocalizationManager? _localization;

  private CancellationTokenSource? _cts;

  // 기생 워크플로 발화 파일은 계정별 폴더 소관.
  // (계정 전환 시 계정 스코프 경로 + 기록 초기화.)

  /// <summary>
  /// 발화 기록 파일명 — 실제 경로는 AccountDataFolder 가 계정별로 해소한다.
  /// </summary>
  private const string FileName = "calendar-wf-trigger-fired.json";

  // 발화 기록 파일 읽기/쓰기는 GuardedJsonFile 에 위임.
  private GuardedJsonFile<List<string>>? _firedFileBacking;
  private GuardedJsonFile<List<string>> _firedFile => _firedFileBacking ??= new GuardedJsonFile<List<string>>(
    () => _path, "[CalendarWFTrigger] 발화 기록", null,
    " — 빈 집합으로 시작(재발화 위험: 이미 발화한 일정이 다시 실행될 수 있음)");
  private readonly HashSet<string> _fired = new();
  private readonly HashSet<string> _inFlight = new();
  private readonly object _gate = new();

  /// <summary>판정코드 — 과정 수명 1회 로그 중복키.</summary>
  private readonly HashSet<string> _loggedDecisions = new();
  private string _path = AccountDataFolder.PathFor(FileName);

  public CalendarWorkflowTriggerService(
    CalendarRepository calendar,
    WorkflowPersistenceController workflows,
    WorkflowOrchestrator orchestrator,
    Func<IReadOnlyList<string>> accountEmails,
    LocalizationManager? localization = null) {
    _calendar = calendar;
    _workflows = workflows;
    _orchestrator = orchestrator;
    _accountEmails = accountEmails;
    _localization = localization;
    Load();
    // 계정 전환 통지 — 폴링 루프는 끊지 않고 발화 기록만 교체.
    AccountDataFolder.Subscribe<CalendarWorkflowTriggerService>(this, s => s.ReloadForAccount());
  }

  private void ReloadForAccount() {
    lock (_gate) {
      _fired.Clear();
      // Clearing and repointing under the gate keeps a running fire from adding a key from the old
      // account to the new account's set; Load then fills the set from the new path.
      _path = AccountDataFolder.PathFor(FileName);
    }
    Load();
  }

  // ───────────────────────── 폴링 루프 ─────────────────────────

  public void Start() {
    // Calling Start twice cancels the earlier loop, so only one polling loop runs at a time.
    Stop();
    var cts = new CancellationTokenSource();
    _cts = cts;
    _ = RunLoopAsync(cts.Token);
    SafeLog(() => Log.Information("[CalendarWFTrigger] 캘린더 기생 트리거 발화 서비스 시작 " +
                                  "(점검 {Interval}s · 발화 창 {Window}s · 발화 기록 {Fired}건)",
      (int)CheckIntervalSeconds, (int)FireWindowSeconds, _fired.Count));
  }

  public void Stop() {
    _cts?.Cancel();
    _cts?.Dispose();
    _cts = null;
  }

  private async Task RunLoopAsync(CancellationToken ct) {
    try {
      // 첫 틱을 기다리지 않는다(시작 직후 바로 1회 점검)
      await TickGuardedAsync(ct).ConfigureAwait(false);
      using var timer = new PeriodicTimer(TimeSpan.FromSeconds(CheckIntervalSeconds));
      while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        await TickGuardedAsync(ct).ConfigureAwait(false);
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
      // 정상 종료(OperationCanceledException은 TaskCanceledException의 부모라 함께 잡힌다)
    } catch (Exception ex) {
      Log.Warning(ex, "[CalendarWFTrigger] 발화 루프 종료(예외)");
    }
  }

  /// <summary>틱 1회 실패가 폴링 루프를 끝내지 않도록 감싼다 — 다음 틱에 재시도.</summary>
  private async Task TickGuardedAsync(CancellationToken ct) {
    try {
      await TickAsync(ct).ConfigureAwait(false);
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
      throw;
    } catch (Exception ex) {
      Log.Warning(ex, "[CalendarWFTrigger] 점검 1회 실패 — 다음 틱에 재시도");
    }
  }

  /// <summary>「캘린더에 붙은 시작 노드」 판독 — Trigger 노드를 뒤진다(모델 해소 = TriggerAttachTool).
  /// null = 시작 노드가 없다(진단 대상).</summary>
  internal static (WorkflowNode Host, List<int> Leads)? StartHostOf(WorkflowDefinition wf) {
    return TriggerAttachTool.StartHostOf(wf.Nodes);
  }

  private async Task TickAsync(CancellationToken ct) {
    // 캘린더 노드를 가진 활성 워크플로만 후보로 조회.
    var candidates = await _workflows.FetchEnabledWorkflowsByHostAsync(new[] { WorkflowNodeType.ActionCalendar }, ct).ConfigureAwait(false);
    // With no candidate workflows the tick returns before prune and save, so the fired set is left
    // as it was.
    if (candidates.Count == 0) return;

    var now = DateTime.Now;
    var pendingByWorkflow = new Dictionary<string, List<PendingFire>>();

    foreach (var wf in candidates) {
      if (ct.IsCancellationRequested) return;
      // 시작 노드 해소 실패 — 진단 줄은 SafeLog 로만, 진단키는 과정 수명 1회(틱마다 재발행하지 않는다).
      if (StartHostOf(wf) is not { } start) {
        SafeLog(() => {
          var trigger = wf.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
          // 트리거가 캘린더 노드에 붙어 있는데 「몇 분 전」 이 비어 있는 경우만 기록.
          if (trigger?.AttachedToNodeId is { } hostId
            && wf.Nodes.FirstOrDefault(n => n.Id == hostId) is { NodeType: WorkflowNodeType.ActionCalendar } hostNode
            && FirstTimeLogged($"nolead|{wf.Id}|{hostId}"))
            Log.Debug("[CalendarWFTrigger] 발화 대상 아님 — {Name}({Id}): 시작 노드가 붙은 캘린더 노드 {Host} " +
              "의 「몇 분 전」 이 비어 있음(CalendarTriggerLeadMinutes={Leads})",
              Logp.ShapeTagged(wf.Name), wf.Id, hostId, hostNode.Config.CalendarTriggerLeadMinutes is null ? "null" : "[]");
        });
        continue;
      }
      var (host, leads) = start;
      // An empty or null selection gives an empty set, which means every calendar is watched.
      var watchCalendars = new HashSet<string>(host.Config.CalendarSelectedCalendars ?? new());
      // If leads is empty no fire happens, and the query window still uses 60 minutes.
      var maxLead = leads.Count > 0 ? leads.Max() : 60;
      // 조회 창 — 가장 긴 리드 + 2분 안에 시작하는 일정 전량.
      var windowEnd = now.AddMinutes(maxLead).AddSeconds(120);
      // 계정별 이벤트 조회(실패 계정은 스킵 — 다음 틱 재시도)
      var events = new List<RemindItem>();
      // Accounts are queried again for every workflow, and Distinct keeps an account listed twice
      // from returning the same events twice.
      foreach (var account in _accountEmails().Where(e => !string.IsNullOrWhiteSpace(e)).Distinct()) {
        if (ct.IsCancellationRequested) return;
        try {
          var items = await _calendar.GetItemsInRangeAsync(account, now, windowEnd, ct).ConfigureAwait(false);
          events.AddRange(items);
        } catch (Exception ex) {
          Log.Warning(ex, "[CalendarWFTrigger] 계정 {Account} 일정 조회 실패", Logp.MaskEmails(account));
        }
      }

      foreach (var ev in events) {
        // Events that have already started are skipped, so a fire time that falls after the event
        // start never fires.
        if (ev.IsAllDay || ev.Date <= now) continue; // 종일 일정·과거 일정 제외
        if (watchCalendars.Count > 0
          && (string.IsNullOrEmpty(ev.CalendarId) || !watchCalendars.Contains(ev.CalendarId))) {
          // 감시 캘린더 밖 일정이 제외됐다면 그렇게 말한다
          // (판정코드 — Debug, 과정 수명 1회, 필터가 원인이었음이 묻히지 않도록).
          SafeLog(() => {
            // The start time is part of the key, so a moved event can log this line again.
            if (FirstTimeLogged($"cal|{wf.Id}|{ev.Id}|{ToUnix(ev.Date)}"))
              Log.Debug("[CalendarWFTrigger] 발화 대상 아님 — {Name}({Id}): 일정 {EventId}(제목 {Title}) 의 캘린더 {CalendarId} " +
                "가 감시 목록 [{Watch}] 밖 · 시작 {Start:o}",
                Logp.ShapeTagged(wf.Name), wf.Id, ev.Id, Logp.ShapeTagged(ev.Title),
                string.IsNullOrEmpty(ev.CalendarId) ? "(없음)" : WorkflowRunTrace.MaskEmails(ev.CalendarId),
                string.Join(",", watchCalendars.Select(WorkflowRunTrace.MaskEmails)), ev.Date);
          });
          continue;
        }

        foreach (var lead in leads) {
          var fireTime = ev.Date.AddMinutes(-lead);
          if (fireTime > now) continue;
          // 발화 창(75s) 밖 — 늦은 발화는 하지 않고 진단 줄만 남긴다(과정 수명 1회).
          if ((now - fireTime).TotalSeconds >= FireWindowSeconds) {
            SafeLog(() => {
              var dKey = $"miss|{wf.Id}|{ev.Id}|{lead}|{ToUnix(ev.Date)}";
              // 이미 발화한 키는 놓침이 아니라 끝난 이벤트
              bool handled;
              // This must build the key exactly like the dedup key below, or fired events would be
              // logged as misses.
              lock (_gate) handled = _fired.Contains($"wf:{wf.Id}#evt:{ev.Id}#lead:{lead}#start:{ToUnix(ev.Date)}");
              if (!handled && FirstTimeLogged(dKey))
                Log.Debug("[CalendarWFTrigger] 발화 시점 놓침 — {Name}({Id}): 일정 {EventId}(제목 {Title}) " +
                  "시작 {Start:o} · {Lead}분 전 = {FireTime:o} · 지금 {Now:o} " +
                  "({Late}s 늦음 ≥ 창 {Window}s) — 늦은 발화 안 함",
                  Logp.ShapeTagged(wf.Name), wf.Id, ev.Id,
                  Logp.ShapeTagged(ev.Title), ev.Date, lead, fireTime, now,
                  (long)(now - fireTime).TotalSeconds, (int)FireWindowSeconds);
            });
            continue;
          }
          // The key includes the start time in unix seconds, so moving the event produces a new
          // key and fires again, while the old key ages out through PruneFired.
          var key = $"wf:{wf.Id}#evt:{ev.Id}#lead:{lead}#start:{ToUnix(ev.Date)}";
          lock (_gate) {
            // Checking both the fired and in-flight sets under the gate keeps a key that is still
            // running in a background task from being queued again by the next tick.
            if (_fired.Contains(key) || _inFlight.Contains(key)) continue;
            _inFlight.Add(key);
          }
          if (!pendingByWorkflow.TryGetValue(wf.Id, out var list))
            pendingByWorkflow[wf.Id] = list = new List<PendingFire>();
          list.Add(new PendingFire(key, wf, ev, lead));
        }
      }
    }

    // 발화는 백그라운드 태스크에서. 처리 완료 후 중복키 영속.
    foreach (var pending in pendingByWorkflow.Values.Where(p => p.Count > 0)) {
      // Items for one workflow run one after another inside a single task, so one workflow never
      // receives two of these fires at once; separate workflows run in parallel.
      _ = Task.Run(async () => {
        foreach (var item in pending) {
          var ok = await Fire(item.Workflow, item.Event, item.Lead, ct).ConfigureAwait(false);
          lock (_gate) {
            // The in-flight mark is always cleared, but the key joins the fired set only on
            // success, so a failed or cancelled run is picked up again on a later tick while it is
            // still inside the 75s window.
            _inFlight.Remove(item.Key);
            if (ok) _fired.Add(item.Key); // 실패 건 = 재시도 가능(발화 기록에서 제외)
          }
          // Each completed item prunes and saves right away, so a crash partway through the list
          // keeps the keys that already finished.
          PruneFired(DateTime.Now);
          Save();
        }
      }, ct);
    }

    // This save runs without waiting for the background fires, so it stores only keys that were
    // already finished; keys still in flight are saved by their own task.
    PruneFired(now);
    Save();
  }

  private async Task<bool> Fire(
    WorkflowDefinition workflow, RemindItem ev, int lead, CancellationToken ct) {
    var title = !string.IsNullOrWhiteSpace(ev.Title)
      ? ev.Title.Trim()
      : InsightLocalizer.L("wf.alarm.calendarTrigger.defaultEventTitle");
    var range = FormatEventRange(ev.Date, ev.EndDate);

    var snapshot = new EmailEntitySnapshot {
      Id = "calendar-" + ev.Id,
      // 계정 키 = 일정의 계정 이메일(메일 봉투 필드명 빌려 씀 — 엔티티는 캘린더).
      AccountEmail = ev.EmailId,
      Subject = title,
      AiSummary = range,
      Timestamp = ev.Date,
      IsOutgoing = false
    };
    var extras = new Dictionary<string, WorkflowDataValue> {
      ["calendar_event_title"] = WorkflowDataValue.String(title),
      ["calendar_event_range"] = WorkflowDataValue.String(range)
    };

    SafeLog(() => {
      // 실제 발화 실행 — 어느 일정이 어느 워크플로를 몇 시에 깨웠는지
      var triggeredAt = ev.Date.AddMinutes(-lead);
      Log.Information(
        "[CalendarWFTrigger] 발화: {Name}({Id}) — 제목 {Title} {Range} ({Lead}분 전) · 일정 {EventId} 캘린더={CalendarId} 계정={Account} 시작 {Start:o} · 예정 {FireTime:o} 대비 {Late}s",
        Logp.ShapeTagged(workflow.Name), workflow.Id, Logp.Shape(title), range, lead, ev.Id,
        WorkflowRunTrace.MaskEmails(ev.CalendarId ?? "-"), Logp.MaskEmails(ev.EmailId ?? "-"),
        ev.Date,
        triggeredAt, (long)(DateTime.Now - triggeredAt).TotalSeconds);
    });

    var sw = System.Diagnostics.Stopwatch.StartNew();
    try {
      var result = await _orchestrator.ExecuteOnceAsync(
        workflow, "calendar_lead_" + lead, ct, snapshot, extras).ConfigureAwait(false);
      if (result is WorkflowRunResult.Success ok) {
        SafeLog(() => Log.Information("[CalendarWFTrigger] 발화 결과: {Name} ← 일정 {EventId} (run {Run}) " +
          "{Outcome} ({Ms}ms)",
          Logp.ShapeTagged(workflow.Name), ev.Id, WorkflowRunTrace.RunShort(ok.RunId),
          ok.Context.IsSuspended ? "승인 대기" : "성공", sw.ElapsedMilliseconds));
        return true;
      }

      // 실패 = 키를 남기지 않음 → 다음 틱에 재시도(중복키는 실제 성공에서만 추가)
      return result is WorkflowRunResult.Failure fail
        ? Failed(workflow, fail.Error, fail.RunId, ev)
        : false; // Cancelled
    } catch (Exception ex) {
      return Failed(workflow, ex, ev: ev, thrown: true);
    }
  }

  /// <summary>실패 1건 기록 — 요약 줄 + 원인 상세 줄. thrown=true면 실제 예외를 첨부한다. 항상 false.</summary>
  internal static bool Failed(WorkflowDefinition workflow, Exception error,
      string? runId = null, RemindItem? ev = null, bool thrown = false) {
    SafeLog(() => Log.Warning(thrown ? error : null,
      "[CalendarWFTrigger] 발화 실패(재시도 가능): {Name}({Id}) ← 일정 {EventId} (run {Run}) — {Msg}",
      Logp.ShapeTagged(workflow.Name), workflow.Id, ev?.Id ?? "-",
      runId is null ? "-" : WorkflowRunTrace.RunShort(runId),
      WorkflowRunTrace.DescribeFailureForLog(error)));
    SafeLog(() => WorkflowRunTrace.LogFailureDetail("[CalendarWFTrigger] 발화", error, runId));
    return false;
  }

  /// <summary>진단 줄 기록 실패가 발화 흐름을 끊지 않도록 감싼다.</summary>
  private static void SafeLog(Action write) {
    try { write(); } catch (Exception ex) { Log.Debug("[CalendarWFTrigger] 진단 줄을 남기지 못함 ({Kind})", ex.GetType().Name); }
  }

  /// <summary>판정코드 1회 로그 중복키 — **영속하지 않는다**(과정 수명 1회 기억, 재시작 시 재로그,
  /// 2000건 초과 시 비움).</summary>
  private bool FirstTimeLogged(string key) {
    lock (_gate) {
      // Clearing at the cap lets already-logged decisions be logged once more; it only bounds
      // memory.
      if (_loggedDecisions.Count > 2000) _loggedDecisions.Clear(); // 예방전용 캡
      return _loggedDecisions.Add(key);
    }
  }

  /// <summary>이벤트 범위 표기 — 「[dateFormat 날짜] [시각] ~ [종료 날짜(날짜가 다르면)] [시각]」,
  /// 종료 시각이 없으면 startsAt 템플릿.</summary>
  private string FormatEventRange(DateTime start, DateTime? end) {
    var lang = _localization?.CurrentLanguage ?? LocalizationManager.Language.English;
    CultureInfo culture;
    try {
      culture = new CultureInfo(LocalizationManager.ServerName(lang));
    } catch (Exception ex) {
      SafeLog(() => Log.Debug("[CalendarWFTrigger] 일정 시간대 표기 로케일 없음 lang={Lang} — 고정 형식으로 ({Kind})",
        lang, ex.GetType().Name));
      culture = CultureInfo.InvariantCulture;
    }
    string dayFmt = InsightLocalizer.L("wf.alarm.calendarTrigger.dateFormat");
    string FD(DateTime d) => d.ToString(dayFmt, culture);
    string FT(DateTime d) => d.ToString("HH:mm", culture);
    var startText = FD(start) + " " + FT(start);
    if (end is not { } e) return FormatToken(InsightLocalizer.L("wf.alarm.calendarTrigger.startsAt"), startText);
    // Example: an event from 10:00 to 11:30 on the same day is shown as the date, then "10:00 ~
    // 11:30".
    if (start.Date == e.Date) return startText + " ~ " + FT(e);
    return $"{startText} ~ {FD(e)} {FT(e)}";
  }

  /// <summary>만료된(=지난) 일정의 중복키 정리 — 이벤트 시각(unix)이 1시간 전 이전이면 제거.</summary>
  private void PruneFired(DateTime now) {
    // Example: if now is 12:00, keys for events that started before 11:00 are dropped.
    var cutoff = ToUnix(now.AddHours(-1));
    lock (_gate) {
      _fired.RemoveWhere(key => {
        // The key is split on '#' and then ':' and the last piece is taken, so the start field
        // must stay the last segment; a key that does not parse is never pruned.
        var tail = key.Split('#').LastOrDefault(); // start:{unix}
        var raw = tail?.Split(':').LastOrDefault();
        return long.TryParse(raw, out var start) && start < cutoff;
      });
    }
  }

  // ───────────────────────── 파일 관리 ─────────────────────────

  private static long ToUnix(DateTime dt) => new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeSeconds();
  private static string FormatToken(string template, string value) =>
    template.Contains("%@") ? template.Replace("%@", value) : template.Contains("{0}") ? template.Replace("{0}", value) : template + " " + value;

  private void Load() {
    lock (_gate) {
      var loaded = _firedFile.Load();
      // A null result leaves the set as it is; after ReloadForAccount that set is already empty.
      if (loaded is null) return; // 기록 없음 — 빈 집합 유지
      _fired.Clear();
      foreach (var key in loaded) _fired.Add(key);
    }
  }

  private void Save() {
    try {
      lock (_gate) {
        _firedFile.Save(
          () => _fired.ToList(),
          disk => { foreach (var key in disk) _fired.Add(key); });
      }
    } catch (Exception ex) {
      // 영속 실패는 치명적이지 않음 — 메모리 집합으로 계속 동작
      Log.Warning(ex, "[CalendarWFTrigger] 중복키 저장 실패");
    }
  }

  // ───────────────────────── 보조 타입 ─────────────────────────

  private sealed record PendingFire(string Key, WorkflowDefinition Workflow, RemindItem Event, int Lead);
}
