/*
 * Reads calendar items for one account and date range from CalendarRepository and reshapes each
 * into the engine's CalendarBridgeEvent, copying fields one-to-one except for attendee addresses.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>CalendarRepository → <see cref="IWorkflowCalendarBridge"/> 어댑터.</summary>
public sealed class WorkflowCalendarBridgeAdapter : IWorkflowCalendarBridge
{
    private readonly CalendarRepository _calendar;

    public WorkflowCalendarBridgeAdapter(CalendarRepository calendar)
        => _calendar = calendar;

    public async System.Threading.Tasks.Task<IReadOnlyList<CalendarBridgeEvent>> ListEventsInRangeAsync(
        string accountEmail, System.DateTime from, System.DateTime to,
        System.Threading.CancellationToken ct = default)
    {
        // The range bounds are handed to the repository unchanged, so which items fall inside the
        // range is decided there.
        var items = await _calendar.GetItemsInRangeAsync(accountEmail, from, to, ct);
        return items.Select(i => new CalendarBridgeEvent(
                i.Id,
                i.Title,
                i.Date,
                i.ResolvedEndDate,
                i.IsAllDay,
                // 참석자 이메일을 소문자로 정규화 — 대소문자만 다른 주소가 조회에 매칭되지 않던 누락을 막는다.
                i.Attendees?.Select(a => a.Email)
                    .Where(e => !string.IsNullOrEmpty(e))
                    .Select(e => e.ToLowerInvariant())
                    .ToList(),
                i.CalendarId,
                i.Status,
                i.Transparency))
            .ToList();
    }
}
