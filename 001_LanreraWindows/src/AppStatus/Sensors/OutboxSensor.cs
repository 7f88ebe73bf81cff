/*
 * Reports outgoing-mail send results and outbox transport, token and optimistic-insert failures to
 * SensorHub, each tagged with the current screen name (or "-" when it is null or empty) and an
 * "Outbox/..." component label. No state is kept between calls; each method builds its own tag
 * dictionary. SendSuccess resolves the OutboxSendFailed code that EnqueueAfterFail raises, not the
 * SmtpSendFailed code that SendFailure escalates.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

public static class OutboxSensor
{
    public static void SendSuccess(string origin, string? mode = null)
    {
        // The screen is read before the insight is recorded. The origin is copied under both
        // "origin" and "sendOrigin", and "mode" is added only when a mode is given.
        var screen = TelemetryRuntime.CurrentScreenName;
        TelemetryRuntime.RecordInsight("outbox_send", origin);
        var extra = new Dictionary<string, string> { ["origin"] = origin, ["sendOrigin"] = origin };
        if (mode is not null) extra["mode"] = mode;
        SensorHub.Resolve(ErrorCode.OutboxSendFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            "Outbox/SMTP", "SendSuccess", ErrorLevel.Info, extraTags: extra);
    }

    public static void SendFailure(string origin, Exception error, int retryCount = 0)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // error must not be null because its Message is copied into the "smtp_error" tag. A
        // retryCount of 0 or less is sent as null, so 0 leaves the count out while 2 passes
        // through as 2.
        SensorHub.Escalate(ErrorCode.SmtpSendFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            "Outbox/SMTP", "SendFailure", ErrorLevel.Error,
            error, retryCount: retryCount > 0 ? retryCount : null,
            extraTags: new Dictionary<string, string> { ["origin"] = origin, ["sendOrigin"] = origin, ["smtp_error"] = error.Message });
    }

    // Raise(기록만) — 재대기만 기록하고 격상하지 않는다.
    public static void EnqueueAfterFail(string origin, int retryCount = 0)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        SensorHub.Raise(ErrorCode.OutboxSendFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            "Outbox/SMTP", "EnqueueAfterFail", ErrorLevel.Warning,
            retryCount: retryCount > 0 ? retryCount : null,
            extraTags: new Dictionary<string, string>
            {
                ["reason"] = "전송 실패 후 재대기",
                ["origin"] = origin,
                ["sendOrigin"] = origin,
            });
    }

    /// <summary>
    /// The component label is built from the transport, so a transport of "X" gives "Outbox/X".
    /// </summary>
    public static void TransportFailed(string transport, string op, Exception? error = null, string? accountEmail = null,
        int retryCount = 0)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var extra = new Dictionary<string, string> { ["op"] = op, ["transport"] = transport };
        // accountRef is added only when an email is given. The hash is computed even for a null
        // email, and it is tagged only when the result is non-empty.
        if (accountEmail is not null) extra["accountRef"] = PIIRedactor.NormalizedAccountRef(accountEmail);
        var hash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(hash)) extra["accountIdHash"] = hash;
        // Unlike SendFailure, error may be null here and is passed on as it is.
        SensorHub.Escalate(ErrorCode.OutboxTransportFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            $"Outbox/{transport}", "TransportFailed", ErrorLevel.Error,
            error, retryCount: retryCount > 0 ? retryCount : null, extraTags: extra);
    }

    /// <summary>
    /// Uses the same code and tag layout as TransportFailed, with op fixed to "token_missing" and
    /// no exception or retry count.
    /// </summary>
    public static void TokenMissing(string transport, string? accountEmail = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var extra = new Dictionary<string, string> { ["op"] = "token_missing", ["transport"] = transport };
        if (accountEmail is not null) extra["accountRef"] = PIIRedactor.NormalizedAccountRef(accountEmail);
        var hash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(hash)) extra["accountIdHash"] = hash;
        SensorHub.Escalate(ErrorCode.OutboxTransportFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            $"Outbox/{transport}", "TokenMissing", ErrorLevel.Error,
            extraTags: extra);
    }

    /// <summary>
    /// reason and accountRef are each added only when given. The hash follows the same non-empty
    /// rule as the transport methods.
    /// </summary>
    public static void OptimisticInsertFailed(string op, Exception? error = null, string? accountEmail = null, string? reason = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var extra = new Dictionary<string, string> { ["op"] = op };
        if (accountEmail is not null) extra["accountRef"] = PIIRedactor.NormalizedAccountRef(accountEmail);
        if (reason is not null) extra["reason"] = reason;
        var hash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(hash)) extra["accountIdHash"] = hash;
        SensorHub.Escalate(ErrorCode.OutboxOptimisticSentFailed,
            string.IsNullOrEmpty(screen) ? "-" : screen,
            "Outbox/OptimisticSent", "OptimisticInsertFailed", ErrorLevel.Error,
            error, extraTags: extra);
    }
}
