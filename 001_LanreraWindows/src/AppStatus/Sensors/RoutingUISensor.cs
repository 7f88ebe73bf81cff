/*
 * Tracks the current screen and records each visit as a UIScreenFailed event. The event is raised
 * on entry and resolved on leave with the same correlation id and the time spent. Mark and
 * OnAppDidEnterBackground share the last screen name, correlation id and entry time. Going to the
 * background closes the open visit and clears all three, so the next Mark starts a fresh visit.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

public sealed class RoutingUISensor
{
    public static readonly RoutingUISensor Shared = new();
    private string? _lastScreenName;
    private string? _lastCid;
    private DateTime? _lastEnterAt;

    /// <summary>
    /// The lookup is ordinal and case-sensitive. Both "emailDetail" and "EmailDetailView" map to
    /// "EmailDetail", and "none" maps to "-".
    /// </summary>
    private static readonly Dictionary<string, string> ScreenAliases = new(StringComparer.Ordinal)
    {
        ["aiPersona"] = "AIPersona",
        ["AIPersonaView"] = "AIPersona",
        ["emailDetail"] = "EmailDetail",
        ["EmailDetailView"] = "EmailDetail",
        ["network"] = "NetworkCanvas",
        ["plan"] = "Plan",
        ["workflow"] = "Workflow",
        ["calendar"] = "Calendar",
        ["compose"] = "Compose",
        ["none"] = "-",
    };

    private RoutingUISensor() { }

    /// <summary>
    /// A name with no alias is returned unchanged, so "Plan" stays "Plan".
    /// </summary>
    public static string NormalizeScreen(string raw) =>
        ScreenAliases.TryGetValue(raw, out var mapped) ? mapped : raw;

    /// <summary>
    /// A negative span is clamped to 0, and fractional milliseconds are cut off by the int cast.
    /// </summary>
    private static int CalculateDurationMs(DateTime start, DateTime end) =>
        Math.Max(0, (int)(end - start).TotalMilliseconds);

    public void Mark(string newScreen)
    {
        var now = DateTime.UtcNow;
        var normalized = NormalizeScreen(newScreen);
        // Marking the same screen again does nothing, even under a different alias: "emailDetail"
        // after "EmailDetailView" emits no events.
        if (normalized == _lastScreenName) return;

        // The first Mark, or the first one after backgrounding, has no previous visit, so it only
        // raises.
        if (_lastCid is { } prevCid && _lastScreenName is { } prevScreen)
        {
            var extra = new Dictionary<string, string> { ["screen"] = prevScreen };
            if (_lastEnterAt is { } enterAt)
                extra["duration_ms"] = CalculateDurationMs(enterAt, now).ToString();
            SensorHub.Resolve(ErrorCode.UIScreenFailed, prevScreen, "UI", "Mark", ErrorLevel.Info,
                correlationId: prevCid, extraTags: extra);
        }

        var cid = Guid.NewGuid().ToString();
        SensorHub.Raise(ErrorCode.UIScreenFailed, normalized, "UI", "Mark", ErrorLevel.Info,
            correlationId: cid, extraTags: new() { ["screen"] = normalized });
        AppErrorSender.FlushEventsOnScreenChange();

        // State is updated only after the events fire, so the resolve above still sees the
        // previous visit.
        _lastScreenName = normalized;
        _lastCid = cid;
        _lastEnterAt = now;
    }

    public void OnAppDidEnterBackground()
    {
        var now = DateTime.UtcNow;
        if (_lastCid is { } cid && _lastScreenName is { } screen)
        {
            var extra = new Dictionary<string, string> { ["screen"] = screen };
            if (_lastEnterAt is { } enterAt)
                extra["duration_ms"] = CalculateDurationMs(enterAt, now).ToString();
            SensorHub.Resolve(ErrorCode.UIScreenFailed, screen, "UI", "OnAppDidEnterBackground",
                ErrorLevel.Info, correlationId: cid, extraTags: extra);
        }
        // Cleared so that a later Mark, even for the same screen, opens a new visit instead of
        // being ignored.
        _lastCid = null; _lastScreenName = null; _lastEnterAt = null;
        AppErrorSender.FlushImmediately();
    }
}
