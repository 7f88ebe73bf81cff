/*
 * Saves workflow-generated mail as server drafts for human review, and removes those drafts later.
 * Both upsert methods resolve the account's IMAP endpoint first. They then build a MimeMessage
 * with a From mailbox, filtered recipients, subject and body, and hand it to DraftComposer. The
 * payload form also attaches files and passes a thread id. BuildReviewDraft is static, so it
 * assembles the message without any server. Removal checks the draft id and its saved timestamp,
 * then asks DraftComposer to finalize the draft. Its boolean result tells whether the stored
 * coordinate may be let go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 사람 검토용 초안으로 <see cref="DraftComposer.SaveDraftAsync(string, string, int, MimeMessage, CancellationToken, string?, long?)"/> 를
/// 여는 어댑터 — 수신자/제목/본문을 MimeMessage 로 조립한다. 실제 메일 본문 조립은 Generation/Decision 에서
/// 하고 여기에는 "초안 저장" 단일 책임만 둔다(사용자 규칙: 실제 보내기 전 직접 사람이 검토).
/// </summary>
public sealed class WorkflowDraftStoreAdapter : IWorkflowDraftStore
{
    private readonly DraftComposer _composer;
    private readonly IWorkflowMailEndpointResolver _endpoints;

    public WorkflowDraftStoreAdapter(DraftComposer composer, IWorkflowMailEndpointResolver endpoints)
    {
        _composer = composer;
        _endpoints = endpoints;
    }

    public async Task<string> UpsertDraftAsync(
        string accountEmail, IReadOnlyList<string> recipients,
        string subject, string htmlBody, CancellationToken ct = default)
    {
        // Without an IMAP endpoint the draft cannot be stored, so this throws an
        // invalid-configuration error tagged human_approval instead of returning.
        var ep = _endpoints.ImapEndpoint(accountEmail)
            ?? throw WorkflowExecutionException.InvalidConfiguration(
                "human_approval", "IMAP 엔드포인트 미해석: " + accountEmail);

        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(_endpoints.DisplayName(accountEmail) ?? accountEmail, accountEmail));
        // Blank recipients are skipped; a malformed address makes MailboxAddress.Parse throw, and
        // that exception is not caught here.
        foreach (var r in recipients.Where(r => !string.IsNullOrWhiteSpace(r)))
            msg.To.Add(MailboxAddress.Parse(r));
        msg.Subject = subject;
        msg.Body = new BodyBuilder { HtmlBody = htmlBody }.ToMessageBody();

        // Returns the id string DraftComposer gives back for the saved draft.
        return await _composer.SaveDraftAsync(accountEmail, ep.Host, ep.Port, msg, ct);
    }

    /// <summary>검토 초안(본문·첨부)을 조립해 스레드 정보와 함께 서버 초안으로 저장한다.</summary>
    public async Task<string> UpsertDraftAsync(
        string accountEmail, WorkflowDraftPayload payload, CancellationToken ct = default)
    {
        var ep = _endpoints.ImapEndpoint(accountEmail)
            ?? throw WorkflowExecutionException.InvalidConfiguration(
                "human_approval", "IMAP 엔드포인트 미해석: " + accountEmail);

        // The failed-attachment count is dropped here, so a draft may be saved with fewer
        // attachments than the payload listed.
        var msg = BuildReviewDraft(accountEmail, _endpoints.DisplayName(accountEmail), payload).Message;
        return await _composer.SaveDraftAsync(
            accountEmail, ep.Host, ep.Port, msg, ct, null, payload.ThreadId);
    }

    public string? LocalRowIdFor(string serverDraftId) => _composer.LocalRowIdFor(serverDraftId);

    /// <summary>
    /// 검토 초안 MIME 조립 — 첨부 파일을 읽어 HTML·첨부 포함 MimeMessage 생성.
    /// 첨부마다 try/catch 로 건당 실패 격리(없는 파일이 통째로 워크플로우를 깨뜨리지 않도록).
    /// </summary>
    /// <returns>(메시지, 건당 실패 수).</returns>
    internal static (MimeMessage Message, int FailedAttachmentCount) BuildReviewDraft(
        string accountEmail, string? displayName, WorkflowDraftPayload payload)
    {
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(displayName ?? accountEmail, accountEmail));
        foreach (var r in payload.To.Where(r => !string.IsNullOrWhiteSpace(r)))
            msg.To.Add(MailboxAddress.Parse(r));
        msg.Subject = payload.SubjectTyped;

        var body = new BodyBuilder
        {
            HtmlBody = payload.Html,
            TextBody = string.IsNullOrEmpty(payload.Plain) ? null : payload.Plain
        };

        int failedAttachmentCount = 0;
        foreach (var path in payload.Attachments)
        {
            // Only I/O, access and argument errors are absorbed per file; any other exception
            // still aborts the whole build.
            try { body.Attachments.Add(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                failedAttachmentCount++;
                Log.Warning("[WorkflowDraft] 검토 초안 첨부 1건 건너뜀 — 읽기 실패 error={Error}",
                    ex.GetType().Name);
            }
        }
        msg.Body = body.ToMessageBody();
        return (msg, failedAttachmentCount);
    }

    /// <summary>
    /// Fourteen days; compared against the timestamp the caller passes to RemoveServerDraftAsync.
    /// </summary>
    public static readonly TimeSpan ServerDraftCoordinateTtl = TimeSpan.FromDays(14);

    /// <inheritdoc />
    public async Task<bool> RemoveServerDraftAsync(
        string accountEmail, string serverDraftId, bool isPostSendCleanup = true,
        DateTime? coordinateSavedAtUtc = null, CancellationToken ct = default)
    {
        // A blank id means there is nothing to delete, and the method reports success.
        if (string.IsNullOrWhiteSpace(serverDraftId)) return true;

        // 좌표 영속 TTL: 저장 시점이 TTL 을 넘은 UID 좌표는 UIDVALIDITY 롤오버로
        // 다른 메시지를 가리킬 수 있으므로 서버 삭제를 건너뛴다.
        if (DraftComposer.ClassifyDraftId(serverDraftId, out _) == DraftIdKind.ImapUid
            && coordinateSavedAtUtc.HasValue)
        {
            DateTime savedAt = coordinateSavedAtUtc.Value;
            // Example: a coordinate saved 15 days ago exceeds the 14-day limit and returns true
            // without touching the server; a missing timestamp or a non-UID id skips this check
            // entirely.
            if (DateTime.UtcNow - savedAt > ServerDraftCoordinateTtl)
            {
                Log.Warning("[#2178] 서버 초안 좌표가 TTL({Days}일) 초과 — UIDVALIDITY 롤오버 시 오삭제 위험이라 서버 삭제를 건너뛴다({Account}) uid={Uid} savedAt={SavedAt:o}",
                    ServerDraftCoordinateTtl.TotalDays, accountEmail, serverDraftId, savedAt);
                return true;
            }
        }

        var ep = _endpoints.ImapEndpoint(accountEmail);
        if (ep is not var (host, port))
        {
            Log.Warning("[DraftStoreAdapter] 서버 초안 정리 — 엔드포인트 미해석({Account}) → 좌표 보존", accountEmail);
            // Unlike the upsert methods, a missing endpoint here returns false rather than
            // throwing.
            return false;
        }
        try
        {
            await _composer.FinalizeAfterSendAsync(
                accountEmail, host, port, serverDraftId, isPostSendCleanup, ct);
            // True only after FinalizeAfterSendAsync completes; isPostSendCleanup is forwarded
            // unchanged.
            return true;
        }
        catch (OperationCanceledException)
        {
            Log.Warning("[DraftStoreAdapter] 서버 초안 정리 취소/시간초과({Account}) → 좌표 보존", accountEmail);
            return false; // 취소도 실패와 똑같이 — 보존 판정
        }
        catch (Exception ex)
        {
            Log.Warning("[DraftStoreAdapter] 서버 초안 정리 실패({Account}) → 좌표 보존: {Err}", accountEmail, ex.Message);
            // Any other failure is logged with its message and likewise returns false.
            return false;
        }
    }
}
