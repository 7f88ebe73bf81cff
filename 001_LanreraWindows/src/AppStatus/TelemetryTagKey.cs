/*
 * Shared telemetry tag key names. The key strings mix snake_case (tz_offset_min, local_hour,
 * duration_ms) and camelCase (sendOrigin, timeToOpenMs), so use these constants rather than
 * retyping the keys.
 */
namespace Lanrera.Windows.AppStatus;

public static class TelemetryTagKey
{
    public const string Timezone = "timezone";
    public const string TzOffsetMin = "tz_offset_min";
    public const string LocalHour = "local_hour";
    public const string Daypart = "daypart";
    public const string SendOrigin = "sendOrigin";
    public const string SearchSessionId = "searchSessionId";
    public const string FromSearch = "fromSearch";
    public const string TimeToOpenMs = "timeToOpenMs";
    public const string ResultCount = "resultCount";
    public const string Screen = "screen";
    public const string DurationMs = "duration_ms";
}
