/*
 * Forwards stored emails from the user's own account to chosen recipients, carrying the original
 * attachments along. ShareDetailedAsync checks the account and recipient addresses, then SendAsync
 * loads each email and builds a forward with ComposeForwardAsync. Attachment bytes come from
 * stored data, then a cached file, then a lazy fetch closure. Only after every email has been
 * composed does the batch check for missing attachments and hidden-information markers, so a
 * rejection sends nothing. Messages then go out one by one. ShareTally counts completed sends, so
 * a failure part-way still reports how many went out. Rejections travel as ShareException carrying
 * a ShareError, which ShareDetailedAsync turns into a ShareSendResult.
 */
using System.Globalization;
using Serilog;
using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.WorkflowEngine.Core;
using Microsoft.EntityFrameworkCore;
using System.Net;
using Lanrera.Windows.Manager.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 선택 메일 공유(forward) — 원본 첨부를 포함해 지정 수신자에게 본인 계정으로 전달한다.
///
/// 첨부 bytes 는 저장된 Data → 캐시(LocalPath) → 지연 fetch(AttachmentManager) 순으로 확보하고,
/// 그래도 못 얻으면 첨부가 하나라도 빠진 전달을 거절한다 — 공유의 목적 자체가 첨부를 포함하는 것이기 때문이다.
/// </summary>
public sealed class ShareManager
{
    /// <summary>
    /// Settle returns this message when zero messages were sent, which includes the case where none
    /// of the requested ids was found in the store.
    /// </summary>
    internal const string NoMailFound = "mail not found";

    // 전송 후 서버 회신을 확인하지 못했을 때의 안내 — 이미 전달됐을 수 있으므로 재시도하지 않게 한다.
    internal const string SendUnverifiedMessage =
        "Could not confirm the forward was sent (no server reply after the message was transmitted). " +
        "It may already have been delivered — do not retry; check the Sent folder first.";

    // 첨부를 잠시 가져오지 못했을 때(재시도가 소용있는 경우)의 안내.
    internal const string AttachmentsUnavailableMessage =
        "Some attachments of the original email could not be retrieved, so nothing was forwarded. Try again in a moment.";

    // 첨부를 가져올 길 자체가 없을 때의 안내 — 재시도 대신 원본 메일의 Forward 버튼을 쓰게 한다.
    internal const string AttachmentsUnreachableMessage =
        "Some attachments of the original email were never downloaded and the app has no way to fetch them, " +
        "so nothing was forwarded. Retrying will not help. Ask the user to forward the email themselves with " +
        "its Forward button instead — the compose window flags the attachments it cannot include and lets the user send without them.";

    // 숨김 정보 표지가 남은 채 보내지 않고 멈출 때의 안내.
    internal const string HiddenInfoLeftMessage =
        "Nothing was forwarded: the forwarded message still contains hidden-information markers such as " +
        "\"(hidden information)\" or [PII_...] (personal data the AI could not restore) in its subject, " +
        "AI summary, note or body. Retrying will not help. Ask the user to forward the email themselves with " +
        "its Forward button and fix those parts in the compose window.";

    // 전송 직전 받는 사람 주소 검증에서 거절할 때의 안내.
    internal const string InvalidRecipientMessage =
        "At least one recipient address is not a valid email address, so nothing was forwarded. Fix the address and try again.";

    /// <summary>
    /// The persistence controller opens per-account stores for loading emails. The user record
    /// supplies the IMAP host and port for lazy fetches. Transport performs the actual sends, and
    /// the attachment manager fetches attachment bytes that are not stored locally.
    /// </summary>
    private readonly PersistenceController _persistence;
    private readonly UserManager _users;
    private readonly MailTransportService _transport;
    private readonly AttachmentManager _attachments;

    /// <summary>
    /// Dependencies are stored exactly as passed; nothing is resolved or checked here.
    /// </summary>
    public ShareManager(PersistenceController persistence, UserManager users, MailTransportService transport, AttachmentManager attachments)
    {
        _persistence = persistence;
        _users = users;
        _transport = transport;
        _attachments = attachments;
    }

    /// <summary>서비스 프로바이더에서 꺼내고, 등록돼 있지 않으면 필요한 서비스들로 직접 만든다.</summary>
    public static ShareManager FromServices(IServiceProvider sp) =>
        (ShareManager?)sp.GetService(typeof(ShareManager))
        ?? new ShareManager(
            (PersistenceController?)sp.GetService(typeof(PersistenceController)),
            (UserManager?)sp.GetService(typeof(UserManager)),
            (MailTransportService?)sp.GetService(typeof(MailTransportService)),
            (AttachmentManager?)sp.GetService(typeof(AttachmentManager)));

    // 재시도가 소용없는(영구) 첨부 누락 사유.
    internal static bool IsPermanentDropCode(string code) =>
        code is "no_coordinates" or "no_account";

