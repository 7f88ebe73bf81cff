/*
 * Runs either an edit node or a classify node against the run's trigger email. The edit path
 * builds a derived body, either from the configured watermark/token recipe or from an AI rework of
 * the original. It stores that body under mail_edit_body, plus mail_edit_body_html when HTML comes
 * back, then emits an edit outcome. The classify path applies mapped labels first and then state
 * actions through the same MailEditManager. It holds any label exception until the actions have
 * run. When injected services are missing, the executor falls back to the plain recipe or to
 * not-injected warnings instead of throwing.
 */
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
using System.Runtime.ExceptionServices;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// <see cref="WorkflowNodeType.ActionMailEdit"/> + <see cref="WorkflowNodeType.ActionMailClassify"/> 의 실행 컨트
/// 롤러. 트리거 메일을 읽고 <see cref="MailEditManager"/> 에 디스패치하여 (a) 편집 본문 재구성(레시피 또는
/// AI 재가공) 또는 (b) 라벨 붙이기 / 상태 액션 적용을 수행한다.
/// </summary>
/// <remarks>
/// 분류는 매핑된 라벨을 먼저 붙이고, 이어서 상태 액션(읽음 등)을 적용한다. 라벨 실패는 상태 액션을 마친 뒤
/// 노드 실패로 올린다.
/// </remarks>
public sealed class MailEditExecutor : INodeExecutor
{
    /// <summary>
    /// Null is passed through to the manager and switches the label and action log lines below to
    /// their not-injected wording.
    /// </summary>
    private readonly IWorkflowMailboxCommands? _commands;
    /// <summary>
    /// When null, AI rework mode falls back to the plain recipe instead of calling a model.
    /// </summary>
    private readonly IWorkflowAiClient? _ai;
    /// <summary>
    /// Passed only to ApplyActionsAsync, together with the source tag workflow_mailedit.
    /// </summary>
    private readonly Lanrera.Windows.Insights.ReadTrackingRecorder? _readTracking;

    /// <summary>
    /// Every dependency is optional, so the executor can be constructed without mailbox or AI
    /// access.
    /// </summary>
    public MailEditExecutor(
        IWorkflowMailboxCommands? commands = null,
        IWorkflowAiClient? ai = null,
        Lanrera.Windows.Insights.ReadTrackingRecorder? readTracking = null)
    {
        _commands = commands;
        _ai = ai;
        _readTracking = readTracking;
    }

