using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 초안 저장·정리. IMAP 계정은 Drafts 폴더에 APPEND(초안 id = Drafts UID), Microsoft 계정은 Graph 초안
/// (초안 id = Graph message id), 네트워크가 없으면 기기에 .eml 로 둔다(초안 id = "local-draft:" 자리표시).
/// </summary>
public sealed class DraftComposer : ObservableObject
{
    private const string LocalPrefix = "local-draft:";

    private readonly LanreraImapClientFactory _factory;
    private readonly SpecialFolderPathResolver _resolver;
    private readonly GraphMailSender _graph;
    private readonly AccessTokenManager _tokens;
    private readonly AppPaths _paths;
    private readonly ImapLogger _log;
    private readonly PersistenceController _persistence;
    private readonly IEmailRepository _emails;
    private readonly ConcurrentDictionary<string, string> _localRows = new(StringComparer.Ordinal);
    private int _inFlight;

    public DraftComposer(LanreraImapClientFactory factory, SpecialFolderPathResolver resolver, GraphMailSender graph,
        AccessTokenManager tokens, AppPaths paths, ImapLogger log, PersistenceController persistence,
        IEmailRepository emails)
    {
        _factory = factory;
        _resolver = resolver;
        _graph = graph;
        _tokens = tokens;
        _paths = paths;
        _log = log;
        _persistence = persistence;
        _emails = emails;
    }

    /// <summary>저장·정리가 진행 중인지(활동 표시용).</summary>
    public bool HasInFlight => Volatile.Read(ref _inFlight) > 0;

    private string OfflineDir => Path.Combine(_paths.RootDir, "drafts-offline");

