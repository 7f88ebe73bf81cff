/*
 * Reports user actions through SensorHub. Successes and lifecycle breadcrumbs go to Resolve with
 * UserActionSuccess, and failures go to Escalate with UserActionFailed at Error. The screen comes
 * from the caller or from TelemetryRuntime.CurrentScreenName, and becomes "-" when empty. Log and
 * Fail copy the caller's tags and then force the action and resource entries. AccountSwitched is a
 * Log call under module "Account". No state is held between calls.
 */
using Lanrera.Windows.AppStatus.Trace;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// User action telemetry sensor.
/// Category=UserAction, Module=UserAction.
/// Sensor seam I/O: <see cref="SensorHub.Resolve"/> / <see cref="SensorHub.Escalate"/>.
/// </summary>
public static class ActionSensor
{
    /// <summary>
    /// Uses the fixed module "UserAction", function "LogSuccess" and Info level.
    /// </summary>
    public static void LogSuccess(string action, string resource)
    {
        string? screen = TelemetryRuntime.CurrentScreenName;
        // A null resource becomes "-", so the tag is never missing.
        SensorHub.Resolve(ErrorCode.UserActionSuccess,
            string.IsNullOrEmpty(screen) ? "-" : screen!, "UserAction", "LogSuccess",
            ErrorLevel.Info, extraTags: new Dictionary<string, string>
            {
                ["action"] = action,
                ["resource"] = resource ?? "-",
            });
    }

    public static void LogFailure(string action, string resource, Exception error)
    {
        string? screen = TelemetryRuntime.CurrentScreenName;
        // Passes the exception through, unlike LogSuccess.
        SensorHub.Escalate(ErrorCode.UserActionFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen!, "UserAction", "LogFailure",
            ErrorLevel.Error, error, extraTags: new Dictionary<string, string>
            {
                ["action"] = action,
                ["resource"] = resource ?? "-",
            });
    }

    /// <param name="level">
    /// Log lifecycle breadcrumbs (open/close) at <see cref="ErrorLevel.Info"/>;
    /// reserve <see cref="ErrorLevel.Error"/> for actual failures.
    /// </param>
    public static void Log(
        string action,
        string? resource = null,
        string? screen = null,
        string module = "UserAction",
        string function = "",
        ErrorLevel level = ErrorLevel.Info,
        string? correlationId = null,
        Dictionary<string, string>? tags = null)
    {
        // An empty caller screen counts as missing and falls back to the current screen.
        string? screenResolved = !string.IsNullOrEmpty(screen) ? screen : TelemetryRuntime.CurrentScreenName;
        // Copying means the action and resource writes below never modify the caller's dictionary.
        var mergedTags = tags != null ? new Dictionary<string, string>(tags) : new Dictionary<string, string>();
        // This overwrites any "action" key supplied in tags.
        mergedTags["action"] = action;
        // The explicit resource wins, then tags["resource"], then "-". For example, a null
        // resource with tags {resource:"inbox"} gives "inbox".
        mergedTags["resource"] = resource ?? mergedTags.GetValueOrDefault("resource") ?? "-";
        // The level is passed through, so a call can reach Resolve at a level other than Info
        // while still using UserActionSuccess.
        SensorHub.Resolve(
            ErrorCode.UserActionSuccess,
            string.IsNullOrEmpty(screenResolved) ? "-" : screenResolved,
            module,
            function,
            level,
            correlationId: correlationId,
            extraTags: mergedTags);
    }

    /// <summary>Failure variant — escalates at error level; otherwise same envelope as <see cref="Log"/>.</summary>
    public static void Fail(
        string action,
        string? resource = null,
        string? screen = null,
        string module = "UserAction",
        string function = "",
        string? correlationId = null,
        Exception? error = null,
        Dictionary<string, string>? tags = null)
    {
        string? screenResolved = !string.IsNullOrEmpty(screen) ? screen : TelemetryRuntime.CurrentScreenName;
        var mergedTags = tags != null ? new Dictionary<string, string>(tags) : new Dictionary<string, string>();
        mergedTags["action"] = action;
        // This uses the same resource precedence as Log. The error may be null and is passed as
        // given.
        mergedTags["resource"] = resource ?? mergedTags.GetValueOrDefault("resource") ?? "-";
        SensorHub.Escalate(
            ErrorCode.UserActionFailed,
            string.IsNullOrEmpty(screenResolved) ? "-" : screenResolved,
            module,
            function,
            ErrorLevel.Error,
            error,
            correlationId,
            extraTags: mergedTags);
    }

    /// <summary>Account switch marker (the account must be hashed before the call).</summary>
    public static void AccountSwitched(string accountHash)
    {
        // The resource is stored as given, because Log does no hashing itself.
        Log("account_switch", resource: accountHash, module: "Account");
    }
}