    /// <summary>
    /// Returns the first address that MailSendRequest rejects, or null. ShareDetailedAsync treats a
    /// non-null result as grounds to reject the whole share before any email is loaded.
    /// </summary>
    internal static string? FirstInvalidRecipient(System.Collections.Generic.IEnumerable<string> recipients) =>
        MailSendRequest.FirstInvalidAddress(recipients);

    /// <summary>전송 실패 문구를 공유 오류로 고른다(전송 미확인 포함).</summary>
    internal static ShareError ShareErrorFor(string error)
    {
        // The free-form sender error is first mapped to a code. "send_unverified" is replaced by
        // the fixed don't-retry text, because the message may already have been delivered.
        var code = MailTransportException.CodeForSenderError(error);
        if (code == "send_unverified")
            return new ShareError(ShareErrorKind.Transport, SendUnverifiedMessage);

        // A missing token is recognised either by its code or by the phrase appearing in the text
        // (case-insensitive). A sender error that lacks the code but mentions the token still
        // becomes MissingToken. Every other error keeps its original text as Transport.
        var kind = code == "token_missing" || error.Contains("no access token", StringComparison.OrdinalIgnoreCase)
            ? ShareErrorKind.MissingToken
            : ShareErrorKind.Transport;
        return new ShareError(kind, error);
    }

    /// <summary>전송 예외를 공유 오류로 고른다 — 코드화된 거절은 정해진 사용자 문구로, 토큰 누락은 MissingToken 으로.</summary>
    internal static ShareError ShareErrorFor(Exception error) => error switch
    {
        MailTransportException { Code: "send_unverified" } => new ShareError(ShareErrorKind.Transport, SendUnverifiedMessage),
        MailTransportException { Code: "hidden_info_left" } => new ShareError(ShareErrorKind.Transport, HiddenInfoLeftMessage),
        MailTransportException { Code: "attachment_dropped" } => new ShareError(ShareErrorKind.Transport, AttachmentsUnavailableMessage),
        MailTransportException { Code: "token_missing" } => new ShareError(ShareErrorKind.MissingToken, error.Message),
        MailTransportException => ShareErrorFor(error.Message),
        _ => new ShareError(ShareErrorKind.Transport, error.Message),
    };

    // 전송이 중간에 실패해도 그때까지 보낸 건수를 함께 싣는다.
    // Sent 는 실제로 보낸 건수, Total 은 요청 수.
    public async Task<ShareSendResult> ShareDetailedAsync(
        IReadOnlyList<string> emailIds,
        string account,
        IReadOnlyList<string> recipients,
        string note,
        CancellationToken ct = default)
    {
        // These two early rejections leave Sent and Total at their default of 0. The
        // invalid-recipient rejection below does set Total to the number of requested emails.
        if (string.IsNullOrWhiteSpace(account))
            return new ShareSendResult(false, new ShareError(ShareErrorKind.Transport, "missing account"));
        if (recipients.Count == 0)
            return new ShareSendResult(false, new ShareError(ShareErrorKind.Transport, "missing recipient"));
        // 받는 사람 주소를 전송 직전에 검증한다.
        var invalid = FirstInvalidRecipient(recipients);
        // The offending address is logged only as a pseudonym, together with the counts, so the
        // raw address never reaches the log.
        if (invalid is not null)
        {
            Log.Warning(
                "[ShareManager] 공유 거절 reason=invalid_recipient value={Bad} recipients={N} mails={Mails}",
                LogPrivacy.Pseudonym(invalid), recipients.Count, emailIds.Count);
            return new ShareSendResult(false, new ShareError(ShareErrorKind.Transport, InvalidRecipientMessage), Sent: 0, Total: emailIds.Count);
        }

        // The tally is created outside the try so both catch blocks can report how many messages
        // went out before the failure. Example: with 3 ids where the second send throws, the
        // result is Ok false, Sent 1, Total 3.
        var tally = new ShareTally();
        try
        {
            await SendAsync(new SharePayload(emailIds, account, recipients, note), tally, ct);
            // Reaching here means no exception, but some ids may have been skipped as missing.
            // Example: 3 ids, 1 found and sent, gives Ok true, Sent 1, Total 3. With 0 found, the
            // result is Ok false with NoMailFound.
            return Settle(tally.Sent, emailIds.Count);
        }
        catch (ShareException ex)
        {
            // Every rejection raised inside SendAsync and ComposeForwardAsync arrives here with
            // its prepared ShareError.
            return new ShareSendResult(false, ex.Error, tally.Sent, emailIds.Count);
        }
        catch (Exception ex)
        {
            // Any other exception escaping SendAsync, including cancellation rethrown there, is
            // reported as a Transport error with the exception's message and the partial count.
            return new ShareSendResult(false, new ShareError(ShareErrorKind.Transport, ex.Message), tally.Sent, emailIds.Count);
        }
    }

    /// <summary>전송 건수 확정: 1건 이상 보냈으면 성공, 0건이면 NoMailFound 거절.</summary>
    internal static ShareSendResult Settle(int sent, int total) =>
        sent <= 0
            ? new ShareSendResult(false, new ShareError(ShareErrorKind.Transport, NoMailFound), Sent: sent, Total: total)
            : new ShareSendResult(true, null, Sent: sent, Total: total);