    /// <summary>초안 id 의 형태. 숫자면 Drafts UID, 자리표시 접두사면 기기 초안, 그 밖 비어 있지 않으면 Graph id.</summary>
    public static DraftIdKind ClassifyDraftId(string? draftId, out uint uid)
    {
        uid = 0;
        var id = draftId?.Trim();
        if (string.IsNullOrEmpty(id)) return DraftIdKind.None;
        if (uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uid) && uid > 0) return DraftIdKind.ImapUid;
        uid = 0;
        if (id.StartsWith(LocalPrefix, StringComparison.Ordinal)) return DraftIdKind.LocalPlaceholder;
        return DraftIdKind.GraphMessageId;
    }

    /// <summary>연결이 끊기거나 닿지 않아 생긴 실패인지 — 기기 저장으로 돌릴지 판단.</summary>
    public static bool IsNetworkFailure(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is OperationCanceledException) return false;
            if (e is SocketException or IOException or TimeoutException or HttpRequestException
                or ServiceNotConnectedException or ImapProtocolException)
                return true;
        }
        return false;
    }

    /// <summary>서버 초안 id → 동기화된 로컬 메일 행 id(저장한 적이 없으면 null).</summary>
    public string? LocalRowIdFor(string serverDraftId)
        => !string.IsNullOrEmpty(serverDraftId) && _localRows.TryGetValue(serverDraftId.Trim(), out var row) ? row : null;

    private void Begin()
    {
        Interlocked.Increment(ref _inFlight);
        OnPropertyChanged(nameof(HasInFlight));
    }

    private void End()
    {
        Interlocked.Decrement(ref _inFlight);
        OnPropertyChanged(nameof(HasInFlight));
    }

    private async Task<bool> IsGraphAccountAsync(string account)
        => string.Equals(await _tokens.MailProviderForAsync(account), "microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 서버에 초안을 저장하고 새 초안 id 를 돌려준다. replaceDraftId 가 있으면 저장 뒤 이전 초안을 지운다
    /// (Graph 는 같은 초안을 고쳐 쓴다). threadId 는 답장 초안의 스레드(기록용 — 스레드는 References 로 묶인다).
    /// </summary>
    public async Task<string> SaveDraftAsync(string account, string host, int port, MimeMessage message,
        CancellationToken ct = default, string? replaceDraftId = null, long? threadId = null)
    {
        Begin();
        try
        {
            string newId;
            if (await IsGraphAccountAsync(account))
            {
                var existing = ClassifyDraftId(replaceDraftId, out _) == DraftIdKind.GraphMessageId ? replaceDraftId : null;
                var (id, error) = await _graph.UpsertDraftAsync(account, message, existing, ct);
                if (id == null) throw new InvalidOperationException("Graph draft save failed: " + error);
                newId = id;
                _localRows[newId] = newId;
            }
            else
            {
                newId = await AppendImapDraftAsync(account, host, port, message, ct);
            }

            if (!string.IsNullOrEmpty(replaceDraftId) && !string.Equals(replaceDraftId, newId, StringComparison.Ordinal))
            {
                try { await RemoveAsync(account, host, port, replaceDraftId, false, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warn("[Draft] 이전 초안 정리 실패 — 새 초안은 저장됨 old={Old} code={Code}",
                        LogPrivacy.MailTag(replaceDraftId), ex.GetType().Name);
                }
            }
            _log.Info("[Draft] 초안 저장 {Account} draft={Id} thread={Thread}", LogPrivacy.MaskEmails(account),
                LogPrivacy.MailTag(newId), threadId.HasValue ? "있음" : "없음");
            return newId;
        }
        finally { End(); }
    }

    private async Task<string> AppendImapDraftAsync(string account, string host, int port, MimeMessage message, CancellationToken ct)
    {
        using var client = await _factory.ConnectAsync(account, host, port, ct);
        var path = await _resolver.ResolvePathAsync("drafts", account, client, ct)
            ?? throw new InvalidOperationException("Drafts folder not found for " + account);
        var drafts = await client.GetFolderAsync(path, ct);
        await drafts.OpenAsync(FolderAccess.ReadWrite, ct);
        var uid = await drafts.AppendAsync(new AppendRequest(message, MessageFlags.Draft | MessageFlags.Seen), ct);
        if (uid == null)
        {
            // Without UIDPLUS the server does not report the new UID; the newest draft with this
            // Message-ID is the one just appended.
            var found = await drafts.SearchAsync(MailKit.Search.SearchQuery.HeaderContains("Message-ID", message.MessageId ?? string.Empty), ct);
            uid = found.Count > 0 ? found.Max() : null;
        }
        if (uid == null) throw new InvalidOperationException("Draft appended but its UID could not be found");

        var newId = uid.Value.Id.ToString(CultureInfo.InvariantCulture);
        ulong gmailId = 0;
        if (client.Capabilities.HasFlag(ImapCapabilities.GMailExt1))
        {
            var summary = await drafts.FetchAsync(new[] { uid.Value }, MessageSummaryItems.GMailMessageId, ct);
            gmailId = summary.FirstOrDefault()?.GMailMessageId ?? 0;
        }
        _localRows[newId] = EmailIdKeyTool.Compute(gmailId, uid.Value.Id, drafts.FullName)!;
        await client.DisconnectAsync(true, ct);
        await InsertDraftRowAsync(account, _localRows[newId], uid.Value.Id, message, ct);
        return newId;
    }

    /// <summary>
    /// The appended draft's local row, under the id the Drafts sync gives the same message, as a sent
    /// mail's optimistic row reaches Sent: the Draft folder (and an approval that reads the draft)
    /// finds it before the next sync, which then updates this row.
    /// </summary>
    private async Task InsertDraftRowAsync(string account, string rowId, uint uid, MimeMessage message, CancellationToken ct)
    {
        try
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            if (await ctx.Emails.FindAsync(new object[] { rowId }, ct) is not null) return;
            static string? Addresses(InternetAddressList list)
            {
                var all = list.Mailboxes.Select(m => m.Address).Where(a => !string.IsNullOrEmpty(a)).ToList();
                return all.Count > 0 ? string.Join(",", all) : null;
            }
            var entity = new EmailEntity
            {
                Id = rowId,
                AccountEmail = account,
                Email = account,
                Sender = message.From.Mailboxes.FirstOrDefault()?.Name,
                Subject = BodyFetcher.ComposeSubjectWithSnippet(message.Subject, message.TextBody, message.HtmlBody) ?? message.Subject,
                Timestamp = DateTime.UtcNow,
                Uid = uid,
                ThreadID = MailHeaderTool.Resolve(0, 0, message.MessageId ?? string.Empty, message.References, message.InReplyTo),
                RfcMessageID = message.MessageId,
                ToRecipients = Addresses(message.To),
                FolderRole = "draft",
                InboxType = "Draft",
                IsDraft = true,
                IsRead = true,
                Body = new EmailBodyEntity
                {
                    Id = rowId,
                    ImapHtmlBody = message.HtmlBody,
                    ImapPlainBody = message.TextBody,
                    MimeType = message.HtmlBody is not null ? "text/html" : "text/plain",
                    HasBodyContent = true,
                    BodyFetchStatus = "done",
                    CcRecipients = Addresses(message.Cc),
                    BccRecipients = Addresses(message.Bcc),
                    HasAttachmentsHint = message.Attachments.Any(),
                    AttachmentsCount = (short)Math.Min(message.Attachments.Count(), short.MaxValue),
                },
            };
            ctx.Emails.Add(entity);
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The draft is on the server either way; its row then comes with the next Drafts sync.
            _log.Warn("[Draft] 초안 로컬 행 저장 실패 {Account} row={Row} code={Code}", LogPrivacy.MaskEmails(account),
                LogPrivacy.MailTag(rowId), ex.GetType().Name);
        }
    }

    /// <summary>네트워크 없이 기기에 초안을 둔다 — 자리표시 id 를 돌려준다. replaceDraftId 가 기기 초안이면 그것을 덮어쓴다.</summary>
    public async Task<string> SaveDraftOfflineAsync(string account, string host, int port, MimeMessage message,
        CancellationToken ct = default, string? replaceDraftId = null)
    {
        Begin();
        try
        {
            var id = ClassifyDraftId(replaceDraftId, out _) == DraftIdKind.LocalPlaceholder
                ? replaceDraftId!.Trim()
                : LocalPrefix + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(OfflineDir);
            await message.WriteToAsync(OfflineFile(id), ct);
            _log.Info("[Draft] 기기에 초안 저장 {Account} draft={Id}", LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(id));
            return id;
        }
        finally { End(); }
    }

    private string OfflineFile(string localId)
        => Path.Combine(OfflineDir, AppPaths.SafeEmailFileName(localId.Substring(LocalPrefix.Length)) + ".eml");

    /// <summary>
    /// 보낸 뒤(또는 버릴 때) 초안 정리 — toTrash 면 휴지통으로 옮기고, 아니면 영구삭제한다.
    /// </summary>
    public async Task FinalizeAfterSendAsync(string account, string host, int port, string draftId, bool toTrash = true,
        CancellationToken ct = default)
    {
        Begin();
        try { await RemoveAsync(account, host, port, draftId, toTrash, ct); }
        finally { End(); }
    }

    private async Task RemoveAsync(string account, string host, int port, string draftId, bool toTrash, CancellationToken ct)
    {
        switch (ClassifyDraftId(draftId, out var uid))
        {
            case DraftIdKind.None:
                return;
            case DraftIdKind.LocalPlaceholder:
                var file = OfflineFile(draftId.Trim());
                if (File.Exists(file)) File.Delete(file);
                return;
            case DraftIdKind.GraphMessageId:
                // A draft reopened from its synced row carries the row's "folder:uid" id, not the bare Drafts UID.
                if (EmailIdKeyTool.TryParseFolderScoped(draftId.Trim(), out var folderPath, out uid) && !await IsGraphAccountAsync(account))
                {
                    await RemoveImapAsync(account, host, port, folderPath, uid, toTrash, ct);
                    await DeleteDraftRowAsync(account, draftId.Trim(), ct);
                    return;
                }
                var error = await _graph.DeleteDraftMessageAsync(account, draftId.Trim(), ct);
                if (error != null) throw new InvalidOperationException("Graph draft delete failed: " + error);
                _localRows.TryRemove(draftId.Trim(), out _);
                return;
            case DraftIdKind.ImapUid:
                await RemoveImapAsync(account, host, port, null, uid, toTrash, ct);
                _localRows.TryRemove(draftId.Trim(), out var rowId);
                await DeleteDraftRowAsync(account, rowId, ct);
                return;
        }
    }

    /// <summary>Removes the draft with this UID from the folder (the Drafts folder when none is given).</summary>
    private async Task RemoveImapAsync(string account, string host, int port, string? folderPath, uint uid, bool toTrash, CancellationToken ct)
    {
        using (var client = await _factory.ConnectAsync(account, host, port, ct))
        {
            var path = folderPath ?? await _resolver.ResolvePathAsync("drafts", account, client, ct)
                ?? throw new InvalidOperationException("Drafts folder not found for " + account);
            var drafts = await client.GetFolderAsync(path, ct);
            await drafts.OpenAsync(FolderAccess.ReadWrite, ct);
            var target = new[] { new UniqueId(drafts.UidValidity, uid) };
            if (toTrash)
            {
                var trashPath = await _resolver.ResolvePathAsync("trash", account, client, ct)
                    ?? throw new InvalidOperationException("Trash folder not found for " + account);
                // The sync lists any mail flagged \Draft under Draft, whatever its folder: the trashed copy is no draft.
                await drafts.RemoveFlagsAsync(target, MessageFlags.Draft, true, ct);
                await drafts.MoveToAsync(target, await client.GetFolderAsync(trashPath, ct), ct);
            }
            else
            {
                await drafts.AddFlagsAsync(target, MessageFlags.Deleted, true, ct);
                if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await drafts.ExpungeAsync(target, ct);
                else await drafts.ExpungeAsync(ct);
            }
            await client.DisconnectAsync(true, ct);
        }
    }

    /// <summary>The removed draft's local row goes with it, as the next Drafts sync would take it away.</summary>
    private async Task DeleteDraftRowAsync(string account, string? rowId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(rowId)) return;
        try { await _emails.DeleteAsync(account, rowId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The draft is gone from the server either way; its row then goes with the next Drafts sync.
            _log.Warn("[Draft] 초안 로컬 행 삭제 실패 {Account} row={Row} code={Code}", LogPrivacy.MaskEmails(account),
                LogPrivacy.MailTag(rowId), ex.GetType().Name);
        }
    }
}
