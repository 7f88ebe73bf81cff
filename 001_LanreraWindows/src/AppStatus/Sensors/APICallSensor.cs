namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// Remote API call telemetry.
/// <see cref="Start"/> raises the start event and returns the call id used as
/// correlation id; <see cref="End"/> resolves the call with its status and duration.
/// Sensor seam I/O: <see cref="SensorHub.Raise"/> / <see cref="SensorHub.Resolve"/>.
/// </summary>
public static class APICallSensor
{
    /// <summary>
    ///   Raises the call start event and returns the new call id.
    /// </summary>
    public static System.Guid Start(
        string endpoint, string module, string action)
    {
        // The new id is used both as the correlation id and as the call_id tag, so End must be
        // given this same value.
        System.Guid callId = System.Guid.NewGuid();
        SensorHub.Raise(
            ErrorCode.ApiCallStart,
            new ErrorContext(module: module, function: action, correlationId: callId.ToString()),
            ErrorLevel.Warning,
            tags: new() { ["endpoint"] = endpoint, ["call_id"] = callId.ToString() });
        return callId;
    }

    /// <summary>
    ///   Resolves a call started with <see cref="Start"/>.
    ///
    ///   <c>error</c> (if any) rides the <c>error</c> tag as its message, the
    ///   duration rides <c>duration_ms</c>.
    /// </summary>
    /// <param name="retryCount">0 omits the attr.</param>
    public static void End(
        System.Guid callID, string endpoint, int status,
        System.Exception error, int durationMs, int retryCount = 0)
    {
        var tags = new System.Collections.Generic.Dictionary<string, string>
        {
            ["endpoint"] = endpoint,
            ["call_id"] = callID.ToString(),
            ["status"] = status.ToString(),
            ["duration_ms"] = durationMs.ToString(),
        };
        // Only the exception message is sent, without the stack trace.
        if (error != null) { tags["error"] = error.Message; }

        SensorHub.Resolve(
            ErrorCode.ApiCallFinish,
            new ErrorContext(
                module: "Network",
                function: "response",
                correlationId: callID.ToString(),
                retryCount: retryCount > 0 ? (int?)retryCount : null),
            ErrorLevel.Info,
            tags: tags);
    }
}