    /// <summary>
    /// Runs in four strict phases: compose every email, reject the batch on dropped attachments,
    /// reject it on hidden-info markers, then send sequentially. Moving a check after the send loop
    /// would allow partial sends of a batch that should have been refused.
    /// </summary>
    private async Task SendAsync(SharePayload payload, ShareTally tally, CancellationToken ct)
    {
        // The user record may be null. In that case host and port below fall back to the provider
        // default for a null provider and to 993.
        var user = await _users.GetAsync(payload.Account, ct);

        // The localized overview label is resolved once and reused as the AI summary card heading
        // for every email in the batch.
        var overviewLabel = InsightLocalizer.L("reading.overview");
        var composed = new List<ComposedForward>();
        foreach (var emailId in payload.EmailIds)
        {
            EmailEntity? email;
            // 컨텍스트는 메일 조회에만 열고 바로 닫는다. 첨부가 많고 본문이 큰 메일을 위해 AsSplitQuery 로 나눠 읽는다.
            var ctx = _persistence.OpenStoreFor(payload.Account).Create();
            // Each email gets its own short-lived context.
            try
            {
                // The query is read-only (AsNoTracking) and loads the body, its attachments and
                // the AI data entries, which the summary lookup in ComposeForwardAsync reads.
                email = await ctx.Emails
                    .AsNoTracking()
                    .Include(e => e.Body)
                        .ThenInclude(b => b!.Attachments)
                    .Include(e => e.AiDataEntries)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(e => e.Id == emailId, ct);
            }
            finally
            {
                // The context is disposed before composing, so no store context stays open while
                // attachments are fetched over the network or messages are sent.
                if (ctx is not null) await ctx.DisposeAsync();
            }

            // A missing email is not an error. It is recorded and skipped, and Settle later
            // decides the outcome from the number actually sent.
            if (email is null)
            {
                // 빠진 메일은 Skipped 에 남겨 끝에서 기록한다.
                tally.Skipped.Add(emailId);
                continue;
            }

            // fetchPending stays null when the email has no account address. ComposeForwardAsync
            // then records every attachment without bytes as a permanent drop instead of trying to
            // fetch it.
            Func<EmailAttachmentEntity, Task<byte[]?>>? fetchPending = null;
            if (!string.IsNullOrEmpty(email.AccountEmail))
            {
                // The stored IMAP host wins. Otherwise the host comes from the provider policy for
                // the user's provider.
                var host = user?.ImapHost ?? ImapHostFor(user?.Provider);
                // A stored port is used only when it is positive. Zero, a negative value or no
                // user falls back to 993.
                var port = user is { ImapPort: > 0 } ? user.ImapPort : 993;
                // 폴더 역할이 비어 있으면 inbox 로 본다.
                var folderRole = string.IsNullOrEmpty(email.FolderRole) ? "inbox" : email.FolderRole;
                // Account, folder and UID are copied into locals so the closure fetches from this
                // email's mailbox. A missing PartID is passed as an empty string.
                var mailAccount = email.AccountEmail;
                var uid = email.Uid;
                fetchPending = p =>
                    _attachments.GetAttachmentAsync(
                        p.Id,
                        mailAccount,
                        host,
                        port,
                        folderRole,
                        uid,
                        p.PartID ?? string.Empty,
                        ct);
            }

            // Composing is awaited one email at a time, so lazy fetches for different emails never
            // overlap.
            composed.Add(await ComposeForwardAsync(
                email,
                payload,
                overviewLabel,
                fetchPending,
                ct));
            // The recipient list is the same for every email, so a bad-address warning is logged
            // only for the first forward that reports one.
            if (composed[^1].BadRecipients > 0 && !tally.RecipientsNoted)
            {
                // 받는 사람 목록은 묶음 전체에 같으므로 첫 통에서만 남긴다.
                tally.RecipientsNoted = true;
                Log.Warning(
                    "[ShareManager] 받는 사람 주소 형식 오류 {Bad}/{Total} — 건너뜀 mail={Mail}",
                    composed[^1].BadRecipients, payload.Recipients.Count, ActionLog.Mail(email.Id));
            }
        }

        // 메일 루프가 끝난 뒤 한 번에 판정한다 — 첨부가 하나라도 빠진 메일이 있으면 전체 전송을 거절한다.
        var dropped = composed.Where(c => c.Dropped > 0).ToList();
        // A single dropped attachment in any email blocks the entire batch. Example: two emails,
        // one with a "fetch_failed" drop, gives AttachmentsUnavailableMessage. If any drop is
        // "no_account" or "no_coordinates", AttachmentsUnreachableMessage is used instead.
        if (dropped.Count > 0)
        {
            // 영구 사유가 하나라도 있으면 재시도가 소용없다는 문구를 돌려준다.
            var permanentDrops = dropped.Sum(c => c.PermanentDropped);
            // Only counts, the first email's first drop code and email tags are logged, never file
            // names or addresses.
            Log.Error(
                "[ShareManager] 공유 거절 reason=attachment_dropped 빠진첨부={Dropped} 영구={Permanent} 메일 {Mails}/{Total}통 첫사유={Code} mail={Mail} — 아무것도 보내지 않았다",
                dropped.Sum(c => c.Dropped), permanentDrops, dropped.Count, composed.Count, dropped[0].FirstDropCode ?? "?",
                ActionLog.Mails(dropped.Select(c => c.EmailId).ToList()));
            throw new ShareException(new ShareError(
                ShareErrorKind.Transport,
                permanentDrops > 0 ? AttachmentsUnreachableMessage : AttachmentsUnavailableMessage));
        }

        // 숨김 정보 표지 검사는 첫 건을 보내기 전에 묶음 전체에 대해 한다 — 부분 전송을 막기 위해서다.
        foreach (var forward in composed)
        {
            // FirstHiddenInfo reports the first field still holding a marker. One hit in any
            // forward stops the batch before the first send.
            if (forward.Request.FirstHiddenInfo() is { } hidden)
            {
                Log.Error(
                    "[ShareManager] 공유 거절 reason=hidden_info_left field={Field} kind={Kind} mail={Mail} 메일 {Total}통 — 아무것도 보내지 않았다",
                    hidden.Field, hidden.Kind, ActionLog.Mail(forward.EmailId), composed.Count);
                throw new ShareException(new ShareError(ShareErrorKind.Transport, HiddenInfoLeftMessage));
            }
        }

        // Sends run sequentially in composition order. Messages sent before a failure stay sent,
        // and tally.Sent reports them.
        foreach (var forward in composed)
        {
            try { await _transport.SendAndWaitAsync(forward.Request, ct); }
            // 취소는 Transport 오류로 바꾸지 않고 상위로 흘린다.
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The catch filter lets OperationCanceledException through only when this call's
                // token asked for cancellation. A cancellation from any other source is handled
                // here as a transport failure. Non-transport exceptions are logged with their type
                // name as the code.
                Log.Warning("[ShareManager] 공유 전송 실패 code={Code} sent={Sent}통",
                    (ex as MailTransportException)?.Code ?? "transport:" + ex.GetType().Name, tally.Sent);
                throw new ShareException(ShareErrorFor(ex));
            }
            tally.Sent++; // 건수는 실제 전송이 끝난 뒤에만 센다.
            // 제목 원문이 로그에 나가지 않도록 규격화한다.
            Log.Information("[ShareManager] 공유 전송 성공: {Subject} → {Count}명", LogPrivacy.Shape(forward.Subject), forward.Request.To.Count);
        }

