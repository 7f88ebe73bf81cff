using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public sealed class WorkflowScheduleDaemon
    {
        private readonly WorkflowOrchestrator _orchestrator;
        private readonly Func<Task<IReadOnlyList<WorkflowDefinition>>> _loadAllWorkflows;
        private readonly Func<WorkflowDefinition, Task> _persistWorkflow;

        private const int CheckIntervalSeconds = 60;
        private CancellationTokenSource? _cts;
        private Task? _checkTask;
        private readonly object _lock = new();
        private readonly Dictionary<string, DateTime> _lastRunTimes = new();
        private DateTime _startedAt = DateTime.Now;
        private const int SummaryHeartbeatPolls = 60;
        private string? _lastSummary;
        private int _pollCount;
        /// <summary>이번 프로세스에서 스케줄 데몬 필드(주기/Cron)를 파생·로그한 워크플로(로그 1회용).</summary>
        private readonly HashSet<string> _derivedOnce = new();
        /// <summary>cron 놓친 예정 따라잡기는 프로세스당 워크플로당 1회만(이후는 다음 예정을 기다린다).</summary>
        private readonly HashSet<string> _cronCatchUpChecked = new();
        /// <summary>워크플로별 마지막 기록 상태(같은 상태면 매 폴링 반복 라인 없이 변경 시만 1회 기록).</summary>
        private readonly Dictionary<string, string> _lastLoggedState = new(StringComparer.Ordinal);

        /// <summary>다음 예정 캐시 재확인 주기 — 4년 순회 결과(부재 포함)를 이만큼 캐시해 매 틱 재계산을 막는다.</summary>
        private static readonly TimeSpan NoNextRecheck = TimeSpan.FromHours(24);
        /// <summary>워크플로별 다음 예정 캐시(식 바뀌면 자동 무효). Next가 null = 다음 예정 없음(캐시된 부재).</summary>
        private readonly Dictionary<string, (string Expr, DateTime? Next, DateTime At)> _nextCronCache = new(StringComparer.Ordinal);

        public WorkflowScheduleDaemon(
            WorkflowOrchestrator orchestrator,
            Func<Task<IReadOnlyList<WorkflowDefinition>>> loadAllWorkflows,
            Func<WorkflowDefinition, Task> persistWorkflow)
        {
            _orchestrator = orchestrator;
            _loadAllWorkflows = loadAllWorkflows;
            _persistWorkflow = persistWorkflow;
        }

        public void Start()
        {
            lock (_lock)
            {
                // Start does nothing if a check loop is already running.
                if (_checkTask != null) return;

                _startedAt = DateTime.Now;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _checkTask = Task.Run(async () =>
                {
                    Log.Information("[ScheduleDaemon] 스케줄 데몬 시작");
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            // Errors in a single poll are logged, and the loop keeps polling.
                            await CheckAndExecuteSchedulesAsync(token);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[ScheduleDaemon] 스케줄 점검 중 오류");
                        }

                        try
                        {
                            // Cancelling during the delay throws and ends the loop. Cancelling
                            // during a check is seen at the next loop test.
                            // The wait ends at the next wall-clock minute boundary, so the time a
                            // poll takes does not push later polls past a whole minute.
                            var intoMinute = TimeSpan.FromTicks(DateTime.Now.Ticks % TimeSpan.TicksPerMinute);
                            await Task.Delay(TimeSpan.FromSeconds(CheckIntervalSeconds) - intoMinute, token);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }
                }, token);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                // Stop cancels and forgets the loop without waiting for it. A later Start can
                // create a new loop while the old one finishes its current poll.
                _cts = null;
                _checkTask = null;
            }
            Log.Information("[ScheduleDaemon] 스케줄 데몬 중지");
        }

        private async Task CheckAndExecuteSchedulesAsync(CancellationToken ct)
        {
            var all = await _loadAllWorkflows();
            var workflows = all.Where(w => w.Nodes.Any(n =>
                n.NodeType == WorkflowNodeType.TriggerSchedule)).ToList();

            // 마이그 전 운영 DB엔 스케줄 데몬 필드가 비어 있어 파생이 매 틱 재실행되던 것을 보강:
            // 보강된 워크플로는 1회만 영속화해 빈 상태를 메운다(영속화 실패 시 다음 틱에 재시도).
            foreach (var w in workflows)
            {
                // The backfill covers only enabled workflows. Disabled ones keep their empty
                // fields until they are enabled.
                if (!w.IsEnabled) continue;
                var backfilled = false;
                foreach (var n in w.Nodes.Where(n => n.NodeType == WorkflowNodeType.TriggerSchedule))
                {
                    // Every schedule node is derived, not just the first one, so a single persist
                    // call covers them all.
                    if (n.Config.DeriveScheduleDaemonFieldsIfNeeded()) backfilled = true;
                }
                if (backfilled)
                {
                    try
                    {
                        await _persistWorkflow(w);
                        Log.Information("[ScheduleDaemon] #1985 백필: '{Name}' 스케줄 데몬 필드 파생·영속화", WfName(w));
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[ScheduleDaemon] #1985 백필 영속화 실패: '{Name}' (다음 틱 재시도)", WfName(w));
                    }
                }
            }

            var now = DateTime.Now;
            int disabledSkipped = 0, unconfigured = 0, derived = 0, fired = 0;
            foreach (var workflow in workflows)
            {
                if (!workflow.IsEnabled)
                {
                    disabledSkipped++;
                    Log.Verbose("[ScheduleDaemon] 건너뜀 — {Name}: IsEnabled=false(비활성)", WfName(workflow));
                    SafeLog(() => ReportScheduleState(workflow, "비활성(IsEnabled=false) — 실행 안 함"));
                    continue;
                }
                var trigger = workflow.Nodes.FirstOrDefault(n => n.NodeType == WorkflowNodeType.TriggerSchedule);
                if (trigger is null) continue;

                var config = trigger.Config;
                // 마이그 전 DB 방어망: 주기/Cron이 비었어도 기존 빈도에서 인메모리 파생(영속화는 별도).
                if (config.DeriveScheduleDaemonFieldsIfNeeded())
                {
                    derived++;
                    if (_derivedOnce.Add(workflow.Id))
                    {
                        Log.Information("[ScheduleDaemon] #1985 파생: '{Name}' 빈도({Freq})→데몬 필드 인메모리 보정",
                            WfName(workflow), config.TriggerScheduleFrequency);
                    }
                }

                bool shouldRun;
                string notDueReason;
                // A cron expression takes precedence. The interval is used only when the cron
                // expression is empty, and only if it is a positive value.
                if (!string.IsNullOrEmpty(config.ScheduleCronExpression))
                {
                    shouldRun = ShouldRunCron(config.ScheduleCronExpression!, now, workflow);
                    notDueReason = $"cron 미매치 또는 같은 분 중복 (cron='{config.ScheduleCronExpression}', now={now:HH:mm} dow={(int)now.DayOfWeek})";
                }
                else if (config.ScheduleIntervalMinutes is int interval and > 0)
                {
                    shouldRun = ShouldRunInterval(interval, workflow, now);
                    notDueReason = $"interval 미도래 ({interval}분 주기)";
                }
                else
                {
                    unconfigured++;
                    Log.Verbose("[ScheduleDaemon] 건너뜀 — {Name}: cron·interval 둘 다 미설정(스케줄 트리거 설정 안 됨)", WfName(workflow));
                    SafeLog(() => ReportScheduleState(workflow,
                        $"cron·interval 둘 다 미설정 — 실행 안 됨 (빈도={config.TriggerScheduleFrequency ?? "-"} 시={config.TriggerScheduleHour?.ToString() ?? "-"} 분={config.TriggerScheduleMinute?.ToString() ?? "-"})",
                        LogEventLevel.Warning));
                    continue;
                }

                if (!shouldRun)
                {
                    Log.Verbose("[ScheduleDaemon] 건너뜀 — {Name}: {Reason}", WfName(workflow), notDueReason);
                    SafeLog(() => ReportNextDue(workflow, config, now));
                    continue;
                }

                // The weekday filter is applied only after the cron or interval check says the run
                // is due. For intervals the baseline is not advanced on a blocked day, so the run
                // fires on the first allowed poll.
                if (config.ScheduleDaysOfWeek is { Count: > 0 } days)
                {
                    var dayNow = (int)now.DayOfWeek;
                    if (!days.Contains(dayNow))
                    {
                        Log.Verbose("[ScheduleDaemon] 건너뜀 — {Name}: 요일 필터 (허용={Allowed}, 오늘={Today})",
                            WfName(workflow), string.Join(",", days), dayNow);
                        SafeLog(() => ReportNextDue(workflow, config, now));
                        continue;
                    }
                }

                // 기준선은 위 간격·cron·요일 판정에 이미 쓰였다 — 여기선 표시용으로만 읽고(읽기), 기록은 그보다 아래.
                DateTime? previousRun = null;
                // This reads the baseline before it is overwritten below, so the log shows the
                // previous run and not the one starting now.
                SafeLog(() => previousRun = PeekLastRun(workflow));

                lock (_lock)
                {
                    // The baseline is recorded before the run starts. The next poll then sees it,
                    // whether or not the run has finished, which prevents overlapping duplicate
                    // runs.
                    _lastRunTimes[workflow.Id] = now;
                }
                // Persisting the baseline lets the interval and catch-up checks survive a restart.
                MarkScheduleBaseline(workflow, now);

                fired++;
                SafeLog(() =>
                {
                    Log.Information(
                        "[ScheduleDaemon] 스케줄 실행: {Name}({Id}) · 근거={Basis} · 지금 {Now:yyyy-MM-dd HH:mm:ss} · 직전 기준 {Prev} · 요일 필터={Days} · 계정={Account}",
                        WfName(workflow), workflow.Id, DescribeBasis(config, now, previousRun),
                        now, previousRun?.ToString("yyyy-MM-dd HH:mm") ?? "없음",
                        (config.ScheduleDaysOfWeek is { Count: > 0 } d) ? string.Join(",", d) : "없음",
                        string.IsNullOrEmpty(config.ScheduleAccountEmail) ? "(기본)" : LogPrivacy.MaskEmails(config.ScheduleAccountEmail!));
                });
                // The run is not awaited, so one slow workflow does not hold up the rest of the
                // poll. Its outcome is logged by the continuation.
                LogScheduledOutcomeAsync(workflow, _orchestrator.ExecuteOnceAsync(workflow, "schedule_daemon", ct));
            }

            // 폴링 요약: 스케줄 트리거가 있는 워크플로가 몇 개이고 몇 개가 스킵·발화됐는지를 한 줄로.
            // 요약이 바뀔 때 또는 SummaryHeartbeatPolls 폴링마다 1회 — 고요한 틱은 무음(반복 라인 금지).
            string summary = $"전체 {all.Count}건 · 스케줄 트리거 {workflows.Count}건 · 비활성 스킵 {disabledSkipped}건 · 스케줄 미설정 {unconfigured}건 · 파생 {derived}건 · 발화 {fired}건";
            // _pollCount starts at 0, so the first poll always logs. After that, an unchanged
            // summary is logged every 60 polls, about once an hour at the 60-second check
            // interval.
            if (summary != _lastSummary || _pollCount % SummaryHeartbeatPolls == 0)
            {
                Log.Information("[ScheduleDaemon] 폴링 — {Summary}", summary);
                _lastSummary = summary;
            }
            _pollCount++;
        }

        /// <summary>진단용 로깅은 스케줄 판정을 절대 막지 않는다 — 개별 로그 예외를 삼킴.</summary>
        private static void SafeLog(Action write)
        {
            try
            {
                write();
            }
            catch
            {
                // 로깅 경로에서만 발생 — 스케줄 진행이 우선
            }
        }

        /// <summary>실행되지 않는 상태(비활성/미설정 등)를 1분 폴링마다 반복 기록하지 않는다(운영 로그 반복 방지).
        /// 워크플로별 마지막 상태가 바뀔 때만 기록한다.</summary>
        private void ReportScheduleState(WorkflowDefinition workflow, string state, LogEventLevel level = LogEventLevel.Information)
        {
            lock (_lock)
            {
                // A state is written only when it differs from the last one logged for that
                // workflow. A repeated state returns without logging.
                if (_lastLoggedState.TryGetValue(workflow.Id, out var prev) && prev == state)
                {
                    return;
                }
                _lastLoggedState[workflow.Id] = state;
            }
            Log.Write(level, "[ScheduleDaemon] 스케줄 상태 — {Name}({Id}): {State}",
                WfName(workflow), workflow.Id, state);
        }

        /// <summary>실행되지 않는 워크플로의 "사용자가 기대할 다음 예정" 한 줄(상태 변경 때만).
        /// cron·interval 둘 다 없으면 아무것도 기록하지 않는다.</summary>
        private void ReportNextDue(WorkflowDefinition workflow, WorkflowNodeConfig config, DateTime now)
        {
            var days = config.ScheduleDaysOfWeek is { Count: > 0 } d ? d : null;
            var daysText = days is null ? "없음" : string.Join(",", days);
            DateTime? lastRun = PeekLastRun(workflow);
            var lastText = lastRun?.ToString("yyyy-MM-dd HH:mm") ?? "없음";
            if (!string.IsNullOrEmpty(config.ScheduleCronExpression))
            {
                var expr = config.ScheduleCronExpression!;
                var parts = expr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A malformed expression is reported as a state. Because the state is
                // deduplicated, it is logged once and not on every poll.
                if (parts.Length != 5)
                {
                    ReportScheduleState(workflow, $"cron 형식 오류 — 필드 {parts.Length}개(5개여야 함): '{expr}' → 실행되지 않음",
                        LogEventLevel.Warning);
                    return;
                }
                // 4년 순회는 무겁다. 다음 예정은 식+요일이 같으면 그대로이므로 (식, 반환값, 계산 시각) 캐시로 재계산을 막는다.
                // 부재 캐시는 NoNextRecheck 뒤 재확인, 예정 시각 경과/요일 바뀜/식 변경 시 자동 무효.
                string okey = expr + "|" + daysText;
                DateTime? next;
                lock (_lock)
                {
                    // A cached result is reused only while three things hold: the expression and
                    // weekday text are unchanged, a known next time is still in the future, and a
                    // cached "none" is younger than NoNextRecheck.
                    if (_nextCronCache.TryGetValue(workflow.Id, out var hit) && hit.Expr == okey
                        && (hit.Next is DateTime knownNext ? knownNext > now : now - hit.At < NoNextRecheck))
                    {
                        next = hit.Next;
                    }
                    else
                    {
                        next = FindNextCronOccurrence(parts, now, days);
                        // The cache stores the computation time as well, so that a cached absence
                        // can age out after NoNextRecheck.
                        _nextCronCache[workflow.Id] = (okey, next, now);
                    }
                }
                if (next is null)
                {
                    ReportScheduleState(workflow, $"예정 없음(4년 안 매치 없음 — 날짜가 성립하지 않는 식) — cron='{expr}' 요일 필터={daysText} → 실행되지 않음",
                        LogEventLevel.Warning);
                    return;
                }
                ReportScheduleState(workflow,
                    $"다음 예정 {next:yyyy-MM-dd HH:mm}({next.Value.DayOfWeek}) · cron='{expr}' · 요일 필터={daysText} · 마지막 발화 {lastText}");
                return;
            }
            if (config.ScheduleIntervalMinutes is int interval and > 0)
            {
                // With no baseline yet, there is no next time to compute. The first poll will
                // record one.
                if (lastRun is not DateTime basisRun)
                {
                    ReportScheduleState(workflow, $"기준선 없음 — {interval}분 주기 · 요일 필터={daysText}");
                    return;
                }
                var next = basisRun.AddMinutes(interval);
                if (days != null)
                {
                    // 요일 필터 밖이면 허용 요일의 00:00으로 당김.
                    if (next < now) next = now;
                    // At most seven steps forward, each to the following day's midnight. This
                    // reaches any allowed weekday, and an empty match cannot loop forever.
                    for (int guard = 0; guard < 7 && !days.Contains((int)next.DayOfWeek); guard++)
                    {
                        next = next.Date.AddDays(1);
                    }
                }
                ReportScheduleState(workflow,
                    $"다음 예정 {next:yyyy-MM-dd HH:mm}({next.DayOfWeek}) · {interval}분 주기 · 기준 {lastText} · 요일 필터={daysText}");
            }
        }

        /// <summary>실제 실행 근거의 한 줄 설명(cron은 지금 일치인지 놓친 예정 따라잡기인지, interval은 직전 기준 대비 경과).</summary>
        private static string DescribeBasis(WorkflowNodeConfig config, DateTime now, DateTime? previousRun)
        {
            if (!string.IsNullOrEmpty(config.ScheduleCronExpression))
            {
                var parts = config.ScheduleCronExpression!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // "Exact" repeats the same five-field check as ShouldRunCron. A run that fired
                // without an exact match can only have come from catch-up.
                var exact = parts.Length == 5
                    && CronFieldMatches(parts[0], now.Minute) && CronFieldMatches(parts[1], now.Hour)
                    && CronFieldMatches(parts[2], now.Day) && CronFieldMatches(parts[3], now.Month)
                    && CronFieldMatches(parts[4], (int)now.DayOfWeek);
                return $"cron='{config.ScheduleCronExpression}' {(exact ? "지금 일치" : "놓친 예정 따라잡기")}";
            }
            // Elapsed minutes are truncated, so 14 minutes 59 seconds is shown as 14.
            var elapsed = previousRun is DateTime prev ? $"{(long)(now - prev).TotalMinutes}분 경과" : "기준 없음";
            return $"{config.ScheduleIntervalMinutes}분 주기({elapsed})";
        }

        /// <summary>로깅용 기준선 조회(부수 효과 없음).</summary>
        private DateTime? PeekLastRun(WorkflowDefinition workflow)
        {
            lock (_lock)
            {
                if (_lastRunTimes.TryGetValue(workflow.Id, out var run))
                {
                    return run;
                }
            }
            // This is for display only and does not fill the in-memory map, unlike ResolveLastRun.
            return workflow.LastScheduledRunAt is DateTime persisted ? ToLocal(persisted) : null;
        }

        /// <summary>스케줄 발화 결과를 운영 로그에 남긴다(최소 안전장치). 성공/실패뿐 아니라 예외·취소도 관측되어야
        /// "트리거가 발화했는데 증거가 안 남음"을 막는다. await하지 않으므로 발화 판정 경로를 막지 않는다.</summary>
        private static async Task LogScheduledOutcomeAsync(WorkflowDefinition workflow, Task<WorkflowRunResult> run)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            WorkflowRunResult result;
            try
            {
                // ConfigureAwait(false) keeps the logging continuation off any captured context.
                result = await run.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 취소 — 관측만 남기고 전파.
                SafeLog(() => Log.Debug(
                    "[ScheduleDaemon] 스케줄 실행 취소: {Name}({Id}) ({Ms}ms)",
                    WfName(workflow), workflow.Id, sw.ElapsedMilliseconds));
                // The exception is rethrown into the returned task, which the caller does not
                // await.
                throw;
            }
            catch (Exception ex)
            {
                // 오케스트레이터 자체 예외 — 관측을 남기고 전파.
                SafeLog(() => Log.Warning(ex,
                    "[ScheduleDaemon] 스케줄 실행 예외: {Name}({Id}) ({Ms}ms) — {Reason}",
                    WfName(workflow), workflow.Id, sw.ElapsedMilliseconds,
                    WorkflowRunTrace.DescribeFailureForLog(ex)));
                // 예외의 본문도 top 로그로.
                SafeLog(() => WorkflowRunTrace.LogFailureDetail(
                    "[ScheduleDaemon] 스케줄 실행 예외",
                    ex, null));
                throw;
            }

            SafeLog(() =>
            {
                // A success whose context is suspended is reported as waiting for approval, not as
                // success.
                var (runId, outcome) = result switch
                {
                    WorkflowRunResult.Success ok => (ok.RunId, ok.Context.IsSuspended ? "승인 대기" : "성공"),
                    WorkflowRunResult.Failure fail => (fail.RunId, "실패: " + WorkflowRunTrace.DescribeFailureForLog(fail.Error)),
                    _ => ("-", result.GetType().Name),
                };
                Log.Information(
                    "[ScheduleDaemon] 스케줄 실행 결과: {Name}({Id}) (run {Run}) {Outcome} ({Ms}ms)",
                    WfName(workflow), workflow.Id, WorkflowRunTrace.RunShort(runId), outcome, sw.ElapsedMilliseconds);
            });
            // The failure detail goes to the main log as well, not only to the run log.
            if (result is WorkflowRunResult.Failure failed)
            {
                // top 로그엔 분류 태그만 남고 원인 본문은 run 로그에만 있던 것을 노출.
                SafeLog(() => WorkflowRunTrace.LogFailureDetail(
                    "[ScheduleDaemon] 스케줄 실행",
                    failed.Error, failed.RunId));
            }
        }

        /// <summary>cron의 실제 다음 발화 시각(요일 필터 반영). 상한 4년(4×366일) 순회. 없으면 null.</summary>
        internal static DateTime? FindNextCronOccurrence(string[] parts, DateTime now, IReadOnlyCollection<int>? allowedDays = null)
        {
            // The search starts at the minute after now, with seconds dropped, so the current
            // minute is never returned. At 10:15:40 the first candidate is 10:16:00.
            var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind).AddMinutes(1);
            var day = start.Date;
            // Offsets 0 through 1465 cover 1466 days, which is just over 4×366. That is long
            // enough for a Feb 29 expression to find its next leap day.
            for (int dayOffset = 0; dayOffset <= 1465; dayOffset++) // 상한 4년(4×366일)
            {
                // Day, month and weekday are checked once per day, along with the caller's allowed
                // weekdays. The 1440 minutes of a day are scanned only when the whole day
                // qualifies.
                if (CronFieldMatches(parts[2], day.Day) && CronFieldMatches(parts[3], day.Month)
                    && CronFieldMatches(parts[4], (int)day.DayOfWeek)
                    && (allowedDays is null || allowedDays.Contains((int)day.DayOfWeek)))
                {
                    // Only the first day starts partway through, at the minute after now. Every
                    // later day starts at 00:00.
                    int startTod = dayOffset == 0 ? start.Hour * 60 + start.Minute : 0;
                    for (int tod = startTod; tod < 1440; tod++)
                    {
                        // tod / 60 gives the hour and tod % 60 the minute, so tod 615 means 10:15.
                        if (CronFieldMatches(parts[1], tod / 60) && CronFieldMatches(parts[0], tod % 60))
                        {
                            return day.AddMinutes(tod);
                        }
                    }
                }
                day = day.AddDays(1);
            }
            return null;
        }

        /// <summary>운영 로그 이름 — 워크플로명은 LogPrivacy로 가공(이름이 없으면 "-").</summary>
        private static string WfName(WorkflowDefinition workflow)
        {
            try
            {
                return string.IsNullOrEmpty(workflow.Name) ? "-" : LogPrivacy.ShapeTagged(workflow.Name);
            }
            catch
            {
                return "?";
            }
        }

        private bool ShouldRunInterval(int intervalMinutes, WorkflowDefinition workflow, DateTime now)
        {
            // 기준선 유실 내구성: 메모리 → 영속화된 LastScheduledRunAt(재시작 견딤) → (신규만) 지금 기록하고 대기.
            // 기준선이 메모리에만 있으면 프로세스 재시작 때마다 모든 워크플로가 일제히 발화한다.
            lock (_lock)
            {
                if (!_lastRunTimes.TryGetValue(workflow.Id, out var lastRun))
                {
                    if (workflow.LastScheduledRunAt is DateTime persisted)
                    {
                        // The persisted value is stored in UTC. It is converted to local time,
                        // because all due checks compare against local DateTime.Now.
                        lastRun = ToLocal(persisted);
                        _lastRunTimes[workflow.Id] = lastRun;
                        Log.Debug("[ScheduleDaemon] 기준선 DB 복원 — {Name}: 마지막 발화 {Last:yyyy-MM-dd HH:mm} (재시작 견딤)",
                            WfName(workflow), lastRun);
                    }
                    else
                    {
                        // A workflow with no baseline in memory or storage gets now as its
                        // baseline and does not run this poll. Otherwise every new or restored
                        // interval workflow would fire at once.
                        _lastRunTimes[workflow.Id] = now;
                        MarkScheduleBaseline(workflow, now);
                        Log.Information("[ScheduleDaemon] 기준선 신규 기록 — {Name}: 이번 폴링은 실행하지 않는다(일제 발화 방지)",
                            WfName(workflow));
                        return false;
                    }
                }

                return IsIntervalDue(lastRun, now, intervalMinutes);
            }
        }

        private static DateTime ToLocal(DateTime utc)
        {
            // The stored value is treated as UTC whatever its Kind.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }

        private static DateTime ToUtc(DateTime local)
        {
            // The value is treated as local whatever its Kind.
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        }

        internal static bool IsIntervalDue(DateTime lastRun, DateTime now, int intervalMinutes)
        {
            // Due once the full interval has passed in whole wall-clock minutes, since polls land on
            // minute boundaries a few milliseconds apart. With a 15-minute interval and a last run
            // at 10:00:00, the run is due at 10:15:00. At 10:14:59 it is not due.
            return now.Ticks / TimeSpan.TicksPerMinute - lastRun.Ticks / TimeSpan.TicksPerMinute >= intervalMinutes;
        }

        internal static bool ShouldRunIntervalFor(DateTime? lastRun, DateTime startedAt, DateTime now, int intervalMinutes)
        {
            // If there is no last run, the daemon start time is the reference. With a start at
            // 09:00 and a 30-minute interval, the first due time is 09:30.
            return IsIntervalDue(lastRun ?? startedAt, now, intervalMinutes);
        }

        private bool ShouldRunCron(string cronExpr, DateTime now, WorkflowDefinition workflow)
        {
            var parts = cronExpr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 5) return false;

            bool minuteMatches = CronFieldMatches(parts[0], now.Minute);
            bool hourMatches = CronFieldMatches(parts[1], now.Hour);
            bool dayMatches = CronFieldMatches(parts[2], now.Day);
            bool monthMatches = CronFieldMatches(parts[3], now.Month);
            bool dowMatches = CronFieldMatches(parts[4], (int)now.DayOfWeek);

            // This is resolved before the match check, so catch-up and the same-minute guard see
            // the same baseline. It also loads the persisted value into memory.
            var lastRun = ResolveLastRun(workflow);
            if (!(minuteMatches && hourMatches && dayMatches && monthMatches && dowMatches))
            {
                return ShouldCatchUpCron(parts, now, workflow, lastRun);
            }

            // 같은 분에 이미 발화(또는 기준선 기록)했으면 이중 실행 방지.
            if (lastRun is DateTime last && last.Date == now.Date && last.Hour == now.Hour && last.Minute == now.Minute)
            {
                return false;
            }

            return true;
        }

        /// <summary>cron 미매치 시에도 "놓친 예정 시각"이 있으면 정확히 1회 실행한다.
        /// 중복 방지: ①프로세스당 워크플로당 1회 창(_cronCatchUpChecked) ②기준선(마지막 발화) 이후의 예정만 따라잡는다
        /// ③기준선이 없으면 기준선만 기록하고 대기.</summary>
        private bool ShouldCatchUpCron(string[] parts, DateTime now, WorkflowDefinition workflow, DateTime? lastRun)
        {
            lock (_lock)
            {
                // Catch-up is considered at most once per workflow for the life of the process.
                // Even when this check returns false, the slot is used up, and later misses wait
                // for the next exact match.
                if (!_cronCatchUpChecked.Add(workflow.Id))
                {
                    return false;
                }
            }

            var baseline = lastRun;
            // With no baseline, catching up could fire a run the workflow never owed. Instead, now
            // is recorded as the baseline and the next scheduled time is awaited.
            if (!baseline.HasValue)
            {
                // 기준선 신규 기록 — 따라잡지 않고 첫 관측 이후의 다음 예정을 기다린다(ShouldRunInterval 신규 기준선 정책과 동일).
                lock (_lock) { _lastRunTimes[workflow.Id] = now; }
                MarkScheduleBaseline(workflow, now);
                Log.Information("[ScheduleDaemon] cron 기준선 신규 기록 — {Name}: 따라잡지 않고 다음 예정을 기다린다", WfName(workflow));
                return false;
            }

            var missed = FindPreviousCronOccurrence(parts, now);
            if (missed is null)
            {
                // 상한(31일) 내 매치 없는 식 — 따라잡지 않는다.
                Log.Debug("[ScheduleDaemon] cron 직전 예정 없음 — {Name}: 상한(31일) 내 매치 없음", WfName(workflow));
                return false;
            }

            // A missed time is caught up only if it is strictly later than the last run. A run
            // recorded at exactly that minute counts as done.
            if (missed.Value <= baseline.Value)
            {
                return false;
            }

            Log.Information("[ScheduleDaemon] 놓친 예정 따라잡기 — {Name}: 직전 예정 {Prev:yyyy-MM-dd HH:mm} > 마지막 발화 {Last:yyyy-MM-dd HH:mm} (1회 실행)",
                WfName(workflow), missed.Value, baseline.Value);
            return true;
        }

        /// <summary>놓친 예정 따라잡기 조회 — now(분 절단값)에서 1분씩 과거로 내려가며 첫 cron 매치 시각을 찾는다(상한 31일).</summary>
        internal static DateTime? FindPreviousCronOccurrence(string[] parts, DateTime now)
        {
            // The search starts at now with seconds dropped and steps back before each check, so
            // the current minute is never a candidate.
            var prev = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind);
            // 31 × 24 × 60 = 44640 one-minute steps, which is 31 days back. An expression that
            // matches less often than that finds no missed time.
            for (int step = 1; step <= 31 * 24 * 60; step++) // 상한 31일
            {
                prev = prev.AddMinutes(-1);
                if (CronFieldMatches(parts[0], prev.Minute) && CronFieldMatches(parts[1], prev.Hour)
                    && CronFieldMatches(parts[2], prev.Day) && CronFieldMatches(parts[3], prev.Month)
                    && CronFieldMatches(parts[4], (int)prev.DayOfWeek))
                {
                    return prev;
                }
            }
            return null;
        }

        /// <summary>발화 기준선을 UTC로 워크플로에 기록하고 영속화한다(판정은 로컬 시각, 저장은 UTC).
        /// 영속화 컬럼이 준비되지 않았으면(마이그 전) 인메모리 기준선만 쓰고 아무것도 하지 않는다.
        /// 영속화 실패는 경고 로그만 남긴다.</summary>
        private void MarkScheduleBaseline(WorkflowDefinition workflow, DateTime localNow)
        {
            // Without the persisted column, the baseline lives only in memory, and a restart loses
            // it.
            if (!WorkflowPersistenceController.ScheduleRunColumnReady)
            {
                return;
            }

            // Due checks use local time, but storage uses UTC.
            workflow.LastScheduledRunAt = ToUtc(localNow);
            try
            {
                // The continuation runs only when the persist task faults. Success and
                // cancellation are not logged.
                _persistWorkflow(workflow).ContinueWith(
                    t => Log.Warning("[ScheduleDaemon] 스케줄 기준선 영속 실패 — {Name} 원인={Kind} (다음 발화에 재시도)",
                        WfName(workflow), t.Exception?.GetBaseException().GetType().Name ?? "?"),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // This catches a synchronous throw from the persist delegate before any task is
                // returned.
                Log.Warning(ex, "[ScheduleDaemon] 스케줄 기준선 영속 실패 — {Name} (다음 발화에 재시도)", WfName(workflow));
            }
        }

        /// <summary>스케줄 판정 기준선 — 1차: 인메모리 → 2차: 영속화 컬럼(LastScheduledRunAt, 인메모리에 채움) → 없으면 null.</summary>
        private DateTime? ResolveLastRun(WorkflowDefinition workflow)
        {
            lock (_lock)
            {
                if (_lastRunTimes.TryGetValue(workflow.Id, out var lastRun))
                {
                    return lastRun;
                }

                if (workflow.LastScheduledRunAt is DateTime stored)
                {
                    var persisted = ToLocal(stored);
                    // The persisted value is loaded into memory so later polls skip the conversion
                    // and see any newer in-memory run first.
                    _lastRunTimes[workflow.Id] = persisted;
                    return persisted;
                }

                return null;
            }
        }

        private static bool CronFieldMatches(string field, int value)
        {
            if (field == "*") return true;
            if (field.StartsWith("*/") && int.TryParse(field.AsSpan(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var divisor))
                return divisor > 0 && value % divisor == 0;
            // Ranges are inclusive, so 1-5 matches 1 through 5. A field whose parts do not give
            // exactly two numbers falls through to the later checks.
            if (field.Contains('-'))
            {
                var rangeParts = field.Split('-').Select(s => int.TryParse(s, out var n) ? n : (int?)null).Where(n => n != null).Select(n => n!.Value).ToList();
                if (rangeParts.Count == 2) return value >= rangeParts[0] && value <= rangeParts[1];
            }
            if (field.Contains(','))
            {
                var options = field.Split(',').Select(s => int.TryParse(s, out var n) ? n : (int?)null).Where(n => n != null).Select(n => n!.Value).ToList();
                return options.Contains(value);
            }
            // A bare number must equal the value. Unparsable text never matches.
            if (int.TryParse(field, out var exact)) return value == exact;
            return false;
        }
    }
}
