/*
 * Runs an alarm node. It builds a title and body from the node's config and the run context,
 * publishes a WorkflowAlarmRaised event on the optional bus, and records the result in the context
 * for later nodes and the outcome view. The user's notification preference is checked first, and
 * when the alarm category is off nothing is published. Every path returns ContinueResult, so the
 * workflow always moves on past this node.
 */
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>알람 노드 실행자(알람 이벤트 발행)</summary>
public sealed class AlarmExecutor(EventBus? bus = null) : INodeExecutor
{
    /// <summary>
    /// Does all its work synchronously and returns an already-completed task.
    /// </summary>
    public Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var data = node.Config;
        // 제목·본문은 템플릿 치환. 본문이 없으면 누적 오류 요약을 쓴다.
        var title = string.IsNullOrWhiteSpace(data.AlarmTitle) ? string.Empty : context.ResolveTemplate(data.AlarmTitle);
        var body = !string.IsNullOrWhiteSpace(data.AlarmBody)
            ? context.ResolveTemplate(data.AlarmBody)
            : ErrorAlarmMap.Render(context.AllNodeErrors);

        // 사용자가 알람 카테고리를 끈 경우 발행 생략.
        if (!NotificationPreferences.Shared.IsEnabled(NotificationCategory.WorkflowAlarm))
        {
            // Only this flag marks a suppressed alarm; neither "alarm_shown" nor an outcome is
            // emitted on this path.
            context.Store("alarm_suppressed", true);
            Log.Debug("[AlarmExecutor] {Node} 알람 카테고리 OFF(사용자 설정) — 발행 생략 (run {Run})",
                WorkflowRunTrace.NodeLabel(node), WorkflowRunTrace.RunShort(context.RunId));
            return Task.FromResult(NodeExecutionResult.ContinueResult);
        }

        // 캘린더 트리거에서 온 실행이면 일정명을 제목 앞에 붙이고, 사용자 본문이 없으면 일정 시간대를 본문으로 쓴다.
        var eventTitle = (context.Retrieve<string>("calendar_event_title") ?? string.Empty).Trim();
        var eventRange = (context.Retrieve<string>("calendar_event_range") ?? string.Empty).Trim();
        var fromEvent = eventTitle.Length > 0;
        var ruleName = context.Workflow.Name.Trim();
        // Examples: calendar event "Standup" with title "Reminder" gives "Standup · Reminder",
        // dropping the workflow name. With no event, workflow "Daily" and an empty title give
        // "Daily". With an empty name and an empty title, the localized default title is used.
        var title2 = fromEvent
            ? (title.Length == 0 ? eventTitle : $"{eventTitle} · {title}")
            : (title.Length == 0
                ? (ruleName.Length == 0 ? InsightLocalizer.L("wf.alarm.notification.defaultTitle") : ruleName)
                : (ruleName.Length == 0 ? title : $"{ruleName} · {title}"));
        var bodyCustom = !string.IsNullOrWhiteSpace(data.AlarmBody);
        // The event's time range replaces the body only when the run came from a calendar event
        // and no body is configured. Otherwise the template or error-summary body stays.
        var bodyOut = (fromEvent && !bodyCustom && eventRange.Length > 0) ? eventRange : body;
        bus?.Publish(new WorkflowAlarmRaised(context.Workflow.Id, ruleName, title2, bodyOut,
            context.RunId));
        // With no bus, nothing is published. The title is logged only in the form LogPrivacy.Shape
        // gives it, never raw.
        if (bus == null)
            Log.Warning("[AlarmExecutor] {Node} 이벤트 버스 없음 — 알람 발행 안 됨 제목={Title} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), LogPrivacy.Shape(title2),
                WorkflowRunTrace.RunShort(context.RunId));
        else
            Log.Information("[AlarmExecutor] {Node} 알람 발행 — 제목={Title} 본문 {BodyLen}자 본문출처={BodySrc} 캘린더발화={Calendar} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), LogPrivacy.Shape(title2), bodyOut.Length,
                bodyCustom ? "사용자 템플릿" : (fromEvent && eventRange.Length > 0) ? "일정 시간대" : $"누적 오류 {context.AllNodeErrors.Count}건",
                fromEvent, WorkflowRunTrace.RunShort(context.RunId));

        // These are stored even when the bus is null, so "alarm_shown" means the node got past the
        // preference check, not that any listener received the event.
        context.Store("alarm_shown", true);
        context.Store("alarm_title", title2);
        // An empty title yields an Alarm outcome with no fields.
        context.EmitOutcome(node, Views.Workflow.Model.NodeOutcomeKind.Alarm, title2.Length == 0
            ? Array.Empty<Views.Workflow.Model.NodeOutcomeField>()
            : [new Views.Workflow.Model.NodeOutcomeField(
                "wf.outcome.alarm.message",
                new Views.Workflow.Model.NodeOutcomeValue.Text(title2))]);
        return Task.FromResult(NodeExecutionResult.ContinueResult);
    }
}
