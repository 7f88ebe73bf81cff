/*
 * Adapts mailbox operations for IMAP accounts to the shared backend interface: each call looks up
 * the account's stored host and port, then hands the request to the operations manager.
 * Single-item read, flag and label calls turn manager exceptions into a Failed result. Batch read
 * and label calls group items by folder role and return the items that threw or that resolved to
 * zero on the server. Label and archive changes reach the server only for accounts judged to be
 * Gmail; other accounts get success or 0 with nothing sent. Delete, trash, spam and restore calls
 * pass straight through once the host is resolved.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Cryptography;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Serilog;
using System.Net.Http;
using static Lanrera.Windows.Imap.EmailOperationsManager;

namespace Lanrera.Windows.Imap;

/// <summary>IMAP 백엔드 — 서버 반영은 <see cref="EmailOperationsManager"/>에 위임한다.
/// 단건 연산 실패는 Failed 결과, 일괄 연산 실패는 실패 항목 목록(호출 측이 재시도를 결정).</summary>
public sealed class ImapMailboxBackend : IMailboxBackend
{
    /// <summary>
    /// Performs every server-side change; this class only resolves host and port, groups items and
    /// interprets the counts and exceptions the manager returns.
    /// </summary>
    private readonly EmailOperationsManager _ops;
    /// <summary>
    /// Account profiles are read again on each host lookup and Gmail check, so one call may read
    /// the same profile twice.
    /// </summary>
    private readonly UserManager _users;
    /// <summary>
    /// Instance logger used for most messages; the non-Gmail archive branch writes through the
    /// static Serilog Log instead.
    /// </summary>
    private readonly ImapLogger _log;

    /// <summary>IMAP 라벨 이름 로깅 — 가명과 형태만 남긴다.</summary>
    private static string LabelForLog(string label)
    {
        // Logs a pseudonym plus the label's shape rather than the label text. Any exception from
        // the privacy helpers becomes "?", so logging cannot throw out of a label loop.
        try { return LogPrivacy.Pseudonym(label) + "(" + LogPrivacy.Shape(label) + ")"; }
        catch { return "?"; }
    }

    /// <summary>IMAP 실패 요약 — 예외 타입(+ImapCommandException이면 응답 상태) 한 줄.</summary>
    private static string ImapErr(Exception ex)
    {
        try
        {
            string type = ex.GetType().Name;
            // Command failures add MailKit's response status, so a NO reply logs as the type name
            // followed by that status in parentheses; every other exception logs as its bare type
            // name.
            return ex is ImapCommandException ice ? $"{type}({ice.Response})" : type;
        }
        catch { return "?"; }
    }

    public ImapMailboxBackend(EmailOperationsManager ops, UserManager users, ImapLogger log)
    {
        _ops = ops;
        _users = users;
        _log = log;
    }

    /// <summary>DB에 저장된 IMAP 호스트/포트(없으면 벤더 기본값).</summary>
    private async Task<(string Host, int Port)> ResolveHostAsync(string account, CancellationToken ct)
    {
        // A missing profile gives null, which the null-conditional reads below absorb.
        UserEntity user = await _users.GetAsync(account, ct);
        // An empty or absent stored host falls back to the first element of the provider's host
        // pair; a null provider is passed through to that lookup.
        string host = string.IsNullOrEmpty(user?.ImapHost) ? MailProviderPolicy.ResolveHosts(user?.Provider).Item1 : user.ImapHost!;
        // A positive stored port is kept, for example 143; zero, a negative value or no profile
        // gives 993, the standard IMAP-over-TLS port.
        int port = user != null && user.ImapPort > 0 ? user.ImapPort : 993;
        return (host, port);
    }

    /// <summary>읽음/안읽음 설정 — 실패는 Failed 결과.</summary>
    public async Task<MailboxOpResult> SetReadAsync(MailboxItemRef item, bool isRead, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        // Host resolution sits outside the try, so a profile lookup exception reaches the caller
        // instead of becoming a Failed result.
        try
        {
            // A missing folder role defaults to "inbox". A negative uid is clamped to 0 before the
            // unsigned cast; without the clamp, -1 would become 4294967295.
            await _ops.MarkReadAsync(account, host, port, item.FolderRole ?? "inbox",
                (uint)Math.Max(item.Uid, 0), isRead, ct, item.GraphId, item.RfcMessageId);
            return MailboxOpResult.Success;
        }
        catch (Exception ex)
        {
            // OperationCanceledException is caught here too, so a cancelled call reports Failed
            // instead of throwing.
            return MailboxOpResult.Failed(ex.Message);
        }
    }

    /// <summary>⭐ 설정/해제 — 실패는 Failed 결과.</summary>
    public async Task<MailboxOpResult> SetFlaggedAsync(MailboxItemRef item, bool flagged, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        try
        {
            await _ops.SetFlaggedAsync(account, host, port, item.FolderRole ?? "inbox",
                (uint)Math.Max(item.Uid, 0), flagged, ct, item.GraphId, item.RfcMessageId);
            return MailboxOpResult.Success;
        }
        catch (Exception ex)
        {
            return MailboxOpResult.Failed(ex.Message);
        }
    }

    /// <summary>IMAP 계정 라벨 추가 — Gmail 계정만 서버에 라벨을 단다(라벨마다 한 번).
    /// Gmail이 아니면 서버 반영 없이 성공. 라벨별 실패는 모아서 Failed 결과로 돌려준다.</summary>
    public async Task<MailboxOpResult> AddLabelsAsync(MailboxItemRef item,
        IReadOnlyList<string> labels, IReadOnlyList<string> labelsAfter, string account, CancellationToken ct = default)
    {
        // With an empty label list the method returns before any profile lookup or server call.
        if (labels.Count == 0)
            return MailboxOpResult.Success;

        // 라벨은 Gmail 고유 개념 — 라벨이 없는 서버는 로컬 축으로만 반영되고 서버 반영은 하지 않는다.
        if (!await IsGmailAsync(account, ct))
        {
            _log.Info("[ImapBackend] {Account} 라벨 서버 반영 없음(Gmail 아님 — 로컬 축만) — {N}개", account, labels.Count);
            return MailboxOpResult.Success;
        }

        (string host, int port) = await ResolveHostAsync(account, ct);
        // A single descriptor is built once and reused for every label in the loop.
        var descriptors = new[] { new MailDeletionDescriptor((uint)Math.Max(item.Uid, 0), item.GraphId, item.RfcMessageId) };
        // Label calls default to "all_mail" when the role is empty, whereas read and flag calls
        // default to "inbox".
        string folderRole = string.IsNullOrEmpty(item.FolderRole) ? "all_mail" : item.FolderRole!;
        var failures = new List<string>();
        foreach (string label in labels)
        {
            try
            {
                int done = await _ops.ApplyLabelByDescriptorsAsync(descriptors, account, host, port, folderRole, label, add: true, ct);
                // Zero applied only logs a warning, and the label still counts as a success; only
                // thrown exceptions are added to failures.
                if (done == 0)
                    _log.Warn("[ImapBackend] {Account} 라벨 '{Label}' 서버 반영 0건(대상 UID 미해석 또는 X-GM-EXT-1 없음)", account, LabelForLog(label));
            }
            catch (Exception ex)
            {
                // For example, if two of three labels throw, the result reads "라벨 2/3개 실패 — "
                // followed by both entries joined with " · ".
                failures.Add(LabelForLog(label) + ": " + ImapErr(ex));
            }
        }
        return failures.Count == 0 ? MailboxOpResult.Success
            : MailboxOpResult.Failed($"라벨 {failures.Count}/{labels.Count}개 실패 — {string.Join(" · ", failures)}");
    }

    /// <summary>Gmail 계정 여부 — 이메일 도메인(gmail.com/googlemail.com) 또는 저장된 공급자(google/gmail).</summary>
    private async Task<bool> IsGmailAsync(string account, CancellationToken ct)
    {
        // The provider is lowercased before comparison; a missing profile or a null provider gives
        // null, which matches neither name.
        string? provider = (await _users.GetAsync(account, ct))?.Provider?.ToLowerInvariant();
        // The address is trimmed and lowercased before the suffix test, so mixed case and
        // surrounding spaces still match either Gmail domain.
        bool gmail = account.Trim().ToLowerInvariant().EndsWith("@gmail.com", StringComparison.Ordinal)
            || account.Trim().ToLowerInvariant().EndsWith("@googlemail.com", StringComparison.Ordinal)
            || provider == "google" || provider == "gmail";
        return gmail;
    }

    /// <summary>읽음/안읽음 일괄(폴더별). 서버에서 0건으로 해석되거나 실패한 항목은 failed로 돌려준다.</summary>
    public async Task<IReadOnlyList<MailboxItemRef>> SetReadManyAsync(
        IReadOnlyList<MailboxItemRef> items, bool isRead, string account, CancellationToken ct = default)
    {
        // Holds the items the caller should retry; an empty list means every group was reported as
        // applied.
        var failed = new List<MailboxItemRef>();
        if (items.Count == 0)
            return failed;
        (string host, int port) = await ResolveHostAsync(account, ct);
        // Makes one server call per folder role, with items that have no role grouped under
        // "inbox".
        foreach (var byFolder in GroupByFolder(items, "inbox"))
        {
            var group = byFolder.Value;
            var descriptors = new List<MailDeletionDescriptor>(group.Count);
            foreach (MailboxItemRef i in group)
                descriptors.Add(new MailDeletionDescriptor((uint)Math.Max(i.Uid, 0), i.GraphId, i.RfcMessageId));
            try
            {
                int done = await _ops.SetFlagsByDescriptorsAsync(descriptors, account, host, port, byFolder.Key,
                    MessageFlags.Seen, isRead, ct);
                // Only a zero count fails the whole group. If 3 of 5 items apply, the manager
                // returns 3 and none of the five are returned as failed.
                if (done == 0)
                {
                    _log.Warn("[ImapBackend] {Account} 읽음 {Op} 0/{Total} — 대상 UID 미해석({Role})",
                        account, isRead ? "set" : "clear", group.Count, byFolder.Key);
                    failed.AddRange(group);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("[ImapBackend] {Account} 읽음 {Op} 실패({Role} {N}통 — 재시도 큐): {Err}",
                    account, isRead ? "set" : "clear", byFolder.Key, group.Count, ex.Message);
                failed.AddRange(group);
            }
        }
        return failed;
    }

    /// <summary>라벨 추가/제거 일괄(폴더별). uid가 있는 항목은 폴더당 한 배치, uid 없는 항목은
    /// 하나씩 따로 처리한다. Gmail이 아니면 서버 반영 없이 모두 적용된 것으로 본다.</summary>
    public async Task<MailboxLabelBatchResult> SetLabelManyAsync(
        IReadOnlyList<MailboxLabelChange> changes, string label, bool add, string account, CancellationToken ct = default)
    {
        // An empty or whitespace-only label returns AllApplied without a Gmail check or any server
        // call.
        string trimmed = label.Trim();
        if (changes.Count == 0 || trimmed.Length == 0)
            return MailboxLabelBatchResult.AllApplied;
        if (!await IsGmailAsync(account, ct))
        {
            _log.Info("[ImapBackend] {Account} 라벨 서버 반영 없음(Gmail 아님 — 로컬 축만) — {N}통", account, changes.Count);
            return MailboxLabelBatchResult.AllApplied;
        }
        (string host, int port) = await ResolveHostAsync(account, ct);
        var items = new List<MailboxItemRef>(changes.Count);
        foreach (MailboxLabelChange c in changes)
            items.Add(c.Item);
        var failed = new List<MailboxItemRef>();
        // Set only when a batch throws; a zero-count batch adds its items to failed but leaves
        // this false.
        bool queued = false;
        foreach (var byFolder in GroupByFolder(items, "all_mail"))
        {
            var batches = new List<List<MailboxItemRef>>();
            // Items with a positive uid share one batch, and every item without one becomes its
            // own batch. For example, uids 10, 0 and 12 give the batches [10, 12] and [0].
            var mapped = byFolder.Value.FindAll(i => i.Uid > 0);
            if (mapped.Count > 0)
                batches.Add(mapped);
            foreach (MailboxItemRef i in byFolder.Value)
                if (i.Uid <= 0)
                    batches.Add(new List<MailboxItemRef> { i });
            foreach (List<MailboxItemRef> batch in batches)
            {
                var descriptors = new List<MailDeletionDescriptor>(batch.Count);
                foreach (MailboxItemRef i in batch)
                    descriptors.Add(new MailDeletionDescriptor((uint)Math.Max(i.Uid, 0), i.GraphId, i.RfcMessageId));
                try
                {
                    // The trimmed label is sent, not the caller's original string.
                    int done = await _ops.ApplyLabelByDescriptorsAsync(descriptors, account, host, port, byFolder.Key, trimmed, add, ct);
                    if (done == 0)
                    {
                        _log.Warn("[ImapBackend] {Account} 라벨 '{Label}' 서버 반영 0건(대상 UID 미해석 또는 X-GM-EXT-1 없음) — {N}통",
                            account, LabelForLog(trimmed), batch.Count);
                        failed.AddRange(batch);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("[ImapBackend] {Account} 라벨 '{Label}' 실패({N}통 — 재시도 큐): {Err}",
                        account, LabelForLog(trimmed), batch.Count, ImapErr(ex));
                    failed.AddRange(batch);
                    queued = true;
                }
            }
        }
        // The failed items and the exception flag go to the result; the third argument is always
        // false here.
        return new MailboxLabelBatchResult(failed, queued, false);
    }

    /// <summary>폴더 역할별 묶음(삽입 순, 대소문자 무시) — 역할 없는 항목은 폴백 역할로.</summary>
    private static List<KeyValuePair<string, List<MailboxItemRef>>> GroupByFolder(
        IReadOnlyList<MailboxItemRef> items, string fallbackRole)
    {
        var groups = new List<KeyValuePair<string, List<MailboxItemRef>>>();
        // Case-insensitive lookup maps each role to its group's position. "Inbox" and "inbox"
        // share one group keyed by whichever spelling came first, and groups keep first-seen
        // order.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (MailboxItemRef i in items)
        {
            // Null and empty roles both fall back to the caller's role, so they join any group
            // already using that name.
            string role = string.IsNullOrEmpty(i.FolderRole) ? fallbackRole : i.FolderRole!;
            if (!index.TryGetValue(role, out int g))
            {
                g = groups.Count;
                index[role] = g;
                groups.Add(new KeyValuePair<string, List<MailboxItemRef>>(role, new List<MailboxItemRef>()));
            }
            groups[g].Value.Add(i);
        }
        return groups;
    }

    /// <summary>영구삭제.</summary>
    public async Task<int> PermanentlyDeleteAsync(IList<MailDeletionDescriptor> items, SourceFolder source, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        // Pure pass-through: the count returned is whatever the manager reports as deleted.
        return await _ops.PermanentlyDeleteAsync(items, account, host, port, source, ct);
    }

    /// <summary>휴지통으로.</summary>
    public async Task<int> MoveToTrashAsync(IList<MailDeletionDescriptor> items, string sourceFolderRole, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        return await _ops.MoveToTrashAsync(items, account, host, port, sourceFolderRole, ct);
    }

    /// <summary>스팸함으로.</summary>
    public async Task<int> MoveToSpamAsync(IList<MailDeletionDescriptor> items, string sourceFolderRole, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        return await _ops.MoveToSpamAsync(items, account, host, port, sourceFolderRole, ct);
    }

    /// <summary>휴지통에서 복원.</summary>
    public async Task<int> RestoreFromTrashAsync(IList<MailDeletionDescriptor> items, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        return await _ops.RestoreFromTrashAsync(items, account, host, port, ct);
    }

    /// <summary>스팸함에서 복원.</summary>
    public async Task<int> RestoreFromSpamAsync(IList<MailDeletionDescriptor> items, string account, CancellationToken ct = default)
    {
        (string host, int port) = await ResolveHostAsync(account, ct);
        return await _ops.RestoreFromSpamAsync(items, account, host, port, ct);
    }

    /// <summary>보관 — Gmail 계정만 서버에 반영.</summary>
    public async Task<int> MoveToArchiveAsync(IList<MailDeletionDescriptor> items, string account, CancellationToken ct = default)
        => await ArchiveOnServerAsync(items, account, true, ct);

    /// <summary>보관 해제 — Gmail 계정만 서버에 반영.</summary>
    public async Task<int> RestoreFromArchiveAsync(IList<MailDeletionDescriptor> items, string account, CancellationToken ct = default)
        => await ArchiveOnServerAsync(items, account, false, ct);

    /// <summary>보관/보관 해제 서버 반영 — Gmail이 아니면 no-op 0. 실패는 로그 후 0(취소는 전파).</summary>
    private async Task<int> ArchiveOnServerAsync(IList<MailDeletionDescriptor> items, string account, bool archive, CancellationToken ct)
    {
        string opLabel = archive ? "보관" : "보관 해제";
        // An empty list returns 0 before the Gmail check, so no profile lookup happens.
        if (items.Count == 0)
            return 0;
        // The Gmail check runs before host resolution. A non-Gmail account returns 0, the same
        // value a logged failure returns.
        if (!await IsGmailAsync(account, ct))
        {
            Log.Information("⏭\uFE0F [ImapBackend] {Account} {Op} 서버 반영 미지원(커스텀 IMAP — 로컬 축만) — {N}건 no-op",
                account, opLabel, items.Count);
            return 0;
        }
        try
        {
            (string host, int port) = await ResolveHostAsync(account, ct);
            int done = await _ops.ArchiveGmailAsync(items, account, host, port, archive, ct);
            _log.Info("[ImapBackend] {Account} {Op} 서버 반영 {N}/{Total}", account, opLabel, done, items.Count);
            return done;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn("[ImapBackend] {Account} {Op} 서버 반영 실패(원장 → 30초 재시도): {Err}", account, opLabel, ex.Message);
            return 0;
        }
    }
}