        // Missing emails are logged after sending, alongside the sent count, so the two figures
        // can be compared.
        if (tally.Skipped.Count > 0)
        {
            // 보낸 건수와 함께 남겨 건너뛴 건과 대조되도록 한다.
            Log.Warning("[ShareManager] 공유 대상 미발견 {Skipped}/{Total}통 — 건너뜀 sent={Sent} account={Account} mail={Mails}",
                tally.Skipped.Count, payload.EmailIds.Count, tally.Sent, ActionLog.Account(payload.Account), ActionLog.Mails(tally.Skipped));
        }
    }

    /// <summary>
    /// 메일 한 통의 전달 요청을 구성한다 — 첨부 수집(캐시·지연 fetch), 제목·머리말·Note·AI 요약 조립,
    /// 보내는 계정과 받는 사람 주소 검증, 첨부 부착 확인까지 하고 빠진 첨부 수와 첫 사유를 함께 돌려준다.
    /// </summary>
    internal static async Task<ComposedForward> ComposeForwardAsync(
        EmailEntity email,
        SharePayload payload,
        string overviewLabel,
        Func<EmailAttachmentEntity, Task<byte[]?>>? fetchPending,
        CancellationToken ct)
    {
        // Logs use this tag instead of the raw email id.
        var mailTag = LogPrivacy.MailTag(email.Id);
        // These three values are updated only through RecordDrop and come back in ComposedForward
        // for the batch-level rejection.
        var dropped = 0;
        var permanentDropped = 0;
        string? firstDrop = null;

        // When there is no HTML body, the encoded plain body is used as the HTML source inside the
        // blockquote.
        var originalPlain = email.Body?.ImapPlainBody ?? "";
        // Example: a plain body "a < b\nc" becomes "a &lt; b<br>c" inside the blockquote.
        var originalHtml = !string.IsNullOrEmpty(email.Body?.ImapHtmlBody)
            ? email.Body!.ImapHtmlBody!
            : System.Net.WebUtility.HtmlEncode(originalPlain).Replace("\r\n", "<br>").Replace("\n", "<br>");
        // The subject stored on the body is preferred over the list-level subject. An empty string
        // is used when both are missing.
        var subjectLine = email.Body?.Subject ?? email.Subject ?? "";
        // 원본 메일의 받는 사람 — 없으면 계정 주소.
        var toRecipients = string.IsNullOrEmpty(email.ToRecipients) ? email.AccountEmail ?? "" : email.ToRecipients!; // 쉼표 구분 주소 목록(받은 대로)

        // Without a stored timestamp, the current local time appears in the forwarded Date line.
        var emailTimestamp = email.Timestamp ?? DateTime.Now;
        var emailAddress = email.Email ?? "";
        var emailSender = email.Sender ?? "";
        // The AI summary is resolved through the same helper the detail view uses.
        var emailSummary = EmailDetailViewModel.ResolveAiSummary(email);

        // Each ready entry is marked inline only when the attachment is flagged inline and its
        // ContentID is non-null.
        var ready = new List<(byte[] Data, string FileName, string MimeType, string ContentId, bool IsInline)>();
        var pending = new List<EmailAttachmentEntity>();
        // Bytes are tried in order: stored Data, then the cached LocalPath file if it exists.
        // Anything still missing goes to the pending list.
        foreach (var att in email.Body?.Attachments ?? Enumerable.Empty<EmailAttachmentEntity>())
        {
            byte[]? data = att.Data;
            if (data is null && !string.IsNullOrEmpty(att.LocalPath) && File.Exists(att.LocalPath))
            {
                // A failed cache read is not a drop. The attachment simply moves on to the lazy
                // fetch.
                try { data = await File.ReadAllBytesAsync(att.LocalPath, ct); }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[ShareManager] 첨부 캐시 읽기 실패 — 지연 fetch 로 attId={AttId} file={File}", att.Id, FileTag(att.Filename));
                    data = null;
                }
            }

            // Attachments land in exactly one of the two lists.
            if (data is null) pending.Add(att);
            else ready.Add((data, ShareFileName(att), att.MimeType, att.ContentID!, att.IsInline && att.ContentID is not null));
        }

        var noPartIdCount = pending.Count(a => !HasPartId(a)); // 좌표 유무 집계(로그에만 쓴다).
        Log.Information("[ShareManager] 첨부 수집 완료: ready={Ready}, pending={Pending}(PartID 없음 {NoPartId})", ready.Count, pending.Count, noPartIdCount);

        // With no fetch closure, every pending attachment is recorded as permanent: "no_account"
        // when it has a PartID, "no_coordinates" when it does not.
        if (pending.Count > 0 && fetchPending is null)
        {
            // 원본 메일 계정을 모르면 pending 첨부를 가져올 길 자체가 없다.
            Log.Error("[ShareManager] 지연 fetch 불가(원본 메일 계정 없음) — 공유 거절 사유 pending={N} PartID없음={NoPartId} mail={Mail}",
                pending.Count, noPartIdCount, mailTag);
            foreach (var att in pending)
                RecordDrop(HasPartId(att) ? "no_account" : "no_coordinates", ref dropped, ref permanentDropped, ref firstDrop);
        }
        else if (pending.Count > 0)
        {
            foreach (var att in pending)
            {
                var hasPartId = HasPartId(att);
                byte[]? data;
                var threw = false;
                // Each fetch is awaited in turn. The closure is non-null in this branch because of
                // the check above.
                try { data = await fetchPending!(att); }
                // 취소는 첨부 누락으로 삼키지 않는다.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // An exception counts as a failed fetch. The threw flag makes it retryable
                    // even when the PartID is missing.
                    Log.Warning(ex, "[ShareManager] 지연 fetch 예외 — 공유 거절 사유 part={Part} file={File} attId={AttId} mail={Mail}",
                        PartForLog(att), FileTag(att.Filename), att.Id, mailTag);
                    data = null;
                    threw = true;
                }

                // An empty array is treated the same as null: a failed fetch.
                if (data is { Length: > 0 })
                {
                    Log.Information("[ShareManager] 지연 fetch 성공: part={Part}, size={Size}", PartForLog(att), data.Length);
                    ready.Add((data, ShareFileName(att), att.MimeType, att.ContentID!, att.IsInline && att.ContentID is not null));
                }
                else
                {
                    // PartID 없음 = 가져올 좌표가 애초에 없다(영구). PartID 있는데 실패 = 서버 왕복 문제(잠시 뒤 다시).
                    if (!hasPartId && !threw)
                    {
                        // No PartID and no exception, yet no bytes: there was nothing to fetch
                        // from, so the drop is recorded as permanent.
                        Log.Error("[ShareManager] 첨부 좌표 없음 · 지연 복구 실패 — 공유 거절 사유 attId={AttId} file={File} inline={Inline} mail={Mail}",
                            att.Id, FileTag(att.Filename), att.IsInline, mailTag);
                        RecordDrop("no_coordinates", ref dropped, ref permanentDropped, ref firstDrop);
                    }
                    else
                    {
                        // A fetch that had a PartID, or that threw, is recorded as "fetch_failed",
                        // which does not count as permanent.
                        Log.Error("[ShareManager] 지연 fetch 실패 — 공유 거절 사유 part={Part} file={File} attId={AttId} mail={Mail}",
                            PartForLog(att), FileTag(att.Filename), att.Id, mailTag);
                        RecordDrop("fetch_failed", ref dropped, ref permanentDropped, ref firstDrop);
                    }
                }
            }
        }

        // Dropped attachments are not in this count. They exist only in the drop counters.
        Log.Information("[ShareManager] 최종 첨부 수: {Count}개", ready.Count);

        // 전달받은 메일의 제목은 **...** 으로 감싸져 있는 경우가 많으므로 ** 안쪽 본문만 추출한다
        var forwardSubject = subjectLine;
        // The lazy pattern takes only the first bold pair. Example: "Re: **Budget** plan **x**"
        // yields "Budget". The extracted text goes into the header's Subject line, and the
        // prefixed form from ForwardSubject becomes the new message subject.
        var boldMatch = Regex.Match(subjectLine, @"\*\*(.+?)\*\*");
        if (boldMatch.Success) forwardSubject = boldMatch.Groups[1].Value;
        var emailSubject = ReplyForwardTool.ForwardSubject(forwardSubject);

        // A fixed en-US culture keeps month abbreviations and AM/PM independent of the machine
        // culture. The date line is built as "MMM d, yyyy", then " at ", then "h:mm:ss tt".
        var culture = CultureInfo.GetCultureInfo("en-US"); // Gmail 스타일 고정
        var dateString = emailTimestamp.ToString("MMM d, yyyy", culture) + " at "
                       + emailTimestamp.ToString("h:mm:ss tt", culture);

        // "표시명 <주소>" 을 한 줄로 조립한다. 표시명·주소 한쪽만 있으면 한쪽만 쓴다.
        var emailFrom = string.IsNullOrEmpty(emailSender)
            ? emailAddress
            : string.IsNullOrEmpty(emailAddress) ? emailSender : $"{emailSender} <{emailAddress}>";

        // Both summary strings end up empty when the summary is redacted or parses to nothing. The
        // plain body then omits its "AI Summary:" section.
        string summaryPlain, summaryBuilt;
        // 가린 요약은 요약 카드를 통째로 빼고 원문만 전달한다.
        if (RedactedSummary.IsRedacted(emailSummary))
        {
            Log.Information("[Share] 가린 요약이라 요약 카드 생략 mail={Mail}", LogPrivacy.MailTag(email.Id));
            summaryPlain = summaryBuilt = string.Empty;
        }
        else
        {
            (summaryBuilt, summaryPlain) = BuildAiSummary(emailSummary, overviewLabel);
        }

        // 비어 있으면 Note 머리말을 통째로 생략한다.
        var ns = (payload.Note ?? "").Trim();
        // The note is trimmed first. The HTML form is HTML-encoded, and its line breaks become
        // <br>.
        var notePlain = ns.Length == 0 ? "" : $"Note:\n{ns}\n\n";
        var noteHtml = ns.Length == 0 ? "" : "<p><b>Note:</b><br>" + System.Net.WebUtility.HtmlEncode(ns).Replace("\n", "<br>") + "</p>";

        // Plain header lines use the raw values. Only the HTML header below encodes them.
        var headerPlain =
            $"From: {emailFrom}\n" +
            $"Date: {dateString}\n" +
            $"Subject: {forwardSubject}\n" +
            $"To: {toRecipients}\n\n" +
            "-------- Forwarded message --------";
        // Each header value is HTML-encoded. The original HTML body placed in the blockquote is
        // inserted as-is.
        var headerHtml =
            $"<p>From: {System.Net.WebUtility.HtmlEncode(emailFrom)}<br>Date: {System.Net.WebUtility.HtmlEncode(dateString)}<br>" +
            $"Subject: {System.Net.WebUtility.HtmlEncode(forwardSubject)}<br>To: {System.Net.WebUtility.HtmlEncode(toRecipients)}</p>" +
            "<p>-------- Forwarded message --------</p>";

        // Plain body order is note, header, optional AI summary, then the original plain text.
        // Example: an empty note and no summary leave just the header followed by the original.
        var r = notePlain + headerPlain + (summaryPlain.Length > 0 ? "\nAI Summary:\n" + summaryPlain + "\n\n" : "") + originalPlain;
        // HTML body order matches the plain body, with the original wrapped in a blockquote.
        var s = noteHtml + headerHtml + summaryBuilt + $"<blockquote>{originalHtml}</blockquote>";
        // The sending address is the share's account, trimmed. An empty or unsendable value
        // rejects with "missing account".
        var fromAddress = payload.Account?.Trim() ?? string.Empty;
        if (fromAddress.Length == 0 || !MailSendRequest.IsSendableAddress(fromAddress))
        {
            // 호출 경로가 여럿이라 보내는 계정 주소 방어를 따로 둔다.
            Log.Warning("[ShareManager] 보내는 계정 주소 형식 오류 — 공유 실패 code=invalid_address");
            throw new ShareException(new ShareError(ShareErrorKind.Transport, "missing account"));
        }
        // Recipients are trimmed. Blank entries are skipped without counting, while unsendable
        // ones are skipped and counted as BadRecipients. If none remain, the share is rejected.
        var to = new System.Collections.Generic.List<string>();
        var droppedRecipients = 0;
        foreach (var r2 in payload.Recipients)
        {
            var clean = r2?.Trim();
            if (string.IsNullOrEmpty(clean)) continue;
            if (MailSendRequest.IsSendableAddress(clean)) to.Add(clean);
            else
            {
                droppedRecipients++;
                Log.Debug("[ShareManager] 받는 사람 주소 파싱 실패 — 건너뜀 code=invalid_address mail={Mail}", mailTag);
            }
        }
        if (to.Count == 0) throw new ShareException(new ShareError(ShareErrorKind.Transport, "missing recipient"));

        var attachments = new System.Collections.Generic.List<MailSendAttachment>();
        var inlineAttachments = new System.Collections.Generic.List<MailSendInlineAttachment>();
        foreach (var (data, name, mime, contentId, isInline) in ready)
        {
            // Angle brackets are trimmed from the Content-ID: "<img1@x>" becomes "img1@x". An
            // inline part whose trimmed ID is empty is sent as a regular attachment.
            var cid = isInline ? contentId.Trim(new[] { '<', '>' }) : string.Empty;
            if (isInline && cid.Length > 0)
                inlineAttachments.Add(new MailSendInlineAttachment(data, name, cid));
            else
            {
                // 인라인 플래그는 있으나 CID 가 비어 있으면 일반 첨부로 보낸다(로그로 구분).
                if (isInline)
                    Log.Warning("[ShareManager] 인라인 CID 비어 있음 — 일반 첨부로 전달 file={File} mail={Mail}", FileTag(name), mailTag);
                attachments.Add(new MailSendAttachment(data, name));
            }
        }

        // Plain and HTML bodies travel together in one request.
        var request = new MailSendRequest
        {
            From = fromAddress,
            To = to,
            Subject = emailSubject,
            HtmlBody = s,
            PlainBody = r,
            Attachments = attachments,
            InlineAttachments = inlineAttachments,
        };

        // MIME 에 넣지 못한 첨부가 있으면 빠진 첨부로 세어 공유를 거절하게 한다.
        var fileParts = request.CheckFileParts();
        // Every part CheckFileParts reports as lost is recorded as "attach_failed". Example: one
        // lost attachment and one lost inline part add 2 drops, which makes SendAsync reject the
        // batch as retryable.
        if (fileParts.LosesContent)
        {
            Log.Error(
                "[ShareManager] 첨부 부착 실패 — 공유 거절 사유 attach={Attach} inline={Inline} 첫={First} mail={Mail}",
                fileParts.DroppedAttachments, fileParts.DroppedInline, fileParts.FirstDrop ?? "?", mailTag);
            for (var i = 0; i < fileParts.DroppedAttachments + fileParts.DroppedInline; i++)
                RecordDrop("attach_failed", ref dropped, ref permanentDropped, ref firstDrop);
        }

        // PermanentDropped is passed explicitly because the record's parameter defaults to 0.
        return new ComposedForward(email.Id, request, emailSubject, dropped, firstDrop, droppedRecipients, permanentDropped);
    }

    /// <summary>
    /// A blank filename becomes "image" for inline parts and "attachment" otherwise.
    /// </summary>
    private static string ShareFileName(EmailAttachmentEntity att)
        => !string.IsNullOrWhiteSpace(att.Filename)
            ? att.Filename
            : (att.IsInline ? "image" : "attachment");

    /// <summary>AI 요약을 카드용 HTML 과 평문으로 만든다. ** 강조는 카드에서 색으로, 평문에서는 지운다.</summary>
    private static (string built, string plain) BuildAiSummary(string summary, string label)
    {
        // The text is encoded first, so the inserted span tags stay intact. Asterisks pass through
        // encoding unchanged. Each pair of ** becomes a highlighted span, and an unpaired trailing
        // ** stays literal. Example: "a **b** c" becomes "a <span …>b</span> c".
        string Highlight(string text)
        {
            var h = System.Net.WebUtility.HtmlEncode(text);
            while (true)
            {
                var open = h.IndexOf("**", StringComparison.Ordinal);
                if (open < 0) break;
                var close = h.IndexOf("**", open + 2, StringComparison.Ordinal);
                if (close < 0) break;
                h = h[..open] + "<span style=\"color:#0A84FF;font-weight:600;\">"
                  + h[(open + 2)..close] + "</span>" + h[(close + 2)..];
            }
            return h;
        }

        // With neither main text nor details there is no card at all, and both outputs are empty.
        var parsed = AiSummaryFormat.Parse(summary);
        if (parsed.Main.Length == 0 && parsed.Details.Count == 0) return ("", "");

        var header = $"<div style=\"margin-bottom:12px;line-height:1;\"><span style=\"font-size:13px;color:#6E6E73;vertical-align:middle;\">✦</span>"
                   + "<span style=\"display:inline-block;width:6px;\"></span>"
                   + $"<span style=\"font-size:12px;font-weight:600;color:#6E6E73;letter-spacing:0.2px;vertical-align:middle;\">{System.Net.WebUtility.HtmlEncode(label)}</span></div>";
        // The main line is omitted entirely when empty, so a card can show details only.
        var mainHtml = parsed.Main.Length == 0 ? ""
            : $"<div style=\"font-size:15px;font-weight:600;color:#1D1D1F;line-height:1.45;\">{Highlight(parsed.Main)}</div>";
        var detailsHtml = "";
        if (parsed.Details.Count > 0)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in parsed.Details)
                sb.Append("<tr>")
                  .Append("<td style=\"width:14px;vertical-align:top;padding:7px 8px 0 0;\"><div style=\"width:4px;height:4px;border-radius:50%;background-color:#B7BCC6;\"></div></td>")
                  .Append($"<td style=\"font-size:13px;color:#6E6E73;line-height:1.5;padding-bottom:6px;\">{Highlight(c)}</td>")
                  .Append("</tr>");
            // Details render as a layout table with one bullet row each.
            detailsHtml = "<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin-top:12px;border-collapse:collapse;\">"
                        + sb + "</table>";
        }
        var built = $"<div style=\"margin:12px 0;padding:18px 20px;background-color:#F2F7FF;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;\">"
                  + header + mainHtml + detailsHtml + "</div>";

        // Plain form: main text, a newline, then one "• " line per detail, with every ** removed.
        // Example: Main "Hi **x**" and Details ["a"] give "Hi x\n• a".
        var plain = parsed.Main;
        if (parsed.Details.Count > 0)
            plain += (plain.Length == 0 ? "" : "\n") + string.Join("\n", parsed.Details.Select(d => "• " + d));
        plain = plain.Replace("**", ""); // 평문에는 강조 마커를 남기지 않는다
        return (built, plain);
    }

    /// <summary>
    /// Only the IMAP host is taken from the provider policy.
    /// </summary>
    private static string ImapHostFor(string? provider) =>
        MailProviderPolicy.ResolveHosts(provider).ImapHost;

    // 로그에는 파일 이름 원문 대신 태그를 남긴다.
    private static string FileTag(string? name) =>
        !string.IsNullOrEmpty(name)
            ? AiObservation.FileTag(name)
            : "(없음)";
    /// <summary>
    /// A whitespace-only PartID counts as missing, which decides whether a drop is "no_coordinates"
    /// or retryable.
    /// </summary>
    private static bool HasPartId(EmailAttachmentEntity att) => !string.IsNullOrWhiteSpace(att.PartID);

    /// <summary>
    /// The PartID is logged trimmed, or "(없음)" when missing.
    /// </summary>
    private static string PartForLog(EmailAttachmentEntity att) => HasPartId(att) ? att.PartID!.Trim() : "(없음)";

    /// <summary>
    /// Each call adds one drop. Only "no_account" and "no_coordinates" also count as permanent, and
    /// firstDrop keeps the earliest code.
    /// </summary>
    private static void RecordDrop(string code, ref int dropped, ref int permanentDropped, ref string? firstDrop)
    {
        dropped++;
        if (IsPermanentDropCode(code)) permanentDropped++;
        if (firstDrop is null) firstDrop = code;
    }

    /// <summary>공유 실패 종류.</summary>
    public enum ShareErrorKind
    {
        /// <summary>
        /// ShareErrorFor assigns MissingToken only for a missing access token. Every other failure
        /// in this class is Transport.
        /// </summary>
        MissingToken,
        Transport,
    }

    /// <summary>공유 실패 요약.</summary>
    public sealed record ShareError(ShareErrorKind Kind, string Message);

    /// <summary>메일 한 통의 전달 요청과 빠진 첨부·받는 사람 집계.</summary>
    internal sealed record ComposedForward(string EmailId, MailSendRequest Request, string Subject, int Dropped, string? FirstDropCode, int BadRecipients, int PermanentDropped = 0);

    /// <summary>공유 전송 결과 — 성공 여부, 오류, 보낸 건수와 요청 수.</summary>
    public sealed record ShareSendResult(bool Ok, ShareError? Error, int Sent = 0, int Total = 0);

    /// <summary>한 공유의 건수 집계.</summary>
    private sealed class ShareTally
    {
        /// <summary>
        /// Sent is incremented only after SendAndWaitAsync returns. RecipientsNoted limits the
        /// bad-recipient warning to once per batch, and Skipped collects ids not found in the
        /// store.
        /// </summary>
        public int Sent;
        public bool RecipientsNoted;
        public readonly List<string> Skipped = new List<string>();
    }

    /// <summary>공유 요청 내용.</summary>
    public sealed record SharePayload(IReadOnlyList<string> EmailIds, string Account, IReadOnlyList<string> Recipients, string Note);

    /// <summary>공유 거절을 오류 요약과 함께 상위로 전하는 예외.</summary>
    private sealed class ShareException : Exception
    {
        /// <summary>
        /// The base message is set to the error text, so the error is also readable through
        /// Exception.Message.
        /// </summary>
        public ShareError Error { get; }
        public ShareException(ShareError error) : base(error.Message) => Error = error;
    }
}
