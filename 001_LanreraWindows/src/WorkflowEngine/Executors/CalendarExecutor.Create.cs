/*
 * Turns the trigger mail or instruction into a proposed calendar event rather than a created one.
 * It resolves the provider and target calendar and extracts event metadata, with the date
 * optional. It then fills in the start and end, writes the proposal, its display texts and its
 * target into the run context, and emits a schedule-proposal outcome.
 */
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
	public sealed partial class CalendarExecutor
	{
		/// <summary>
		/// 일정 생성(제안): 메일(또는 지시문)에서 일정 정보를 뽑아 제안 일정으로 남긴다. 실제 생성은 뒤의
		/// '일정 확정' 노드(CommitProposedEventAsync)가 맡는다 — 조율 경로와 같은 키를 쓴다.
		/// </summary>
		private async Task CreateEventAsync(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string accountEmail, IReadOnlyList<string> linkedAccounts, CancellationToken ct)
		{
			var provider = ProviderFor(accountEmail);
			var preferredCalendar = await _manager.ResolveCreateTargetAsync(
				config.CalendarCreateTargetCalendar, config.CalendarSelectedCalendars, config.CalendarId, accountEmail, linkedAccounts, ct);
			var meta = await ExtractEventMetaAsync(config, context, allowNoDate: true, path: "생성", ct);
			var title = TitleFor(meta.Title, config, context);
			// 날짜가 없으면 오늘 종일 일정으로 둔다.
			var allDay = meta.IsAllDay || meta.StartDate is null;
			var start = meta.StartDate ?? context.StartedAt.ToLocalTime().Date;
			if (allDay) start = start.Date;
			// A duration of zero or none falls back to the node's configured duration, then to 60
			// minutes.
			var duration = meta.DurationMinutes is > 0 ? meta.DurationMinutes.Value : config.CalendarEventDuration ?? 60;
			// An end date is kept only when it is after the start. Otherwise a timed event
			// starting at 10:00 with no usable duration ends at 11:00, and an all-day event ends
			// at the next midnight.
			var end = meta.EndDate is { } e && e > start ? e : allDay ? start.AddDays(1) : start.AddMinutes(duration);

			var startText = allDay ? start.FormatApp("M/d (ddd)") : start.FormatApp("M/d (ddd) HH:mm");
			context.Store("calendar_event_title", title);
			context.Store("calendar_event_start", startText);
			StoreProposedEvent(context, title, start, end, allDay, meta.Location, accountEmail);
			// 이 경로는 제안만 한다 — 확정 노드가 이 키들을 읽어 일정을 만든다.
			context.Store("calendar_event_created", false);
			StoreProposedTarget(context, accountEmail, provider, preferredCalendar, config.CalendarCreateTargetCalendar);
			Log.Information("[CalendarExecutor] 일정 제안(생성 보류): {Title} {Start} 출처={Source} (run {Run})", LogPrivacy.Shape(title),
				startText, meta.Source, WorkflowRunTrace.RunShort(context.RunId));
			EmitScheduleOutcome(node, context, NodeOutcomeKind.ScheduleProposal, title, startText);
		}
	}
}
