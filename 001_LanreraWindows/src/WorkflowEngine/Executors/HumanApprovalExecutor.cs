/*
 * Suspends a workflow run until a person decides, then resumes it on branch 0 (approve) or branch
 * 1 (reject). On a first pass it reads the mode from the node config. Draft-review mode builds and
 * saves a reply draft, while AI-proposal mode gathers the schedule or mail proposal that earlier
 * nodes left in the context. Both modes write an approval card into the trigger mail's action
 * JSON, store the suspend plan's values and send a high-priority notification before returning
 * Suspended. Context keys are the state shared with earlier nodes and with the resume path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// [사람 승인] 노드 — 초안 검토(draftReview) 또는 AI 제안(aiProposal) 카드를 트리거 메일의 action에 기록하고
/// 사람의 결정을 기다린다. 재개되면 승인은 갈래 0, 거부는 갈래 1로 이어진다.
///  - aiProposal: 앞 노드가 낸 일정·메일 제안을 버튼 카드로 보여 주고 멈춘다.
///  - draftReview: 초안을 만들어 멈춘다.
/// </summary>
public sealed class HumanApprovalExecutor : INodeExecutor
{
    /// <summary>
    /// Both stores are optional. Without a draft store, the draft is only flagged with
    /// "draft_pending". Without a mail action store, the mail card write is skipped.
    /// </summary>
    private readonly IWorkflowDraftStore? _draftStore;
    private readonly IWorkflowMailActionStore? _mailActionStore;
    /// <summary>
    /// One manager per executor supplies suspend planning, body normalization, attachment
    /// collection, question text and the action JSON merge.
    /// </summary>
    private readonly HumanApprovalManager _approval = new HumanApprovalManager();

    public HumanApprovalExecutor(
        IWorkflowDraftStore? draftStore = null,
        IWorkflowMailActionStore? mailActionStore = null)
    {
        _draftStore = draftStore;
        _mailActionStore = mailActionStore;
    }

    /// <summary>
    /// Returns BranchTo on a resume meant for this node, Stop when an AI proposal has nothing to
    /// show, and Suspended otherwise.
    /// </summary>
    public async Task<NodeExecutionResult> ExecuteAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        // 재개 — "human_approval_result"에 방금 들어온 결정이 주어진다.
        // 재개한 결정이 이 승인 노드의 것일 때만 받아들인다. 아니면 물려받은 카드 값을 비우고 새로 묻는다.
        if (context.Retrieve("human_approval_result") is string approvalResult)
        {
            // If the key is missing, decidedFor is null and the ordinal comparison fails, so the
            // run takes the reset-and-ask-again path below.
            string? decidedFor = context.Retrieve("suspended_node_id") as string;
            if (string.Equals(decidedFor, node.Id, StringComparison.Ordinal))
            {
                SafeLog(() => Log.Information("[HumanApproval] 재개 — 사용자 결정={Result} → 갈래 {Branch}({BranchName}) · wf={Workflow} 노드={Node} (run {Run})",
                    approvalResult, approvalResult == "approved" ? 0 : 1,
                    approvalResult == "approved" ? "승인" : "거부",
                    LogPrivacy.ShapeTagged(context.Workflow.Name),
                    WorkflowRunTrace.NodeLabel(node), WorkflowRunTrace.RunShort(context.RunId)));
                // Only the exact ordinal string "approved" takes branch 0. Any other string,
                // including an empty one, takes branch 1.
                return approvalResult == "approved"
                    ? NodeExecutionResult.BranchTo(0) : NodeExecutionResult.BranchTo(1);
            }

            // After the reset, control falls through to a fresh suspend. This node therefore
            // builds its own card instead of reusing draft or button values inherited from another
            // approval node.
            int reset = ResetCarriedApprovalKeys(context);
            SafeLog(() => Log.Information("[HumanApproval] 재개한 결정은 다른 승인 노드의 것 — 이 노드는 그 결정을 쓰지 않고 새로 묻는다: 결정 대상={Target} · 물려받은 카드 값 {Reset}개 비움 · wf={Workflow} 노드={Node} (run {Run})",
                DecisionTargetForLog(context, decidedFor), reset,
                LogPrivacy.ShapeTagged(context.Workflow.Name),
                WorkflowRunTrace.NodeLabel(node), WorkflowRunTrace.RunShort(context.RunId)));
        }

        // A null ApprovalMode becomes the enum's default (zero-valued) member.
        HumanApprovalMode mode = node.Config.ApprovalMode.GetValueOrDefault();

        // 승인 대기 — 일정 제안이 없으면(건너뜀/거절) 승인은 없다.
        // 빈 카드에 멈춰 세우지 않고, 여기서 끊는다.
        if (mode == HumanApprovalMode.AiProposal && NothingToPropose(context) is { } skipReason)
        {
            SafeLog(() => Log.Information("[HumanApproval] 승인할 제안 없음(앞 일정 노드가 건너뜀: {Reason}) → 승인을 묻지 않고 이 경로를 끝낸다 · wf={Workflow} 노드={Node} (run {Run})",
                skipReason,
                LogPrivacy.ShapeTagged(context.Workflow.Name),
                WorkflowRunTrace.NodeLabel(node), WorkflowRunTrace.RunShort(context.RunId)));
            // Leaves a fixed marker in the context, then ends this path with Stop instead of
            // suspending on an empty card.
            context.Store("approval_skip_reason", "nothing_to_propose");
            return new NodeExecutionResult.Stop();
        }

        // 승인 카드에 보일 진행 단계 요약.
        BuildProcessSummary(context);

        // 모드별로 승인 카드에 실을 내용을 준비한다.
        switch (mode)
        {
            // Modes other than these two prepare no card content and go straight to planning the
            // suspend.
            case HumanApprovalMode.DraftReview:
                await PrepareDraftAsync(node, context, ct);
                break;
            case HumanApprovalMode.AiProposal:
                await PrepareAiProposalAsync(node, context, ct);
                break;
        }

        // The question is resolved only after preparation because it depends on it. AiProposal
        // reads "proposal_button_name" stored by PrepareAiProposalAsync, and DraftReview reads
        // "approval_draft_subject" stored by PrepareDraftAsync.
        string question = ResolveQuestion(mode, node, context);
        // The configured timeout is passed as-is, possibly null. The log below reports 24 hours
        // when it is null.
        var plan = _approval.PlanSuspend(context.RunId, node.Id, mode, question, node.Config.ApprovalTimeoutHours);

        // 결정이 도착하면 이 승인 노드에서 재개한다 — 이 값들이 이어준다.
        foreach (var kv in plan.StoreValues)
            context.Store(kv.Key, kv.Value);

        // Runs after the plan values are stored, so a notification failure cannot leave the
        // context without its resume data.
        await NotifyApprovalPendingAsync(context.Workflow.Id, context.RunId, context.Workflow.Name, question);

        // Logs the effective timeout (24 when unset) next to the raw setting, shown as "기본" when
        // null.
        SafeLog(() => Log.Information("[HumanApproval] 승인 대기로 멈춤: mode={Mode} 만료 {Timeout}시간(설정 {Configured}) · checkpoint={Checkpoint} · wf={Workflow} 노드={Node} mail={EmailId} draft={DraftId} 종류={ActionType} · 질문 {Question} (run {Run})",
            mode.ToString(),
            node.Config.ApprovalTimeoutHours ?? 24,
            node.Config.ApprovalTimeoutHours?.ToString() ?? "기본",
            plan.CheckpointId,
            LogPrivacy.ShapeTagged(context.Workflow.Name),
            WorkflowRunTrace.NodeLabel(node),
            LogPrivacy.MailTag(context.TriggerEmail.Id),
            LogPrivacy.MailTag(context.Retrieve("draft_id") as string),
            context.Retrieve("proposal_action_type") as string ?? "-",
            LogPrivacy.Shape(question),
            WorkflowRunTrace.RunShort(context.RunId)));
        // The checkpoint id from the plan is what the resume path uses to come back to this node.
        return new NodeExecutionResult.Suspended(plan.CheckpointId);
    }

    /// <summary>
    /// 승인 대기를 워크플로우의 알림 채널로 알린다(우선순위 "high").
    /// 알림 발행에 실패해도 멈추지 않는다 — 워크플로우는 그대로 잠든다.
    /// </summary>
    internal static async Task NotifyApprovalPendingAsync(
        string workflowId, string runId, string workflowName, string? question)
    {
        // For example, a name of "  Weekly  " trims to "Weekly" and selects the named title. A
        // null or whitespace-only name selects the generic title.
        string trimmedName = (workflowName ?? string.Empty).Trim();
        string title = trimmedName.Length == 0
            ? InsightLocalizer.L("wf.approval.notify.title")
            : InsightLocalizer.L("wf.approval.notify.titleNamed", trimmedName);
        // A null or whitespace question falls back to the localized default body text.
        string body = string.IsNullOrWhiteSpace(question)
            ? InsightLocalizer.L("wf.approval.notify.body")
            : question!;
        // The manager is looked up per workflow id outside the try. Only NotificationException
        // from the send is caught, so any other exception reaches ExecuteAsync.
        var manager = NotificationManagerRegistry.Shared.Manager(workflowId);
        try
        {
            // Passes the run id so the notification can be tied to this run, with priority "high".
            var sent = await manager.NotifyApprovalPendingAsync(title, body, runId, "high");

            // The reason is appended with a " 사유=" prefix only when it is non-empty.
            SafeLog(() => Log.Debug("[HumanApproval] 승인 대기 알림: 채널={Channel} 억제={Suppressed}{Reason} (run {Run})",
                sent.ChannelUsed, sent.Suppressed, sent.Reason is { Length: > 0 } r ? " 사유=" + r : string.Empty,
                WorkflowRunTrace.RunShort(runId)));
        }
        catch (NotificationException notificationError)
        {
            Log.Warning(notificationError, "[HumanApproval] 승인 대기 알림 발행 실패 — 스킵 (runId: {RunId})", runId);
        }
    }

    /// <summary>
    /// 지금까지의 노드 실행 결과를 JSON으로 직렬화해 <c>approval_node_outcomes</c> 키에 남긴다.
    /// </summary>
    private static void SnapshotNodeOutcomes(WorkflowExecutionContext context)
    {
        // Takes all outcomes recorded in the context up to this node.
        IReadOnlyList<Lanrera.Windows.Views.Workflow.Model.NodeOutcome> outcomes = context.NodeOutcomes;

        // When encoding returns null, nothing is stored and any earlier value under
        // "approval_node_outcomes" stays as it was.
        string encoded = Lanrera.Windows.Views.Workflow.Model.NodeOutcomeSerialization.EncodeListToJson(outcomes);
        if (encoded is not null)
        {
            context.Store("approval_node_outcomes", encoded);

            Serilog.Log.Debug("[HumanApproval] 노드 결과 스냅샷 {Count}건 → approval_node_outcomes", outcomes.Count);
        }
    }

    /// <summary>
    /// Builds the review draft from context values or node templates, saves it when a store exists,
    /// records account and row for the approval path, and writes the card.
    /// </summary>
    private async Task PrepareDraftAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        // 이미 이 실행에서 초안이 있으면(재개/되감기 등) 다시 만들지 않는다.
        if (context.Retrieve("draft_id") is string existing && existing.Length > 0)
        {
            // Returning here also skips storing "approval_draft_subject" and writing the mail
            // card. The question later uses whatever subject value is already in the context.
            SafeLog(() => Log.Debug("[HumanApproval] 검토 초안 재생성 안 함 — 이미 있음: draftId={DraftId} (run {Run})",
                existing, WorkflowRunTrace.RunShort(context.RunId)));
            return;
        }

        var cfg = node.Config;
        var email = context.TriggerEmail;
        // 제목·본문: 기존 초안 값(draft_*) → 대화 산출(composed_*) → 노드 템플릿 순.
        string resolvedSubject = StringExtensions.NonEmpty(context.Retrieve("draft_subject") as string)
            ?? StringExtensions.NonEmpty(context.Retrieve("composed_subject") as string)
            ?? context.ResolveTemplate(cfg.EmailSubjectTemplate ?? "Re: {{제목}}");
        // ExtractSubject is applied whichever source won, including the default template "Re:
        // {{제목}}" after template resolution.
        string subject = BuildDraftPayloadTool.ExtractSubject(resolvedSubject);
        // With no draft or composed body and no template, the body is the resolved empty string.
        string body = StringExtensions.NonEmpty(context.Retrieve("draft_body") as string)
            ?? StringExtensions.NonEmpty(context.Retrieve("composed_body") as string)
            ?? context.ResolveTemplate(cfg.EmailBodyTemplate ?? string.Empty);

        // 수신자: 기존 초안의 수신자(draft_recipients) → 대화의 Compose(composed_recipients) → 노드 설정 → 트리거 발신자.
        IReadOnlyList<string> recipients = NonEmptyStrings(context, "draft_recipients")
            ?? NonEmptyStrings(context, "composed_recipients")
            ?? (cfg.RecipientEmails is { Count: > 0 } ? (IReadOnlyList<string>)cfg.RecipientEmails
                : !string.IsNullOrEmpty(email.Email) ? new[] { email.Email }
                : Array.Empty<string>());

        // The configured draft account wins over the account authored earlier in the run.
        // ResolvedSenderEmail then gets the last chance to supply one.
        string? accountEmail = !string.IsNullOrEmpty(cfg.DraftAccountEmail)
            ? cfg.DraftAccountEmail!
            : context.Retrieve("authored_sender_account") as string;
        // 설정과 대화로 계정을 찾지 못하면 이 단계에서 설정 안내와 함께 멈춘다.
        accountEmail = context.ResolvedSenderEmail(accountEmail);
        // The thrown error stops the node before the snapshot, the draft save or the card write
        // happen.
        if (string.IsNullOrEmpty(accountEmail))
        {
            throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                InsightLocalizer.L("wf.error.draftNoAccountEmail"));
        }

        // 승인 카드에 붙일 노드 결과 스냅샷 — 초안을 쌓기 전에 찍어 둔다.
        SnapshotNodeOutcomes(context);

        // 초안은 HTML과 평문을 함께 담는다.
        var normalized = _approval.NormalizeBody(body);
        // Collects "file_result_path" plus every non-empty "path" from "attachment_saved_files",
        // and keeps the LocalPath of each collected entry.
        var attachments = _approval.CollectAttachments(context.Retrieve("file_result_path") as string, SavedFilePaths(context))
            .Select(u => u.LocalPath).ToList();

        // CC and BCC are always empty for review drafts.
        string cc = string.Empty;
        string bcc = string.Empty;
        string htmlBody = normalized.Html;
        string plainText = normalized.Plain;
        // A ThreadId of 0 means no thread, so the payload gets null instead of 0.
        var payload = new WorkflowDraftPayload(recipients, cc, bcc, subject, htmlBody, plainText,
            attachments, null, email.ThreadId == 0 ? null : email.ThreadId, null);

        string? draftId = null;
        if (_draftStore != null)
        {
            // 초안을 저장만 한다 — 전송은 [사람 승인]의 승인 경로가 맡는다.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The store returns the draft's local id. That id is kept both as draftId and in
            // "draft_id", which also stops later passes from creating a second draft.
            string localDraftId = await _draftStore.UpsertDraftAsync(accountEmail, payload, ct);
            draftId = localDraftId;
            context.Store("draft_id", draftId);

            // 승인 경로가 같은 계정의 같은 초안 행으로 전송하도록 남긴다.
            context.Store("approval_draft_account", accountEmail);
            // If the store has no row id for the draft, an empty string is stored so the key still
            // exists.
            context.Store("approval_draft_row", _draftStore.LocalRowIdFor(draftId) ?? string.Empty);
            SafeLog(() => Log.Information("[HumanApproval] 검토 초안 저장: draftId={DraftId} 계정={Account} 수신자 {Recipients}명[{RecipientList}] 제목 {Subject} 본문 {BodyLen}자 · 첨부 {Attachments}개 · 스레드 {Thread} ({Ms}ms) (run {Run})",
                LogPrivacy.MailTag(draftId), LogPrivacy.MaskEmails(accountEmail), recipients.Count,
                string.Join(",", recipients.Take(5).Select(WorkflowRunTrace.MaskEmails)),
                LogPrivacy.Shape(subject), body?.Length ?? 0, attachments.Count,
                payload.ThreadId.HasValue ? "있음" : "없음", sw.ElapsedMilliseconds,
                WorkflowRunTrace.RunShort(context.RunId)));
        }
        else
        {
            // 초안 저장소가 없으면 대기 표시만 남긴다.
            context.Store("draft_pending", true);
            // Only the flag is stored here, so draftId stays null and the card below is written
            // without a draft id.
            SafeLog(() => Log.Warning("[HumanApproval] 검토 초안 저장 안 함 — 초안 저장소 미배선(draft_pending=true) · 계정={Account} 수신자 {Recipients}명 (run {Run})",
                LogPrivacy.MaskEmails(accountEmail), recipients.Count,
                WorkflowRunTrace.RunShort(context.RunId)));
        }

        // Stored whether or not a store exists. ResolveQuestion's DraftReview branch reads this
        // subject.
        context.Store("approval_draft_subject", subject);
        context.Store("approval_draft_recipients", recipients);

        // Built from the final subject, so the card question and the ExecuteAsync question share
        // the same subject.
        string question = _approval.DraftReviewQuestion(subject);
        await WriteApprovalToEmailActionAsync(context, HumanApprovalMode.DraftReview, question,
            draftId: draftId, draftSubject: subject, draftBody: body, draftRecipients: recipients, ct: ct);
    }

    /// <summary>
    /// Stores button settings, then decides between a calendar card, a mail card or no action type,
    /// based on which proposal keys earlier nodes filled.
    /// </summary>
    private async Task PrepareAiProposalAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        var cfg = node.Config;
        // 버튼 이름·색 — 설정이 비면 기본값으로 채운다.
        string buttonName = string.IsNullOrEmpty(cfg.ProposalButtonName)
            ? InsightLocalizer.L("wf.approval.aiProposal.defaultButtonName")
            : cfg.ProposalButtonName!;
        // An empty color setting becomes "#007AFF", and an empty name becomes the localized
        // default.
        string buttonColor = string.IsNullOrEmpty(cfg.ProposalButtonColor) ? "#007AFF" : cfg.ProposalButtonColor!;

        context.Store("proposal_button_name", buttonName);
        context.Store("proposal_button_color", buttonColor);
        // Marks that an AI proposal card is waiting on this run.
        context.Store("ai_proposal_pending", true);

        // 승인 카드에 붙일 노드 결과 스냅샷(draftReview와 동일).
        SnapshotNodeOutcomes(context);

        // AI가 제안한 일정/메일 본문을 컨텍스트에서 회수(없으면 비움 — 카드는 버튼만 표시).
        string composedSubject = StringExtensions.NonEmpty(context.Retrieve("composed_subject") as string)
            ?? StringExtensions.NonEmpty(context.Retrieve("draft_subject") as string)
            ?? string.Empty;
        // Here composed_* values win over draft_*, which is the reverse of the order
        // PrepareDraftAsync uses.
        string composedBody = StringExtensions.NonEmpty(context.Retrieve("composed_body") as string)
            ?? StringExtensions.NonEmpty(context.Retrieve("draft_body") as string)
            ?? string.Empty;
        // 수신자: 대화의 Compose 우선, 없으면 기존 초안의 수신자.
        IReadOnlyList<string>? composedRecipients =
            context.RetrieveValue("composed_recipients")?.AsStringArray
            ?? context.RetrieveValue("draft_recipients")?.AsStringArray;
        // Created-event values come from an event already made earlier in the run, while the
        // calendar_proposed_* keys below hold a suggestion not yet made.
        string createdTitle = context.Retrieve("calendar_event_title") as string ?? string.Empty;
        string createdStart = context.Retrieve("calendar_event_start") as string ?? string.Empty;
        string proposedTitle = context.Retrieve("calendar_proposed_title") as string ?? string.Empty;
        string proposedStartIso =
            context.Retrieve("calendar_proposed_start") as string ?? string.Empty;
        string proposedStartText =
            context.Retrieve("calendar_proposed_start_text") as string ?? string.Empty;
        string proposedCalendar =
            context.Retrieve("calendar_proposed_calendar") as string ?? string.Empty;

        // 생성 결과나 제안 중 하나라도 있으면 일정 카드로 본다.
        bool isScheduleKind = createdTitle.Length > 0
            || createdStart.Length > 0
            || proposedTitle.Length > 0
            || proposedStartIso.Length > 0;

        // 일정
        string scheduleTitle = string.Empty;
        // These stay empty unless the card is a schedule card.
        string scheduleDate = string.Empty;
        string scheduleCalendar = string.Empty;

        // For example, with no created event, a proposed title "Sync", an empty proposed start
        // text and an ISO proposed start, the title becomes "Sync" and the date becomes
        // FormatScheduleDate of the ISO value.
        if (isScheduleKind)
        {
            var email = context.TriggerEmail;
            // 제목: 생성 → 제안 → 메일 원본 제목 순(카드에 실을 이름이 비지 않게).
            scheduleTitle = createdTitle.Length > 0 ? createdTitle
                : proposedTitle.Length > 0 ? proposedTitle
                : (email.CleanSubject ?? email.Subject ?? string.Empty);

            // 일자: 생성 시작 → 제안 표시 문구(calendar_proposed_start_text) → 제안 시작(ISO)의 표시형.
            scheduleDate = createdStart.Length > 0 ? createdStart
                : proposedStartText.Length > 0 ? proposedStartText
                : FormatScheduleDate(proposedStartIso);

            // The calendar comes only from the proposal, never from a created event.
            scheduleCalendar = proposedCalendar;
        }

        // 종류: 일정이면 일정 카드, 아니면 본문이 있을 때 메일 카드, 둘 다 아니면 빈 값.
        string actionType = isScheduleKind ? "action_calendar"
            : composedBody.Length > 0 ? "action_compose_mail"
            : string.Empty;

        // A schedule card drops all mail fields. If both a calendar title and a composed body
        // exist, the card is "action_calendar" with empty subject, empty body and null recipients.
        string subjectOut = isScheduleKind ? string.Empty : composedSubject;
        string bodyOut = isScheduleKind ? string.Empty : composedBody;
        IReadOnlyList<string>? recipientsOut = isScheduleKind ? null : composedRecipients;
        // Stored even when empty, which replaces any type left by an earlier approval node.
        context.Store("proposal_action_type", actionType);

        SafeLog(() => Log.Debug("[HumanApproval] AI 제안 카드: 종류={ActionType} 일정={IsSchedule}(생성 제목 {CT}자 · 생성 시작「{CS}」 · 제안 제목 {PT}자 · 제안 시작「{PS}」) 캘린더「{Cal}」 · 메일 초안 제목 {SubjLen}자 본문 {BodyLen}자 수신자 {Rcpt}명 · 버튼「{Button}」 (run {Run})",
            actionType.Length == 0 ? "(없음)" : actionType, isScheduleKind, createdTitle.Length,
            createdStart, proposedTitle.Length, proposedStartIso,
            WorkflowRunTrace.Clip(proposedCalendar, 40),
            composedSubject.Length, composedBody.Length, composedRecipients?.Count ?? 0,
            WorkflowRunTrace.Clip(buttonName, 30), WorkflowRunTrace.RunShort(context.RunId)));

        // Reads the "proposal_button_name" stored just above, so a custom or default button name
        // shows in the question.
        string question = ResolveQuestion(HumanApprovalMode.AiProposal, node, context);
        await WriteApprovalToEmailActionAsync(context, HumanApprovalMode.AiProposal, question,
            buttonName: buttonName, buttonColor: buttonColor,
            draftSubject: subjectOut, draftBody: bodyOut, draftRecipients: recipientsOut,
            scheduleTitle: scheduleTitle, scheduleDate: scheduleDate, scheduleCalendar: scheduleCalendar,
            actionType: actionType, ct: ct);
    }

    /// <summary>승인할 제안이 없으면 그 사유를 돌려준다(승인을 묻지 않는다 — 건너뜀/거절로 판단).</summary>
    private static string? NothingToPropose(WorkflowExecutionContext context)
    {
        // Without a skip reason from the calendar step, proposing continues even if no content
        // exists.
        var skip = StringExtensions.NonEmpty(context.Retrieve("calendar_skip_reason") as string);
        if (skip is null) return null;

        // These are the keys whose presence means something can still be shown on the card.
        foreach (string key in new[]
        {
            "calendar_event_title", "calendar_event_start",
            "calendar_proposed_title", "calendar_proposed_start",
            "composed_body", "draft_body",
        })
        {
            // Any non-empty content key overrides the skip. For example, a skip reason plus a
            // non-empty "composed_body" returns null, and a mail card is shown.
            if (StringExtensions.NonEmpty(context.Retrieve(key) as string) is not null) return null;
        }
        // Returns the skip reason only when every content key is empty or missing.
        return skip;
    }

    /// <summary>
    /// Summarises the whole execution log into "approval_process_summary", which
    /// WriteApprovalToEmailActionAsync later puts on the card.
    /// </summary>
    private void BuildProcessSummary(WorkflowExecutionContext context)
    {
        var log = context.ExecutionLog;
        string summary = _approval.BuildProcessSummary(log);
        context.Store("approval_process_summary", summary);
        SafeLog(() => Log.Debug("[HumanApproval] 진행 단계 요약: 실행 기록 {Entries}건 → {Len}자 (run {Run})",
            log.Count, summary.Length, WorkflowRunTrace.RunShort(context.RunId)));
    }

    private static IReadOnlyList<string>? NonEmptyStrings(WorkflowExecutionContext context, string key)
    {
        // An empty array is treated as missing, so the caller's ?? chain moves to the next source.
        var arr = context.RetrieveValue(key)?.AsStringArray;
        return arr is { Count: > 0 } ? arr : null;
    }

    private static IReadOnlyList<string> SavedFilePaths(WorkflowExecutionContext context)
    {
        // Returns an empty list when the key is absent or no entry has a non-empty "path".
        var paths = new List<string>();
        var dicts = context.RetrieveValue("attachment_saved_files")?.AsDictArray;
        if (dicts != null)
        {
            foreach (var d in dicts)
            {
                // Entries without a "path" key or with an empty path are skipped.
                if (d.TryGetValue("path", out var p) && !string.IsNullOrEmpty(p)) paths.Add(p);
            }
        }
        return paths;
    }

    internal static string FormatScheduleDate(string? iso)
    {
        // Trims first, so a whitespace-only input returns an empty string.
        string s = (iso ?? string.Empty).Trim();
        if (s.Length == 0) return string.Empty;
        // Parsed with the invariant culture, and a string without an offset is read as local time.
        if (!DateTimeOffset.TryParse(s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var value))
        {
            // Unparseable text is returned trimmed but otherwise unchanged, so a free-text date
            // still reaches the card.
            return s;
        }
        // Parsed values are shown as month/day, short weekday and 24-hour time.
        return EmailLocale.FormatApp(value, "M/d (ddd) HH:mm");
    }

    /// <summary>
    /// 승인 메타를 트리거 메일의 action JSON에 합쳐 기록한다. 행 수를 알려 주는 저장소면 0행 기록을
    /// 따로 로그로 남긴다. 실패는 기록만 하고 넘어간다.
    /// </summary>
    private async Task WriteApprovalToEmailActionAsync(
        WorkflowExecutionContext context,
        HumanApprovalMode mode,
        string? question,
        string? draftId = null,
        string? buttonName = null,
        string? buttonColor = null,
        string? draftSubject = null,
        string? draftBody = null,
        IReadOnlyList<string>? draftRecipients = null,
        string? scheduleTitle = null,
        string? scheduleDate = null,
        string? scheduleCalendar = null,
        string? actionType = null,
        CancellationToken ct = default)
    {
        // Outcomes are read from the context at write time, after any snapshot stored earlier in
        // this pass.
        var nodeOutcomes = context.NodeOutcomes;
        string emailId = context.TriggerEmail.Id;
        // Runs without a trigger mail id, as with non-mail triggers, get no card at all.
        if (string.IsNullOrEmpty(emailId))
        {
            SafeLog(() => Log.Debug("[HumanApproval] 메일 카드 기록 건너뜀 — 트리거 메일 id 없음(출처={Source}) · mode={Mode} (run {Run})",
                context.TriggerSource, mode.ToString(), WorkflowRunTrace.RunShort(context.RunId)));
            return;
        }
        if (_mailActionStore == null)
        {
            SafeLog(() => Log.Debug("[HumanApproval] 메일 카드 기록 건너뜀 — 메일 action 저장소 미배선 · mail={EmailId} mode={Mode} (run {Run})",
                emailId, mode.ToString(), WorkflowRunTrace.RunShort(context.RunId)));
            return;
        }

        // A missing summary is passed as an empty string instead of null.
        string? processSummary = context.Retrieve("approval_process_summary") as string ?? string.Empty;

        try
        {
            // Reads the existing action JSON first so the merge can keep its current content and
            // add the approval data.
            string? existingJson = await _mailActionStore.FetchActionJsonAsync(emailId, ct);
            string? mergedJson = _approval.MergeApprovalAction(
                existingJson, context.RunId, mode, question, processSummary,
                draftId, buttonName, buttonColor,
                draftSubject, draftBody, draftRecipients,
                scheduleTitle, scheduleDate, scheduleCalendar, actionType,
                nodeOutcomes);

            // An empty merge result skips the write, so the existing action JSON is not
            // overwritten.
            if (string.IsNullOrEmpty(mergedJson))
            {
                SafeLog(() => Log.Warning("[HumanApproval] 메일 카드 기록 건너뜀 — 승인 메타 머지 결과 없음(기존 action {ExistingLen}자) · mail={EmailId} mode={Mode} (run {Run})",
                    existingJson?.Length ?? 0, LogPrivacy.MailTag(emailId), mode.ToString(), WorkflowRunTrace.RunShort(context.RunId)));
                return;
            }

            // A row count is known only when the store implements the row-writer interface.
            // Otherwise rows stays null and the success log prints "?".
            int? rows = null;
            if (_mailActionStore is IWorkflowMailActionRowWriter rowWriter)
            {
                rows = await rowWriter.UpdateActionRowsAsync(emailId, mergedJson, ct);
            }
            else
            {
                await _mailActionStore.UpdateActionAsync(emailId, mergedJson, ct);
            }

            // Only an exact count of zero is logged as not written. Null, from a store without
            // counts, is treated as written.
            if (rows is 0)
            {
                SafeLog(() => Log.Debug("[HumanApproval] 승인 데이터 기록 안 됨 — 메일 행 0 (email: {EmailId}) mode={Mode} 종류={ActionType} (run {Run})",
                    LogPrivacy.MailTag(emailId), mode.ToString(), actionType ?? "-", WorkflowRunTrace.RunShort(context.RunId)));
            }
            else
            {
                SafeLog(() => Log.Information("[HumanApproval] 승인 데이터 기록 완료 — 메일 행 {Rows}개 (email: {EmailId}) mode={Mode} draft={DraftId} 종류={ActionType} · action {Len}자 (run {Run})",
                    rows?.ToString() ?? "?", LogPrivacy.MailTag(emailId), mode.ToString(),
                    LogPrivacy.MailTag(draftId), actionType ?? "-", mergedJson.Length, WorkflowRunTrace.RunShort(context.RunId)));
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, is logged and swallowed here, so
            // a card write failure never stops the suspend.
            SafeLog(() => Log.Warning(ex, "[HumanApproval] 승인 데이터 기록 실패 — 스킵 (email: {EmailId}) mode={Mode} (run {Run}) — {Reason}",
                LogPrivacy.MailTag(emailId), mode.ToString(), WorkflowRunTrace.RunShort(context.RunId),
                WorkflowRunTrace.DescribeFailureForLog(ex)));
            SafeLog(() => WorkflowRunTrace.LogFailureDetail("[HumanApproval] 승인 데이터 기록", ex, context.RunId));
        }
    }

    private static void SafeLog(Action write)
    {
        // Any exception thrown while logging is discarded, so diagnostics cannot change a node's
        // result.
        try { write(); } catch { }
    }

    /// <summary>로그용 결정 대상 표시 — 워크플로우에 있는 노드면 노드 라벨, 없으면 ID 앞 8자.</summary>
    private static string DecisionTargetForLog(WorkflowExecutionContext context, string? nodeId)
    {
        // For example, an id "abcdef123456" that matches no node in the workflow is shown as
        // "abcdef12".
        if (string.IsNullOrEmpty(nodeId)) return "(없음)";
        foreach (var n in context.Workflow.Nodes)
        {
            if (n.Id == nodeId) return WorkflowRunTrace.NodeLabel(n);
        }
        return nodeId.Length > 8 ? nodeId.Substring(0, 8) : nodeId;
    }

    /// <summary>재개한 결정이 다른 승인 노드의 것일 때, 물려받은 승인 카드 값을 비우고 비운 개수를 돌려준다.</summary>
    private static int ResetCarriedApprovalKeys(WorkflowExecutionContext context)
    {
        // Counts only the keys that held a non-empty string.
        int resetCount = 0;
        foreach (string key in CarriedApprovalKeys)
        {
            if (StringExtensions.NonEmpty(context.Retrieve(key) as string) is not null)
            {
                // Overwrites the value with an empty string instead of removing it, so later
                // fallbacks that treat empty as missing move past it.
                context.Store(key, string.Empty);
                resetCount++;
            }
        }
        return resetCount;
    }

    // 갈래로 물려받는 승인 카드 값 — 재개한 결정이 이 노드의 것이 아닐 때 비운다.
    private static readonly string[] CarriedApprovalKeys =
    {
        "draft_id", "approval_draft_account", "approval_draft_row",
        "proposal_button_name", "proposal_button_color", "proposal_action_type",
        "approval_node_outcomes",
    };

    /// <summary>
    /// In AiProposal mode, combines an optional custom template with the button name. Every other
    /// mode gets the draft-review question built from the stored draft subject.
    /// </summary>
    private string ResolveQuestion(HumanApprovalMode mode, WorkflowNode node, WorkflowExecutionContext context)
    {
        if (mode == HumanApprovalMode.AiProposal)
        {
            // The custom question is template-resolved. A result that resolves to empty counts as
            // no custom question.
            var custom = string.IsNullOrEmpty(node.Config.ApprovalQuestion)
                ? null
                : StringExtensions.NonEmpty(context.ResolveTemplate(node.Config.ApprovalQuestion));
            string buttonName = StringExtensions.NonEmpty(context.Retrieve("proposal_button_name") as string)
                ?? InsightLocalizer.L("wf.approval.aiProposal.defaultButtonName");
            return _approval.AiProposalQuestion(custom, buttonName);
        }
        else
        {
            // If "approval_draft_subject" is missing or empty, the manager receives null for the
            // subject.
            return _approval.ResolveQuestion(HumanApprovalMode.DraftReview,
                StringExtensions.NonEmpty(context.Retrieve("approval_draft_subject") as string),
                null);
        }
    }
}