    public async Task<NodeExecutionResult> ExecuteAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var config = node.Config;
        // Both node types read the trigger email through this one call, which is given
        // ActionMailEdit even for a classify node.
        var email = context.PrivilegedTriggerEmail(WorkflowNodeType.ActionMailEdit);
        // The observation scope stays open for the whole method, covering the AI call and the
        // classify branch, and closes on every return or throw.
        using var _obs = AiObservation.Use("body_rework", config.MailEditAiPrompt, null, null, context.RunId);
        var emailId = email.Id;
        // This guard runs before any manager is created: an email with a null or empty Id fails
        // the node as invalid configuration.
        if (string.IsNullOrEmpty(emailId))
        {
            throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                InsightLocalizer.L("wf.mailedit.triggerEmailIdMissing"));
        }

        // Disposed at method exit, after every awaited label, action and AI call has completed.
        using var manager = new MailEditManager();

        // MailEdit(편집) 본문 편집은 디스크 파일이 아니라 컨텍스트 전용. 편집 레시피(워터마크/토큰)를 한 번만
        // 적용해 <c>mail_edit_body</c>(+ 리치 원문일 때 <c>mail_edit_body_html</c>)에 저장한다. classify
        // (라벨/상태 액션)는 편집 대상이 아니므로 아래 분기를 탄다.
        if (node.NodeType == WorkflowNodeType.ActionMailEdit)
        {
            // 초안 계정이 지정돼 있으면 이후 노드가 쓸 발신 계정으로 컨텍스트와 전역 계층에 저장한다.
            if (!string.IsNullOrEmpty(config.DraftAccountEmail))
            {
                // The sender is written to both the run context and the global layer under the
                // same key, so nodes after this one can find it.
                context.Store("authored_sender_account", config.DraftAccountEmail);
                context.ExtendGlobalLayer(
                    new Dictionary<string, WorkflowDataValue> { ["authored_sender_account"] = WorkflowDataValue.String(config.DraftAccountEmail) });
            }

            // `mailEditBodyMode == ai_rework` 이면 원문을 AI 클라이언트로 재가공한 파생 본문으로 대치한다.
            // 프롬프트가 비었거나 AI 클라이언트가 없으면 레시피 없는 편집 본문으로 폴백하고, LLM 호출이
            // 실패하면 원문을 파생 본문으로 쓰지 않고 노드 실패로 올린다.
            if (config.MailEditBodyMode.GetValueOrDefault() == MailEditBodyMode.AiRework)
            {
                // Trim makes a whitespace-only prompt count as empty: for example, "  " becomes ""
                // and takes the fallback.
                var aiPrompt = (config.MailEditAiPrompt ?? string.Empty).Trim();
                if (aiPrompt.Length == 0 || _ai == null)
                {
                    // 프롬프트 비어있음 또는 AI 미주입 — 기존 본문 경로로 폴백.
                    Log.Debug("[MailEditExecutor] aiRework {Why} — 원문을 파생 본문으로 폴백",
                        aiPrompt.Length == 0 ? "프롬프트 비어있음" : "AI 클라이언트 미주입");
                    // The fallback runs the recipe with no watermark text and no insert tokens. It
                    // still records mode ai_rework and emits the ai_rework outcome, so later nodes
                    // cannot tell it apart by mode alone.
                    var fallback = manager.RunEditRecipe(email.BodyPlainText, email.BodyHtml, null,
                        WatermarkPosition.Prepend, null, DateTime.Now);
                    context.Store("mail_edit_body", fallback.Plain);
                    if (!string.IsNullOrEmpty(fallback.Html))
                    {
                        context.Store("mail_edit_body_html", fallback.Html);
                    }

                    context.Store("mail_edit_mode", "ai_rework");
                    EmitMailEditOutcome(node, context, email.Subject, "ai_rework");
                    return NodeExecutionResult.ContinueResult;
                }

                var ai = await manager.RunAIReworkRecipeAsync(_ai, email.BodyPlainText, email.BodyHtml, aiPrompt,
                        email, ct)
                    .ConfigureAwait(false);
                // Any non-null FailureReason aborts the node. A cancelled reason skips the warning
                // log but still throws below.
                if (ai.FailureReason is { } failure)
                {
                    if (failure != "cancelled")
                    {
                        Log.Warning(
                            "[MailEditExecutor] {Node} AI 재가공 실패({Reason}) — 원문을 파생 본문으로 쓰지 않고 노드 실패로 올린다 (emailId: {EmailId})",
                            WorkflowRunTrace.NodeLabel(node), failure, LogPrivacy.MailTag(emailId));
                    }

                    // 빈 응답은 재시도하지 않는다. 그 외 실패는 취소(`cancelled`)와 동의 필요
                    // (`consent_required`)를 빼고 재시도 가능으로 올린다.
                    var llmError = failure == "empty_response"
                        ? new LlmCallError(failure, false, "wf.mailEdit.error.aiResponseEmpty")
                        : new LlmCallError(failure, failure != "cancelled" && failure != "consent_required",
                            "wf.mailEdit.error.aiCallFailed", failure);
                    // The retry flag depends on the reason. empty_response is not retryable and
                    // uses the empty-response key. cancelled and consent_required are not
                    // retryable and use the generic key. Any other reason is retryable, with the
                    // reason passed as a key argument.
                    throw WorkflowExecutionException.AiRequestFailed(node.Id, llmError);
                }

                // The AI output lands in the same keys as the recipe path, so consumers read one
                // place whichever mode ran.
                context.Store("mail_edit_body", ai.Plain);
                if (!string.IsNullOrEmpty(ai.Html))
                {
                    context.Store("mail_edit_body_html", ai.Html);
                }

                context.Store("mail_edit_mode", "ai_rework");
                Log.Information("[MailEditExecutor] AI 재가공 파생 본문 생성 ({Len}자, emailId: {EmailId})",
                    ai.Plain.Length, LogPrivacy.MailTag(emailId));
                EmitMailEditOutcome(node, context, email.Subject, "ai_rework");
                return NodeExecutionResult.ContinueResult;
            }

            // 설정 패널 워터마크/삽입 토큰을 편집 본문에 반영.
            var position = config.MailEditWatermarkPosition.GetValueOrDefault();
            // Uses the configured watermark text, position and tokens with the current local time;
            // an unset position takes the enum's default member.
            var edited = manager.RunEditRecipe(
                email.BodyPlainText, email.BodyHtml,
                config.MailEditWatermarkText, position, config.MailEditInsertTokens,
                DateTime.Now);
            // HTML is stored only when the recipe returns some, so a plain-text original leaves
            // mail_edit_body_html unwritten by this node.
            context.Store("mail_edit_body", edited.Plain);
            if (!string.IsNullOrEmpty(edited.Html))
            {
                context.Store("mail_edit_body_html", edited.Html);
            }

            context.Store("mail_edit_mode", "edit");
            Log.Information("[MailEditExecutor] 편집 본문 생성 ({Len}자, emailId: {EmailId})",
                edited.Plain.Length, LogPrivacy.MailTag(emailId));

            EmitMailEditOutcome(node, context, email.Subject, "edit");
            return NodeExecutionResult.ContinueResult;
        }

        var actions = config.MailEditActions;
        // Labels are mapped up front because the skip check below needs their count.
        var labelNames = manager.MapToLabelNames(config.MailEditLabels);

        // 라벨도 액션도 없으면 대상 추출 없이 스킵.
        if ((actions == null || actions.Count == 0) && labelNames.Count == 0)
        {
            Log.Debug("[MailEditExecutor] mailEditActions·mailEditLabels 가 비어있음, 스킵");
            // This early return emits no classification outcome and stores neither
            // mail_edit_labels nor mail_edit_actions.
            return NodeExecutionResult.ContinueResult;
        }

        var target = manager.ExtractTarget(email);
        // A target without an Id falls back to the trigger email's Id. The account may stay null
        // and is logged as "?".
        var targetEmailId = target.Id ?? emailId;
        var targetAccountEmail = target.AccountEmail;

        Log.Debug(
            "[MailEditExecutor] {Node} 분류 시작 — 액션 [{Actions}] 라벨 [{Labels}] 대상 mail={EmailId} 계정 {Account} 훅={Hook} (run {Run})",
            WorkflowRunTrace.NodeLabelDetail(node),
            string.Join(", ", actions?.Select(a => a.Type.ToString()) ?? Enumerable.Empty<string>()),
            AiObservation.DetailOn
                ? WorkflowRunTrace.Clip(string.Join(", ", labelNames), 200)
                : string.Join(", ", labelNames.Select(LogPrivacy.ShapeTagged)),
            targetEmailId,
            WorkflowRunTrace.MaskEmails(targetAccountEmail ?? "?"),
            _commands == null ? "없음" : "있음",
            WorkflowRunTrace.RunShort(context.RunId));

        // 라벨 붙이기를 먼저 실행 — 상태 액션(Archive/MoveToTrash)이 메일을 다른 폴더로 옮기기 전에
        // 라벨을 붙인다. 또한 라벨 실패가 상태 액션으로 번지지 않게 격리한다.
        var labelResult = WorkflowLabelApplyResult.Empty;
        // The label exception is captured rather than thrown, so the state actions still run.
        // ExceptionDispatchInfo keeps the original stack trace for the rethrow after them.
        ExceptionDispatchInfo? labelFailure = null;
        if (labelNames.Count > 0)
        {
            // Cancellation is excluded by the catch filter, so it escapes at once and skips the
            // state actions and the outcome.
            try
            {
                labelResult = await manager
                    .ApplyLabelsAsync(labelNames, targetEmailId, _commands, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 상태 액션을 마저 실행한 뒤 노드를 실패시킨다: 라벨 실패로 이동·읽음 처리까지 건너뛰면
                // "보관 라벨인데 수신함에 남는" 반쪽 상태가 된다.
                Log.Warning(ex,
                    "[MailEditExecutor] 라벨 붙이기 실패 — 상태 액션을 마저 실행한 뒤 노드를 실패시킨다 (emailId: {EmailId})",
                    LogPrivacy.MailTag(emailId));
                labelFailure = ExceptionDispatchInfo.Capture(ex);
            }

            // mail_edit_labels is written only when labeling did not throw. It can be an empty
            // list when every label was skipped.
            if (labelFailure == null)
            {
                context.Store("mail_edit_labels", labelResult.Applied);
                if (labelResult.Applied.Count > 0)
                {
                    Log.Information("[MailEditExecutor] 라벨 {Count}개 붙임: {Labels} (emailId: {EmailId})",
                        labelResult.Applied.Count, string.Join(", ", labelResult.Applied.Select(LogPrivacy.ShapeTagged)),
                        LogPrivacy.MailTag(emailId));
                }

                if (labelResult.Skipped.Count > 0)
                {
                    Log.Warning(
                        "[MailEditExecutor] 라벨 {Count}개 건너뜀 — {Why}: {Labels} (emailId: {EmailId})",
                        labelResult.Skipped.Count,
                        _commands == null
                            ? "메일 명령 훅 미주입(IO 없이 전부 건너뜀)"
                            : "메일 계정(" + WorkflowRunTrace.MaskEmails(targetAccountEmail ?? "?") +
                              ")에 같은 이름의 라벨이 없거나 서버에 붙이지 못함(재동의 필요 등)",
                        string.Join(", ", labelResult.Skipped.Select(LogPrivacy.ShapeTagged)),
                        LogPrivacy.MailTag(emailId));
                }
            }
        }

        // State actions run whether or not labeling failed. An empty mapping skips both the call
        // and the mail_edit_actions key.
        var mappedActions = manager.MapToToolActions(actions);
        if (mappedActions.Count > 0)
        {
            var actionsApplied = await manager.ApplyActionsAsync(
                    mappedActions, targetEmailId, _commands, targetAccountEmail,
                    _readTracking, "workflow_mailedit", ct);
            // Stored even without a command hook; in that case, as the warning says, the listed
            // actions were not sent to the server.
            context.Store("mail_edit_actions", actionsApplied);
            if (_commands == null)
            {
                // 메일 명령 훅이 없는 환경에서는 실제 상태 변경이 나가지 않는다 — 사용자 혼동 방지를 위해 경고.
                Log.Warning(
                    "[MailEditExecutor] 메일 명령 훅 미주입 — {Count}개 액션 적용 안 됨(처리 라벨만 계산): {Actions} (emailId: {EmailId}, run {Run})",
                    actionsApplied.Count, string.Join(", ", actionsApplied), LogPrivacy.MailTag(emailId),
                    WorkflowRunTrace.RunShort(context.RunId));
            }
            else
            {
                Log.Information("[MailEditExecutor] {Count}개 액션 완료: {Actions} (emailId: {EmailId}, 계정 {Account}, run {Run})",
                    actionsApplied.Count, string.Join(", ", actionsApplied), LogPrivacy.MailTag(emailId),
                    WorkflowRunTrace.MaskEmails(targetAccountEmail ?? "?"),
                    WorkflowRunTrace.RunShort(context.RunId));
            }
        }

        // 상태 액션을 마친 뒤 라벨 실패를 다시 던져 노드를 실패시킨다.
        labelFailure?.Throw();

        // Reached only when labeling did not throw. The flags come from the configured action
        // types, with duplicates collapsing in the set, not from the list that ApplyActionsAsync
        // returned.
        var appliedActionTypes = new HashSet<MailEditActionType>(
            (actions ?? new List<MailEditAction>()).Select(a => a.Type));
        // 아웃풋은 labels/labelsSkipped/starred/read/archived/deleted 카테고리에 기록된다.
        var fields = new List<NodeOutcomeField>();
        // Fields follow a fixed order: subject, labels, skipped labels, starred, read, archived,
        // deleted, each added only when present. For example, Archive and MarkRead actions plus
        // one applied label give subject, labels, read, archived.
        if (!string.IsNullOrEmpty(email.Subject))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.subject", new NodeOutcomeValue.Text(email.Subject)));
        }

        if (labelResult.Applied.Count > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.labels",
                new NodeOutcomeValue.StringList(labelResult.Applied)));
        }

        if (labelResult.Skipped.Count > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.labelsSkipped",
                new NodeOutcomeValue.StringList(labelResult.Skipped)));
        }

        if (appliedActionTypes.Contains(MailEditActionType.MarkImportant))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.starred", new NodeOutcomeValue.Flag(true)));
        }

        if (appliedActionTypes.Contains(MailEditActionType.MarkRead))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.read", new NodeOutcomeValue.Flag(true)));
        }

        if (appliedActionTypes.Contains(MailEditActionType.Archive))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.archived", new NodeOutcomeValue.Flag(true)));
        }

        if (appliedActionTypes.Contains(MailEditActionType.MoveToTrash))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.classify.deleted", new NodeOutcomeValue.Flag(true)));
        }

        // Classify emits MailClassification even when the field list ends up empty.
        context.EmitOutcome(node, NodeOutcomeKind.MailClassification, fields);

        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>
    /// Shared by the recipe, fallback and AI success paths. The mode becomes part of a localization
    /// key: for example, edit gives wf.outcome.mailEdit.mode.edit.
    /// </summary>
    private static void EmitMailEditOutcome(
        WorkflowNode node, WorkflowExecutionContext context, string? subject, string mode)
    {
        var fields = new List<NodeOutcomeField>();
        if (!string.IsNullOrEmpty(subject))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.mailEdit.subject", new NodeOutcomeValue.Text(subject)));
        }

        if (mode.Length > 0)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.mailEdit.changes",
                new NodeOutcomeValue.LocalizedKey("wf.outcome.mailEdit.mode." + mode)));
        }

        context.EmitOutcome(node, NodeOutcomeKind.MailEdit, fields);
    }
}

internal static class StringExtensions
{
    /// <summary>
    /// Maps null or empty to null so callers can chain ??; for example, "".NonEmpty() ?? x gives x.
    /// </summary>
    public static string? NonEmpty(this string? s) => string.IsNullOrEmpty(s) ? null : s;
}
