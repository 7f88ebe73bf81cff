/*
 * Applies mail actions to an IMAP server: flag and Gmail label changes, moves to trash or spam,
 * restores, permanent deletes, emptying trash and Gmail archiving. Each public operation opens its
 * own connection through the client factory and maps a folder role to a mailbox with
 * FolderForRoleAsync. It opens that mailbox read-write, turns MailDeletionDescriptor items into
 * UIDs with ResolveUidsAsync and acts on them, closing the connection in a finally block. Batch
 * methods return how many UIDs were acted on, which can differ from the number of items given. The
 * single-message flag setters throw when nothing resolves.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Lanrera.Windows.Logger;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

/// <summary>
/// IMAP 서버 반영(읽음·별표·라벨·이동·복원·영구삭제·보관·휴지통 비우기).
/// 연산마다 인증된 연결을 하나 열고, 대상은 UID(없으면 Message-ID 검색)로 찾는다.
/// 일괄 연산은 서버에서 실제로 처리한 건수를 돌려준다.
/// </summary>
public sealed class EmailOperationsManager
{
    /// <summary>서버 연산 대상 한 통 — UID(0이면 미상), 로컬 Id, RFC Message-ID, 폴더 역할, 발신 여부.</summary>
    public sealed record MailDeletionDescriptor(uint Uid, string EmailId, string? RfcMessageId, string? FolderRole = null, bool IsOutgoing = false);

    /// <summary>영구삭제의 출발 폴더.</summary>
    public enum SourceFolder { Trash, Spam }

    private readonly LanreraImapClientFactory _factory;
    private readonly SpecialFolderPathResolver _resolver;
    private readonly ImapLogger _log;

    public EmailOperationsManager(LanreraImapClientFactory factory, SpecialFolderPathResolver resolver, ImapLogger log)
    {
        _factory = factory;
        _resolver = resolver;
        _log = log;
    }

    /// <summary>
    /// Matched case-insensitively. Only these roles appear verbatim in logs; any other role is
    /// pseudonymised by RoleForLog.
    /// </summary>
    private static readonly HashSet<string> KnownRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inbox", "sent", "draft", "drafts", "trash", "spam", "junk", "all_mail", "archive", "starred", "important",
    };

    /// <summary>로그용 폴더 역할 — 알려진 역할은 그대로, 그 밖(사용자 폴더·라벨)은 가명.</summary>
    public static string RoleForLog(string? role)
    {
        // Null, empty or blank gives "-", and a known role such as " Inbox " logs as "inbox".
        if (string.IsNullOrWhiteSpace(role)) return "-";
        var trimmed = role.Trim();
        if (KnownRoles.Contains(trimmed)) return trimmed.ToLowerInvariant();
        // A custom role is a folder path, so it is logged only as a pseudonym. If the pseudonym
        // call throws, the log gets "custom:?" and the operation goes on.
        try { return "custom:" + LogPrivacy.Pseudonym(trimmed); }
        catch { return "custom:?"; }
    }

    // ─── 폴더 해석 ───

    public async Task<string> ResolveTrashAsync(ImapClient client, string email, CancellationToken ct = default)
        => await _resolver.ResolvePathAsync("trash", email, client, ct)
           ?? throw new InvalidOperationException("Trash folder not found for " + email);

    /// <summary>
    /// Both resolvers throw when no folder is found, so callers stop before acting instead of
    /// working on some other folder.
    /// </summary>
    public async Task<string> ResolveSpamAsync(ImapClient client, string email, CancellationToken ct = default)
        => await _resolver.ResolvePathAsync("spam", email, client, ct)
           ?? throw new InvalidOperationException("Spam folder not found for " + email);

    /// <summary>폴더 역할 → IMAP 폴더. 쉼표로 이어진 역할 목록은 첫 역할을 쓴다.</summary>
    private async Task<IMailFolder> FolderForRoleAsync(ImapClient client, string email, string? role, CancellationToken ct)
    {
        // Only the first role of a comma-separated list counts, so "inbox,starred" opens INBOX. A
        // null role, or one that splits to nothing such as "", falls back to inbox.
        var first = (role ?? "inbox").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "inbox";
        // Lowercased so that "Trash" and "TRASH" reach the same case.
        switch (first.ToLowerInvariant())
        {
            case "inbox":
                return client.Inbox;
            case "trash":
                return await client.GetFolderAsync(await ResolveTrashAsync(client, email, ct), ct);
            case "spam":
            case "junk":
                return await client.GetFolderAsync(await ResolveSpamAsync(client, email, ct), ct);
            case "draft":
            case "drafts":
                return await client.GetFolderAsync(await _resolver.ResolvePathAsync("drafts", email, client, ct)
                    ?? throw new InvalidOperationException("Drafts folder not found for " + email), ct);
            case "sent":
                // Sent is found by its special-use attribute rather than through the path
                // resolver.
                return await SpecialUseFolderAsync(client, SpecialFolder.Sent, FolderAttributes.Sent, ct)
                    ?? throw new InvalidOperationException("Sent folder not found for " + email);
            case "all_mail":
            case "archive":
                // Tries \All first and falls back to \Archive, so "archive" still resolves on a
                // server that only has an Archive folder.
                return await SpecialUseFolderAsync(client, SpecialFolder.All, FolderAttributes.All, ct)
                    ?? await SpecialUseFolderAsync(client, SpecialFolder.Archive, FolderAttributes.Archive, ct)
                    ?? throw new InvalidOperationException("All-mail folder not found for " + email);
            default:
                // A custom folder role is its IMAP path.
                return await client.GetFolderAsync(first, ct);
        }
    }

    private static async Task<IMailFolder?> SpecialUseFolderAsync(ImapClient client, SpecialFolder special, FolderAttributes attr, CancellationToken ct)
    {
        // With SPECIAL-USE or XLIST the client already knows its special folders. GetFolder can
        // still throw NotSupportedException, which drops through to the listing below.
        if ((client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            try
            {
                var f = client.GetFolder(special);
                if (f != null) return f;
            }
            catch (NotSupportedException) { }
        }
        // Otherwise every folder under the personal namespace is listed and the first one carrying
        // the attribute wins. With no personal namespace the result is null, and the caller throws
        // its not-found error.
        var root = ImapNamespaces.TryPersonalRoot(client);
        if (root == null) return null;
        var listing = await SpecialFolderPathResolver.CollectAllAsync(root, ct);
        return listing.Folders?.FirstOrDefault(f => f.Attributes.HasFlag(attr));
    }

    /// <summary>
    /// 폴더 안의 대상 UID. preferMessageId 이면(이동 후 UID가 바뀐 폴더) Message-ID 검색을 먼저 쓴다.
    /// UID 가 0 이거나 Message-ID 가 없는 항목은 나머지 방법으로만 찾는다.
    /// </summary>
    private static async Task<List<UniqueId>> ResolveUidsAsync(IMailFolder folder, IEnumerable<MailDeletionDescriptor> items,
        bool preferMessageId, CancellationToken ct)
    {
        // For each item, a Message-ID header search runs first when preferMessageId is set or the
        // UID is 0, and every match is taken. A search miss ends that item in prefer mode;
        // otherwise a nonzero UID is used directly. So in prefer mode an item without a Message-ID
        // adds nothing, and a UID-0 item without one never resolves.
        var uids = new List<UniqueId>();
        foreach (var d in items)
        {
            var rfc = d.RfcMessageId?.Trim();
            if ((preferMessageId || d.Uid == 0) && !string.IsNullOrEmpty(rfc))
            {
                // Angle brackets are stripped, so "<a@b>" searches for "a@b". HeaderContains is a
                // substring match, so all hits are kept.
                var found = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", rfc.Trim('<', '>')), ct);
                if (found.Count > 0)
                {
                    uids.AddRange(found);
                    continue;
                }
                if (preferMessageId) continue;
            }
            // The stored UID is paired with the folder's current UIDVALIDITY; whether that UID
            // still exists is left to the server.
            if (d.Uid > 0 && !preferMessageId)
                uids.Add(new UniqueId(folder.UidValidity, d.Uid));
        }
        // Drops duplicates, such as two items sharing one Message-ID, so the returned count is one
        // per message.
        return uids.Distinct().ToList();
    }

    private async Task<ImapClient> ConnectAsync(string account, string host, int port, CancellationToken ct)
        => await _factory.ConnectAsync(account, host, port, ct);

    private static async Task CloseAsync(ImapClient client)
    {
        // Disconnecting with quit sends LOGOUT. Any error here is swallowed so it cannot replace
        // the operation's own result or exception in the finally blocks.
        try { if (client.IsConnected) await client.DisconnectAsync(true); }
        catch { /* 연결 정리 실패는 결과에 영향 없음 */ }
    }

    // ─── 플래그 ───

    public Task MarkReadAsync(string account, string host, int port, string folderRole, uint uid, bool isRead,
        CancellationToken ct = default, string? graphId = null, string? rfcMessageId = null)
        => SetSingleFlagAsync(account, host, port, folderRole, uid, MessageFlags.Seen, isRead, ct, graphId, rfcMessageId);

    public Task SetFlaggedAsync(string account, string host, int port, string folderRole, uint uid, bool flagged,
        CancellationToken ct = default, string? graphId = null, string? rfcMessageId = null)
        => SetSingleFlagAsync(account, host, port, folderRole, uid, MessageFlags.Flagged, flagged, ct, graphId, rfcMessageId);

    private async Task SetSingleFlagAsync(string account, string host, int port, string folderRole, uint uid,
        MessageFlags flag, bool add, CancellationToken ct, string? emailId, string? rfcMessageId)
    {
        // A single message is wrapped in a descriptor and sent down the batch path. A zero count
        // means neither the UID nor the Message-ID found the message, and this is thrown so
        // single-message callers see the failure.
        var done = await SetFlagsByDescriptorsAsync(
            new[] { new MailDeletionDescriptor(uid, emailId ?? string.Empty, rfcMessageId) },
            account, host, port, folderRole, flag, add, ct);
        if (done == 0)
            throw new InvalidOperationException($"UID not resolved in {RoleForLog(folderRole)}");
    }

    public async Task<int> SetFlagsByDescriptorsAsync(IEnumerable<MailDeletionDescriptor> items, string account, string host, int port,
        string folderRole, MessageFlags flags, bool add, CancellationToken ct = default)
    {
        // The connection is made before the try block, so a failed connect throws without reaching
        // CloseAsync.
        var client = await ConnectAsync(account, host, port, ct);
        try
        {
            var folder = await FolderForRoleAsync(client, account, folderRole, ct);
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);
            // Message-ID search runs only for UID-0 items here, because the UIDs were recorded for
            // this same folder.
            var uids = await ResolveUidsAsync(folder, items, false, ct);
            if (uids.Count == 0) return 0;
            // The silent flag asks the server not to echo the new flags back.
            if (add) await folder.AddFlagsAsync(uids, flags, true, ct);
            else await folder.RemoveFlagsAsync(uids, flags, true, ct);
            return uids.Count;
        }
        finally { await CloseAsync(client); }
    }

    /// <summary>Gmail 라벨 추가/제거 — X-GM-EXT-1 이 없으면 0.</summary>
    public async Task<int> ApplyLabelByDescriptorsAsync(IEnumerable<MailDeletionDescriptor> items, string account, string host, int port,
        string folderRole, string label, bool add, CancellationToken ct = default)
    {
        var client = await ConnectAsync(account, host, port, ct);
        try
        {
            // Without X-GM-EXT-1 the server has no labels, so 0 is returned before any folder
            // work.
            if (!client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)) return 0;
            var folder = await FolderForRoleAsync(client, account, folderRole, ct);
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);
            var uids = await ResolveUidsAsync(folder, items, false, ct);
            if (uids.Count == 0) return 0;
            if (add) await folder.AddLabelsAsync(uids, new[] { label }, true, ct);
            else await folder.RemoveLabelsAsync(uids, new[] { label }, true, ct);
            return uids.Count;
        }
        finally { await CloseAsync(client); }
    }

    // ─── 이동 ───

    public Task<int> MoveToTrashAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        string sourceFolderRole, CancellationToken ct = default)
        => MoveAsync(items, account, host, port, sourceFolderRole, "trash", false, ct);

    public Task<int> MoveToSpamAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        string sourceFolderRole, CancellationToken ct = default)
        => MoveAsync(items, account, host, port, sourceFolderRole, "spam", false, ct);

    public async Task<int> RestoreFromTrashAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        CancellationToken ct = default)
    {
        // 보낸 메일은 보낸 메일함으로, 그 밖은 받은편지함으로 돌려보낸다.
        var toSent = items.Where(ShouldRestoreToSent).ToList();
        var toInbox = items.Where(d => !ShouldRestoreToSent(d)).ToList();
        var done = 0;
        // Each group opens its own connection. preferMessageId is true because a message's UID in
        // Trash is not the UID recorded before it was moved there. The two move counts are summed.
        if (toInbox.Count > 0) done += await MoveAsync(toInbox, account, host, port, "trash", "inbox", true, ct);
        if (toSent.Count > 0) done += await MoveAsync(toSent, account, host, port, "trash", "sent", true, ct);
        return done;
    }

    public Task<int> RestoreFromSpamAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        CancellationToken ct = default)
        => MoveAsync(items, account, host, port, "spam", "inbox", true, ct);

    /// <summary>역할에 sent 가 있거나, 휴지통·스팸 말고 다른 역할이 없고 발신 메일이면 보낸 메일함으로.</summary>
    private static bool ShouldRestoreToSent(MailDeletionDescriptor d)
    {
        // For example, "sent,trash" goes to Sent, and "trash" alone with IsOutgoing also goes to
        // Sent. "trash,inbox" goes to Inbox even when outgoing, and a null role with IsOutgoing
        // goes to Sent.
        var roles = (d.FolderRole ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (roles.Any(r => string.Equals(r, "sent", StringComparison.OrdinalIgnoreCase))) return true;
        var hasOther = roles.Any(r => r.ToLowerInvariant() is not ("trash" or "spam" or "junk"));
        return !hasOther && d.IsOutgoing;
    }

    private async Task<int> MoveAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        string sourceRole, string destinationRole, bool preferMessageId, CancellationToken ct)
    {
        // An empty list returns 0 without connecting.
        if (items.Count == 0) return 0;
        var client = await ConnectAsync(account, host, port, ct);
        try
        {
            var source = await FolderForRoleAsync(client, account, sourceRole, ct);
            // Both folders are resolved before anything changes, so a missing destination throws
            // while the source is still untouched.
            var destination = await FolderForRoleAsync(client, account, destinationRole, ct);
            await source.OpenAsync(FolderAccess.ReadWrite, ct);
            var uids = await ResolveUidsAsync(source, items, preferMessageId, ct);
            // Zero resolved UIDs are logged and returned as 0 instead of thrown, leaving the
            // decision to the caller.
            if (uids.Count == 0)
            {
                _log.Warn("[EmailOps] {Account} 이동 {From}→{To} 대상 UID 미해석 0/{Total}",
                    account, RoleForLog(sourceRole), RoleForLog(destinationRole), items.Count);
                return 0;
            }
            // The sync lists any mail flagged \Draft under Draft, whatever its folder: a trashed draft is no draft.
            if (destinationRole == "trash") await source.RemoveFlagsAsync(uids, MessageFlags.Draft, true, ct);
            await source.MoveToAsync(uids, destination, ct);
            // Logs resolved against requested, for example 3/4 when one item matched no UID.
            _log.Info("[EmailOps] {Account} 이동 {From}→{To} {Done}/{Total}",
                account, RoleForLog(sourceRole), RoleForLog(destinationRole), uids.Count, items.Count);
            return uids.Count;
        }
        finally { await CloseAsync(client); }
    }

    // ─── 삭제 ───

    public async Task<int> PermanentlyDeleteAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        SourceFolder source, CancellationToken ct = default)
    {
        if (items.Count == 0) return 0;
        var client = await ConnectAsync(account, host, port, ct);
        try
        {
            // The enum picks the role, with Spam mapping to "spam" and anything else to "trash".
            var folder = await FolderForRoleAsync(client, account, source == SourceFolder.Spam ? "spam" : "trash", ct);
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);
            // Message-ID comes first because UIDs recorded before a move into Trash or Spam do not
            // hold there. An item without a Message-ID is not deleted.
            var uids = await ResolveUidsAsync(folder, items, true, ct);
            if (uids.Count == 0) return 0;
            await DeleteUidsAsync(client, folder, uids, ct);
            _log.Info("[EmailOps] {Account} 영구삭제({Source}) {Done}/{Total}", account, source, uids.Count, items.Count);
            return uids.Count;
        }
        finally { await CloseAsync(client); }
    }

    private static async Task DeleteUidsAsync(ImapClient client, IMailFolder folder, IList<UniqueId> uids, CancellationToken ct)
    {
        // Marks the messages \Deleted. With UIDPLUS only these UIDs are expunged; a plain EXPUNGE
        // removes every message in the folder that is already marked \Deleted, not just these.
        await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, ct);
        if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(uids, ct);
        else await folder.ExpungeAsync(ct);
    }

    /// <summary>휴지통 비우기 — 휴지통의 모든 메일을 지운다.</summary>
    public async Task EmptyTrashAsync(string email, string host, int port, CancellationToken ct = default)
    {
        var client = await ConnectAsync(email, host, port, ct);
        try
        {
            var trash = await FolderForRoleAsync(client, email, "trash", ct);
            await trash.OpenAsync(FolderAccess.ReadWrite, ct);
            // SearchQuery.All returns every UID now in Trash. With none the delete is skipped, but
            // a count of 0 is still logged.
            var all = await trash.SearchAsync(SearchQuery.All, ct);
            if (all.Count > 0) await DeleteUidsAsync(client, trash, all, ct);
            _log.Info("[EmailOps] {Account} 휴지통 비우기 {N}통", email, all.Count);
        }
        finally { await CloseAsync(client); }
    }

    // ─── Gmail 보관 ───

    /// <summary>
    /// Gmail 보관 = 전체 메일함에서 \Inbox 라벨 제거, 보관 해제 = \Inbox 라벨 추가.
    /// 발신 메일의 보관 해제는 받은편지함에 넣지 않고 처리된 것으로 센다.
    /// </summary>
    public async Task<int> ArchiveGmailAsync(IList<MailDeletionDescriptor> items, string account, string host, int port,
        bool archive, CancellationToken ct = default)
    {
        if (items.Count == 0) return 0;
        // Unarchiving an outgoing message is skipped but counted as done. For example, 5 items
        // with 2 outgoing and archive false give 3 targets and skipped = 2; if all 3 resolve, 5 is
        // returned.
        var targets = archive ? items.ToList() : items.Where(d => !d.IsOutgoing).ToList();
        var skipped = items.Count - targets.Count;
        // When every item is skipped, their count is returned without connecting.
        if (targets.Count == 0) return skipped;
        var client = await ConnectAsync(account, host, port, ct);
        try
        {
            // Without X-GM-EXT-1 the result is 0, and skipped items are not counted either.
            if (!client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)) return 0;
            var allMail = await FolderForRoleAsync(client, account, "all_mail", ct);
            await allMail.OpenAsync(FolderAccess.ReadWrite, ct);
            // UIDs recorded for another folder do not hold in All Mail, so only an all_mail UID is
            // used directly; every other item is found by Message-ID.
            var byUid = targets.Where(d => string.Equals(d.FolderRole, "all_mail", StringComparison.OrdinalIgnoreCase)).ToList();
            var uids = await ResolveUidsAsync(allMail, byUid, false, ct);
            // Except uses record value equality to leave the items from other folders, which are
            // found by Message-ID only.
            uids.AddRange(await ResolveUidsAsync(allMail, targets.Except(byUid), true, ct));
            // Merges the UIDs of both lists, so a message reached both ways counts once.
            uids = uids.Distinct().ToList();
            if (uids.Count == 0) return skipped;
            // In Gmail, archiving removes the \Inbox label in All Mail, and the message itself
            // stays there. Unarchiving adds the label back.
            if (archive) await allMail.RemoveLabelsAsync(uids, new[] { "\\Inbox" }, true, ct);
            else await allMail.AddLabelsAsync(uids, new[] { "\\Inbox" }, true, ct);
            return uids.Count + skipped;
        }
        finally { await CloseAsync(client); }
    }
}
