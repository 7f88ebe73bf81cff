/*
 * Gives the compose-mail node one place to reach its steps, each handed to a static tool: intent
 * detection, recipient choice, prompt building, AI body and subject, quoting, threading
 * references, dedupe key and draft payload. Body composition takes the intent from DetectIntent
 * and adds a reply or forward quote after the AI text. Apart from these calls, the manager's only
 * state is the list of handles from AcquireAsync, guarded by one lock. CancelAsync, DisposeAsync
 * and Dispose all go through CancelCore, which marks every tracked handle released and forgets it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일작성 NodeTool 매니저 — 의도·수신자·본문·제목·dedupe·draft payload 도구의 원본(SSoT).
/// </summary>
public sealed class ComposeMailManager : INodeToolManager,
    INodeToolOutputKeys<ComposeMailManager>, IDisposable
{
    /// <summary>
    /// Stream output is capped at 8192 items, so the stream never waits without bound.
    /// </summary>
    public BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(8192);

    public ValueTask<IToolHandle> AcquireAsync(string toolName)
    {
        // Each call makes a new handle, even for a tool name already acquired, and every one is
        // tracked until the next cancel.
        var handle = new ComposeMailToolHandle(toolName);
        lock (_lock)
        {
            _liveHandles.Add(handle);
        }
        return ValueTask.FromResult<IToolHandle>(handle);
    }

    public ValueTask CancelAsync()
    {
        CancelCore();
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => CancelAsync();

    /// <summary>
    /// Dispose and DisposeAsync both cancel, so calling them twice is harmless: the second call
    /// finds an empty list.
    /// </summary>
    public void Dispose() => CancelCore();

    private void CancelCore()
    {
        // Handles are copied and the list cleared under the lock, then released outside it, so
        // Release never runs while the lock is held.
        ComposeMailToolHandle[] handlesToCancel;
        lock (_lock)
        {
            handlesToCancel = _liveHandles.ToArray();
            _liveHandles.Clear();
        }

        foreach (var handle in handlesToCancel)
        {
            // Release only sets the handle's IsReleased flag. Handles acquired after this cancel
            // are tracked again.
            handle.Release();
        }
    }

    // ── 의도 감지 (ReplyForwardTool 위임) ────────────────────────

    public ReplyForwardIntent DetectIntent(string? prompt)
        => ReplyForwardTool.DetectIntent(prompt);

    // ── 수신자 결정 (ComposeRecipientTool 위임) ──────────────────

    public IReadOnlyList<string> ResolveRecipients(
        ReplyForwardIntent intent,
        IReadOnlyList<string> configRecipients,
        string? originalSenderEmail,
        IReadOnlyList<string> suggested,
        string fallbackSenderEmail)
        => ComposeRecipientTool.Resolve(intent, configRecipients, originalSenderEmail, suggested, fallbackSenderEmail);

    // ── AI 본문 생성 ──────────────────────────────────────────

    public string BuildAiPrompt(
        string? prompt,
        string? availabilityText,
        IReadOnlyList<string> recipients,
        string? originalSenderEmail)
        => AppendRecipientGuide(InjectAvailability(prompt, availabilityText), recipients, originalSenderEmail);

    /// <summary>
    /// BuildAiPrompt calls this first and then adds the recipient guide, so the guide comes after
    /// the availability text.
    /// </summary>
    public string InjectAvailability(string? prompt, string? availabilityText)
        => ComposePromptTool.InjectAvailability(prompt, availabilityText);

    public string AppendRecipientGuide(
        string prompt,
        IReadOnlyList<string>? recipients,
        string? originalSenderEmail)
        => ComposePromptTool.AppendRecipientGuide(prompt, recipients, originalSenderEmail);

    /// <summary>
    /// AI 본문 생성 후 의도별 인용 블록 부착.
    /// 실패 시 초안 본문을 빈 문자열로 돌리고 failureReason 을 채워 돌려준다.
    /// 제목 생성은 호출하지 않는다.
    /// </summary>
    public async Task<(string body, string? failureReason)> ComposeBodyAsync(
        string? prompt,
        EmailEntitySnapshot emailContext,
        ReplyForwardIntent intent,
        IWorkflowAiClient ai,
        CancellationToken ct = default)
    {
        (string baseBody, string? failureReason) = await ComposeAITool.ComposeBodyDetailedAsync(
            prompt, emailContext, intent, ai, ct).ConfigureAwait(false);
        // A failed AI call returns an empty body and the failure reason, with no quote block
        // added.
        if (failureReason != null)
        {
            return (string.Empty, failureReason);
        }

        // With Reply or Forward, the matching HTML quote of the original email goes after the AI
        // text. Any other intent keeps the AI body as it is.
        string composedBody = intent switch
        {
            ReplyForwardIntent.Reply   => baseBody + MailQuoteTool.BuildReplyQuoteHtml(emailContext),
            ReplyForwardIntent.Forward => baseBody + MailQuoteTool.BuildForwardQuoteHtml(emailContext),
            _                           => baseBody
        };
        return (composedBody, null);
    }

    public Task<string> GenerateSubjectAsync(
        string titleContext,
        string body,
        IWorkflowAiClient ai,
        CancellationToken ct = default)
        => ComposeAITool.GenerateSubjectAsync(titleContext, body, ai, ct);

    /// <summary>
    /// Applies the prefix for the given intent through ReplyForwardTool, after the subject has been
    /// generated.
    /// </summary>
    public string ApplyIntentPrefix(string subject, ReplyForwardIntent intent)
        => ReplyForwardTool.ApplyIntentPrefix(subject, intent);

    // ── 스레딩 (ComposeMailExecutor.BuildReferencesChain 위임) ────

    public IReadOnlyList<string> ReferencesChain(EmailEntitySnapshot? snapshot)
        => ComposeMailExecutor.BuildReferencesChain(snapshot);

    // ── dedupe key ────────

    public string DedupeKey(string workflowId, string emailId, string subject)
        => "wf-" + DedupeTool.Key(new[] { workflowId, emailId, subject });

    // ── Draft payload 생성 (BuildDraftPayloadTool 위임) ──────────

    public WorkflowDraftPayload BuildDraftPayload(
        string rawSubject,
        string body,
        IReadOnlyList<string> recipients,
        IReadOnlyList<string>? attachmentPaths = null,
        long? threadId = null,
        string? inReplyToRfc = null,
        string? referenceToken = null)
        => BuildDraftPayloadTool.Build(rawSubject, body, recipients, attachmentPaths, threadId, inReplyToRfc, referenceToken);

    /// <summary>
    /// Guards _liveHandles, which AcquireAsync and CancelCore may touch from different threads.
    /// </summary>
    private readonly object _lock = new object();
    private readonly List<ComposeMailToolHandle> _liveHandles = new List<ComposeMailToolHandle>();

    /// <summary>Q5 (C3): ComposeMailManager 가 쓰는 파라미터 키. ComposeMailExecutor 의 키 상수를
    /// 미러링한다.</summary>
    public static IReadOnlySet<string> PublicOutputKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "auto_sent", "auto_sent_to", "compose_intent", "composed_body", "composed_from",
        "composed_recipients", "composed_subject", "draft_body", "draft_recipients",
        "draft_subject", "in_reply_to", "multiturn_session_key", "references",
    };
}
