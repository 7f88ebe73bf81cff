using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 캘린더 blocker 시간대 판별·파생 순수 로직.
/// </summary>
public static class CalendarBusyTool
{
    /// <summary>
    /// 캘린더 이벤트 묶음을 blocker 시간대 리스트로 변환.
    /// </summary>
    public static IReadOnlyList<BusyInterval> BusyIntervals(IEnumerable<CalendarBridgeEvent> events)
        => events.Select(ToBusyInterval).ToList();

    /// <summary>
    /// blocker로 판단할지 결정. 취소된 이벤트와 투명 처리된 이벤트는 비-blocker 처리.
    /// (대소문자 무시 문자열 비교.)
    /// </summary>
    public static bool BlocksTime(string? status, string? transparency)
        => !string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
           && !string.Equals(transparency, "transparent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 단일 캘린더 이벤트 스냅샷에서 BusyInterval로 변환. Attendees는 소문자로 정규화해 배열로 반환.
    /// </summary>
    public static BusyInterval ToBusyInterval(CalendarBridgeEvent ev)
        => new(
            ev.Start,
            ev.End,
            ev.IsAllDay,
            ev.Id,
            ev.Title,
            ev.Attendees is { Count: > 0 } ? ev.Attendees.Select(a => a.ToLowerInvariant()).ToArray() : null,
            ev.Status);
}
