/*
 * Executes calendar nodes in a workflow run. A start calendar node passes straight through. A
 * propose node commits an event that an earlier node saved in the run context. A CheckAvailability
 * action asks the AI to summarize free time, and the busy-based path finds the first free slot in
 * the next seven days and saves it as a proposal without creating anything. ExecuteAsync resolves
 * the sending account and checks its calendar permission before any of these branches run. The
 * busy-based path writes calendar_proposed_* keys that CommitProposedEventAsync later reads, and
 * event reads and AI calls go through a CalendarManager built in the constructor.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
	public sealed partial class CalendarExecutor : INodeExecutor
	{
		private readonly IWorkflowCalendarBridge? _calendar;
		/// <summary>
		/// Built once in the constructor; event fetching, slot search, search-range and AI
		/// extraction calls below all go through it.
		/// </summary>
		private readonly CalendarManager _manager;
		/// <summary>
		/// Null when no commit bridge was injected; CommitProposedEventAsync then stores the skip
		/// reason no_calendar_bridge and returns without creating an event.
		/// </summary>
		private readonly CalendarCommitManager? _commitManager;
		/// <summary>
		/// Optional; when null, LinkedAccountsAsync returns an empty list and provider lookups fall
		/// back to "google".
		/// </summary>
		private readonly ICalendarAccountDirectory? _accounts;

		/// <summary>
		/// The commit bridge serves two roles: its FetchCalendarsAsync is wrapped as a delegate the
		/// manager uses to list calendars, and it backs the commit manager. Without it, both are
		/// absent.
		/// </summary>
		public CalendarExecutor(IWorkflowAiClient ai, IWorkflowCalendarBridge? calendar = null, GoogleCalendarBridge? commitBridge = null, ICalendarAccountDirectory? accounts = null)
		{
			_calendar = calendar;
			_accounts = accounts;
			_manager = new CalendarManager(ai, calendar,
				commitBridge == null ? null : async (emails, ct) => await commitBridge.FetchCalendarsAsync(emails, ct));
			_commitManager = commitBridge == null ? null : new CalendarCommitManager(commitBridge);
		}

		/// <summary>
		/// Every shown return path gives ContinueResult. Failures surface as a thrown
		/// WorkflowExecutionException, not as a different result value.
		/// </summary>
		public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
		{
			var config = node.Config;

			// 시작 캘린더 노드는 캘린더 액션 없이 다음 노드로 통과한다.
			if (TriggerAttachTool.IsCalendarStart(context.Workflow.Nodes, node))
			{
				Log.Debug("[CalendarExecutor] 시작 캘린더 — 캘린더 액션 없이 통과 node={Node} (run {Run})",
					WorkflowRunTrace.NodeLabel(node), WorkflowRunTrace.RunShort(context.RunId));
				return NodeExecutionResult.ContinueResult;
			}

			// An unset action type becomes the enum's default value before the switch below.
			var actionType = config.CalendarActionType.GetValueOrDefault();
			// The using scope lasts until the method returns, so it spans the extraction and
			// analysis calls made by whichever branch runs.
			using var _obs = AiObservation.Use("calendar_extract", config.CalendarAiPrompt, run: context.RunId);

			// A failure reading linked accounts yields an empty list, not an error, so the node
			// still runs with only the resolved sender.
			var linkedAccounts = await LinkedAccountsAsync(ct);
			// A null sender becomes the empty string, and EnsureCalendarPermission treats that as
			// nothing to check.
			var accountEmail = context.ResolvedSenderEmail(config.ScheduleAccountEmail, () => linkedAccounts) ?? string.Empty;
			// Runs before the propose and action branches, so a missing permission fails the node
			// before any fetch or commit.
			EnsureCalendarPermission(accountEmail, context);

			// The propose node type ignores the configured action type and only commits.
			if (node.NodeType == WorkflowNodeType.ActionCalendarPropose)
			{
				await CommitProposedEventAsync(node, config, context, accountEmail, linkedAccounts, ct);
				return NodeExecutionResult.ContinueResult;
			}

			switch (actionType)
			{
				case CalendarActionType.CheckAvailability:
					await CheckAvailabilityAsync(config, context, accountEmail, linkedAccounts, ct);
					break;
				default:
					// Either the flag or the action type selects busy-based scheduling, so a true
					// flag overrides any other non-CheckAvailability action.
					if (config.CalendarBusyBasedSchedule == true || actionType == CalendarActionType.BusyBasedSchedule)
					{
						// Reference calendars take priority, and an empty reference list falls
						// back to the selected calendars. For example, references [] and selected
						// ["a"] give ["a"].
						var references = config.CalendarBusynessReferenceCalendars is { Count: > 0 }
							? config.CalendarBusynessReferenceCalendars
							: config.CalendarSelectedCalendars ?? [];
						// When both lists are empty, the node fails as a configuration error
						// instead of searching an empty calendar set.
						if (references.Count == 0)
						{
							Log.Warning("[CalendarExecutor] 조율 — 혼잡도 기준 캘린더 · 선택 캘린더가 모두 비어 설정 오류 (run {Run})",
								WorkflowRunTrace.RunShort(context.RunId));
							throw WorkflowExecutionException.InvalidConfiguration("calendar",
								WorkflowLocalizer.L("wf.error.busynessReferenceRequired"));
						}
						await BusyBasedCreateEventAsync(node, config, context, accountEmail, references, linkedAccounts, ct);
					}
					else
						await CreateEventAsync(node, config, context, accountEmail, linkedAccounts, ct);
					break;
			}
			return NodeExecutionResult.ContinueResult;
		}

		/// <summary>
		/// 캘린더 작업 직전, 발신 계정에 캘린더 권한이 있는지 확인한다. 권한이 없으면 수동 실행일 때만
		/// 동의 요청을 띄우고, 노드는 설정 오류로 실패시킨다.
		/// </summary>
		internal static void EnsureCalendarPermission(string accountEmail, WorkflowExecutionContext context)
		{
			// An empty account skips the check entirely and the node proceeds.
			if (string.IsNullOrEmpty(accountEmail)) return;
			var gate = FeaturePermissionGate.Shared;
			// Only the Missing state fails the node; every other state passes.
			if (gate.StateOf(accountEmail, AccountFeature.Calendar) != FeaturePermissionState.Missing) return;
			// A consent prompt is offered only when TriggerSource is exactly "manual"; other runs
			// simply fail.
			bool canAsk = context.TriggerSource == "manual";
			Log.Warning("[CalendarExecutor] 캘린더 권한 없음 — 노드 실패 account={Account} trigger={Trigger} ask={Ask} (run {Run})",
				WorkflowRunTrace.MaskEmails(accountEmail), context.TriggerSource, canAsk, WorkflowRunTrace.RunShort(context.RunId));
			// The request is not awaited, and the exception below is thrown either way, so
			// granting consent does not rescue this run.
			if (canAsk) gate.RequestAsync(accountEmail, AccountFeature.Calendar, "calendar_node");
			throw WorkflowExecutionException.InvalidConfiguration("calendar",
				WorkflowLocalizer.L("account.featurePermissionNodeMissing"));
		}

		// 앞선 제안 노드가 저장한 제안 일정을 캘린더에 확정한다. 이미 생성된 일정이 있으면 중복 생성을 막는다.
		private async Task CommitProposedEventAsync(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string accountEmail, IReadOnlyList<string> linkedAccounts, CancellationToken ct)
		{
			var email = context.TriggerEmail;
			var priorCreated = context.Retrieve("calendar_event_id") as string;
			var priorFlag = context.Retrieve("calendar_event_created");
			// A stored event id or a true created flag means an event already exists in this run.
			// A stored false flag with no id does not block the commit.
			var priorWasCreated = !string.IsNullOrEmpty(priorCreated) || (priorFlag is bool b && b);
			if (priorWasCreated)
			{
				Log.Information("[CalendarExecutor] 상류에서 이미 생성된 일정 — 중복 생성 방지로 커밋 보류 (eventId={EventId})",
					string.IsNullOrEmpty(priorCreated) ? "(none)" : priorCreated);
				context.Store("calendar_skip_reason", "already_created");
				return;
			}
			var title = context.Retrieve("calendar_proposed_title") as string ?? string.Empty;
			var startRaw = context.Retrieve("calendar_proposed_start") as string ?? string.Empty;
			DateTime start;
			// With no parsable start, no proposal was stored, so the node records why and
			// continues. RoundtripKind keeps the Kind written by the "o" format in
			// StoreProposedEvent.
			if (startRaw.Length == 0 || !DateTime.TryParse(startRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out start))
			{
				Log.Information("[CalendarExecutor] 커밋할 제안 일정 없음 — 앞에 '일정 제안' 노드가 필요합니다(커밋 전용)");
				context.Store("calendar_event_created", false);
				context.Store("calendar_skip_reason", "no_proposed_event");
				return;
			}
			var endRaw = context.Retrieve("calendar_proposed_end") as string ?? string.Empty;
			var allDay = context.Retrieve("calendar_proposed_all_day") is bool b3 && b3;
			var location = context.Retrieve("calendar_proposed_location") as string;
			DateTime end;
			// The stored end wins. Otherwise an all-day event ends one day later, and a timed one
			// ends after the configured duration, defaulting to 60 minutes. For example, a 10:00
			// start with nothing else set ends at 11:00.
			if (endRaw.Length > 0 && DateTime.TryParse(endRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var en))
				end = en;
			else if (allDay)
				end = start.AddDays(1);
			else
				end = start.AddMinutes(config.CalendarEventDuration ?? 60);
			// Title precedence is the stored proposed title, then the cleaned subject, then the
			// raw subject, then a localized default.
			var subject = title.Length > 0 ? title : (email.CleanSubject ?? email.Subject ?? WorkflowLocalizer.L("wf.calendar.defaultEventTitle"));
			var propAccount = context.Retrieve("calendar_proposed_account") as string;
			// The account saved with the proposal wins over the currently resolved sender, so the
			// event lands where it was proposed.
			var createEmail = !string.IsNullOrEmpty(propAccount) ? propAccount : accountEmail;
			if (string.IsNullOrEmpty(createEmail))
				throw WorkflowExecutionException.InvalidConfiguration("calendar", WorkflowLocalizer.L("wf.error.noConnectedEmailAccount"));
			var provider = context.Retrieve("calendar_proposed_provider") as string;
			// Provider precedence is the stored value, then the account directory, then "google".
			if (string.IsNullOrEmpty(provider)) provider = _accounts?.ProviderFor(createEmail);
			if (string.IsNullOrEmpty(provider)) provider = "google";
			var proposedCalId = context.Retrieve("calendar_proposed_calendar_id") as string;
			var notes = $"{WorkflowLocalizer.L("wf.calendar.notes.autoCreated")}\n\n{WorkflowLocalizer.L("wf.calendar.notes.sourceEmail", email.Subject ?? string.Empty)}";
			// A missing commit manager is checked only after all values are built. It returns
			// without throwing, so the workflow continues.
			if (_commitManager is null)
			{
				Log.Warning("[CalendarExecutor] 커밋 브리지 미주입 — 일정 생성 보류(제목={Title})", LogPrivacy.Shape(subject));
				context.Store("calendar_event_created", false);
				context.Store("calendar_skip_reason", "no_calendar_bridge");
				return;
			}
			// A calendar id stored with the proposal overrides config.CalendarId. Linked accounts
			// are passed as null when the list is empty.
			var created = await _commitManager.CommitAsync(subject, start, end, allDay, location, provider, createEmail,
				config.CalendarCreateTargetCalendar, config.CalendarSelectedCalendars, proposedCalId ?? config.CalendarId,
				email.Id ?? string.Empty, notes, linkedAccounts.Count > 0 ? linkedAccounts : null, ct);
			// A null commit result is reported as an API failure with status 0.
			if (created is null)
				throw WorkflowExecutionException.ApiRequestFailed("calendar_create", 0);
			// Storing the id also makes a later commit in the same run skip through the duplicate
			// check at the top.
			context.Store("calendar_event_id", created.ExternalEventId ?? created.Id);
			context.Store("calendar_event_title", subject);
			context.Store("calendar_event_start", start.FormatApp("M/d (ddd) HH:mm"));
			context.Store("calendar_event_created", true);
			Log.Information("[CalendarExecutor] 제안 일정 커밋 완료: {Title} {Start} ({Provider})", LogPrivacy.Shape(subject), start, provider);
			EmitScheduleOutcome(node, context, NodeOutcomeKind.ScheduleCreated, subject, start.FormatApp("M/d (ddd) HH:mm"));
		}

		/// <summary>혼잡도 기반 조율: 참조 캘린더의 일정으로 7일 안의 빈 시간대를 찾아, 실제 일정은 만들지 않고 context에 제안 일정으로 저장한다. 빈 시간대가 없으면 제안 없이 끝난다.</summary>
		private async Task BusyBasedCreateEventAsync(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string accountEmail, IReadOnlyList<string> references, IReadOnlyList<string> linkedAccounts, CancellationToken ct)
		{
			// Uses the directory's provider for the sender, falling back to "google".
			var provider = ProviderFor(accountEmail);
			// The resolved target calendar is used only for the proposal's display text and
			// calendar id, not for the slot search.
			var preferredCalendar = await _manager.ResolveCreateTargetAsync(
				config.CalendarCreateTargetCalendar, config.CalendarSelectedCalendars, config.CalendarId, accountEmail, linkedAccounts, ct);
			// allowNoDate is false here. The path label only appears in extraction logs.
			var meta = await ExtractEventMetaAsync(config, context, allowNoDate: false, path: "조율", ct);
			var title = TitleFor(meta.Title, config, context);
			// Duration precedence is a positive extracted duration, then the extracted
			// start-to-end span with a floor of 15 minutes, then the configured duration or 60.
			// For example, an extracted 09:00–09:10 gives 10 minutes, which is raised to 15.
			var duration = meta.DurationMinutes is > 0
				? meta.DurationMinutes.Value
				: (meta.StartDate is { } ms && meta.EndDate is { } me && me > ms)
					? Math.Max(15, (int)(me - ms).TotalMinutes)
					: config.CalendarEventDuration ?? 60;
			// Raw reference values are reduced to calendar ids and compared ordinally, so
			// duplicate references collapse into one.
			var referenceIds = new HashSet<string>(references.Select(SidebarCalendarItem.ExtractCalendarId), StringComparer.Ordinal);
			// The window starts at the current local clock time, not at the run start, and covers
			// seven days.
			var searchStart = DateTime.Now;
			var searchEnd = searchStart.AddDays(7);
			var events = await FetchFilteredEventsAsync(FetchAccounts(accountEmail, linkedAccounts), searchStart, searchEnd, referenceIds, accountEmail, ct);
			// allCount holds the number of timed (non-all-day) events; the log derives the all-day
			// count by subtraction.
			var allCount = events.Count(e => !e.IsAllDay);
			Log.Debug("[CalendarExecutor] 혼잡도 분석: 참조캘린더={Refs}개, 수집이벤트={Count}건(시간있음={Timed}, 종일={AllDay}) (run {Run})",
				referenceIds.Count, events.Count, allCount, events.Count - allCount, WorkflowRunTrace.RunShort(context.RunId));

			// Null means the manager found no gap of the required duration inside the window.
			var slot = _manager.FirstFreeSlot(events, duration, searchStart, searchEnd);
			if (slot is null)
			{
				// With no slot, a localized message takes the place of the start text. No proposal
				// keys or outcome event are written, so a following commit finds nothing to
				// commit.
				context.Store("calendar_no_free_slot", true);
				context.Store("busyness_summary", _manager.SummarizeBusyness(events));
				context.Store("calendar_event_title", title);
				context.Store("calendar_event_start", WorkflowLocalizer.L("wf.calendar.busynessSummary.noFreeSlot"));
				Log.Warning("[CalendarExecutor] 7일 내 빈 시간대 없음 (참조 캘린더 {Refs}개 · 수집 {Count}건)", referenceIds.Count, events.Count);
				return;
			}

			// The end is formatted time-only because a slot found here is shown as a single-day
			// range.
			var range = $"{slot.Value.Start.FormatApp("M/d (ddd) HH:mm")} ~ {slot.Value.End.FormatApp("HH:mm")}";
			context.Store("busyness_summary", _manager.SummarizeBusyness(events));
			context.Store("calendar_event_title", title);
			context.Store("calendar_event_start", range);
			context.Store("calendar_scheduled_start", range);
			// These proposal keys are exactly what CommitProposedEventAsync reads. The slot is
			// timed, and no location is stored.
			StoreProposedEvent(context, title, slot.Value.Start, slot.Value.End, allDay: false, location: null, accountEmail: accountEmail);
			// Explicitly false, so the duplicate check in a later commit does not mistake the
			// proposal for a created event.
			context.Store("calendar_event_created", false);
			// Stored before EmitScheduleOutcome runs, so calendar_proposed_calendar is available
			// to appear in the outcome fields.
			StoreProposedTarget(context, accountEmail, provider, preferredCalendar, config.CalendarCreateTargetCalendar);
			Log.Information("[CalendarExecutor] 일정 제안(조율, 생성 보류): {Title} {Start} (run {Run})", LogPrivacy.Shape(title),
				slot.Value.Start.FormatApp("M/d (ddd) HH:mm"), WorkflowRunTrace.RunShort(context.RunId));
			EmitScheduleOutcome(node, context, NodeOutcomeKind.ScheduleProposal, title,
				slot.Value.Start.FormatApp("M/d (ddd) HH:mm"));
		}

		/// <summary>일정 유무 확인: 지시문으로 검색 범위를 정해 빈 시간대를 찾고, AI가 사용자 조건에 맞는 시간대를 요약한 결과를 context에 저장한다.</summary>
		private async Task CheckAvailabilityAsync(WorkflowNodeConfig config, WorkflowExecutionContext context, string accountEmail, IReadOnlyList<string> linkedAccounts, CancellationToken ct)
		{
			var email = context.TriggerEmail;
			// An empty allowed set makes FetchFilteredEventsAsync return no events without calling
			// the manager.
			var allowedIds = await _manager.AllowedCalendarIdsAsync(config.CalendarSelectedCalendars, accountEmail, ct);

			// 지시문으로 검색 범위를 정한다. 해석에 실패하면 기본 7일 범위를 쓴다.
			var researchPrompt = (config.CalendarAiPrompt ?? string.Empty).Trim();
			// Templates are resolved only when there is an instruction; an empty prompt stays
			// empty.
			var resolvedPrompt = researchPrompt.Length == 0 ? string.Empty : context.ResolveTemplate(researchPrompt);
			// Start and End are used whatever the Kind; the log marks ParseFailed as the default
			// seven-day range.
			var searchRange = await _manager.DetermineSearchRangeAsync(resolvedPrompt, email, DateTime.Now, ct);
			switch (searchRange.Kind)
			{
				case CalendarSearchRangeKind.ParseFailed:
					Log.Debug("[CalendarExecutor] 검색 범위 LLM 파싱 실패 → 기본 7일");
					break;
				case CalendarSearchRangeKind.Resolved:
					// StartText and EndText are assumed non-null when the Kind is Resolved.
					Log.Debug("[CalendarExecutor] 검색 범위 결정: {Start} ~ {End}", searchRange.StartText!, searchRange.EndText!);
					break;
			}
			var startTime = searchRange.Start;
			var endTime = searchRange.End;

			var events = await FetchFilteredEventsAsync(FetchAccounts(accountEmail, linkedAccounts), startTime, endTime, allowedIds, accountEmail, ct);
			var durationMinutes = config.CalendarEventDuration ?? 60;
			var freeSlots = _manager.FreeSlots(events, durationMinutes, startTime, endTime, 15);

			// Only the first 10 events are listed, while the section header below reports the full
			// event count.
			var busyLines = string.Join("\n", events.Take(10).Select(ev =>
				$"- {ev.Title ?? "(untitled)"} ({ev.Start.FormatApp("M/d (ddd) HH:mm")}~{ev.End.FormatApp("HH:mm")})"));
			var freeLines = string.Join("\n", freeSlots.Select(slot =>
				$"{slot.Start.FormatApp("M/d (ddd) HH:mm")} ~ {slot.End.FormatApp("M/d (ddd) HH:mm")}"));
			// 상위 노드가 남긴 데이터(트리거·필터 키 제외, 최대 10개)를 맥락으로 함께 넘긴다.
			var upstreamLines = string.Join("\n", context.DataStoreSnapshot()
				.Where(kv => !kv.Key.StartsWith("trigger_", StringComparison.Ordinal) && !kv.Key.StartsWith("filter_", StringComparison.Ordinal))
				.Take(10)
				.Select(kv =>
				{
					// A null string value is shown as empty rather than omitted.
					var value = kv.Value.StringValue ?? string.Empty;
					return $"- {kv.Key}: {TextClip.Prefix(value, 200)}";
				}));
			var rangeText = $"{searchRange.Start.FormatApp("yyyy-MM-dd (ddd)")} ~ {searchRange.End.FormatApp("yyyy-MM-dd (ddd)")}";
			// Empty sections get explicit placeholders so the AI sees "none" rather than a blank.
			// The upstream section is left out entirely when there is no upstream data.
			var analysisPrompt =
				"Using the information below, summarize the available time slots that match the user's request.\n" +
				"Write in natural, human-readable language. Do not use Markdown or HTML.\n\n" +
				$"[User Instruction]\n{(resolvedPrompt.Length == 0 ? "(no specific instruction)" : resolvedPrompt)}\n\n" +
				$"[Analysis Period]\n{rangeText}\n\n" +
				$"[Existing Calendar Events ({events.Count})]\n{(busyLines.Length == 0 ? "(no events)" : busyLines)}\n\n" +
				$"[Free Time Candidates Found by the System ({freeSlots.Count})]\n{(freeLines.Length == 0 ? "(no free time)" : freeLines)}\n\n" +
				$"[Email Context]\nSubject: {email.Subject ?? "(none)"}\nSender: {email.Email ?? "(none)"}\n\n" +
				(upstreamLines.Length == 0 ? "" : "[Upstream Node Output Data]\n" + upstreamLines) + "\n\n" +
				"Rules:\n"
				+ "- Interpret the user's instruction faithfully. In Korean, '일' means 'day' and '시간' means 'hour'. Do not confuse the units.\n"
				+ "  e.g. \"7일 비울 수 있는 시간\" → a continuous 7-day free span, \"7시간 비울 수 있는 시간\" → a continuous 7-hour free span.\n"
				+ "- List available times in the \"M/d (E) HH:mm ~ HH:mm\" format, filtered according to the user's instruction.\n"
				+ "- For large multi-day requests, you may display them as a date range (\"M/d ~ M/d\").\n"
				+ "- If the user gave specific conditions (mornings only, at least 1 hour, etc.), recommend only the slots that satisfy them.\n"
				+ "- If no time matches the conditions, respond with \"No available time matches the conditions.\"\n"
				+ "- Recommend at most 5 slots.";

			var analysis = await _manager.AnalyzeAvailabilityAsync(analysisPrompt, email, ct);
			// A null or empty analysis stores a localized failure text instead. The slot count
			// comes from the system's own computation regardless of the AI result.
			context.Store("availability_text", string.IsNullOrEmpty(analysis)
				? WorkflowLocalizer.L("wf.calendar.availabilityAnalysisFailed")
				: analysis);
			context.Store("availability_slots_count", freeSlots.Count);
			Log.Debug("[CalendarExecutor] 가용 시간 분석 완료: 범위 {Start}~{End}, 이벤트 {Events}건, 빈 슬롯 {Slots}건, 응답 {HasText} (run {Run})",
				searchRange.Start.FormatApp("M/d (ddd) HH:mm"), searchRange.End.FormatApp("M/d (ddd) HH:mm"), events.Count, freeSlots.Count, analysis.Length == 0 ? "없음(분석 실패 문구)" : "있음", WorkflowRunTrace.RunShort(context.RunId));
		}

		private string ProviderFor(string accountEmail) => _accounts?.ProviderFor(accountEmail) is { Length: > 0 } p ? p : "google";

		private static void StoreProposedTarget(WorkflowExecutionContext context, string accountEmail, string provider, SidebarCalendarItem? preferredCalendar, string? targetCalendarRaw)
		{
			// Any provider other than "outlook" is labelled Google.
			var providerName = provider == "outlook" ? "Outlook" : "Google";
			string display;
			if (preferredCalendar is { } target)
			{
				// A calendar whose name is empty or equals the account email is shown under the
				// localized primary-calendar name.
				var calName = !string.IsNullOrEmpty(target.Name) && target.Name != accountEmail
					? target.Name : WorkflowLocalizer.L("wf.calendar.primaryCalendarName");
				display = WorkflowLocalizer.L("wf.calendar.targetNamed", calName, accountEmail);
			}
			else
			{
				display = WorkflowLocalizer.L("wf.calendar.targetPrimary", providerName, accountEmail);
			}
			context.Store("calendar_proposed_calendar", display);
			// The account is stored only when non-empty; otherwise the commit falls back to its
			// own resolved sender.
			if (!string.IsNullOrEmpty(accountEmail)) context.Store("calendar_proposed_account", accountEmail);
			context.Store("calendar_proposed_provider", provider);
			var preferredId = preferredCalendar?.CalendarId;
			// Id precedence is the resolved calendar's id, then the id extracted from the raw
			// target setting. If neither exists, nothing is stored and the commit uses
			// config.CalendarId.
			var calendarId = !string.IsNullOrEmpty(preferredId)
				? preferredId
				: (string.IsNullOrWhiteSpace(targetCalendarRaw) ? null : SidebarCalendarItem.ExtractCalendarId(targetCalendarRaw));
			if (!string.IsNullOrEmpty(calendarId)) context.Store("calendar_proposed_calendar_id", calendarId);
		}

		/// <summary>
		/// 일정 결과 사건을 남긴다. 제목·일시·대상 캘린더 중 값이 있는 것만 필드로 넣는다.
		/// </summary>
		private static void EmitScheduleOutcome(WorkflowNode node, WorkflowExecutionContext context, NodeOutcomeKind kind, string title, string startText)
		{
			// Read from context, so on the commit path this shows the target stored by an earlier
			// proposal, if there was one.
			var calendar = context.Retrieve("calendar_proposed_calendar") as string ?? string.Empty;
			var fields = new List<NodeOutcomeField>();
			if (!string.IsNullOrEmpty(title))
				fields.Add(new("wf.outcome.schedule.title", new NodeOutcomeValue.Text(title)));
			if (!string.IsNullOrEmpty(startText))
				fields.Add(new("wf.outcome.schedule.date", new NodeOutcomeValue.Text(startText)));
			if (!string.IsNullOrEmpty(calendar))
				fields.Add(new("wf.outcome.schedule.calendar", new NodeOutcomeValue.Text(calendar)));
			context.EmitOutcome(node, kind, fields);
		}

		private static void StoreProposedEvent(WorkflowExecutionContext context, string title, DateTime start, DateTime end, bool allDay, string? location, string accountEmail)
		{
			context.Store("calendar_proposed_title", title);
			// The "o" round-trip format keeps the DateTime Kind and offset, matching the
			// RoundtripKind parsing in CommitProposedEventAsync.
			context.Store("calendar_proposed_start", start.ToString("o"));
			context.Store("calendar_proposed_end", end.ToString("o"));
			context.Store("calendar_proposed_all_day", allDay);
			// Location is stored only when present, so a commit reads null for it otherwise.
			if (!string.IsNullOrEmpty(location)) context.Store("calendar_proposed_location", location);
			// A display-formatted copy of the start, kept alongside the machine-readable value.
			context.Store("calendar_proposed_start_text", start.FormatApp("M/d (ddd) HH:mm"));
		}

		/// <summary>
		/// True when the trigger is synthetic rather than an actual mail.
		/// </summary>
		private static bool IsWithoutMail(EmailEntitySnapshot trigger) => trigger.IsSyntheticTrigger;

		private static async Task<bool> HasScheduleSignalAsync(WorkflowExecutionContext context)
		{
			var report = await context.MailSummaryReportAsync();
			// A null report counts as no signal; any schedule or extracted date counts as a
			// signal.
			return report is not null && (report.Schedules.Count > 0 || report.Entities.Dates.Count > 0);
		}

		private static async Task<string> CandidateSchedulesJsonAsync(WorkflowExecutionContext context)
		{
			var report = await context.MailSummaryReportAsync();
			// Without a report the result is an empty JSON array. With a report it is an object
			// holding Schedules and Dates arrays.
			if (report is null) return "[]";
			var schedules = report.Schedules.Select(s => new { Title = s.Title, Start = s.Start, End = s.End, Location = s.Location });
			var dates = report.Entities.Dates.Select(d => new { Date = d.Date, Tag = d.Tag });
			// UnsafeRelaxedJsonEscaping leaves non-ASCII text such as Korean unescaped in the
			// candidate JSON handed to the extraction call.
			return JsonSerializer.Serialize(new { Schedules = schedules, Dates = dates }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
		}

		private async Task<IReadOnlyList<string>> LinkedAccountsAsync(CancellationToken ct)
		{
			// With no directory, there are no linked accounts to read.
			if (_accounts == null) return [];
			try
			{
				return await _accounts.LinkedEmailsAsync(ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				Log.Warning(ex, "[CalendarExecutor] 연결된 계정 목록을 읽지 못함 — 트리거 메일 계정만으로 해석");
				return [];
			}
		}

		/// <summary>
		/// 일정 추출 호출 실패 로그: 취소는 Debug, 그 밖의 실패는 Warning으로 남긴다.
		/// </summary>
		private static void LogExtractCallFailure(string failReason, WorkflowExecutionContext context)
		{
			// Only the exact reason "cancelled" is downgraded to Debug.
			if (failReason == "cancelled")
				Log.Debug("[CalendarExecutor] 일정 추출 취소({Reason}) — 실행 취소 · 노드 시간 초과로 응답을 기다리지 않았다(실패 아님) · 이벤트 생성 중단 (run {Run})",
					failReason, WorkflowRunTrace.RunShort(context.RunId));
			else
				Log.Warning("[CalendarExecutor] 일정 추출 실패({Reason}) — 이벤트 생성 중단 (run {Run})",
					failReason, WorkflowRunTrace.RunShort(context.RunId));
		}

		/// <summary>
		/// 일정 정보 추출. 지시문이 없으면 메일 요약 보고서의 일정·날짜 신호로 직접 만들고, 있으면 AI 추출 결과를 쓴다.
		/// <paramref name="allowNoDate"/>는 날짜 없는 추출을 허용할지 AI 추출에 전달된다.
		/// </summary>
		private async Task<EventMeta> ExtractEventMetaAsync(WorkflowNodeConfig config, WorkflowExecutionContext context, bool allowNoDate, string path, CancellationToken ct)
		{
			// Without an instruction, no AI call is made. Values come from the mail summary
			// report, with the run's local start time as the reference date.
			if (string.IsNullOrEmpty(config.CalendarAiPrompt))
			{
				var report = await context.MailSummaryReportAsync();
				var email = context.TriggerEmail;
				return DirectEventMeta(report, email, context.StartedAt.ToLocalTime());
			}

			// The instruction is template-resolved, and the report's schedules and dates are
			// passed as candidate JSON together with the local run start.
			var extraction = await _manager.ExtractEventDetailsAsync(context.ResolveTemplate(config.CalendarAiPrompt), context.TriggerEmail,
				ct, await CandidateSchedulesJsonAsync(context), context.StartedAt.ToLocalTime(), allowNoDate);
			// A reported failure is logged and turned into an AI request failure, so the node
			// stops instead of using defaults.
			if (extraction.FailureReason is { } failReason)
			{
				LogExtractCallFailure(failReason, context);
				throw WorkflowExecutionException.AiRequestFailed("calendar", new LlmCallError(failReason, false, null, null));
			}
			var raw = extraction.RawText;
			LogExtraction(path, raw, extraction.Details, config.CalendarAiPrompt, "요약 신호 · 카드 값(날짜 없으면 오늘 · 종일)", context);
			// An empty response yields a meta with no start date; the caller decides how to handle
			// that.
			if (string.IsNullOrEmpty(raw))
				return EventMeta.None("AI 빈 응답");

			// The raw extraction is stored only when non-empty, so downstream nodes can read what
			// the AI returned.
			context.Store("calendar_ai_extracted", raw);

			var details = extraction.Details;
			if (details is null)
				return EventMeta.None("AI 해석 실패");

			// An event counts as all-day when the AI says so or when no start time was given.
			// Blank titles and locations become null.
			return new EventMeta(
				Title: string.IsNullOrWhiteSpace(details.Title) ? null : CalendarEventExtractTool.SanitizeTitle(details.Title),
				Location: string.IsNullOrWhiteSpace(details.Location) ? null : details.Location,
				StartDate: details.StartDate,
				EndDate: details.EndDate,
				IsAllDay: details.IsAllDay || string.IsNullOrWhiteSpace(details.StartTime),
				DurationMinutes: details.DurationMinutes,
				Source: "AI 추출");
		}

		// 요약 보고서 신호로 일정 정보를 만든다: 시각이 있는 일정 중 가장 이른 것, 없으면 첫 일정의 날짜(종일),
		// 그다음 추출된 날짜(종일), 신호가 없으면 기준일 종일.
		private static EventMeta DirectEventMeta(MailSummaryReport? report, EmailEntitySnapshot email, DateTime referenceDate)
		{
			var fallbackTitle = WorkflowLocalizer.L("wf.calendar.defaultEventTitle");
			var subjectTitle = CalendarEventExtractTool.SanitizeTitle(email.Subject ?? fallbackTitle);
			var schedules = report?.Schedules;
			if (schedules is { Count: > 0 })
			{
				// Each schedule's start is parsed as a full date-time with a zone. The earliest
				// parsable one wins; for example, starts at 10:00 and 09:00 pick 09:00. If none
				// parse, FirstOrDefault yields a null Start.
				var timed = schedules
					.Select(sc => (Schedule: sc, Start: ParseIsoLocal(sc.Start)))
					.Where(x => x.Start.HasValue)
					.OrderBy(x => x.Start)
					.FirstOrDefault();
				if (timed.Start is { } timedStart)
				{
					var timedTitle = !string.IsNullOrEmpty(timed.Schedule.Title) ? timed.Schedule.Title : email.Subject ?? fallbackTitle;
					return new EventMeta(CalendarEventExtractTool.SanitizeTitle(timedTitle), NonEmpty(timed.Schedule.Location),
						timedStart, ParseIsoLocal(timed.Schedule.End), false, null, "요약 일정(시각)");
				}
				// With no timed schedule, the first schedule's date prefix becomes an all-day
				// event, falling back to the reference date when it cannot be read.
				var first = schedules[0];
				var firstTitle = !string.IsNullOrEmpty(first.Title) ? first.Title : email.Subject ?? fallbackTitle;
				return new EventMeta(CalendarEventExtractTool.SanitizeTitle(firstTitle), NonEmpty(first.Location),
					ParseDateOnlyLocal(first.Start) ?? referenceDate, null, true, null, "요약 일정(날짜만)");
			}
			var dates = report?.Entities.Dates;
			if (dates is { Count: > 0 })
			{
				// The first extracted date is tried as a full date-time, then as a date-only
				// prefix, then falls back to the reference date.
				var date = ParseIsoLocal(dates[0].Date) ?? ParseDateOnlyLocal(dates[0].Date) ?? referenceDate;
				return new EventMeta(subjectTitle, null, date, null, true, null, "요약 날짜");
			}
			return new EventMeta(subjectTitle, null, referenceDate, null, true, null, "신호 없음(기준일 종일)");
		}

		private static DateTime? ParseIsoLocal(string? value)
		{
			// The pattern requires seconds and either Z or an offset, so date-only values and
			// values without a zone return null here. The parsed instant is converted to local
			// time.
			if (string.IsNullOrEmpty(value) || !IsoInternetDateTime.IsMatch(value)) return null;
			if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
				return null;
			return parsed.LocalDateTime;
		}

		private static DateTime? ParseDateOnlyLocal(string? value)
		{
			// Only the first 10 characters are read as yyyy-MM-dd, so a full date-time string also
			// yields its date part. The result is marked as local time.
			if (value == null || value.Length < 10
				|| !DateTime.TryParseExact(value.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
				return null;
			return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Local);
		}

		private static void LogExtraction(string path, string raw, CalendarEventDetails? details, string prompt, string fallback, WorkflowExecutionContext context)
		{
			var run = WorkflowRunTrace.RunShort(context.RunId);
			// An empty response and an unparsed response are both logged as warnings. Only an
			// unparsed response is recorded as a failed schema check, and a parsed one is recorded
			// as passed.
			if (string.IsNullOrEmpty(raw))
			{
				Log.Warning("[CalendarExecutor] AI 일정 추출({Path}) 빈 응답(정보 없음) — 기본값 유지: {Fallback} 지시={Prompt} mail={MailId} (run {Run})",
					path, fallback, LogPrivacy.Shape(prompt), LogPrivacy.MailTag(context.TriggerEmail.Id), run);
				return;
			}
			if (details is null)
			{
				Log.Warning("[CalendarExecutor] AI 일정 추출({Path}) 응답 해석 실패 — 기본값 유지: {Fallback} 응답={Resp} mail={MailId} (run {Run})",
					path, fallback, LogPrivacy.Shape(raw), LogPrivacy.MailTag(context.TriggerEmail.Id), run);
				AiObservation.CheckFailed("calendar_extract", "json.schema",
					"{title,date,start_time…}", AiObservation.JsonShapeOf(raw), run: context.RunId);
				if (AiObservation.DetailOn)
					Log.Debug("[CalendarExecutor] 해석 못 한 일정 응답 상세 {Resp} (run {Run})", AiObservation.Peek(raw, 300), run);
				return;
			}
			AiObservation.CheckPassed("calendar_extract", "json.schema");
			Log.Debug("[CalendarExecutor] AI 일정 추출({Path}) — 제목={Title} 날짜={Date} 시작={StartTime} 끝={EndTime} {Duration}분 종일={AllDay} 장소={HasLoc} (run {Run})",
				path, AiObservation.Peek(details.Title, 80), details.Date ?? "-", details.StartTime ?? "-", details.EndTime ?? "-", details.DurationMinutes?.ToString() ?? "-", details.IsAllDay, string.IsNullOrWhiteSpace(details.Location) ? "없음" : "있음", run);
		}

		private static string TitleFor(string? extractedTitle, WorkflowNodeConfig config, WorkflowExecutionContext context)
		{
			// Title precedence is the extracted title, then the configured title template, then
			// the cleaned subject, then the raw subject, then a localized default.
			if (!string.IsNullOrEmpty(extractedTitle)) return extractedTitle;
			if (!string.IsNullOrEmpty(config.CalendarEventTitle))
				return context.ResolveTemplate(config.CalendarEventTitle);
			return context.TriggerEmail.CleanSubject ?? context.TriggerEmail.Subject ?? WorkflowLocalizer.L("wf.calendar.defaultEventTitle");
		}

		// 계정들의 일정을 조회해 허용 캘린더 ID(calendarId)로 걸러 돌려주고, 결과가 비면 원인을 진단 로그로 남긴다.
		private async Task<IReadOnlyList<CalendarBridgeEvent>> FetchFilteredEventsAsync(IReadOnlyList<string> accounts, DateTime from, DateTime to, IReadOnlySet<string> allowedCalendarIds, string accountEmail, CancellationToken ct)
		{
			// An empty allowed set returns immediately without calling the manager.
			if (allowedCalendarIds.Count == 0)
			{
				Log.Debug("[CalendarExecutor] fetchFilteredEvents: allowedCalendarIds가 비어 있어 결과 없음 반환");
				return [];
			}
			var diag = await _manager.FetchFilteredEventsAsync(accounts, from, to, allowedCalendarIds, ct);
			// With no bridge, whatever events the diagnostics carry are returned without further
			// checks.
			if (!diag.BridgeAvailable)
			{
				Log.Debug("[CalendarExecutor] fetchFilteredEvents: 캘린더 브리지 미주입 — 결과 없음 반환 (account={Account})", WorkflowRunTrace.MaskEmails(accountEmail));
				return diag.Events;
			}
			if (diag.DroppedNoCalendar > 0)
				Log.Debug("[CalendarExecutor] fetchFilteredEvents: calendarId 누락 이벤트 제외 {Count}건", diag.DroppedNoCalendar);
			// Zero matches while the range holds events points to a calendar id mismatch; the log
			// shows up to five masked ids from each side. Zero events at all points to an empty
			// store.
			if (diag.Count == 0 && diag.AllCount > 0)
				Log.Warning("[CalendarExecutor] fetchFilteredEvents: 참조 캘린더 {Allowed}개에 매칭 이벤트 0건. 범위 내 이벤트 {All}건 존재하나 calendarId가 달랐음. 참조ID={Ref}, 저장 ID샘플={Stored}",
					allowedCalendarIds.Count, diag.AllCount, WorkflowRunTrace.MaskEmails(string.Join(",", allowedCalendarIds.OrderBy(c => c, StringComparer.Ordinal).Take(5))),
					WorkflowRunTrace.MaskEmails(string.Join(",", (diag.StoredCalendarIdSample ?? Array.Empty<string>()).Take(5))));
			else if (diag.Count == 0 && diag.AllCount == 0)
				Log.Warning("[CalendarExecutor] fetchFilteredEvents: 범위 내 일정 저장소가 비어 있음. 캘린더 동기화가 아직 이뤄지지 않았거나 해당 범위에 일정이 실제로 없음. (account={Account})", WorkflowRunTrace.MaskEmails(accountEmail));
			return diag.Events;
		}

		private static IReadOnlyList<string> FetchAccounts(string accountEmail, IReadOnlyList<string> linkedAccounts)
			=> linkedAccounts.Append(accountEmail).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		/// <summary>
		/// Source names the path that produced the values; a null StartDate means no date was
		/// found.
		/// </summary>
		private sealed record EventMeta(
			string? Title,
			string? Location,
			DateTime? StartDate,
			DateTime? EndDate,
			bool IsAllDay,
			int? DurationMinutes,
			string Source)
		{
			/// <summary>
			/// Carries only the source label; all values are empty and IsAllDay is false.
			/// </summary>
			public static EventMeta None(string source) => new(null, null, null, null, false, null, source);
		}

		/// <summary>
		/// The literal string "null" is treated like an absent location.
		/// </summary>
		internal static string? NonEmpty(string? loc) => string.IsNullOrEmpty(loc) || loc == "null" ? null : loc;

		/// <summary>
		/// Matches a full ISO date-time with seconds, optional fractional seconds, and either Z or
		/// a numeric offset with or without a colon.
		/// </summary>
		private static readonly Regex IsoInternetDateTime = new(
			@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:?\d{2})$",
			RegexOptions.CultureInvariant);
	}
}
