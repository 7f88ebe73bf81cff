using System;
using System.IO;
using System.Threading;
using Lanrera.Windows.Utilities;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 디바이스 호스트의 Serilog 파이프라인 구성 — 본 파일(Information 이상) + 상세 파일(Debug 이하)
/// + (선택) 부가 싱크 + 업로드 전달 싱크. 모든 목적지는 개인정보 병목 <see cref="LogScrubSink"/>를 거친다.
/// 최소 수준은 진단 모드에 따라 Information/Debug로 바뀌고, 환경변수 LANRERA_LOG_VERBOSE=1이면 Verbose.
/// 보관 정리는 기동 시, 주기 타이머, 진단 모드 꺼짐 전환 시에 수행한다.
/// </summary>
public static class LogPipeline
{
    private static bool _verbose;

    private static int _started;

    /// <summary>주기 점검 간격 — 이 주기로 최소 수준을 다시 맞추고 보관 정리를 맡긴다.</summary>
    internal static readonly TimeSpan ExpiryCheckInterval = TimeSpan.FromMinutes(5);

    private static readonly LoggingLevelSwitch _level = new LoggingLevelSwitch(LogEventLevel.Information);

    /// <summary>주기 점검 타이머.</summary>
    private static Timer? _expiryTimer;

    /// <summary>현재 진단 모드 상태.</summary>
    private static volatile bool _diagOn;

    /// <summary>보관 정리 대상 로그 폴더 — <see cref="Start"/>가 설정한다.</summary>
    private static string? _logDir;

    /// <summary>보관 정리 실행 중 표시(중복 실행 방지).</summary>
    private static int _cleanupBusy;

    /// <summary>가장 최근 정리에서 지우지 못한 파일 수 — 변화가 없으면 정리 로그를 남기지 않는다.</summary>
    private static int _lastRetentionFailed;

    /// <summary>진단 모드 꺼짐 전환마다 올라가는 상세 파일 일괄 정리 요청.</summary>
    private static int _detailPurgePending;

    /// <summary>진단 모드 상태 변경 처리기 — <see cref="StopForTests"/>가 등록을 해제한다.</summary>
    private static Action<bool>? _onDiagnosticChanged;

    /// <summary>본 파일 개인정보 병목.</summary>
    private static LogScrubSink? _mainGate;

    /// <summary>상세 파일 개인정보 병목.</summary>
    private static LogScrubSink? _detailGate;

    /// <summary>부가 싱크 개인정보 병목.</summary>
    private static LogScrubSink? _extraGate;

    /// <summary>업로드 전달 싱크 개인정보 병목.</summary>
    private static LogScrubSink? _uploadGate;


