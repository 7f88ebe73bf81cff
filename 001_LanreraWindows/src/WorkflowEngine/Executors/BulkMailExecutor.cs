/*
 * Sends the mail that an earlier compose step left in the run state, after a chain of gates that
 * can throw, stop the run or suspend it for human approval. ExecuteAsync reads the subject, body
 * and recipients, rejects empty recipients and empty bodies, then runs three gates in order:
 * first-time recipients, AI-selected attachments, and body meaningfulness. Any of these may return
 * a Stop or Suspended result that ends the current pass. Each suspending gate writes the draft and
 * its own keys into the global layer and the checkpoint state. On a later pass it recognises its
 * own checkpoint through suspended_node_id and those keys. After the gates, ExecuteAsync resolves
 * the sender, charges the bulk-mail permission limit and collects attachments, refusing to send if
 * any attachment is dropped or the send hook cannot carry it; a successful send records auto_sent
 * state and a BulkMail outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Imap;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Tools;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using Serilog;
using WFCtx = Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionContext;
using WFDef = Lanrera.Windows.WorkflowEngine.Core.WorkflowDefinition;
using WFNode = Lanrera.Windows.WorkflowEngine.Core.WorkflowNode;
using WFType = Lanrera.Windows.WorkflowEngine.Core.WorkflowNodeType;
using WFVal = Lanrera.Windows.WorkflowEngine.Core.WorkflowDataValue;
using WFResult = Lanrera.Windows.WorkflowEngine.Core.NodeExecutionResult;
using WFException = Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionException;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// ActionBulkMail 실행: 메일 발송 (input: subject, body, recipients).
///
/// <para>작성 노드가 만든 초안(제목·본문·수신자)을 이어받아 주입된 <see cref="IWorkflowMailSendService"/> 로 보낸다.
/// 주입이 없으면 <c>bulk_send_pending</c> 만 남긴다.</para>
///
/// <para><b>관문</b>: 본문이 비었으면 에러로 던진다. 처음 보내는 주소와 AI 가 고른 첨부는 보내기 전 사람 승인으로
/// 보류한다. 상류 조상에 끝난 사람 승인이 없으면 본문이 의미 있는지 판정하고, 의미 없다면 사람 승인으로 보류한다 —
/// 재개 뒤 승인이면 보내고 거부면 <c>Stop</c> 한다.</para>
///
/// <para><b>첨부</b>: 발송 직전 첨부를 모아 <c>AttachmentGate</c> 정책을 넘으면 설정 에러로 던지고, 빠진 첨부가 있거나
/// 발송 훅이 첨부를 실을 수 없으면 <see cref="WFException.MailSendFailed"/> 로 발송을 거절한다.</para>
/// </summary>
public sealed class BulkMailExecutor : INodeExecutor
{
    /// <summary>
    /// Send hook. When it is null, ExecuteAsync stores bulk_send_pending and returns before
    /// collecting any attachment.
    /// </summary>
    private readonly IWorkflowMailSendService? _mailSend;
    private readonly IWorkflowAiClient? _ai;
    /// <summary>
    /// Optional judge that takes subject and body. When it is set, it is used ahead of the AI
    /// client in the meaningfulness gate.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool>>? _meaningfulnessJudge;
    /// <summary>
    /// Factory keyed by the resolved sender address. When it is absent, AttachmentGate.Default
    /// supplies the size and count policy.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<AttachmentGate>>? _attachmentGate;
    /// <summary>
    /// Invoked once per first-time gate evaluation. A null factory, or a null history it returns,
    /// leaves sent history and own mailboxes out of the known-address set.
    /// </summary>
    private readonly Func<ISentRecipientHistory?>? _sentHistory;

    /// <summary>본문 품질 게이트가 사람 승인으로 보류했는지 알리는 실행 상태.</summary>
    internal const string QualityGateSuspendedKey = "bulkmail_quality_gate_suspended";

    /// <summary>승인한 초안으로 보내는지 알리는 실행 상태.</summary>
    internal const string ApprovedDraftUsedKey = "approved_draft_used";

    /// <summary>그 초안이 수정 저장됐는지 알리는 실행 상태.</summary>
    internal const string ApprovedDraftEditedKey = "approved_draft_edited";

    /// <summary>초안 참조 CC 상태 키.</summary>
    internal const string ComposedCcKey = "composed_cc";

    /// <summary>초안 숨은 참조 상태 키 — <see cref="ComposedCcKey"/> 와 같은 모양.</summary>
    internal const string ComposedBccKey = "composed_bcc";

    /// <summary>승인한 초안의 첨부 상태 키 — <see cref="ApprovedDraftFolder"/> 아래 파일 사실
    /// (<c>path</c>/<c>name</c>/초안에서 온 건 <c>cid</c>) 목록.</summary>
    internal const string ApprovedDraftFilesKey = "approved_draft_files";

    /// <summary>"처음 보내는 주소" 관문의 이유 코드.</summary>
    internal const string FirstTimeRecipientReason = "first_time_recipient";

    /// <summary>관문이 걸 때의 이유·노드·처음-주소 목록·전체 수신자 목록 상태 키.</summary>
    internal const string SendGateReasonKey = "send_gate_reason";
    /// <summary>
    /// Together these keys identify a pending send gate. The reason says which gate suspended, and
    /// the node says which send node. A resumed pass compares both with suspended_node_id, then
    /// resets reason and node to empty strings so the same checkpoint is not read twice.
    /// </summary>
    internal const string SendGateNodeKey = "send_gate_node";
    internal const string SendGateFirstTimeKey = "send_gate_first_time";
    internal const string SendGateRecipientsKey = "send_gate_recipients";

    /// <summary>이 실행에서 승인한 "처음 보내는 주소" 들.</summary>
    internal const string FirstTimeApprovedKey = "first_time_approved";

    /// <summary>AI 가 고른 첨부 관문의 이유 코드.</summary>
    internal const string AiAttachmentReason = "ai_selected_attachment";

    /// <summary>이 실행에서 승인한 AI 가 고른 첨부 경로들.</summary>
    internal const string AiAttachmentsApprovedKey = "ai_attachments_approved";

    /// <summary>실행별 승인 초안 첨부 폴더 — 식별자 문자만 폴더 이름으로 쓴다.</summary>
    internal static string ApprovedDraftFolder(string runId)
    {
        // Keeps only letters, digits, '-' and '_' so the run id cannot add path segments. For
        // example, "a1/b..c" becomes "a1bc". A null run id, or one with no allowed characters,
        // falls back to the folder name "run".
        var safe = new string((runId ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return Path.Combine(AppDataFolder.TempRoot, "ApprovedDraft", safe.Length == 0 ? "run" : safe);
    }

    /// <summary>승인 초안 첨부 폴더를 지운다(실패하면 남긴다 — 임시 폴더 정리가 지운다).</summary>
    internal static void DeleteApprovedDraftFolder(string runId)
    {
        // Derives the same sanitised folder as ApprovedDraftFolder, so deleting for a run id
        // removes exactly the folder that its approved-draft files were checked against.
        var folder = ApprovedDraftFolder(runId);
        try
        {
            // Recursive delete, so files left by the approval step go with the folder. A missing
            // folder is a no-op.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception ex)
        {
            // Failure only logs at warning level; the caller never sees the exception.
            Log.Warning("[BulkMailExecutor] 승인 초안 첨부 폴더 지우기 실패 — 남는다(임시 폴더 정리가 지운다) {Kind} (run {Run})",
                ex.GetType().Name, WorkflowRunTrace.RunShort(runId));
        }
    }

    /// <summary>파일이 이 run 의 승인 초안 첨부 폴더(구분자로 닫힌 접두 비교 — 형제 폴더는 통과하지 못한다) 안에 있는가.</summary>
    internal static bool IsApprovedDraftFile(string? path, string runId)
    {
        // Null, empty or whitespace paths are never treated as inside the folder.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Both sides go through GetFullPath, so relative segments such as ".." are resolved
            // before comparing. The base gets exactly one trailing separator, so a sibling like
            // ".../run10" does not match a base of ".../run1\".
            var basePath = Path.GetFullPath(ApprovedDraftFolder(runId)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var filePath = Path.GetFullPath(path);
            // The length check rejects the folder path itself. Only entries strictly below it
            // count. The comparison ignores case.
            return filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && filePath.Length > basePath.Length;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths that GetFullPath cannot parse are reported as outside, so the caller drops
            // them instead of reading them.
            Serilog.Log.Debug("[BulkMailExecutor] 승인 초안 첨부 경로를 풀 수 없음 — 밖으로 본다 ({Kind})", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>상태 값(<c>IReadOnlyList&lt;string&gt;</c>)에서 항목 문자열만 건진다 — 다른 값·빈 값은 없는 셈.</summary>
    private static IReadOnlyList<string> StringsOf(object? value)
        => value is IReadOnlyList<string> list ? list.Where(v => !string.IsNullOrWhiteSpace(v)).ToList() : Array.Empty<string>();

    /// <summary>
    /// Every dependency is optional, and each missing one changes one behaviour rather than
    /// failing. With no send hook only a pending send is recorded. With no judge and no AI client
    /// the meaningfulness gate passes. With no gate factory AttachmentGate.Default applies. With no
    /// history factory sent history is left out.
    /// </summary>
    public BulkMailExecutor(
        IWorkflowMailSendService? mailSend = null,
        IWorkflowAiClient? ai = null,
        Func<string, string, CancellationToken, Task<bool>>? meaningfulnessJudge = null,
        Func<string, CancellationToken, Task<AttachmentGate>>? attachmentGate = null,
        Func<ISentRecipientHistory?>? sentHistory = null)
    {
        _mailSend = mailSend;
        _ai = ai;
        _meaningfulnessJudge = meaningfulnessJudge;
        _attachmentGate = attachmentGate;
        _sentHistory = sentHistory;
    }

    /// <summary>
    /// Runs on first entry and again when a suspended checkpoint for this node resumes. The gate
    /// helpers detect the resumed case themselves, so the order of the steps below decides which
    /// gate's decision is read first.
    /// </summary>
    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        // The composed_* value wins over draft_* whenever it is a string. A value of another type
        // falls through to the draft key, then to empty.
        var subject = context.Retrieve("composed_subject") as string
                      ?? context.Retrieve("draft_subject") as string
                      ?? string.Empty;
        var body = context.Retrieve("composed_body") as string
                   ?? context.Retrieve("draft_body") as string
                   ?? string.Empty;
        // Recipients must be an IReadOnlyList<string>. Anything else falls back to
        // draft_recipients and finally to an empty list, which the recipient check below rejects.
        var recipients = context.Retrieve("composed_recipients") as IReadOnlyList<string>
                         ?? context.Retrieve("draft_recipients") as IReadOnlyList<string>
                         ?? new List<string>();

        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);
        Log.Debug(
            "[BulkMailExecutor] {Node} 입력 회수 — 제목출처={SubjectSrc} 제목={Subject} 본문출처={BodySrc} 본문 {BodyLen}자 " +
            "수신자출처={RcptSrc} 수신자 {Count}명 [{Rcpts}] (run {Run})",
            WorkflowRunTrace.NodeLabelDetail(node),
            context.Retrieve("composed_subject") is string ? "composed_subject" : context.Retrieve("draft_subject") is string ? "draft_subject" : "없음",
            AiObservation.Peek(subject), // 메일 제목은 개인정보일 수 있다 — 저장하지 않는 관측 미리보기
            context.Retrieve("composed_body") is string ? "composed_body" : context.Retrieve("draft_body") is string ? "draft_body" : "없음",
            body.Length,
            context.Retrieve("composed_recipients") is IReadOnlyList<string> ? "composed_recipients" : context.Retrieve("draft_recipients") is IReadOnlyList<string> ? "draft_recipients" : "없음",
            recipients.Count,
            WorkflowRunTrace.Clip(WorkflowRunTrace.MaskEmails(string.Join(", ", recipients))),
            runTag);

        // 승인한 초안으로 보낸다 표지 — 이 실행의 처음-주소·AI 첨부 관문을 건너뛰고 초안의 참조·숨은 참조·첨부를 싣는다.
        var approvedDraft = context.Retrieve(ApprovedDraftUsedKey) is true;
        // The edited flag only counts when the approved-draft flag is set. Cc and bcc are read
        // only for approved drafts, so a non-draft send never carries them even if the keys exist.
        var approvedEdited = approvedDraft && context.Retrieve(ApprovedDraftEditedKey) is true;
        IReadOnlyList<string> cc = !approvedDraft ? Array.Empty<string>() : StringsOf(context.Retrieve(ComposedCcKey));
        IReadOnlyList<string> bcc = !approvedDraft ? Array.Empty<string>() : StringsOf(context.Retrieve(ComposedBccKey));
        var draftSource = approvedDraft ? approvedEdited ? "고친 초안" : "원본 초안" : "-";

        // Checked before any gate, so an empty list throws a configuration error instead of
        // suspending for approval.
        if (recipients.Count == 0)
        {
            throw WFException.InvalidConfiguration(node.Id, InsightLocalizer.L("wf.bulkmail.noRecipients"));
        }

        // 품질 게이트 — 결정적 구조 검사
        var hardWarning = EvaluateBodyQualityGate(body);
        if (hardWarning is not null)
        {
            Log.Debug("[BulkMailExecutor] {Node} 본문 품질 게이트 차단 {Key} — 본문 {Len}자 {Head} (run {Run})",
                WorkflowRunTrace.NodeLabelDetail(node), hardWarning, body.Length, LogPrivacy.Shape(body), runTag);
            throw WFException.InvalidConfiguration(node.Id, InsightLocalizer.L(hardWarning));
        }

        // 처음 보내는 주소 관문 — 상류가 추천한 받는 사람 중 처음 보내는 주소가 있으면 보내기 전 사람 승인으로 건다.
        var firstTimeGated = await EvaluateFirstTimeRecipientGateAsync(node, context, subject, body, recipients, approvedDraft).ConfigureAwait(false);
        if (firstTimeGated is not null)
        {
            return firstTimeGated;
        }

        // AI 가 고른 첨부 — 보내기 전에 사람이 어떤 파일을 보낼지 확인한다.
        var attachmentGated = await EvaluateAiAttachmentGateAsync(node, context, subject, body, recipients, approvedDraft).ConfigureAwait(false);
        if (attachmentGated is not null)
        {
            return attachmentGated;
        }

        // The meaningfulness gate runs last. A draft already approved by an earlier gate on this
        // node can still be suspended here, unless an upstream human-approval ancestor has
        // completed.
        var gated = await EvaluateQualityGateAsync(node, context, subject, body, recipients, ct).ConfigureAwait(false);
        if (gated is not null)
        {
            return gated;
        }

        // The node's own DraftAccountEmail takes precedence. Otherwise the address the compose
        // node stored is passed, and ResolvedSenderEmail produces the final address or null.
        var accountEmail = context.ResolvedSenderEmail(
            string.IsNullOrEmpty(node.Config.DraftAccountEmail) ? context.Retrieve("authored_sender_account") as string : node.Config.DraftAccountEmail);
        Log.Debug("[BulkMailExecutor] {Node} 발신 계정 {Account} (선택출처={Src}) (run {Run})",
            nodeLabel, WorkflowRunTrace.MaskEmails(accountEmail ?? "(없음)"),
            !string.IsNullOrEmpty(node.Config.DraftAccountEmail) ? "이 노드"
                : context.Retrieve("authored_sender_account") is string ? "작성 노드" : "트리거/첫 연동", runTag);
        // Throws before the permission charge, so an unresolved sender does not count against the
        // bulk-mail limit.
        if (string.IsNullOrEmpty(accountEmail))
        {
            throw WFException.InvalidConfiguration(node.Id, InsightLocalizer.L("wf.bulkmail.senderUnresolved"));
        }

        // Charges every address the message reaches, for example 3 to + 1 cc + 2 bcc = 6, before
        // anything is sent.
        context.PermissionEnforcer.RecordAndCheckLimit(
            PermissionScope.BulkMail,
            recipients.Count + cc.Count + bcc.Count);

        // 답장 스레딩 — 이 run 의 실행 상태에서 원본 메시지 ID 를 읽어 In-Reply-To/References 로 싣는다.
        // 헤더로 쓸 수 없는 값은 건너뛴다(비우면 새 메일로 나간다).
        var inReplyTo = SanitizeMessageId(context.Retrieve("in_reply_to") as string);
        var references = (context.Retrieve("references") as IReadOnlyList<string>)?
            .Select(SanitizeMessageId).Where(id => id != null).Select(id => id!).ToList();

        // The dedupe key combines workflow id, trigger email id (empty when null) and subject. Two
        // runs for the same trigger and subject therefore produce the same key.
        var request = MailSendTool.BuildRequest(
            accountEmail: accountEmail,
            to: recipients,
            subject: subject,
            body: body,
            cc: cc.Count > 0 ? cc : null,
            bcc: bcc.Count > 0 ? bcc : null,
            signature: null,
            inReplyTo: inReplyTo,
            references: references,
            dedupeKey: MailSendTool.BuildDedupeKey(context.Workflow.Id, context.TriggerEmail.Id ?? string.Empty, subject));

        // The pending path returns before attachment collection, so attachment problems never
        // surface when no hook is injected.
        if (_mailSend is null)
        {
            Log.Warning("[BulkMailExecutor] {Node} 발송 훅 미주입 — 메일을 보내지 않음(bulk_send_pending 만 적재) 수신자 {Count}명 (run {Run})",
                nodeLabel, recipients.Count, runTag);
            context.Store("bulk_send_pending", true);
            context.Store("bulk_send_to", recipients);
            return WFResult.ContinueResult;
        }

        // 발송 직전 첨부 수집 — 계정 종류에 맞는 AttachmentGate 로 크기·개수 정책을 건다.
        var gate = _attachmentGate is null ? AttachmentGate.Default : await _attachmentGate(accountEmail, ct);
        IReadOnlyList<MailSendInlineAttachment> inlineAttachments = Array.Empty<MailSendInlineAttachment>();
        // The approved-draft path reads only the files stored with the approval and may also
        // produce inline images. Every other send collects upstream file paths and never has
        // inline images.
        var attachments = approvedDraft
            ? CollectApprovedDraftFiles(context, node.Id, gate, out var attachmentsAttempted, out var attachmentsDropped, out inlineAttachments)
            : CollectAttachments(context, node.Id, gate, out attachmentsAttempted, out attachmentsDropped);
        // Any single dropped entry aborts the whole send. The exception message reports the first
        // reason and the dropped-of-attempted counts.
        if (attachmentsDropped.Count > 0)
        {
            // 첨부가 빠진 채로는 보내지 않는다.
            var first = attachmentsDropped[0];
            Log.Error("[BulkMailExecutor] {Node} 발송 거절 — 첨부가 빠진 채 나갈 뻔했다 빠짐 {Dropped}/{Total}개 first={Reason} file={File} 수신자 {Count}명 (run {Run})",
                nodeLabel, attachmentsDropped.Count, attachmentsAttempted, first.Reason, first.FilePath, recipients.Count, runTag);
            throw WFException.MailSendFailed(node.Id, new IOException($"attachment_dropped:{first.Reason} — {attachmentsDropped.Count} of {attachmentsAttempted} attachments could not be attached; the mail was not sent."));
        }

        // 발송 훅이 첨부를 싣지 못하면 첨부 없이 보내지 않고 거절한다.
        if ((attachments.Count > 0 || inlineAttachments.Count > 0) && _mailSend! is not IWorkflowMailSendWithAttachments)
        {
            Log.Error("[BulkMailExecutor] {Node} 발송 거절 — 발송 훅이 첨부를 지원하지 않음, 첨부 {Count}개({Names})가 빠진 채 나갈 뻔했다 (run {Run})",
                nodeLabel, attachments.Count, LogPrivacy.ShapeFiles(attachments.Select(a => a.Filename)), runTag);
            throw WFException.MailSendFailed(node.Id, new NotSupportedException($"attachment_hook_unsupported — the mail send hook cannot carry {attachments.Count} attachments; the mail was not sent."));
        }

        // 발송 소요 시간 추적
        var sendWatch = Stopwatch.StartNew();
        try
        {
            // Because the check above already refused attachments for a plain hook, the else
            // branch only ever sends mail with no files and no inline images.
            if ((attachments.Count > 0 || inlineAttachments.Count > 0)
                && _mailSend is IWorkflowMailSendWithAttachments attachmentSender)
            {
                await attachmentSender.SendAsync(request, attachments, inlineAttachments.Count > 0 ? inlineAttachments : null, ct);
            }
            else
            {
                // Plain send path, taken when there are no attachments of either kind, whatever
                // hook type is injected.
                await _mailSend.SendAsync(request, ct);
            }
            // Success is recorded only after SendAsync completes without throwing.
            AppStatus.Sensors.OutboxSensor.SendSuccess("WorkflowBulkMail");
        }
        catch (OperationCanceledException)
        {
            // 사용자 취소는 실패가 아니니 센서에 남기지 않는다
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(exception,
                "[BulkMailExecutor] {Node} 발송 실패 ({Ms}ms) 계정 {Account} 수신자 {Count}명 [{Rcpts}] 첨부 {Att}개 {Kind} 제목={Subject} (run {Run})",
                nodeLabel, sendWatch.ElapsedMilliseconds, WorkflowRunTrace.MaskEmails(accountEmail), recipients.Count,
                WorkflowRunTrace.Clip(WorkflowRunTrace.MaskEmails(string.Join(", ", recipients))), attachments.Count, inReplyTo is null ? "새 메일" : "답장",
                LogPrivacy.Shape(subject),
                runTag);
            // Other exceptions are reported to the outbox sensor and rethrown wrapped as
            // MailSendFailed with the original exception attached.
            AppStatus.Sensors.OutboxSensor.SendFailure("WorkflowBulkMail", exception);
            throw WFException.MailSendFailed(node.Id, exception);
        }
        // The attachment figures are logged only when the hook supports attachments. Given the
        // refusal above, they are non-zero exactly when files were sent.
        Log.Information(
            "[BulkMailExecutor] {Node} 발송 완료 ({Ms}ms) 계정 {Account} 수신자 {Count}명 [{Rcpts}] 참조 {Cc}명 · 숨은참조 {Bcc}명 첨부 {Att}개({Bytes}B) 인라인 {Inline}개 {Kind} refs={Refs} 제목={Subject} 본문 {BodyLen}자 보낸 초안={Draft} (run {Run})",
            nodeLabel, sendWatch.ElapsedMilliseconds, WorkflowRunTrace.MaskEmails(accountEmail), recipients.Count,
            WorkflowRunTrace.Clip(WorkflowRunTrace.MaskEmails(string.Join(", ", recipients))), cc.Count, bcc.Count,
            attachments.Count > 0 && _mailSend! is IWorkflowMailSendWithAttachments ? attachments.Count : 0,
            attachments.Count > 0 && _mailSend! is IWorkflowMailSendWithAttachments ? attachments.Sum(a => (long)a.Data.Length) : 0L,
            inlineAttachments.Count > 0 && _mailSend! is IWorkflowMailSendWithAttachments ? inlineAttachments.Count : 0,
            inReplyTo is null ? "새 메일" : "답장", references?.Count ?? 0, LogPrivacy.Shape(subject), body.Length,
            draftSource, runTag);

        // auto_sent and the recipient list are stored only after a successful send, never on the
        // pending or failure paths.
        context.Store("auto_sent", true);
        context.Store("auto_sent_to", recipients);

        // The recipient count field is always present. The subject field appears only for a
        // non-empty subject, and the draft source only for approved drafts.
        var bulkFields = new List<NodeOutcomeField>
        {
            new NodeOutcomeField("wf.outcome.bulk.recipientCount", new NodeOutcomeValue.Count(recipients.Count)),
        };
        if (!string.IsNullOrEmpty(subject))
        {
            bulkFields.Add(new NodeOutcomeField("wf.outcome.bulk.subject", new NodeOutcomeValue.Text(subject)));
        }
        if (recipients.Count > 0)
        {
            bulkFields.Add(new NodeOutcomeField("wf.outcome.bulk.recipients", new NodeOutcomeValue.StringList(recipients)));
        }
        if (approvedDraft)
        {
            bulkFields.Add(new NodeOutcomeField("wf.outcome.bulk.draftSource",
                new NodeOutcomeValue.LocalizedKey(approvedEdited ? "wf.outcome.bulk.draftEdited" : "wf.outcome.bulk.draftOriginal")));
        }
        context.EmitOutcome(node, NodeOutcomeKind.BulkMail, bulkFields);

        return WFResult.ContinueResult;
    }

    /// <summary>승인한 초안의 첨부를 담는다 — 사람 승인이 저장한 첨부 사실
    /// (<see cref="ApprovedDraftFilesKey"/> — <c>path</c>/<c>name</c>/초안에서 온 건 <c>cid</c>) 목록을 읽어 보낼 파일로 싣는다.
    /// 이 실행의 폴더 밖이거나 없거나 읽지 못한 파일은 <c>dropped</c> 로 넘기고, 크기·개수 정책을 넘으면 설정 에러로 던진다.</summary>
    /// <param name="inline">초안에서 온 그림(<c>cid</c> 있음)은 본문 그림으로 보낸다.</param>
    private static IReadOnlyList<MailSendAttachment> CollectApprovedDraftFiles(WorkflowExecutionContext context, string nodeId, AttachmentGate gate,
        out int requested, out List<(string Reason, string FilePath)> dropped, out IReadOnlyList<MailSendInlineAttachment> inline)
    {
        // Regular files and inline images are collected into separate lists, and only regular
        // files are charged against the size and count policy.
        var result = new List<MailSendAttachment>();
        var inlines = new List<MailSendInlineAttachment>();
        var droppedList = new List<(string Reason, string FilePath)>();
        // Running total of the gate's wire size for files already accepted. CheckTotal compares
        // each new file against it.
        long runningWire = 0;
        // The key must hold a list of string dictionaries. Any other value counts as no files,
        // which yields an empty result and zero requested.
        var entries = context.Retrieve(ApprovedDraftFilesKey) as IReadOnlyList<Dictionary<string, string>>
                      ?? Array.Empty<Dictionary<string, string>>();
        foreach (var entry in entries)
        {
            var path = entry.TryGetValue("path", out var p) ? p : null;
            // A non-blank name entry is used as is. Otherwise the name is the file name of the
            // path, or empty when the path is missing.
            var name = entry.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n) ? n : Path.GetFileName(path ?? string.Empty);
            // A non-blank cid marks an inline image and is trimmed. A blank or absent cid makes
            // the entry a regular attachment.
            var cid = entry.TryGetValue("cid", out var c) && !string.IsNullOrWhiteSpace(c) ? c.Trim() : null;
            // 이 run 의 초안 첨부 폴더 밖 경로는 읽지도 싣지도 않는다
            if (!IsApprovedDraftFile(path, context.RunId))
            {
                droppedList.Add(("approved_draft_untrusted", AiObservation.FileTag(path)));
                Log.Warning("[BulkMailExecutor] 승인 초안 첨부 경로가 이 실행의 폴더 밖 — 읽지 않음(발송 거절 예정): {Path} (run {Run})",
                    AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
                continue;
            }
            // File.Exists and ReadAllBytes share one try block, so a race between them still lands
            // in the read_failed drop.
            byte[] data;
            try
            {
                if (!File.Exists(path))
                {
                    droppedList.Add(("file_missing", AiObservation.FileTag(path)));
                    Log.Warning("[BulkMailExecutor] 승인 초안 첨부 파일 없음 — 발송 거절 예정: {Path} (run {Run})",
                        AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
                    continue;
                }
                // The path is known to be non-blank here because IsApprovedDraftFile returned true
                // for it.
                data = File.ReadAllBytes(path!);
            }
            catch (Exception exception)
            {
                droppedList.Add(("read_failed:" + exception.GetType().Name, AiObservation.FileTag(path)));
                Log.Warning("[BulkMailExecutor] 승인 초안 첨부 읽기 실패 — 발송 거절 예정: {Path} 원인={Kind} (run {Run})",
                    AiObservation.FileTag(path), exception.GetType().Name, WorkflowRunTrace.RunShort(context.RunId));
                continue;
            }
            if (cid is not null)
            {
                // 초안에서 온 그림은 본문 그림으로 보낸다 — 파일 첨부 상한을 타지 않는다.
                inlines.Add(new MailSendInlineAttachment(data, name, cid));
                continue;
            }
            // CollectAttachments 와 같은 크기·개수 정책을 이 경로에도 건다
            var (verdict, verdictLimit) = AttachmentSizePolicy.CheckFile(gate, result.Count, name, data.Length);
            if (verdict == AttachmentVerdict.Ok)
            {
                (verdict, verdictLimit) = AttachmentSizePolicy.CheckTotal(gate, runningWire, data.Length);
            }
            if (verdict != AttachmentVerdict.Ok)
            {
                Log.Warning("[BulkMailExecutor] 승인 초안 첨부 정책 거절 — 발송 중단 verdict={Verdict} 상한={Limit} 파일 {Name} ({Size} bytes) (run {Run})",
                    verdict, verdictLimit, AiObservation.FileTag(name), (long)data.Length, WorkflowRunTrace.RunShort(context.RunId));
                // A policy breach throws at once and discards any files gathered so far. For
                // TooLarge the message shows the size in MB with one decimal, for example
                // 5,242,880 bytes gives "5.0".
                throw WFException.InvalidConfiguration(nodeId, AttachmentRejectReason(verdict, verdictLimit, name, data.Length));
            }
            result.Add(new MailSendAttachment(data, name));
            // The running total grows by the gate's wire size for the file rather than its raw
            // length.
            runningWire += gate.WireOf(data.Length);
        }
        Log.Debug("[BulkMailExecutor] 승인 초안 첨부 {Files}개 · 인라인 {Inline}개 · 빠짐 {Dropped}개 (run {Run})",
            result.Count, inlines.Count, droppedList.Count, WorkflowRunTrace.RunShort(context.RunId));
        // requested counts every stored entry, including inline images and dropped ones. The
        // caller reports it as the total in "dropped of total".
        requested = entries.Count;
        dropped = droppedList;
        inline = inlines;
        return result;
    }

    /// <summary>발송 전 첨부 경로 수집 — 단일(<c>file_result_path</c>) + 복수(<c>file_result_paths</c>) +
    /// 첨부 저장 노드의 경로(<c>attachment_saved_files</c>)의 <c>path</c> 를 잇는다. 경로는 <see cref="WorkflowPathSandbox"/>
    /// 로 가두고(밖이면 빠짐), 중복 경로는 한 번만 담는다.</summary>
    private static IReadOnlyList<MailSendAttachment> CollectAttachments(WorkflowExecutionContext context, string nodeId, AttachmentGate gate,
        out int requested, out List<(string Reason, string FilePath)> dropped)
    {
        // Reads from up to three upstream state keys plus the upstream failure count. All share
        // one dedupe set and one running total.
        var result = new List<MailSendAttachment>();
        long runningWire = 0; // 담은 파일들의 실제 전송 총량(AttachmentSizePolicy.CheckTotal)
        // Dedupe uses the normalised or full path and ignores case, so the same file listed under
        // two keys is sent once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var droppedList = new List<(string Reason, string FilePath)>();
        // Counts paths that reached a verdict. Sandbox rejections and real files count; blank
        // paths, folders and duplicates do not.
        int attempted = 0;
        void Add(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return;
            string fullPath;
            // A path the sandbox allows is taken in its normalised form. A path outside it is
            // accepted only when the attachment-save node reports the file as written unchanged.
            if (WorkflowPathSandbox.Validate(rawPath) is WorkflowPathSandbox.PathValidationResult.Allowed allowed)
            {
                fullPath = allowed.NormalizedPath;
            }
            else if (AttachmentExecutor.WroteUnchanged(rawPath))
            {
                // 첨부 저장 노드가 쓴 그대로인 파일 — 허용 폴더 밖이어도 잇는다.
                fullPath = Path.GetFullPath(rawPath);
                Log.Debug("[BulkMailExecutor] 첨부 저장 노드가 쓴 그대로인 파일 — 허용 폴더 밖이어도 첨부: {Path}", AiObservation.FileTag(fullPath));
            }
            else
            {
                // A sandbox rejection counts as attempted and dropped, and it will make
                // ExecuteAsync refuse the send.
                attempted++;
                droppedList.Add(("sandbox_rejected", AiObservation.FileTag(rawPath)));
                Log.Warning("[BulkMailExecutor] 첨부 경로 샌드박스 거부 — 첨부에서 제외(발송 거절 예정): {Path}", AiObservation.FileTag(rawPath));
                return;
            }
            // 폴더를 가리키면 첨부 대상이 아니다
            if (Directory.Exists(fullPath))
            {
                // A folder is skipped silently. It is neither attempted nor dropped, so it does
                // not block sending.
                Log.Debug("[BulkMailExecutor] 첨부 후보가 폴더 — 첨부 대상 아님(건너뜀): {Path}", AiObservation.FileTag(fullPath));
                return;
            }
            // The duplicate check comes after normalisation and the folder test, so "a\..\x.pdf"
            // and "x.pdf" collapse to one entry once both resolve to the same full path.
            if (!seen.Add(fullPath))
            {
                Log.Debug("[BulkMailExecutor] 첨부 중복 경로 1회만 담음: {Path}", AiObservation.FileTag(fullPath));
                return;
            }
            // From here on the path counts toward attempted, so the refusal message reports it
            // even if it is later dropped.
            attempted++;
            long size;
            try
            {
                // The size comes from FileInfo before reading, so the policy can reject an
                // oversized file without loading its bytes.
                var file = new FileInfo(fullPath);
                if (!file.Exists)
                {
                    // 읽을 수 없는 첨부는 빠짐으로 적어 호출부가 발송을 거절하게 한다.
                    droppedList.Add(("file_missing", AiObservation.FileTag(fullPath)));
                    Log.Warning("[BulkMailExecutor] 첨부 파일 없음 — 첨부에서 제외(발송 거절 예정): {Path}", AiObservation.FileTag(fullPath));
                    return;
                }
                size = file.Length;
            }
            catch (Exception exception)
            {
                droppedList.Add(("stat_failed:" + exception.GetType().Name, AiObservation.FileTag(fullPath)));
                Log.Warning("[BulkMailExecutor] 첨부 크기 조회 실패 — 첨부에서 제외(발송 거절 예정): {Path} 원인={Kind}", AiObservation.FileTag(fullPath), exception.GetType().Name);
                return;
            }
            // The attachment name is the bare file name of the resolved path; the directory is
            // never exposed to recipients.
            var filename = Path.GetFileName(fullPath);
            // 계정 종류에 맞는 크기·개수 정책 — 넘으면 설정 에러로 발송을 중단한다.
            var (verdict, verdictLimit) = AttachmentSizePolicy.CheckFile(gate, result.Count, filename, size);
            // As in the approved-draft path, the count check uses the files accepted so far. The
            // total check runs only when the per-file check passed.
            if (verdict == AttachmentVerdict.Ok)
            {
                (verdict, verdictLimit) = AttachmentSizePolicy.CheckTotal(gate, runningWire, size);
            }
            if (verdict != AttachmentVerdict.Ok)
            {
                Log.Warning("[BulkMailExecutor] 첨부 정책 거절 — 발송 중단 verdict={Verdict} 상한={Limit} 파일 {Name} ({Size} bytes) 첨부 {Count}개째 게이트 graph={Graph} drive={Drive} onedrive={OneDrive}",
                    verdict, verdictLimit, AiObservation.FileTag(filename), size, result.Count + 1, gate.IsGraphAccount, gate.HasDrive, gate.HasOneDrive);
                // Throwing here stops collection entirely, so files after the offending one are
                // never examined.
                throw WFException.InvalidConfiguration(nodeId, AttachmentRejectReason(verdict, verdictLimit, filename, size));
            }
            byte[] data;
            try
            {
                // Read after the policy check. A file that changes size between stat and read is
                // still charged by its actual byte length below.
                data = File.ReadAllBytes(fullPath);
            }
            catch (Exception exception)
            {
                // 읽기 실패도 빠짐으로 적는다.
                droppedList.Add(("read_failed:" + exception.GetType().Name, AiObservation.FileTag(fullPath)));
                Log.Warning("[BulkMailExecutor] 첨부 읽기 실패 — 첨부에서 제외(발송 거절 예정): {Path} 원인={Kind}", AiObservation.FileTag(fullPath), exception.GetType().Name);
                return;
            }
            result.Add(new MailSendAttachment(data, filename));
            // The running total grows by the gate's wire size for the read bytes, not by the
            // earlier FileInfo size.
            runningWire += gate.WireOf(data.Length);
            Log.Debug("[BulkMailExecutor] 첨부 담음 {Name} {Size}B ← {Path}", AiObservation.FileTag(filename), (long)data.Length, AiObservation.FileTag(fullPath));
        }

        // Source order is single path, then the path list, then saved-file entries. When
        // duplicates occur, the first occurrence supplies the name.
        Add(context.Retrieve("file_result_path") as string);
        if (context.Retrieve("file_result_paths") is IReadOnlyList<string> paths)
        {
            foreach (var path in paths) Add(path);
        }
        // Only the "path" entry of each saved-file dictionary is used. Entries without it are
        // ignored.
        if (context.Retrieve("attachment_saved_files") is IReadOnlyList<Dictionary<string, string>> saved)
        {
            foreach (var entry in saved)
            {
                if (entry.TryGetValue("path", out var p)) Add(p);
            }
        }
        // 상류 저장 노드가 저장하지 못한 첨부도 빠짐으로 센다.
        var failedCount = CountOf(context.Retrieve("attachment_failed_count"));
        if (failedCount > 0)
        {
            // Every failed upstream save counts as attempted, but a single dropped entry stands
            // for all of them. For example, two collected files plus 3 failed saves give attempted
            // 5 and one dropped entry labelled "3개".
            attempted += failedCount;
            droppedList.Add(("upstream_save_failed", $"{failedCount}개"));
            Log.Warning("[BulkMailExecutor] 상류 첨부 저장 노드가 저장하지 못한 첨부 {Count}개(가져오기 · 쓰기 실패) — 첨부에서 빠짐(발송 거절 예정)", failedCount);
        }
        Log.Debug("[BulkMailExecutor] 첨부 수집 {Count}개 와이어 {Bytes}B 빠짐 {Dropped}개 (file_result_path={Single} · file_result_paths={Multi} · attachment_saved_files={Saved})",
            result.Count, runningWire, droppedList.Count,
            context.Retrieve("file_result_path") is string ? "있음" : "없음",
            (context.Retrieve("file_result_paths") as IReadOnlyList<string>)?.Count ?? 0,
            (context.Retrieve("attachment_saved_files") as IReadOnlyList<Dictionary<string, string>>)?.Count ?? 0);
        // requested and dropped are assigned only on normal return. The policy throws above leave
        // them unassigned, which is allowed because the method exits by exception.
        requested = attempted;
        dropped = droppedList;
        return result;
    }

    /// <summary>첨부 정책 위반으로 발송을 거절할 때 세우는 문구.</summary>
    private static string AttachmentRejectReason(AttachmentVerdict verdict, long limit, string name, long fileSize)
        => verdict switch
        {
            AttachmentVerdict.TooMany => WorkflowLocalizer.L("ec.attach.tooMany", limit.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            AttachmentVerdict.BannedType => WorkflowLocalizer.L("ec.attach.bannedType", name),
            AttachmentVerdict.SizeUnknown => WorkflowLocalizer.L("ec.attach.sizeUnknown", name),
            AttachmentVerdict.TooLarge => WorkflowLocalizer.L("wf.compose.error.attachmentTooLarge",
                name, (fileSize / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), AttachmentSizePolicy.LimitMb(limit).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => WorkflowLocalizer.L("ec.attach.totalTooLarge", $"{AttachmentSizePolicy.LimitMb(limit)}MB"),
        };

    /// <summary>상태 속 숫자(<c>int</c> / <c>long</c> / <c>double</c>)를 개수로. 다른 값은 0.</summary>
    private static int CountOf(object? value) => value switch
    {
        int number => number,
        long number => (int)Math.Clamp(number, 0, int.MaxValue),
        double number => number > 0 ? (int)Math.Min(number, int.MaxValue) : 0,
        _ => 0,
    };

    /// <summary>보낼 때 메시지 ID 를 한 번 더 거른다 — In-Reply-To/References 헤더로 쓸 수 없는 값(공백·제어 문자 포함,
    /// <c>@</c> 없음)은 null 로 돌려 답장 스레딩만 빠지게 한다.</summary>
    private static string? SanitizeMessageId(string? raw)
    {
        // The header normaliser's output is validated further below; an empty result means the
        // value is not used.
        var normalized = MailHeaderTool.NormalizeMessageId(raw);
        if (string.IsNullOrEmpty(normalized)) return null;
        // Requires '@' after at least one character. A value starting with '@' (index 0) or
        // lacking it (index -1) is rejected.
        if (normalized.IndexOf('@') <= 0) return null;
        // Any whitespace or control character would break the header line, so such values are
        // dropped rather than trimmed.
        return normalized.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ? null : normalized;
    }

    /// <summary>
    /// Returns null to let the send continue, Stop when a human rejected the draft, or Suspended
    /// when the body was judged not meaningful.
    /// </summary>
    private async Task<NodeExecutionResult?> EvaluateQualityGateAsync(
        WorkflowNode node, WorkflowExecutionContext context, string subject, string body,
        IReadOnlyList<string> recipients, CancellationToken ct)
    {
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);

        // 사람 승인 재진입 — 본문 품질 게이트가 보류한 체크포인트가 재개됐다.
        // 승인이면 보낸다(재판정하지 않음), 거부면 보내지 않고 Stop.
        if (context.Retrieve(QualityGateSuspendedKey) is true
            && string.Equals(context.Retrieve("suspended_node_id") as string, node.Id, StringComparison.Ordinal))
        {
            // On resume only the exact string "approved" counts as approval. Any other or missing
            // value ends the run with Stop.
            if (context.Retrieve("human_approval_result") as string == "approved")
            {
                Log.Information("[BulkMailExecutor] {Node} 품질 게이트 승인됨 — 발송 진행 (run {Run})", nodeLabel, runTag);
                // Approval skips the judge entirely, so a resumed pass cannot be suspended again
                // by this gate.
                return null;
            }
            Log.Information("[BulkMailExecutor] {Node} 품질 게이트 거부됨 — 보내지 않고 끝냄(Stop) (run {Run})", nodeLabel, runTag);
            context.EmitOutcome(node, NodeOutcomeKind.BulkMail,
                new List<NodeOutcomeField> { new NodeOutcomeField("wf.outcome.bulk.lowQualityReason", new NodeOutcomeValue.LocalizedKey("wf.bulkmail.lowQualityBlocked")) });
            return new WFResult.Stop();
        }

        // 상류 조상에 끝난 사람 승인이 있으면 본문 판정·추가 승인을 건너뛴다(이중 승인 방지).
        if (HasUpstreamApprovalAncestor(node, context))
        {
            // Only a completed approval node reachable backwards through connections counts. An
            // approval node on a parallel branch does not.
            Log.Debug("[BulkMailExecutor] {Node} 상류 조상에 끝난 승인 노드 — 품질 게이트 건너뜀(이중 승인 방지) (run {Run})", nodeLabel, runTag);
            return null;
        }

        // The injected judge takes precedence. The AI client is used only when no judge is
        // injected.
        bool meaningful;
        if (_meaningfulnessJudge is not null)
        {
            meaningful = await _meaningfulnessJudge(subject, body, ct).ConfigureAwait(false);
        }
        else if (_ai is null)
        {
            // With neither judge nor AI client, the gate passes instead of blocking the send.
            Log.Debug("[BulkMailExecutor] {Node} AI 미주입 — 품질 판정 건너뜀(통과 · fail-open) (run {Run})", nodeLabel, runTag);
            return null;
        }
        else
        {
            // The judgment uses the trigger email as seen by a compose-mail node, together with
            // this subject and body.
            meaningful = await LLMRequestTool
                .RequestMeaningfulnessJudgmentAsync(
                    new WorkflowActionSender(_ai.SendWorkflowActionRequestOutcomeAsync),
                    subject,
                    body,
                    context.PrivilegedTriggerEmail(WorkflowNodeType.ActionComposeMail),
                    ct)
                .ConfigureAwait(false);
        }
        // A true verdict lets the send continue; only false leads to suspension.
        if (meaningful) return null;

        // 의미 없는 결과 → 보내지 않고 사람 승인으로 보류한다.
        Log.Information("[BulkMailExecutor] {Node} 의미 없는 결과로 판정 — 보내지 않고 승인 대기로 돌림 · 본문 {Len}자 수신자 {Count}명 (run {Run})",
            nodeLabel, body.Length, recipients.Count, runTag);
        // The draft is handed to the checkpoint so that the resumed pass sends the same subject,
        // body and recipients.
        return await SuspendForApprovalAsync(node, context, subject, body, recipients).ConfigureAwait(false);
    }

    /// <summary>끝난 노드(<see cref="WorkflowExecutionContext.CompletedNodeIds"/>) 가운데 이 노드의 상류 조상인
    /// 사람 승인 노드가 있는지. 끝난 노드가 없으면 false.</summary>
    private static bool HasUpstreamApprovalAncestor(WorkflowNode node, WorkflowExecutionContext context)
    {
        // The early return on an empty completed set avoids building the graph when nothing has
        // finished yet.
        var completed = new HashSet<string>(context.CompletedNodeIds, StringComparer.Ordinal);
        if (completed.Count == 0) return false;

        // Reverse adjacency: for each node, the list of nodes with a connection into it.
        var predecessors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var connection in context.Workflow.Connections)
        {
            if (!predecessors.TryGetValue(connection.ToNodeId, out var sources))
            {
                predecessors[connection.ToNodeId] = sources = new List<string>();
            }
            sources.Add(connection.FromNodeId);
        }
        // ToDictionary requires unique node ids in the workflow.
        var typeOf = context.Workflow.Nodes.ToDictionary(n => n.Id, n => n.NodeType, StringComparer.Ordinal);

        // The node itself is pre-marked visited, so a cycle leading back to it ends the walk
        // instead of revisiting.
        var visited = new HashSet<string>(StringComparer.Ordinal) { node.Id };
        // Breadth-first walk backwards, one level per loop, starting from the direct predecessors.
        var frontier = predecessors.TryGetValue(node.Id, out var directSources) ? new List<string>(directSources) : new List<string>();
        while (frontier.Count > 0)
        {
            var next = new List<string>();
            foreach (var id in frontier)
            {
                // Each node is examined once even when several paths reach it.
                if (!visited.Add(id)) continue;
                // Both conditions must hold: the node finished in this run and is a human-approval
                // node. An unfinished approval node is walked through without counting.
                if (completed.Contains(id) && typeOf.TryGetValue(id, out var type) && type == WorkflowNodeType.ActionHumanApproval)
                {
                    return true;
                }
                // Walking continues through every ancestor, so an approval any number of steps
                // upstream is found.
                if (predecessors.TryGetValue(id, out var further)) next.AddRange(further);
            }
            frontier = next;
        }
        return false;
    }

    private static async Task<NodeExecutionResult?> SuspendForApprovalAsync(
        WorkflowNode node,
        WorkflowExecutionContext context,
        string subject,
        string body,
        IReadOnlyList<string> recipients)
    {
        // Writes the draft into the global layer under the composed_* keys, which ExecuteAsync
        // reads first. The resumed pass therefore sees exactly this draft.
        var draftStore = new Dictionary<string, WFVal>(StringComparer.Ordinal)
        {
            ["composed_subject"] = WFVal.String(subject),
            ["composed_body"] = WFVal.String(body),
            ["composed_recipients"] = WFVal.StringArray(recipients),
        };
        // 답장 스레딩 정보(in_reply_to · references)가 있으면 승인 체크포인트로 함께 넘긴다.
        if (context.Retrieve("in_reply_to") is string ir && ir.Length > 0)
        {
            draftStore["in_reply_to"] = WFVal.String(ir);
        }
        if (context.Retrieve("references") is IReadOnlyList<string> refs && refs.Count > 0)
        {
            draftStore["references"] = WFVal.StringArray(refs);
        }
        // Reply threading is added only when present, so a resumed new mail does not gain empty
        // threading keys.
        context.ExtendGlobalLayer(draftStore);
        context.EmitOutcome(node, NodeOutcomeKind.BulkMail,
            new List<NodeOutcomeField> { new NodeOutcomeField("wf.outcome.bulk.lowQualityReason", new NodeOutcomeValue.LocalizedKey("wf.bulkmail.lowQualityReason")) });

        var question = InsightLocalizer.L("wf.bulkmail.lowQualityApprovalQuestion");
        // The suspend plan supplies the checkpoint id and the state values the approval flow
        // expects. Those values are stored before the gate's own flag.
        var suspendPlan = new HumanApprovalManager().PlanSuspend(context.RunId, node.Id, HumanApprovalMode.AiProposal, question);
        foreach (var pair in suspendPlan.StoreValues)
        {
            context.Store(pair.Key, pair.Value);
        }
        // This flag plus suspended_node_id is what EvaluateQualityGateAsync checks on resume to
        // read the decision.
        context.Store(QualityGateSuspendedKey, true);
        // 승인 화면에 제목을 싣는다.
        context.Store("approval_draft_subject", subject);
        // 승인함이 보류 작업을 "보내기 승인"으로 읽도록 제안 종류를 보관한다.
        context.Store("proposal_action_type", "action_compose_mail");
        context.Store("proposal_button_name", InsightLocalizer.L("wf.approval.defaultProposal"));
        // The outcomes so far, including the low-quality reason emitted above, are serialised for
        // the approval view when encoding succeeds.
        var outcomesJson = NodeOutcomeSerialization.EncodeListToJson(context.NodeOutcomes);
        if (outcomesJson is not null) context.Store("approval_node_outcomes", outcomesJson);
        // The pending-approval notice is sent before returning, so it goes out even though the run
        // is only now suspending.
        await HumanApprovalExecutor.NotifyApprovalPendingAsync(context.Workflow.Id, context.RunId, context.Workflow.Name, question).ConfigureAwait(false);
        // The returned checkpoint id is the one the suspend plan created and stored.
        return new WFResult.Suspended(suspendPlan.CheckpointId);
    }

    /// <summary>상류가 추천한 수신자 중 처음 보내는 주소가 있으면 사람 승인으로 보류한다. 걸리지 않으면 null.
    /// 승인하면 승인한 주소는 실행별 기억(<see cref="FirstTimeApprovedKey"/>)에 쌓여 다시 묻지 않는다.</summary>
    private async Task<NodeExecutionResult?> EvaluateFirstTimeRecipientGateAsync(
        WFNode node,
        WFCtx context,
        string subject,
        string body,
        IReadOnlyList<string> recipients,
        bool approvedDraft)
    {
        // Returns null to continue, Stop on rejection, or Suspended when a suggested recipient is
        // not yet known.
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);
        // Previously approved addresses are normalised, so later membership checks compare
        // normalised forms.
        var approvedInRun = new List<string>(StringsOf(context.Retrieve(FirstTimeApprovedKey)).Select(KnownAddresses.Normalize));

        // 사람 승인 재진입 — 이 노드가 처음-주소 관문으로 보류한 체크포인트가 재개됐다.
        if (string.Equals(context.Retrieve(SendGateReasonKey) as string, FirstTimeRecipientReason, StringComparison.Ordinal)
            && string.Equals(context.Retrieve(SendGateNodeKey) as string, node.Id, StringComparison.Ordinal)
            && string.Equals(context.Retrieve("suspended_node_id") as string, node.Id, StringComparison.Ordinal))
        {
            // Pending first-time addresses and the full recipient list both come from the
            // checkpoint state the suspension saved.
            var pendingFirstTime = StringsOf(context.Retrieve(SendGateFirstTimeKey));
            var allRecipients = StringsOf(context.Retrieve(SendGateRecipientsKey));
            // Both approval and rejection write this reset, so the gate keys never remain set
            // after their decision is read.
            var extension = new Dictionary<string, WFVal>(StringComparer.Ordinal)
            {
                // 관문 상태를 비워 다시 걸리지 않게 한다 — 승인한 주소는 실행별 기억으로 옮긴다
                [SendGateReasonKey] = WFVal.String(string.Empty),
                [SendGateNodeKey] = WFVal.String(string.Empty),
            };
            // Only "approved" counts. Any other value, including a missing one, takes the
            // rejection branch.
            if (context.Retrieve("human_approval_result") as string == "approved")
            {
                // Approval adds the whole saved recipient list as well as the first-time subset,
                // after normalising and dropping blanks and duplicates. For example, saved [a, B]
                // with first-time [B] and nothing approved gives [a, b] once normalised.
                foreach (var fresh in allRecipients.Concat(pendingFirstTime).Select(KnownAddresses.Normalize))
                {
                    if (fresh.Length > 0 && !approvedInRun.Contains(fresh, StringComparer.Ordinal))
                    {
                        approvedInRun.Add(fresh);
                    }
                }
                // The approved list is saved in the same write that resets the gate keys.
                // Execution then falls through to the normal check, where these addresses count as
                // known.
                extension[FirstTimeApprovedKey] = WFVal.StringArray(approvedInRun);
                context.ExtendGlobalLayer(extension);
                Log.Information("[WorkflowSend] 처음 보내는 주소 승인됨 → 승인한 주소로 발송 진행 run={Run} node={Node} 처음 주소 {FirstTime}개 [{Rcpts}] · 이 실행의 승인 주소 {Approved}개",
                    runTag, nodeLabel, pendingFirstTime.Count, WorkflowRunTrace.Clip(LogPrivacy.MaskEmails(string.Join(", ", pendingFirstTime))), approvedInRun.Count);
            }
            else
            {
                // Rejection resets the gate keys, emits a blocked outcome and stops without
                // sending.
                context.ExtendGlobalLayer(extension);
                Log.Information("[WorkflowSend] 처음 보내는 주소 거절됨 → 보내지 않고 끝냄(Stop) run={Run} node={Node} 처음 주소 {FirstTime}개 [{Rcpts}] 결정={Decision}",
                    runTag, nodeLabel, pendingFirstTime.Count, WorkflowRunTrace.Clip(LogPrivacy.MaskEmails(string.Join(", ", pendingFirstTime))),
                    context.Retrieve("human_approval_result") as string ?? "(없음)");
                context.EmitOutcome(node, NodeOutcomeKind.BulkMail,
                    new List<NodeOutcomeField> { new NodeOutcomeField("wf.outcome.bulk.firstTimeReason", new NodeOutcomeValue.LocalizedKey("wf.bulkmail.firstTimeRecipientBlocked")) });
                return new WFResult.Stop();
            }
        }

        // Only recipients marked with the Suggested source code reach the first-time check. Any
        // other or missing source passes immediately.
        var source = context.Retrieve("composed_recipients_source") as string;
        // 관문 대상은 상류가 추천한(Suggested) 받는 사람뿐이다
        if (!string.Equals(source, ComposeRecipientSourceCodes.Code(ComposeRecipientSource.Suggested), StringComparison.Ordinal))
        {
            return null;
        }
        // 사용자가 승인한 초안으로 보낸다 — 이 관문을 건너뛴다.
        if (approvedDraft)
        {
            Log.Debug("[WorkflowSend] 상류 추천 받는 사람이지만 사용자가 승인한 초안의 받는 사람으로 보낸다 — 처음 주소 관문 건너뜀 run={Run} node={Node}", runTag, nodeLabel);
            return null;
        }
        // 작성 뒤 사람 승인을 이 실행에서 승인했으면 그 승인으로 보낸다(이중 승인 방지).
        if (ApprovedBetween(context, context.Retrieve("composed_recipients_node") as string, node))
        {
            Log.Debug("[WorkflowSend] 상류 추천 받는 사람이지만 작성 뒤 사람 승인을 이 실행에서 승인했다 — 처음 주소 관문 건너뜀(이중 승인 방지) run={Run} node={Node}", runTag, nodeLabel);
            return null;
        }

        // historyKnown is false when there is no history or its IsAvailable is false. It is passed
        // along so the known-address set can tell missing history from an empty one.
        var history = _sentHistory?.Invoke();
        var historyKnown = history?.IsAvailable ?? false;
        // 아는 주소 = 설정 기준 + 트리거 메일의 주소 + 보낸 기록 + 이 실행에서 승인한 주소 + 자기 메일함.
        var trigger = context.TriggerEmail;
        var configBaseline = StringsOf(context.Retrieve("composed_recipients_config_known"));
        // The trigger email's sender, its To recipients and its account address are treated as
        // known, alongside the config baseline, sent-history lookup, run approvals and own
        // mailboxes.
        var known = KnownAddresses.From(
            configBaseline,
            new[] { trigger.Email, trigger.ToRecipients, trigger.AccountEmail },
            null,
            history is null ? null : new Func<string, bool>(history.HasSentTo),
            historyKnown,
            approvedInRun,
            history?.OwnMailboxes);
        // Only addresses FirstTimeOnly reports as not known trigger a suspension. An empty result
        // sends without asking.
        var firstTime = FirstTimeRecipientTool.FirstTimeOnly(recipients, known);
        if (firstTime.Count == 0)
        {
            Log.Debug("[WorkflowSend] 상류 추천 받는 사람이 모두 아는 주소 — 그대로 발송 run={Run} node={Node} 수신자 {Count}명 기록={History}",
                runTag, nodeLabel, recipients.Count, historyKnown ? "읽음" : "모름");
            return null; // 아는 주소만 — 승인 요청 없이 보낸다
        }
        Log.Information("[WorkflowSend] 처음 보내는 주소 → 승인 대기 run={Run} node={Node} 처음 주소 {FirstTime}개/수신자 {Count}명 [{Rcpts}] 출처={Source} 기록={History}",
            runTag, nodeLabel, firstTime.Count, recipients.Count,
            WorkflowRunTrace.Clip(LogPrivacy.MaskEmails(string.Join(", ", firstTime))), source, historyKnown ? "읽음" : "모름");
        return await SuspendForFirstTimeApprovalAsync(node, context, subject, body, recipients, firstTime).ConfigureAwait(false);
    }

    /// <summary>AI 가 고른 첨부 중 이 실행에서 아직 승인하지 않은 파일이 있으면 사람 승인으로 보류한다 —
    /// 승인한 파일은 실행 기억(<see cref="AiAttachmentsApprovedKey"/>)에 쌓아 둔다.</summary>
    private static async Task<NodeExecutionResult?> EvaluateAiAttachmentGateAsync(
        WFNode node,
        WFCtx context,
        string subject,
        string body,
        IReadOnlyList<string> recipients,
        bool approvedDraft)
    {
        // Returns null to continue, Stop on rejection, or Suspended when an AI-selected file has
        // not yet been approved in this run.
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);
        // Approved paths are compared as exact ordinal strings, so a path written differently
        // counts as new.
        var approved = new List<string>(StringsOf(context.Retrieve(AiAttachmentsApprovedKey)));
        // Selected paths come from file_ai_selected_paths, with blank entries removed.
        var selectedPaths = StringsOf(context.Retrieve("file_ai_selected_paths"));

        // 사람 승인 재진입 — 이 노드가 첨부 관문으로 보류한 체크포인트가 재개됐다.
        if (string.Equals(context.Retrieve(SendGateReasonKey) as string, AiAttachmentReason, StringComparison.Ordinal)
            && string.Equals(context.Retrieve(SendGateNodeKey) as string, node.Id, StringComparison.Ordinal)
            && string.Equals(context.Retrieve("suspended_node_id") as string, node.Id, StringComparison.Ordinal))
        {
            var extension = new Dictionary<string, WFVal>(StringComparer.Ordinal)
            {
                [SendGateReasonKey] = WFVal.String(string.Empty),
                [SendGateNodeKey] = WFVal.String(string.Empty),
            };
            // On approval every currently selected path joins the approved list, which then makes
            // the selection below empty.
            if (context.Retrieve("human_approval_result") as string == "approved")
            {
                foreach (var path in selectedPaths)
                {
                    if (!approved.Contains(path, StringComparer.Ordinal)) approved.Add(path);
                }
                extension[AiAttachmentsApprovedKey] = WFVal.StringArray(approved);
                context.ExtendGlobalLayer(extension);
                Log.Information("[WorkflowSend] AI 가 고른 첨부 승인됨 → 발송 진행 run={Run} node={Node} 파일 {Count}개", runTag, nodeLabel, selectedPaths.Count);
            }
            else
            {
                context.ExtendGlobalLayer(extension);
                Log.Information("[WorkflowSend] AI 가 고른 첨부 거절됨 → 보내지 않고 끝냄(Stop) run={Run} node={Node} 파일 {Count}개 결정={Decision}",
                    runTag, nodeLabel, selectedPaths.Count, context.Retrieve("human_approval_result") as string ?? "(없음)");
                context.EmitOutcome(node, NodeOutcomeKind.BulkMail,
                    new List<NodeOutcomeField> { new NodeOutcomeField("wf.outcome.bulk.firstTimeReason", new NodeOutcomeValue.LocalizedKey("wf.bulkmail.aiAttachmentBlocked")) });
                return new WFResult.Stop();
            }
        }

        // Only paths not yet approved are considered. For example, selected [x, y] with approved
        // [x] leaves [y].
        var selected = selectedPaths.Where(path => !approved.Contains(path, StringComparer.Ordinal)).ToList();
        // This check comes before the approved-draft and in-between-approval checks, so those
        // skips only matter when something is unapproved.
        if (selected.Count == 0) return null;

        // 승인한 초안의 첨부만 보낸다
        if (approvedDraft)
        {
            Log.Debug("[WorkflowSend] 승인한 초안의 첨부만 보낸다 — AI 첨부 관문 건너뜀 run={Run} node={Node}", runTag, nodeLabel);
            return null;
        }

        // 파일 선택 뒤 사람 승인을 이 실행에서 승인했으면 그 승인으로 보낸다(이중 승인 방지).
        if (ApprovedBetween(context, context.Retrieve("file_ai_selected_node") as string, node))
        {
            Log.Debug("[WorkflowSend] 파일 선택 뒤 사람 승인을 이 실행에서 승인했다 — AI 첨부 관문 건너뜀(이중 승인 방지) run={Run} node={Node}", runTag, nodeLabel);
            return null;
        }

        Log.Information("[WorkflowSend] AI 가 고른 첨부 → 승인 대기 run={Run} node={Node} 파일 {Count}개 [{Files}]",
            runTag, nodeLabel, selected.Count, string.Join(" ; ", selected.Take(10).Select(AiObservation.FileTag)));
        // The approval question and outcome list show bare file names, while the full paths travel
        // in the carried state.
        var fileNames = selected.Select(path => Path.GetFileName(path)).ToList();
        // 재개 뒤에도 같은 파일이 보내지도록 파일 변수를 승인 체크포인트로 넘긴다.
        var carried = new Dictionary<string, WFVal>(StringComparer.Ordinal)
        {
            ["file_ai_selected_paths"] = WFVal.StringArray(selectedPaths),
            ["file_result_paths"] = WFVal.StringArray(context.Retrieve("file_result_paths") as IReadOnlyList<string> ?? selectedPaths),
        };
        // The single result path is carried only when non-empty. When file_result_paths is absent,
        // the selected paths stand in for it, so the resumed collection still finds the files.
        if (context.Retrieve("file_result_path") is string singlePath && singlePath.Length > 0)
        {
            carried["file_result_path"] = WFVal.String(singlePath);
        }
        if (context.Retrieve("file_ai_selected_node") is string producer)
        {
            carried["file_ai_selected_node"] = WFVal.String(producer);
        }
        // File state is extended before suspending, so it is part of what the checkpoint
        // preserves.
        context.ExtendGlobalLayer(carried);
        // Reuses the first-time suspension routine with file names in place of addresses and the
        // attachment reason code. The shared gate keys let the reentry check tell the two gates
        // apart.
        return await SuspendForFirstTimeApprovalAsync(
            node,
            context,
            subject,
            body,
            recipients,
            fileNames,
            reasonCode: AiAttachmentReason,
            outcomeReasonKey: "wf.bulkmail.aiAttachmentReason",
            outcomeListKey: "wf.outcome.bulk.aiAttachments").ConfigureAwait(false);
    }

    /// <summary>이 실행에서 승인한 사람 승인 노드(보내기 노드 자신이 아닌)가 작성 노드와 보내기 노드 사이의
    /// 커넥션 경로 위에 있는지.</summary>
    private static bool ApprovedBetween(WFCtx context, string? composeNodeId, WFNode sendNode)
    {
        // Without a compose node id there is nothing to measure a path from.
        if (string.IsNullOrEmpty(composeNodeId)) return false;
        // The approval result and suspended_node_id describe the most recent approval in this run.
        // An earlier approval that was later replaced is not seen.
        if (context.Retrieve("human_approval_result") as string != "approved") return false;
        var approvalId = context.Retrieve("suspended_node_id") as string;
        // When the last suspension belonged to the send node itself, that was this node's own gate
        // rather than an approval node.
        if (string.IsNullOrEmpty(approvalId) || string.Equals(approvalId, sendNode.Id, StringComparison.Ordinal)) return false;
        var approvalNode = context.Workflow.Nodes.FirstOrDefault(n => string.Equals(n.Id, approvalId, StringComparison.Ordinal));
        // The suspended node must exist in the workflow and be a human-approval node.
        if (approvalNode is null || approvalNode.NodeType != WFType.ActionHumanApproval) return false;
        // 승인 노드는 이번 실행에서 돌았어야 하고, 작성 → 승인 → 보내기 방향 경로가 있어야 한다
        return context.CompletedNodeIds.Contains(approvalId!, StringComparer.Ordinal)
            && Reaches(context.Workflow, composeNodeId!, approvalId!)
            && Reaches(context.Workflow, approvalId!, sendNode.Id);
    }

    /// <summary>커넥션 방향 경로 from → to 가 있는가. 커넥션이 없는 구성에서는 전부 false 다.</summary>
    private static bool Reaches(WFDef workflow, string fromId, string toId)
    {
        // Builds forward adjacency on every call. With no connections, every lookup below misses
        // and the result is false.
        var adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var connection in workflow.Connections)
        {
            if (!adjacency.TryGetValue(connection.FromNodeId, out var targets))
            {
                adjacency[connection.FromNodeId] = targets = new List<string>();
            }
            targets.Add(connection.ToNodeId);
        }
        // The start is marked seen but only matched against toId when reached through an edge.
        // from == to is true only if a cycle returns to it.
        var seen = new HashSet<string>(StringComparer.Ordinal) { fromId };
        var queue = new Queue<string>();
        queue.Enqueue(fromId);
        while (queue.Count > 0)
        {
            // Nodes without outgoing connections are dead ends and are skipped.
            if (!adjacency.TryGetValue(queue.Dequeue(), out var next)) continue;
            foreach (var candidate in next)
            {
                // Returns as soon as any edge points to the target, without finishing the
                // breadth-first walk.
                if (string.Equals(candidate, toId, StringComparison.Ordinal)) return true;
                if (seen.Add(candidate)) queue.Enqueue(candidate);
            }
        }
        return false;
    }

    /// <summary>보내기 관문(처음 보내는 주소 또는 AI 가 고른 첨부 — <paramref name="reasonCode"/>)이 걸렸을 때
    /// 초안과 관문 상태를 승인 체크포인트로 저장하고 보류한다.</summary>
    private static async Task<NodeExecutionResult?> SuspendForFirstTimeApprovalAsync(
        WFNode node,
        WFCtx context,
        string subject,
        string body,
        IReadOnlyList<string> recipients,
        IReadOnlyList<string> firstTime,
        string reasonCode = FirstTimeRecipientReason,
        string outcomeReasonKey = "wf.bulkmail.firstTimeRecipientReason",
        string outcomeListKey = "wf.outcome.bulk.firstTimeRecipients")
    {
        // The known set passed to Classify contains nothing except the history-known flag. Every
        // recipient is classified, and the addresses of the resulting verdicts become the
        // recipient list saved for the approval.
        var firstTimeVerdicts = FirstTimeRecipientTool.Classify(recipients, KnownAddresses.From(null, null, null, null, true, null, null)).ToList();
        // This list is stored under SendGateRecipientsKey. On approval it is added in full to the
        // run's approved addresses.
        var questionRecipients = firstTimeVerdicts.Select(v => v.Address).ToList();
        // Draft and gate identity go into the global layer together, so a resumed pass sees the
        // same draft along with the reason and node that mark its checkpoint.
        var draftStore = new Dictionary<string, WFVal>(StringComparer.Ordinal)
        {
            ["composed_subject"] = WFVal.String(subject),
            ["composed_body"] = WFVal.String(body),
            ["composed_recipients"] = WFVal.StringArray(recipients),
            [SendGateReasonKey] = WFVal.String(reasonCode),
            [SendGateNodeKey] = WFVal.String(node.Id),
            [SendGateFirstTimeKey] = WFVal.StringArray(firstTime),
            [SendGateRecipientsKey] = WFVal.StringArray(questionRecipients),
        };
        // 받는 사람의 출처를 이월한다
        if (context.Retrieve("composed_recipients_source") is string composedSource)
        {
            draftStore["composed_recipients_source"] = WFVal.String(composedSource);
        }
        if (context.Retrieve("composed_recipients_node") is string composedRecipientsNode)
        {
            draftStore["composed_recipients_node"] = WFVal.String(composedRecipientsNode);
        }
        // 설정으로 잡힌 주소 기준도 이월한다
        if (context.Retrieve("composed_recipients_config_known") is IReadOnlyList<string> configKnown)
        {
            draftStore["composed_recipients_config_known"] = WFVal.StringArray(configKnown);
        }
        if (context.Retrieve("in_reply_to") is string replyId && replyId.Length > 0)
        {
            draftStore["in_reply_to"] = WFVal.String(replyId);
        }
        if (context.Retrieve("references") is IReadOnlyList<string> replyRefs && replyRefs.Count > 0)
        {
            draftStore["references"] = WFVal.StringArray(replyRefs);
        }
        // The source, config baseline and threading keys are included only when present, so the
        // resumed first-time check sees the same inputs as this pass.
        context.ExtendGlobalLayer(draftStore);
        context.EmitOutcome(node, NodeOutcomeKind.BulkMail,
            new List<NodeOutcomeField>
            {
                new NodeOutcomeField("wf.outcome.bulk.firstTimeReason", new NodeOutcomeValue.LocalizedKey(outcomeReasonKey)),
                new NodeOutcomeField(outcomeListKey, new NodeOutcomeValue.StringList(firstTime)),
            });

        // The question text depends on the reason code and the number of listed items. A null
        // notice becomes an empty question.
        var question = WorkflowApprovalManager.SendGateNotice(reasonCode, firstTime.Count) ?? string.Empty;
        // PlanSuspend builds the checkpoint for this run and node, and its state values are stored
        // before the empty draft keys below.
        var suspendPlan = new HumanApprovalManager().PlanSuspend(context.RunId, node.Id, HumanApprovalMode.AiProposal, question);
        foreach (var pair in suspendPlan.StoreValues)
        {
            context.Store(pair.Key, pair.Value);
        }
        // 일반 승인 노드 저장과 같은 모양의 초안 상태
        context.Store("draft_id", string.Empty);
        // Empty strings fill the draft-related keys that this suspension has no value for.
        context.Store("approval_draft_account", string.Empty);
        context.Store("approval_draft_row", string.Empty);
        context.Store("proposal_button_color", string.Empty);
        // 승인 화면에 제목을 싣는다.
        context.Store("approval_draft_subject", subject);
        // 승인함이 보류 작업을 "보내기 승인"으로 읽도록 제안 종류를 보관한다.
        context.Store("proposal_action_type", "action_compose_mail");
        context.Store("proposal_button_name", InsightLocalizer.L("wf.approval.defaultProposal"));
        var outcomesJson2 = NodeOutcomeSerialization.EncodeListToJson(context.NodeOutcomes);
        if (outcomesJson2 is not null) context.Store("approval_node_outcomes", outcomesJson2);
        // The notice is sent before the Suspended result is returned, just as in the quality-gate
        // suspension.
        await HumanApprovalExecutor.NotifyApprovalPendingAsync(context.Workflow.Id, context.RunId, context.Workflow.Name, question).ConfigureAwait(false);
        // The caller returns this result directly, so the send node's pass ends here until the
        // checkpoint resumes.
        return new WFResult.Suspended(suspendPlan.CheckpointId);
    }

    private static Regex PlaceholderTokenRegex =>
        WorkflowExecutionContext.LeftoverPlaceholderRegex;

    /// <summary>결정적 구조 검사 — 걸리면 문구 키, 아니면 null(통과).</summary>
    private static string? EvaluateBodyQualityGate(string body)
    {
        // The HTML is stripped with spaces between elements. Only a result of length zero counts
        // as empty and returns the empty-body key; any remaining text passes.
        if (HTMLTool.Strip(body ?? string.Empty, HtmlStripOptions.SpaceSeparated).Length == 0) return "wf.bulkmail.emptyBody";
        return null;
    }
}
