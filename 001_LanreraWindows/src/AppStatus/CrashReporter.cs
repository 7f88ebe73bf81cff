using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 크래시 리포터. 크래시 보고의 단일 창구.
///
/// 크래시는 수집이 다른 작업과 다르다 — 프로세스가 곧 죽는다. 듣는 자리가 둘.
/// ① `AppDomain.CurrentDomain.UnhandledException` — **터미네이팅일 때만**, 한 번만
/// `pending_crash.json` 에 **동기적으로** 쓴다.
/// ② 다음 실행 — 남아 있는 `pending_crash.json` 을 읽어 `ErrorCode.AppCrash` Fatal 로
/// 에스컬레이션하고 지운다.
///
/// 크래시는 글로벌 핸들러라 DI 로 주입받지 않는다 — `CrashReporter.Shared` 로 쓴다.
/// </summary>
public sealed class CrashReporter
{
    /// <summary>리포터</summary>
    public static readonly CrashReporter Shared = new();

    /// <summary>
    /// Private so that Shared stays the only instance; the crash handler is global and is not
    /// injected.
    /// </summary>
    private CrashReporter() { }

    /// <summary>
    /// 다음 실행이 건져 올린 직전 크래시. `Start()` 가 복원할 때 채운다.
    /// </summary>
    public static RecoveredCrash? LastRecoveredCrash { get; private set; }