    /// <summary>
    /// 로그 부트스트랩 시작. 실패해도 앱은 계속하고, 실패는 콘솔로 알린다.
    /// <paramref name="extraSinkFactory"/> — 부가 싱크 생성 함수(개인정보 병목을 거쳐 붙는다).
    /// </summary>
    /// <returns>이 호출에서 시작했으면 true(이미 시작된 뒤 호출이면 false).</returns>
    public static bool Start(string logDir, string mainPrefix, string detailPrefix,
                              Func<ILogEventSink>? extraSinkFactory = null,
                              string? legacyRoot = null)
    {
        // Only the first caller wins this exchange. Later or concurrent calls return false without
        // touching any state, until StopForTests resets the flag.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return false;
        try
        {
            Directory.CreateDirectory(logDir);
            _logDir = logDir;

            var nowUtc = DateTime.UtcNow;
            var diagnosticOn = SafeDiagnosticOn();

            var (legacyPurged, legacyDeleted, legacyFailed) = LogFiles.PurgeLegacyOnce(logDir);

            var (rootPurged, rootDeleted, rootFailed) = legacyRoot != null
                ? LogFiles.PurgeLegacyRootOnce(Path.Combine(legacyRoot, "logs"), logDir, mainPrefix, detailPrefix)
                : (false, 0, 0);

            var mainRes = LogFiles.Prune(logDir, LogFiles.MainRetention, LogFiles.MainMaxTotalBytes, nowUtc, detail: false);

            // 진단 모드가 켜져 있으면 상세 파일을 보관 기준으로 정리하고, 꺼져 있으면 모두 지운다.
            LogFiles.PruneResult detailRes = default;
            // Stays zero when diagnostics are on, so its counts add nothing to the baseline or the
            // start messages.
            var purge0 = (Deleted: 0, Failed: 0);
            if (diagnosticOn)
            {
                // With diagnostics on, detail files are kept within DetailRetention and
                // DetailMaxTotalBytes.
                detailRes = LogFiles.Prune(logDir, LogFiles.DetailRetention, LogFiles.DetailMaxTotalBytes, nowUtc, detail: true);
            }
            else
            {
                // With diagnostics off, every detail file left from an earlier run is removed at
                // start.
                purge0 = LogFiles.PurgeDetailFiles(logDir, null);
            }

            // Seeds the baseline that RunRetention compares against. A later run that deletes
            // nothing and sees the same failure count stays silent.
            _lastRetentionFailed = mainRes.Failed + detailRes.Failed + purge0.Failed;

            // Read once at start. Changing the variable later has no effect until the next Start.
            _verbose = Environment.GetEnvironmentVariable("LANRERA_LOG_VERBOSE") == "1";
            _diagOn = diagnosticOn;

            _level.MinimumLevel = LevelFor(_diagOn);

            var config = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_level);
            if (!_verbose)
            {
                // verbose가 아니면 EF Core·HttpClient 진단 줄은 Warning 이상만 남긴다.
                foreach (var ovr in new[] { "Microsoft.EntityFrameworkCore", "Microsoft.Extensions.Http", "System.Net.Http.HttpClient" })
                    config = config.MinimumLevel.Override(ovr, LogEventLevel.Warning);
            }

            // The hooks read the level and diagnostic state at call time, so later ApplyLevel
            // changes are seen without rebuilding the loggers.
            var hooks = new LogFiles.SegmentMarkerHooks(() => _level.MinimumLevel, () => _diagOn);
            var filePath = Path.Combine(logDir, mainPrefix + ".log");
            var detailPath = Path.Combine(logDir, detailPrefix + ".log");
            _mainGate = LogScrubSink.Install(() => LogFiles.CreateFileLogger(filePath, false, hooks));
            _detailGate = LogScrubSink.InstallDetail(() => LogFiles.CreateFileLogger(detailPath, true, hooks));

            // The main gate takes Information and above. The sub-logger takes only levels below
            // Information. Its own Verbose minimum adds no filtering, but events still pass the
            // outer level switch first. With diagnostic mode off (Information), the detail file
            // gets nothing. With it on (Debug), it gets Debug only, and Verbose only when
            // LANRERA_LOG_VERBOSE=1.
            config = config
                .Enrich.With(new TraceLogEnricher())
                .WriteTo.Sink(_mainGate, LogEventLevel.Information)
                .WriteTo.Logger(lc => lc
                    .MinimumLevel.Verbose()
                    .Filter.ByIncludingOnly(e => e.Level < LogEventLevel.Information)
                    .WriteTo.Sink(_detailGate));

            if (extraSinkFactory != null)
            {
                // Whatever sink the factory builds is placed behind its own scrub gate at Verbose,
                // so it sees every level that the level switch lets through.
                _extraGate = new LogScrubSink(extraSinkFactory);
                config = config.WriteTo.Sink(_extraGate, LogEventLevel.Verbose);
            }

            // 업로드 전달 싱크 — Information 이상만.
            _uploadGate = new LogScrubSink(() => new DeviceLogForwardSink());
            // Upload forwarding gets the same Information floor as the main file, so Debug lines
            // are never forwarded.
            config = config.WriteTo.Sink(_uploadGate, LogEventLevel.Information);

            Log.Logger = config.CreateLogger();
            // Runs after Log.Logger is replaced, so anything it writes reaches the new sinks.
            RetentionPolicy.FlushBootFailures();

            // The pending flag is raised before scheduling. If a cleanup is already running and
            // this call is skipped, that run's finally block sees the flag and queues another run.
            _onDiagnosticChanged = on =>
            {
                ApplyLevel(on);
                if (!on)
                {
                    Volatile.Write(ref _detailPurgePending, 1);
                    ScheduleRetention("diagnostic_off");
                }
            };
            DiagnosticMode.Changed += _onDiagnosticChanged;

            // The first tick comes one interval (5 minutes) after start, not immediately. The null
            // check keeps a restart after StopForTests from stacking timers.
            if (_expiryTimer == null)
            {
                _expiryTimer = new Timer(_ =>
                {
                    // The timer re-reads the mode itself, so a missed Changed event is corrected
                    // within one interval.
                    ApplyLevel(SafeDiagnosticOn());
                    ScheduleRetention("timer");
                }, null,
                    ExpiryCheckInterval, ExpiryCheckInterval);
            }

            Log.Information("[log] 로그 시작 — 최소 수준 {Level} · 진단 모드 {Diag} · 보관 {Days}일 · 상세 {DetailHours}시간(Debug 이하 → {DetailFile}) · verbose={Verbose}",
                _level.MinimumLevel.ToString(), _diagOn ? "켜짐" : "꺼짐",
                (int)LogFiles.MainRetention.TotalDays, (int)LogFiles.DetailRetention.TotalHours,
                detailPrefix + "*.log", _verbose);
            if (legacyPurged)
                Log.Information("[log] 정비 이전 로그 일회 정리 — 지움 {Deleted}개 · 실패 {Failed}개 (형식 표 {Flag} 기록 — 다음 기동부터 건너뜀)",
                    legacyDeleted, legacyFailed, ".log-format-v2");
            if (rootPurged)
                Log.Information("[log] 옛 뿌리 로그 일회 정리 — 지움 {Deleted}개 · 실패 {Failed}개 (이 앱 이름의 로그만 · 실패가 없으면 표 {Flag} — 다음 기동부터 건너뜀)",
                    rootDeleted, rootFailed, ".log-legacy-root-v1");
            // With diagnostics on, traces are pruned. With diagnostics off, all of them are
            // purged.
            var orgTraces = diagnosticOn ? LogFiles.PruneOrgTraces(logDir) : LogFiles.PurgeAllOrgTraces(logDir);
            // Org traces are reported under the retention message only in diagnostic mode. With
            // diagnostics off, they go into the detail-purge message below.
            if (mainRes.Deleted + mainRes.Failed + detailRes.Deleted + detailRes.Failed > 0 || (diagnosticOn && orgTraces > 0))
                LogRetention(mainRes, detailRes, diagnosticOn ? orgTraces : 0, "start");
            if (purge0.Deleted + purge0.Failed > 0 || (!diagnosticOn && orgTraces > 0))
                LogDetailPurge(purge0.Deleted, purge0.Failed, orgTraces, "start");
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is printed, so message text does not reach the console.
            Console.Error.WriteLine("[log] 로그 부트스트랩 실패 — 로그 없이 계속: "
                + ex.GetType().Name);
            return false;
        }
    }

    // ---- 보관 정리 ----

    /// <summary>
    /// 보관 정리를 스레드 풀에 맡긴다. 이미 실행 중이면 건너뛰고, 실행이 끝난 뒤 상세 정리 요청이
    /// 남아 있으면 다시 맡긴다.
    /// </summary>
    private static void ScheduleRetention(string reason)
    {
        try
        {
            if (Interlocked.CompareExchange(ref _cleanupBusy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { RunRetention(reason); }
                finally
                {
                    // Busy is cleared before the pending check, so the rescheduled call can take
                    // the flag. Otherwise it would see busy and return, and the request would be
                    // lost.
                    Volatile.Write(ref _cleanupBusy, 0);
                    if (Volatile.Read(in _detailPurgePending) == 1) ScheduleRetention("diagnostic_off");
                }
            });
        }
        catch (Exception ex)
        {
            // Clearing busy when queueing throws keeps a single failure from blocking every later
            // cleanup.
            Volatile.Write(ref _cleanupBusy, 0);
            try { Log.Warning("[log] 로그 정리 맡기기 실패 — {Kind} (사유 {Reason})", ex.GetType().Name, reason); }
            catch { /* 로그 자체 실패는 무시 */ }
        }
    }

    /// <summary>
    /// 보관 정리 실행 — 본 파일은 보관 기준으로 정리하고, 진단 모드 꺼짐 요청이 있으면 상세 파일을
    /// 모두 지우며, 아니면 상세 파일을 보관 기준으로 정리한다.
    /// </summary>
    private static void RunRetention(string reason)
    {
        try
        {
            var dir = _logDir;
            // The request is consumed before the folder check. If the folder is missing, the purge
            // request is dropped rather than retried.
            var wantDetail = Interlocked.Exchange(ref _detailPurgePending, 0) == 1;
            if (dir == null || !Directory.Exists(dir)) return;
            var nowUtc = DateTime.UtcNow;
            var main = LogFiles.Prune(dir, LogFiles.MainRetention, LogFiles.MainMaxTotalBytes, nowUtc, detail: false);
            LogFiles.PruneResult detail = default;
            var detailFailed = 0;
            var orgTraces = 0;
            // The mode is rechecked here. If diagnostics came back on after the request, the
            // detail files are pruned by retention instead of purged.
            if (wantDetail && !SafeDiagnosticOn())
            {
                var (del, fail) = LogFiles.PurgeDetail(dir, LogScrubSink.Detail, out var padded);
                detailFailed = fail;
                LogDetailPurge(del, fail, padded, "diagnostic_off");
            }
            else
            {
                if (LogFiles.NeedsPrune(dir, LogFiles.DetailRetention, LogFiles.DetailMaxTotalBytes, nowUtc, detail: true))
                {
                    var gateDetail = LogScrubSink.Detail;
                    // The detail gate lets go of its file while Prune runs, so the file being
                    // written can also be pruned.
                    if (gateDetail != null)
                        gateDetail.ReleaseFileWhile(() => detail =
                            LogFiles.Prune(dir, LogFiles.DetailRetention, LogFiles.DetailMaxTotalBytes, nowUtc, detail: true));
                    else
                        detail = LogFiles.Prune(dir, LogFiles.DetailRetention, LogFiles.DetailMaxTotalBytes, nowUtc, detail: true);
                }
                orgTraces = LogFiles.PruneOrgTraces(dir);
            }
            // 지운 것이 없고 실패 수도 지난번과 같으면 로그를 남기지 않는다.
            var failed = main.Failed + detail.Failed + detailFailed;
            var prevFailed = Interlocked.Exchange(ref _lastRetentionFailed, failed);
            // Example: previous failures 2, now 2, nothing deleted, so nothing is logged. Failures
            // dropping from 2 to 0 is logged even with no deletions.
            if (main.Deleted + detail.Deleted + orgTraces == 0 && failed == prevFailed) return;
            LogRetention(main, detail, orgTraces, reason);
        }
        catch (Exception ex)
        {
            try { Log.Warning("[log] 로그 정리 실패 — {Kind} (사유 {Reason})", ex.GetType().Name, reason); }
            catch { /* 로그 자체 실패는 무시 */ }
        }
    }

    /// <summary>보관 정리 결과 기록.</summary>
    private static void LogRetention(LogFiles.PruneResult main, LogFiles.PruneResult detail, int orgTraces, string reason)
    {
        Log.Information("[log] 로그 정리 — 본 파일 날짜 {MainAge}개 · 크기 {MainSize}개 · 상세 날짜 {DetailAge}개 · 크기 {DetailSize}개 · {Bytes}B 지움 · 실패 {Failed}개 · 조직 추천 추적 {Traces}개 (보관 {Days}일/{Hours}시간 · 상한 {MainMb}MB/{DetailMb}MB · 사유 {Reason})",
            main.AgeDeleted, main.SizeDeleted, detail.AgeDeleted, detail.SizeDeleted,
            main.Bytes + detail.Bytes, main.Failed + detail.Failed, orgTraces,
            (int)LogFiles.MainRetention.TotalDays, (int)LogFiles.DetailRetention.TotalHours,
            LogFiles.MainMaxTotalBytes / (1024 * 1024), LogFiles.DetailMaxTotalBytes / (1024 * 1024), reason);
    }

    /// <summary>진단 모드 꺼짐에 따른 상세 파일 정리 결과 기록.</summary>
    private static void LogDetailPurge(int deleted, int failed, int orgTraces, string reason)
    {
        Log.Information("[log] 진단 모드 꺼짐 — 상세 파일 {Deleted}개 지움 · 실패 {Failed}개 · 조직 추천 추적 {Traces}개 지움 (사유 {Reason})",
            deleted, failed, orgTraces, reason);
    }

    // ---- 최소 수준 ----

    /// <summary>최소 수준: verbose면 Verbose, 진단 모드 켜짐이면 Debug, 아니면 Information.</summary>
    internal static LogEventLevel LevelFor(bool diagnosticOn)
    {
        // Verbose overrides diagnostic mode in both directions, so toggling diagnostics changes
        // nothing while it is set.
        if (_verbose) return LogEventLevel.Verbose;
        return diagnosticOn ? LogEventLevel.Debug : LogEventLevel.Information;
    }

    /// <summary>진단 모드 상태에 맞춰 최소 수준을 바꾸고, 바뀌었으면 기록한다.</summary>
    private static void ApplyLevel(bool diagnosticOn)
    {
        try
        {
            // The flag is stored even when the level stays the same, so the hooks see the current
            // mode.
            _diagOn = diagnosticOn;
            var want = LevelFor(diagnosticOn);
            // An unchanged level returns early, so the 5-minute timer does not write a line every
            // tick.
            if (_level.MinimumLevel == want) return;
            var prev = _level.MinimumLevel;
            _level.MinimumLevel = want;
            Log.Information("[log] 최소 수준 {Prev} → {Next} (진단 모드 {Diag})",
                prev.ToString(), want.ToString(), diagnosticOn ? "켜짐" : "꺼짐");
        }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine("[log] 최소 수준 전환 실패 — " + ex.GetType().Name); }
            catch { /* 콘솔 실패는 무시 */ }
        }
    }

    private static bool SafeDiagnosticOn()
    {
        // Any failure reading the mode counts as off. That leads to the lower level and a detail
        // purge, not a retained detail file.
        try { return DiagnosticMode.IsOn; }
        catch { return false; }
    }

    /// <summary>테스트용 정지 — 등록·타이머·싱크를 해제하고 초기 상태로 되돌린다.</summary>
    internal static void StopForTests()
    {
        if (_onDiagnosticChanged != null)
            DiagnosticMode.Changed -= _onDiagnosticChanged;
        _onDiagnosticChanged = null;
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        // Clearing the request first stops a running cleanup from rescheduling itself in its
        // finally block.
        Volatile.Write(ref _detailPurgePending, 0);
        // Waits at most 5 seconds for an in-flight cleanup. After the timeout, teardown continues
        // even if it is still running.
        SpinWait.SpinUntil(() => Volatile.Read(in _cleanupBusy) == 0, TimeSpan.FromSeconds(5));
        // The logger is flushed and closed before the gates are disposed, so buffered events still
        // have sinks to reach.
        Log.CloseAndFlush();
        _mainGate?.Dispose();
        _detailGate?.Dispose();
        _extraGate?.Dispose();
        _uploadGate?.Dispose();
        _uploadGate = null;
        _extraGate = null;
        _detailGate = null;
        _mainGate = null;
        _logDir = null;
        _verbose = false;
        _level.MinimumLevel = LogEventLevel.Information;
        // Cleared last, so a new Start cannot begin while teardown is still releasing state.
        Volatile.Write(ref _started, 0);
    }

}
