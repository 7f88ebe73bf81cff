/*
 * Routes app status events into the error observability layer. Construction bootstraps the
 * priority table and observability, Report logs a named action, ReportCrash shapes exception
 * details into tags and escalates them through SensorHub as AppCrash, and FlushAsync asks the
 * sender to flush.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 앱 상태 보고 어댑터 + 크래시 보조 보고.
/// 생성 시 우선순위 테이블과 관측 기능을 부트스트랩합니다.
/// </summary>
public sealed class AppStatusReporter
{
    public AppStatusReporter()
    {
        ErrorTaxonomy.BootstrapPrioritiesIfNeeded();
        AppErrorObservability.Bootstrap();
    }

    public void Report(string name, object? payload = null)
    {
        var d = new Dictionary<string, string> { ["action"] = name };
        if (payload != null)
            d["detail"] = payload.ToString() ?? "";
        AppErrorObservability.LogAction(name, d);
    }

    public void ReportCrash(Exception ex, bool fatal)
    {
        // Any failure while reporting is logged as a warning instead of being thrown, so the crash
        // path itself does not raise.
        try
        {
            var d = new Dictionary<string, string>
            {
                ["crash_type"] = fatal ? "fatal" : "exception",
                ["exception_name"] = ex.GetType().FullName ?? ex.GetType().Name,
                ["exception_reason"] = PIIRedactor.ShapeException(ex),
            };
            // Only the first 2000 characters of the stack trace are kept.
            if (ex.StackTrace is { } stack)
                d["callstack_short"] = TextClip.Prefix(stack, 2000);
            if (!fatal)
                d["reason"] = "처리된 UI 예외 — 앱은 계속 동작 중(비정상 종료 아님)";

            SensorHub.Escalate(
                ErrorCode.AppCrash,
                new ErrorContext(null, nameof(AppStatusReporter), nameof(ReportCrash)),
                fatal ? ErrorLevel.Fatal : ErrorLevel.Error,
                ex,
                d);
        }
        catch (Exception ex2)
        {
            Serilog.Log.Warning(ex2, "Crash report failed");
        }
    }

    /// <summary>
    /// The flush runs synchronously, so the returned task is already complete.
    /// </summary>
    public Task FlushAsync()
    {
        AppErrorSender.FlushImmediately();
        return Task.CompletedTask;
    }
}