    /// <summary>사용자 표식 형식 — '#' 뒤 16진 소문자 8자리.</summary>
    private static readonly Regex UserTagRx = new("^#[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 사용자 표식 조회와 종료 직전 기록에 쓰는 시간 상한(ms).
    /// </summary>
    private const int UserTagTimeoutMs = 200;

    /// <summary>
    /// Null until Start runs; WriteCrashReportSync returns without writing while it is null.
    /// </summary>
    private static CrashSnapshot? _snapshot;

    /// <summary>터미네이팅 크래시를 한 번만 기록하기 위한 표지 — 처리를 시작하면 1</summary>
    private static int _crashHandledFlag;

    private static string CrashFilePath =>
        Path.Combine(TelemetryRuntime.AppSupportRoot, "pending_crash.json");

    /// <summary>
    /// 리포터 가동 — 스냅샷을 캡처하고 핸들러를 건다.
    /// </summary>
    public void Start()
    {
        CaptureSnapshot();
        SetupCrashHandler();
    }

    /// <summary>
    /// 아무 일도 하지 않는다 — 가동 동안 놓을 관찰 대상이 없다. `Start()` 와 짝을 맞추려
    /// 자리만 남긴다.
    /// </summary>
    public void Stop() { }

    // ─────────────────────────────────────────
    // 스냅샷
    // ─────────────────────────────────────────

    private void CaptureSnapshot()
    {
        // Falls back to "-" when there is no entry assembly or version, so the snapshot never
        // holds null.
        var appVer = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "-";
        _snapshot = new CrashSnapshot(
            InstallId: AppErrorObservability.TelemetryInstallId,
            AppSessionId: AppErrorObservability.TelemetryAppSessionId,
            UserIdHash: TelemetryRuntime.UserIdHash ?? "-",
            AccountIdHash: TelemetryRuntime.AccountIdHash ?? "-",
            AccountTier: TelemetryRuntime.AccountTier,
            AppVersion: appVer,
            OsVersion: Environment.OSVersion.VersionString,
            DeviceModel: TelemetryRuntime.DeviceModel ?? "-",
            Locale: CultureInfo.CurrentCulture.Name,
            Country: RegionCode(),
            StartedAt: DateTime.UtcNow
        );
    }

    /// <summary>앱 프로세스 메모리(작업 집합, MB) — 읽지 못하면 0.</summary>
    private static int CurrentMemoryMB()
    {
        try
        {
            // WorkingSet64 is in bytes; dividing by 1024*1024 gives whole MB, e.g. 157286400 bytes
            // is 150.
            return (int)(Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>스레드 이름 또는 ID — Name 이 없으면 ManagedThreadId.</summary>
    private static string CurrentThreadName()
    {
        var name = Thread.CurrentThread.Name;
        if (!string.IsNullOrEmpty(name)) return name;
        return Environment.CurrentManagedThreadId.ToString();
    }

    // ─────────────────────────────────────────
    // 핸들러
    // ─────────────────────────────────────────

    private void SetupCrashHandler()
    {
        try
        {
            // 크래시 기록을 쓸 폴더가 있어야 한다
            Directory.CreateDirectory(Path.GetDirectoryName(CrashFilePath)!);
        }
        catch (Exception e)
        {
            // 기동을 막지는 않는다 — 디버그에 흔적만 남기고 이어간다.
            Log.Debug("[세션] 크래시 기록 폴더를 못 만듦 — {Err} (크래시 순간 기록이 빠질 수 있다)", e.GetType().Name);
        }

        // 직전 크래시를 건져 올리고 `LastRecoveredCrash` 를 채운다.
        SendPendingCrashReport();

        // 마지막 방어선 — 처리되지 않은 예외로 프로세스가 죽는 순간 동기적으로 기록한다.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-terminating unhandled exceptions return here, so only a crash that ends the
            // process writes a report.
            if (!e.IsTerminating) return;                       // 살아남는 예외는 캡처하지 않는다
            // The first terminating exception flips the flag from 0 to 1; any later or concurrent
            // handler sees 1 and returns, so the file is written once per process.
            if (Interlocked.CompareExchange(ref _crashHandledFlag, 1, 0) != 0) return;

            // ExceptionObject need not be an Exception; in that case ExceptionInfo gets null and
            // adds no fields.
            var ex = e.ExceptionObject as Exception;
            WriteCrashReportSync("fatal", includePrevEvents: true, extraInfo: ExceptionInfo(ex));
        };
    }

    /// <summary>Fatal 에스컬레이션에 실을 예외 정보</summary>
    private static Dictionary<string, string> ExceptionInfo(Exception? ex)
    {
        if (ex == null) return new();

        // callstack_short — StackTrace 첫 20줄만
        var stackLines = ex.StackTrace?.Split('\n') ?? [];
        // Only the first 20 lines of the stack are kept, to bound report size.
        var callstack = string.Join("\n", stackLines.Take(20));

        return new()
        {
            ["exception_name"] = ex.GetType().FullName ?? ex.GetType().Name,
            // 원문 대신 형상만 싣는다. StackTrace 는 별도 필드라 여기서 닿지 않는다.
            ["exception_reason"] = PIIRedactor.ShapeException(ex),
            ["callstack_short"] = callstack
        };
    }

    // ─────────────────────────────────────────
    // 크래시 리포트 — 동기 경로(터미네이팅 핸들러)
    // ─────────────────────────────────────────

    /// <summary>
    /// 크래시 리포트를 파일에 쓰고, 종료 직전 기록(스팬·기기 로그)을 남긴다.
    /// 스냅샷이 없으면(캡처 전) 아무것도 하지 않는다.
    /// </summary>
    private static void WriteCrashReportSync(
        string crashType,
        bool includePrevEvents,
        Dictionary<string, string>? extraInfo = null)
    {
        var snap = _snapshot;
        if (snap is null) return;

        // Seconds since Start captured the snapshot; a crash 90.7 s after start records 90.
        var uptimeSeconds = (int)(DateTime.UtcNow - snap.StartedAt).TotalSeconds;
        var memoryMb = CurrentMemoryMB();
        var threadName = CurrentThreadName();

        var prevEvents = includePrevEvents
            ? AppErrorObservability.SnapshotPrevEvents(ErrorLevel.Fatal)
            : [];

        var reportData = new Dictionary<string, object?>
        {
            ["installId"] = snap.InstallId,
            ["appSessionId"] = snap.AppSessionId,
            ["userIdHash"] = snap.UserIdHash,
            ["accountIdHash"] = snap.AccountIdHash,
            ["account_tier"] = snap.AccountTier,
            ["appVersion"] = snap.AppVersion,
            ["osVersion"] = snap.OsVersion,
            ["deviceModel"] = snap.DeviceModel,
            ["locale"] = snap.Locale,
            ["country"] = snap.Country,
            ["crash_type"] = crashType,
            ["crashed_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["user_tag"] = CrashUserTag(),
            ["uptime_seconds"] = uptimeSeconds,
            ["memory_mb"] = memoryMb,
            ["thread_name"] = threadName
        };

        if (extraInfo is not null)
        {
            // Extra info goes in after the base fields, so a matching key replaces the base value.
            foreach (var (k, v) in extraInfo) reportData[k] = v;
        }

        if (prevEvents.Count > 0)
        {
            reportData["context.prev_events"] = prevEvents;
        }

        // 파일 쓰기는 AtomicFile. 직렬화가 실패하면 아무것도 쓰지 않는다.
        try
        {
            // Relaxed escaping keeps non-ASCII text readable in the file; the file is only read
            // back by System.Text.Json.
            var json = JsonSerializer.Serialize(reportData, new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            // Writing through AtomicFile is meant to stop a process that dies mid-write from
            // leaving a half-written report for the next start.
            AtomicFile.WriteAllText(CrashFilePath, json);
        }
        catch
        {
            // 의도적으로 삼킴 — 크래시 핸들러는 크래시 처리 경로를 다시 죽이면 안 된다
        }

        try
        {
            // Spans and device logs are saved after the report file, so a failure or timeout here
            // cannot stop the report itself from being written.
            AppErrorSender.PersistSpansForExit("crash", UserTagTimeoutMs);
        }
        catch
        {
            // 의도적으로 삼킴 — 위와 같은 이유
        }

        try
        {
            AppErrorSender.PersistDeviceLogsForExit(UserTagTimeoutMs);
        }
        catch
        {
            // 의도적으로 삼킴 — 위와 같은 이유
        }
    }

    // ─────────────────────────────────────────
    // 직전 크래시 복구 (다음 실행)
    // ─────────────────────────────────────────

    /// <summary>
    /// `pending_crash.json` 을 읽어 `ErrorCode.AppCrash` 로 에스컬레이션한다. 복원한 구조는
    /// `LastRecoveredCrash` 에 채운다. 보낸 뒤 파일을 지운다.
    /// </summary>
    private void SendPendingCrashReport()
    {
        var path = CrashFilePath;
        // No file means the previous run did not record a terminating crash, so there is nothing
        // to recover.
        if (!File.Exists(path)) return;

        Dictionary<string, JsonElement>? data;
        try
        {
            var text = File.ReadAllText(path);
            data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
        }
        catch (Exception e)
        {
            Log.Warning("[세션] 직전 크래시 기록을 못 읽음 — {Err} (다음 기동에 다시)", e.GetType().Name);
            return;   // 남겨 둔다 — 다음 기동에 다시 시도한다
        }

        // A file holding the JSON literal null deserializes to null; it is left on disk and is not
        // reported.
        if (data is null) return;

        // 값들을 문자열로 변환
        var tags = new Dictionary<string, string>();
        foreach (var (k, v) in data)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.String:
                    tags[k] = v.GetString() ?? "";
                    break;
                case JsonValueKind.Number:
                    tags[k] = v.ToString();
                    break;
                // The event array is kept as raw JSON text so its structure survives being
                // flattened into string tags.
                case JsonValueKind.Array when k == "context.prev_events":
                    tags[k] = v.GetRawText();   // 이벤트 배열을 JSON 문자열로
                    break;
                default:
                    tags[k] = v.ToString();
                    break;
            }
        }

        // 리포트에 적힌 `crashed_at` 을 우선 쓰고, 없으면 파일 쓰기 시각을 쓴다.
        // "지금"은 마지막 수단.
        DateTime crashAt;
        // This file time is only the fallback for ParseRecovered, used when crashed_at is missing
        // or unreadable.
        try { crashAt = File.GetLastWriteTimeUtc(path); }
        catch { crashAt = DateTime.UtcNow; }

        var recovered = ParseRecovered(tags, crashAt);

        // 복구 정보 저장 (UI에서 접근 가능)
        LastRecoveredCrash = recovered;

        // The user tag is removed only after ParseRecovered has copied it into recovered.
        tags.Remove("user_tag");  // 보고 태그에서 뺀다 — 값은 recovered 에 있다
        // 기기 모델은 현재 값으로 덮는다.
        if (tags.ContainsKey("deviceModel")) tags["deviceModel"] = TelemetryRuntime.DeviceModel ?? "-";

        Log.Warning("[세션] 직전 실행 비정상 종료 type={Type} at={At} · 가동 {Uptime}s · 예외 {Exception} · 사용자 표식 {HasTag}",
            recovered.Type, recovered.CrashedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), tags.GetValueOrDefault("uptime_seconds") ?? "-",
            tags.GetValueOrDefault("exception_name") ?? "-", recovered.UserTag is null ? "없음" : "있음");

        var ctx = new ErrorContext(
            module: "CrashReporter",
            function: "recover",
            userIdHash: tags.GetValueOrDefault("userIdHash"),
            accountIdHash: tags.GetValueOrDefault("accountIdHash"));

        // The report is sent before the file is deleted; if the delete fails, the same crash is
        // reported again on the next start.
        SensorHub.Escalate(ErrorCode.AppCrash, ctx, ErrorLevel.Fatal, tags: tags);

        // 보낸 뒤에만 지운다.
        try { File.Delete(path); }
        catch (Exception e)
        {
            // 지우지 못했으면 다음 실행에 같은 보고가 다시 나간다 — 흔적을 남긴다
            Log.Warning("[세션] 직전 크래시 기록을 못 지움 — {Err} (다음 기동에 다시 보고될 수 있다)", e.GetType().Name);
        }
    }

    /// <summary>
    /// 현재 사용자 표식을 시간 상한 안에서 읽는다. 늦거나, 형식이 틀리거나, 실패하면 null.
    /// </summary>
    internal static string? CrashUserTag(Func<string?>? source = null,
                                         int timeoutMs = UserTagTimeoutMs)
    {
        try
        {
            // The tag source runs on the thread pool so a slow source cannot block the crash path
            // past timeoutMs.
            var task = Task.Run(source ?? DiagnosticBundleBuilder.CurrentUserTag);
            // When the wait times out the task is abandoned, not cancelled, and the tag is left
            // out.
            if (!task.Wait(timeoutMs)) return null;
            var tag = task.Result;
            // Only "#" followed by 8 lowercase hex digits passes; anything else is stored as null.
            return tag is not null && UserTagRx.IsMatch(tag) ? tag : null;
        }
        catch
        {
            // 이 경로는 크래시 핸들러 본체라 던지면 리포트가 통째로 죽는다.
            return null;
        }
    }

    /// <summary>태그에서 직전 크래시 정보를 복원한다 — `crashed_at` 이 없거나 못 읽으면 fallbackUtc.</summary>
    internal static RecoveredCrash ParseRecovered(
        IReadOnlyDictionary<string, string> tags, DateTime fallbackUtc)
    {
        // An empty crash_type, or one over 32 characters, becomes "-".
        var type = tags.GetValueOrDefault("crash_type") is { Length: > 0 and <= 32 } t ? t : "-";
        DateTime at;
        // RoundtripKind keeps the UTC kind from the "o" format, so ToUniversalTime below does not
        // shift the time.
        if (tags.GetValueOrDefault("crashed_at") is { Length: > 0 } at_raw
            && DateTime.TryParse(at_raw, CultureInfo.InvariantCulture,
                                 DateTimeStyles.RoundtripKind, out var parsed))
        {
            at = parsed;
        }
        else { at = fallbackUtc; }   // 크래시 순간(파일 쓰기 시각, UTC)

        var ut = tags.GetValueOrDefault("user_tag");
        var tag = ut is not null && UserTagRx.IsMatch(ut) ? ut : null;
        // Times read without a kind are treated as local by ToUniversalTime, so CrashedAtUtc is
        // always UTC.
        return new RecoveredCrash(at.ToUniversalTime(), type, tag);
    }

    /// <summary>직전 크래시 리포트에서 복구한 정보</summary>
    public sealed record RecoveredCrash(
        DateTime CrashedAtUtc,
        string Type,
        string? UserTag = null
    );

    /// <summary>기동 시점에 캡처한 리포트 재료</summary>
    private sealed record CrashSnapshot(
        string InstallId,
        string AppSessionId,
        string UserIdHash,
        string AccountIdHash,
        string AccountTier,
        string AppVersion,
        string OsVersion,
        string DeviceModel,
        string Locale,
        string Country,
        DateTime StartedAt
    );

    private static string RegionCode()
    {
        try
        {
            // A neutral culture such as "en" throws here and ends up as "-".
            return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
        }
        catch
        {
            return "-";
        }
    }
}
