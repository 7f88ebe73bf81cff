using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>회의 시간 조율(meeting_time_mcp) 코어 — 제출된 일정을
/// 받아 <see cref="TimeSlotTool.FreeSlots"/> 로 빈 슬롯을 계산한다(순수, 시간 주입).</summary>
public static class MeetingTimeTool
{
    /// <summary>busy 일정 → 병합 구간 → 빈 슬롯(최대 <paramref name="maxSlots"/>).</summary>
    public static IReadOnlyList<FreeSlot> Suggest(
        IEnumerable<CalendarBridgeEvent> busyEvents, int durationMinutes,
        DateTime searchStart, DateTime searchEnd, int maxSlots = 15) =>
        TimeSlotTool.FreeSlots(
            CalendarBusyTool.BusyIntervals(busyEvents), durationMinutes, searchStart, searchEnd, maxSlots);
}
