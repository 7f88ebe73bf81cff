/*
 * Applies mailbox changes to Microsoft Graph for one account: read state, flag, categories, moves
 * between well-known folders, restores and permanent deletion. Single-item property changes and
 * label batches report failures through result objects. Delete, move and restore batches first
 * record each item with an EmailId as a pending operation in the retry ledger, then get one Graph
 * token and send one request per item. Each entry is confirmed only after its request succeeds.
 * Leftover entries stay in the ledger for retry, and the caller is told through
 * MailboxOpDeferredException. All HTTP traffic goes through SendForStatusAsync, which turns any
 * non-cancellation exception into a null status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Microsoft Graph 저장함 쓰기 백엔드 — 읽음/별표/범주 + 이동·복원·보관·영구삭제.
/// 토큰은 `AccessTokenManager.GetGraphAccessTokenAsync`, 메시지 ACTION은 PATCH/DELETE/move를 HTTP로 직접 보낸다.
/// </summary>
public sealed class GraphMailboxBackend : IMailboxBackend
{
    /// <summary>
    /// Every request URL is built from this v1.0 root plus a /me/messages path, so all calls act on
    /// the signed-in user's own mailbox.
    /// </summary>
    private const string GraphBase = "https://graph.microsoft.com/v1.0";
    private readonly AccessTokenManager _tokens;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Holds the pending-operation ledger. Batch methods enqueue entries before any network call
    /// and confirm them one by one after each success.
    /// </summary>
    private readonly MailRetryManager _retry;
    private readonly ImapLogger _log;

    public GraphMailboxBackend(AccessTokenManager tokens, IHttpClientFactory httpFactory,
                               MailRetryManager retry, ImapLogger log)
    {
        _tokens = tokens;
        _httpFactory = httpFactory;
        _retry = retry;
        _log = log;
    }

    // 라벨 로그 헬퍼 — Pseudonym(Shape) 형태, 실패 시 "?".
    private static string LabelForLog(string label)
    {
        // Any exception from the privacy helpers is swallowed and "?" is returned, so a bad label
        // can never break a log call.
        try { return LogPrivacy.Pseudonym(label) + "(" + LogPrivacy.Shape(label) + ")"; }
        catch { return "?"; }
    }

    /// <summary>
    /// Returns null when the token is null or empty, and first marks the account in the shared
    /// reauth registry tagged with the calling function. Callers must treat null as "stop, needs
    /// reauth".
    /// </summary>
    private async Task<string?> AcquireOrReportAsync(string account, string function)
    {
        var token = await _tokens.GetGraphAccessTokenAsync(account);
        if (string.IsNullOrEmpty(token))
        {
            AccountReauthRegistry.Shared.Mark(account, function + ": Graph 토큰 미획득(만료·미동의)");
            return null;
        }
        return token;
    }

    /// <summary>
    /// EmailId가 있는 대상을 원장(pending op)에 선기록하고 그 목록을 돌려준다.
    /// </summary>
    private List<EmailOperationsManager.MailDeletionDescriptor> WriteAheadEnqueue(
        IEnumerable<EmailOperationsManager.MailDeletionDescriptor> items,
        MailRetryManager.PendingOpType op, string account, string folderRole)
    {
        // Only descriptors with a non-empty EmailId count as eligible. Others are skipped
        // silently, are never enqueued and are left out of the eligible count that ReportBatch
        // checks.
        var eligible = new List<EmailOperationsManager.MailDeletionDescriptor>();
        foreach (var d in items)
        {
            if (string.IsNullOrEmpty(d.EmailId)) continue;
            eligible.Add(d);
            // Enqueueing happens before the token is fetched or any request is sent, so a missing
            // token or failed call still leaves the entry for the retry manager. A per-item
            // FolderRole overrides the caller's default role.
            _retry.EnqueuePendingOp(d.EmailId, op, account, 1,
                folderRole: !string.IsNullOrEmpty(d.FolderRole) ? d.FolderRole : folderRole,
                uid: (long)d.Uid, rfcMessageId: d.RfcMessageId);
        }
        return eligible;
    }

    /// <summary>
    /// 배치 결과 보고 + Deferred 승격: 서버 미반영 잔여가 있으면 원장 잔존(재시도)을 알리는 예외를 던진다.
    /// </summary>
    private int ReportBatch(int done, int eligible, int total, string opLabel,
                            MailRetryManager.PendingOpType op, string account, string destination)
    {
        // Success is judged against the eligible count, not the total. For example, total 5,
        // eligible 3, done 3 returns 3 with no exception, even though two items were never sent.
        if (done >= eligible)
        {
            _log.Info("✅ [GraphBackend] {Account} {Op} {Done}/{Total} → {Dest}",
                account, opLabel, done, total, destination);
            return done;
        }
        // Partial failure: for example, total 5, eligible 4, done 3 logs 1 unapplied item and
        // throws. The caller never gets the count back, only the exception carrying done and
        // total.
        _log.Warn("⚠️ [GraphBackend] {Account} {Op} {Done}/{Total} → {Dest} — {Failed}건 서버 미반영(원장 잔존 → 재시도 대기)",
            account, opLabel, done, total, destination, eligible - done);
        throw new MailboxOpDeferredException(op, account, done, total,
            $"[GraphBackend] {opLabel} {done}/{total} 서버 미반영 — 재시도 원장 등록됨", false);
    }

    /// <summary>토큰 부재 — 원장 잔존을 알리는 Deferred 예외를 만든다.</summary>
    private MailboxOpDeferredException DeferredNoToken(string opLabel, MailRetryManager.PendingOpType op,
                                                       string account, int eligible, int total)
    {
        // Builds the exception without throwing it, so each caller writes "throw
        // DeferredNoToken(...)". Done is reported as 0 because nothing was sent. The eligible
        // entries are already in the ledger at this point.
        _log.Warn("⚠️ [GraphBackend] {Account} {Op} 0/{Total} — Graph 토큰 미획득(만료·미동의). 원장 {N}건 잔존 → 재시도 대기",
            account, opLabel, total, eligible);
        return new MailboxOpDeferredException(op, account, 0, total,
            "[GraphBackend] " + opLabel + ": Graph 토큰 미획득(만료·미동의) — 재시도 원장 등록됨", true);
    }

    // ─── 쓰기 속성 ACTION ───

    public async Task<MailboxOpResult> SetReadAsync(MailboxItemRef item, bool isRead, string account,
                                                    CancellationToken ct = default)
    {
        // An empty GraphId is checked before the token request. A missing id is a plain failure
        // and never marks the account for reauth.
        var mid = item.GraphId;
        if (string.IsNullOrEmpty(mid))
            return MailboxOpResult.Failed("Graph message id 없음");
        var token = await AcquireOrReportAsync(account, "MailboxBackend.SetRead");
        if (token == null)
            return MailboxOpResult.NeedsReauth;

        // The JSON body is a fixed template holding a literal true or false, so no serializer is
        // needed.
        var body = "{\"isRead\":" + (isRead ? "true" : "false") + "}";
        var ok = await PatchMessageAsync(mid, body, token, account, ct);
        return ok ? MailboxOpResult.Success : MailboxOpResult.Failed("Graph setRead 실패");
    }

    public async Task<MailboxOpResult> SetFlaggedAsync(MailboxItemRef item, bool flagged, string account,
                                                       CancellationToken ct = default)
    {
        var mid = item.GraphId;
        if (string.IsNullOrEmpty(mid))
            return MailboxOpResult.Failed("Graph message id 없음");
        // 별표는 범주와 별개의 Graph `flag.flagStatus` 필드.
        var token = await AcquireOrReportAsync(account, "MailboxBackend.SetFlagged");
        if (token == null)
            return MailboxOpResult.NeedsReauth;

        // Graph's flag object takes the string values "flagged" or "notFlagged". Only flagStatus
        // is sent, so any other flag fields on the message are left as they are.
        var status = flagged ? "flagged" : "notFlagged";
        var body = "{\"flag\":{\"flagStatus\":\"" + status + "\"}}";
        var ok = await PatchMessageAsync(mid, body, token, account, ct);
        if (ok)
            Serilog.Log.Information("[Graph] 별표 {Op} 메일={Mail}",
                flagged ? "set" : "clear", LogPrivacy.MailTag(mid));
        return ok ? MailboxOpResult.Success : MailboxOpResult.Failed("Graph setFlagged 실패");
    }

    public async Task<MailboxOpResult> AddLabelsAsync(MailboxItemRef item,
                                                      IReadOnlyList<string> labels,
                                                      IReadOnlyList<string> labelsAfter,
                                                      string account, CancellationToken ct = default)
    {
        var mid = item.GraphId;
        if (string.IsNullOrEmpty(mid))
            return MailboxOpResult.Failed("Graph message id 없음");
        // Graph는 메시지에 부착된 범주(=라벨) 배열을 통째로 받는다. 다른 라벨 보존이 필수이므로
        // 현재 보유 라벨 + 새 라벨의 합집합(labelsAfter)을 PATCH한다.
        var token = await AcquireOrReportAsync(account, "MailboxBackend.AddLabels");
        if (token == null)
            return MailboxOpResult.NeedsReauth;

        // Serializes to {"categories":[...]} from labelsAfter. Graph replaces the whole categories
        // array, so this list must already be the complete final set for the message.
        var jsonBody = JsonSerializer.Serialize(
            new Dictionary<string, IReadOnlyList<string>> { ["categories"] = labelsAfter });
        var ok = await PatchMessageAsync(mid, jsonBody, token, account, ct);
        return ok ? MailboxOpResult.Success : MailboxOpResult.Failed("Graph categories 실패");
    }

    /// <summary>
    /// 배치 읽음/안읽음: 항목별 SetReadAsync. NeedsReauth면 나머지를 실패로 모으고 중단한다. 실패 항목을 돌려준다.
    /// </summary>
    public async Task<IReadOnlyList<MailboxItemRef>> SetReadManyAsync(
        IReadOnlyList<MailboxItemRef> items, bool isRead, string account, CancellationToken ct = default)
    {
        // Each item goes through SetReadAsync, which asks for a token per item. A single expired
        // token therefore shows up as NeedsReauth on the first item that hits it.
        var failed = new List<MailboxItemRef>();
        for (var i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var result = await SetReadAsync(items[i], isRead, account, ct);
            if (!result.IsSuccess)
            {
                // On NeedsReauth the current item and every later one are marked failed without
                // being tried. For example, 5 items with reauth at index 2 give failed entries for
                // indices 2, 3 and 4, plus any earlier plain failures.
                if (result.Kind == MailboxOpKind.NeedsReauth)
                {
                    for (var j = i; j < items.Count; j++) failed.Add(items[j]);
                    break;
                }
                failed.Add(items[i]);
            }
        }
        if (failed.Count == 0)
            _log.Info("✅ [GraphBackend] {Account} 읽음 {Op} {Done}/{Total}",
                account, isRead ? "set" : "clear", items.Count, items.Count);
        else
            _log.Warn("⚠️ [GraphBackend] {Account} 읽음 {Op} {Done}/{Total} — {Failed}통 서버 미반영",
                account, isRead ? "set" : "clear", items.Count - failed.Count, items.Count, failed.Count);
        // The returned list holds only failed items. An empty list means every item was applied.
        return failed;
    }

    /// <summary>
    /// 배치 범주 부착/제거: 항목별 categories PATCH, 실패 항목을 결과로 돌려준다.
    /// </summary>
    public async Task<MailboxLabelBatchResult> SetLabelManyAsync(
        IReadOnlyList<MailboxLabelChange> changes, string label, bool add, string account, CancellationToken ct = default)
    {
        // An empty batch returns AllApplied without asking for a token, so it can never trigger a
        // reauth mark.
        if (changes.Count == 0)
            return MailboxLabelBatchResult.AllApplied;
        // Unlike SetReadManyAsync, one token is fetched for the whole batch. Without it, every
        // change is returned as failed with NeedsReauth set.
        var token = await AcquireOrReportAsync(account, "MailboxBackend.SetLabelMany");
        if (token == null)
        {
            var allFailed = new List<MailboxItemRef>(changes.Count);
            foreach (var c in changes) allFailed.Add(c.Item);
            return new MailboxLabelBatchResult(allFailed, QueuedForRetry: false, NeedsReauth: true);
        }
        var failed = new List<MailboxItemRef>();
        foreach (var c in changes)
        {
            ct.ThrowIfCancellationRequested();
            // A change whose item has no GraphId is counted as failed but does not stop the loop.
            if (string.IsNullOrEmpty(c.Item.GraphId)) { failed.Add(c.Item); continue; }
            var jsonBody = JsonSerializer.Serialize(
                new Dictionary<string, IReadOnlyList<string>> { ["categories"] = c.LabelsAfter });
            var ok = await PatchMessageAsync(c.Item.GraphId, jsonBody, token, account, ct);
            if (!ok) failed.Add(c.Item);
        }
        if (failed.Count == 0)
            _log.Info("✅ [GraphBackend] {Account} 범주 {Op} '{Label}' {Done}/{Total}",
                account, add ? "add" : "remove", LabelForLog(label), changes.Count, changes.Count);
        else
            _log.Warn("⚠️ [GraphBackend] {Account} 범주 {Op} '{Label}' {Done}/{Total} — {Failed}통 서버 미반영(로컬 되돌림 대상)",
                account, add ? "add" : "remove", LabelForLog(label), changes.Count - failed.Count, changes.Count, failed.Count);
        // QueuedForRetry is always false here. Label failures are not written to the retry ledger,
        // so the caller decides what to do with the returned items.
        return new MailboxLabelBatchResult(failed, QueuedForRetry: false, NeedsReauth: false);
    }

    public async Task<int> PermanentlyDeleteAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                                  EmailOperationsManager.SourceFolder source,
                                                  string account, CancellationToken ct = default)
    {
        // Spam deletions use a separate pending-op type and the "spam" role. Every other source is
        // treated as trash for both values.
        var op = source == EmailOperationsManager.SourceFolder.Spam
            ? MailRetryManager.PendingOpType.PermanentDeleteSpam
            : MailRetryManager.PendingOpType.PermanentDelete;
        var role = source == EmailOperationsManager.SourceFolder.Spam ? "spam" : "trash";
        var eligible = WriteAheadEnqueue(items, op, account, role);
        var token = await AcquireOrReportAsync(account, "MailboxBackend.PermanentlyDelete");
        if (token == null)
            throw DeferredNoToken("영구삭제", op, account, eligible.Count, items.Count);
        var deleted = 0;
        foreach (var d in eligible)
        {
            // DELETE is sent only for eligible items. A failed delete leaves its ledger entry
            // unconfirmed, which is what makes ReportBatch throw.
            if (await DeleteMessageAsync(d.EmailId, token, account, ct))
            {
                _retry.ConfirmPendingOp(d.EmailId, op, account);
                deleted++;
            }
        }
        // The role string passed here is used only as the destination text in logs.
        return ReportBatch(deleted, eligible.Count, items.Count, "영구삭제", op, account, role);
    }

    /// <summary>
    /// "deleteditems" is Graph's well-known name for the Deleted Items folder. The batch logic is
    /// shared with the other moves through MoveBatchAsync.
    /// </summary>
    public async Task<int> MoveToTrashAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                            string sourceFolderRole, string account, CancellationToken ct = default)
        => await MoveBatchAsync(items, "deleteditems", "휴지통 이동",
            MailRetryManager.PendingOpType.MoveToTrash, sourceFolderRole, account, ct);

    /// <summary>
    /// "junkemail" is Graph's well-known Junk Email folder.
    /// </summary>
    public async Task<int> MoveToSpamAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                           string sourceFolderRole, string account, CancellationToken ct = default)
        => await MoveBatchAsync(items, "junkemail", "스팸 이동",
            MailRetryManager.PendingOpType.MoveToSpam, sourceFolderRole, account, ct);

    public async Task<int> RestoreFromTrashAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                                 string account, CancellationToken ct = default)
    {
        // 휴지통 복원 대상도 원장에 선기록한다.
        var eligible = WriteAheadEnqueue(items, MailRetryManager.PendingOpType.RestoreFromTrash, account, "trash");
        // Entries are written with default role "trash" before the token check, so a missing token
        // still leaves them queued for retry.
        var token = await AcquireOrReportAsync(account, "MailboxBackend.RestoreFromTrash");
        if (token == null)
            throw DeferredNoToken("휴지통 복원", MailRetryManager.PendingOpType.RestoreFromTrash, account, eligible.Count, items.Count);
        // 보낸함에서 삭제된 메일은 inbox 대신 원래 자리(보낸 메일함)로 복원한다.
        var moved = 0;
        foreach (var d in eligible)
        {
            // The destination is chosen per item by ShouldRestoreToSent, so a single batch can
            // send messages to both inbox and sentitems.
            var destination = ShouldRestoreToSent(d) ? "sentitems" : "inbox";
            if (await MoveMessageAsync(d.EmailId, destination, token, account, ct))
            {
                _retry.ConfirmPendingOp(d.EmailId, MailRetryManager.PendingOpType.RestoreFromTrash, account);
                moved++;
            }
        }
        // "inbox|sentitems" is a log label only, because the real destination varies per item.
        return ReportBatch(moved, eligible.Count, items.Count, "휴지통 복원", MailRetryManager.PendingOpType.RestoreFromTrash, account, "inbox|sentitems");
    }

    /// <summary>
    /// The source role is fixed to "spam" for every restored item.
    /// </summary>
    public async Task<int> RestoreFromSpamAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                                string account, CancellationToken ct = default)
        => await MoveBatchAsync(items, "inbox", "스팸 복원",
            MailRetryManager.PendingOpType.RestoreFromSpam, "spam", account, ct);

    /// <summary>
    /// Every item goes to Graph's "archive" folder whatever its direction.
    /// </summary>
    public async Task<int> MoveToArchiveAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                              string account, CancellationToken ct = default)
        => await ArchiveMoveAsync(items, account, "보관 이동",
            MailRetryManager.PendingOpType.Archive, _ => "archive", ct);

    /// <summary>
    /// Unarchive sends outgoing mail to sentitems and everything else to inbox.
    /// </summary>
    public async Task<int> RestoreFromArchiveAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                                   string account, CancellationToken ct = default)
        => await ArchiveMoveAsync(items, account, "보관 해제",
            MailRetryManager.PendingOpType.Unarchive, d => d.IsOutgoing ? "sentitems" : "inbox", ct);

    /// <summary>
    /// 보관함 이동/해제: 원장 선기록 후 항목별 move. 2xx면 이동으로 확정하고, 404면 메시지가 사라졌는지
    /// 다시 확인해 gone으로 확정한다. 미반영분은 원장에 남아 재시도된다. 반환은 실제 이동 건수.
    /// </summary>
    private async Task<int> ArchiveMoveAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                             string account, string opLabel,
                                             MailRetryManager.PendingOpType op,
                                             Func<EmailOperationsManager.MailDeletionDescriptor, string> destinationOf,
                                             CancellationToken ct)
    {
        // Enqueues entries the way WriteAheadEnqueue does, but the folder role comes from
        // IsOutgoing ("sent" or "inbox"), never from the descriptor's FolderRole. No eligible list
        // is kept, so both loops skip empty EmailIds on their own.
        foreach (var d in items)
        {
            if (string.IsNullOrEmpty(d.EmailId)) continue;
            _retry.EnqueuePendingOp(d.EmailId, op, account, 1,
                folderRole: d.IsOutgoing ? "sent" : "inbox",
                uid: (long)d.Uid, rfcMessageId: d.RfcMessageId);
        }
        var token = await AcquireOrReportAsync(account, "MailboxBackend." + opLabel);
        // Unlike the other batches, a missing token only logs a warning and returns 0 without
        // throwing. The queued entries are left for retry.
        if (token == null)
        {
            _log.Warn("⚠️ [GraphBackend] {Account} {Op} 0/{Total} — Graph 토큰 미획득(로컬 보관 축 유지 · 원장 → 재시도)",
                account, opLabel, items.Count);
            return 0;
        }
        var moved = 0;
        var gone = 0;
        foreach (var d in items)
        {
            if (string.IsNullOrEmpty(d.EmailId)) continue;
            var status = await MoveMessageStatusAsync(d.EmailId, destinationOf(d), token, account, ct);
            // A 2xx move confirms the ledger entry and counts as moved.
            if (status is >= 200 and < 300)
            {
                _retry.ConfirmPendingOp(d.EmailId, op, account);
                moved++;
                continue;
            }
            // A 404 on move counts as done only if a follow-up GET also returns 404. Then the
            // message is treated as already gone and its entry is confirmed so it is not retried
            // forever. Any other status, or a null from an exception, leaves the entry queued.
            if (status == 404 && await MessageGoneAsync(d.EmailId, token, account, ct))
            {
                _retry.ConfirmPendingOp(d.EmailId, op, account);
                gone++;
            }
        }
        // The check uses items.Count, which includes descriptors skipped for lacking an EmailId.
        if (moved + gone < items.Count)
            _log.Warn("⚠️ [GraphBackend] {Account} {Op} {Done}/{Total} gone={Gone} — 미반영분은 원장에 남아 30초 재시도",
                account, opLabel, moved, items.Count, gone);
        else
            _log.Info("✅ [GraphBackend] {Account} {Op} {Done}/{Total} gone={Gone}",
                account, opLabel, moved, items.Count, gone);
        // The returned count covers real moves only. Messages confirmed as gone are logged but not
        // included.
        return moved;
    }

    /// <summary>메시지가 더 이상 존재하지 않는지(GET 404) 확인한다. 404 Warn은 생략한다.</summary>
    private async Task<bool> MessageGoneAsync(string messageId, string token, string account, CancellationToken ct)
    {
        // $select=id keeps the response small, since only the status code is needed.
        var url = $"{GraphBase}/me/messages/{Uri.EscapeDataString(messageId)}?$select=id";
        var status = await SendForStatusAsync(HttpMethod.Get, url, null, token, account, "exists", ct, warnOnNotFound: false);
        // Only an explicit 404 means gone. A 200, any other error, or a null status from an
        // exception all return false, so the entry stays in the ledger.
        return status == 404;
    }

    private async Task<int> MoveBatchAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items,
                                           string destination, string opLabel,
                                           MailRetryManager.PendingOpType op, string sourceFolderRole,
                                           string account, CancellationToken ct)
    {
        // Shared path for trash, spam and spam-restore moves: write ahead, fetch one token, move
        // each eligible item, confirm each success, then let ReportBatch return the count or throw
        // on leftovers.
        var eligible = WriteAheadEnqueue(items, op, account, sourceFolderRole);
        var token = await AcquireOrReportAsync(account, $"MailboxBackend.{opLabel}");
        if (token == null)
            throw DeferredNoToken(opLabel, op, account, eligible.Count, items.Count);
        var moved = 0;
        foreach (var d in eligible)
        {
            if (await MoveMessageAsync(d.EmailId, destination, token, account, ct))
            {
                _retry.ConfirmPendingOp(d.EmailId, op, account);
                moved++;
            }
        }
        return ReportBatch(moved, eligible.Count, items.Count, opLabel, op, account, destination);
    }

    /// <summary>role에 "sent"가 있으면 보낸 메일함으로 복귀 — trash/spam/junk 외 role이 없고 발신 메일이어도 보낸 메일함, 그 밖은 inbox.</summary>
    private static bool ShouldRestoreToSent(EmailOperationsManager.MailDeletionDescriptor d)
    {
        // FolderRole may list several comma-separated roles. Empty pieces are dropped and
        // whitespace is trimmed, and a null role becomes no roles at all.
        var roles = (d.FolderRole ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var r in roles)
            if (string.Equals(r, "sent", StringComparison.OrdinalIgnoreCase)) return true;
        var hasOther = false;
        foreach (var r in roles)
        {
            var n = r.ToLowerInvariant();
            // Any role other than trash, spam or junk (compared in lower case) blocks the
            // fallback. For example, "inbox,trash" returns false even for outgoing mail.
            if (n != "trash" && n != "spam" && n != "junk") { hasOther = true; break; }
        }
        // With no roles, or only trash/spam/junk roles, the direction decides. For example,
        // "trash" with IsOutgoing true returns true.
        return !hasOther && d.IsOutgoing;
    }

    /// <summary>
    /// The message id is URL-escaped because Graph ids can contain characters such as '/' and '+'
    /// that would break the path.
    /// </summary>
    private async Task<bool> PatchMessageAsync(string messageId, string jsonBody, string token,
                                               string account, CancellationToken ct)
        => await SendAsync(new HttpMethod("PATCH"),
               $"{GraphBase}/me/messages/{Uri.EscapeDataString(messageId)}", jsonBody, token, account, "PATCH", ct);

    /// <summary>
    /// DELETE on the message resource carries no body. It removes the message rather than moving it
    /// to Deleted Items.
    /// </summary>
    private async Task<bool> DeleteMessageAsync(string messageId, string token, string account, CancellationToken ct)
        => await SendAsync(HttpMethod.Delete,
               $"{GraphBase}/me/messages/{Uri.EscapeDataString(messageId)}", null, token, account, "DELETE", ct);

    private async Task<bool> MoveMessageAsync(string messageId, string destination, string token,
                                              string account, CancellationToken ct)
    {
        // A null status from an exception fails the "is >= 200 and < 300" pattern, so exceptions
        // count as a failed move.
        var status = await MoveMessageStatusAsync(messageId, destination, token, account, ct);
        return status is >= 200 and < 300;
    }

    /// <summary>MoveMessageAsync의 status 변종. null(예외 흡수)은 호출부에서 실패로 본다.</summary>
    private async Task<int?> MoveMessageStatusAsync(string messageId, string destination, string token,
                                                    string account, CancellationToken ct)
    {
        var url = $"{GraphBase}/me/messages/{Uri.EscapeDataString(messageId)}/move";
        // The Graph move action takes a destinationId, which can be a folder id or a well-known
        // name such as "inbox" or "archive".
        return await SendForStatusAsync(HttpMethod.Post, url, "{\"destinationId\":\"" + destination + "\"}",
            token, account, "move", ct);
    }

    private async Task<bool> SendAsync(HttpMethod method, string url, string? jsonBody, string token,
                                       string account, string op, CancellationToken ct)
    {
        // Converts the status into a bool. A null status, meaning an exception, gives false.
        var status = await SendForStatusAsync(method, url, jsonBody, token, account, op, ct);
        return status is >= 200 and < 300;
    }

    /// <summary>
    /// HTTP status code를 돌려준다. warnOnNotFound=false면 404 Warn을 생략한다.
    /// 호출자 취소는 그대로 던지고, 그 밖의 예외는 로그를 남긴 뒤 null을 돌려준다.
    /// </summary>
    private async Task<int?> SendForStatusAsync(HttpMethod method, string url, string? jsonBody,
                                                string token, string account, string op,
                                                CancellationToken ct, bool warnOnNotFound = true)
    {
        // A client is created from the factory for each request.
        var client = _httpFactory.CreateClient();
        try
        {
            using var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Applied to every outgoing request before the body is attached.
            GraphImmutableID.ApplyImmutableIdPreference(req);
            if (jsonBody != null)
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // Links the caller's token to a 30-second timeout. Both end the send, but only a
            // caller cancellation passes the filter below.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            using var resp = await client.SendAsync(req, linked.Token);
            var status = (int)resp.StatusCode;
            // Non-success statuses are logged but still returned, so callers can tell a 404 apart
            // from other errors. The 404 warning is skipped only when warnOnNotFound is false.
            if (!resp.IsSuccessStatusCode && (warnOnNotFound || status != 404))
                _log.Warn("[GraphBackend] {Account} {Op} HTTP {Code}", account, op, status);
            return status;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates and stops the whole batch loop. A 30-second timeout
            // leaves ct uncancelled and falls through to the general catch instead.
            throw;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and other exceptions are logged by message only and turned
            // into null, which every caller treats as failure.
            _log.Warn("[GraphBackend] {Account} {Op} 실패: {Err}", account, op, ex.Message);
            return null;
        }
    }
}
