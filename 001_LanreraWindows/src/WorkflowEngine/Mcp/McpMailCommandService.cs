/*
 * Resolves MCP-supplied mail ids to local EmailEntity rows and changes their state (archive, read,
 * star, delete) on the mail server through a per-account backend, then in the per-account local
 * store. Every mutating entry point funnels through ApplyToAllAsync, which for each mail runs a
 * server action, then an optional local mutation, then an optional hook that fires only when a
 * local row was actually saved. A server failure surfaces as an exception, which skips that mail's
 * local update and is logged without stopping the loop. NormalizeFolderRole reduces a
 * comma-separated folder role to one routing folder, and ToRef projects entities into read-only
 * MCP references with attachment metadata.
 */
using MailKit;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// All fields are assigned once in the constructor and shared by every call, so the service keeps
/// no per-call state of its own.
/// </summary>
public sealed class McpMailCommandService : IMcpMailCommandService
{
    private readonly McpMailDataSource _data;
    private readonly PersistenceController _persistence;
    private readonly MailBackendResolver _backends;
    private readonly IWorkflowMailEndpointResolver _endpoints;
    /// <summary>
    /// Optional; when null, ApplyArchiveAsync falls back to updating locally first and then moving
    /// the mail on the server.
    /// </summary>
    private readonly MailArchiveService? _archive;
    private readonly ReadTrackingRecorder _readTracking;
    /// <summary>
    /// Optional; when null, NoteDraftDeleted publishes nothing.
    /// </summary>
    private readonly EventBus? _bus;

    public McpMailCommandService(McpMailDataSource data, PersistenceController persistence,
        MailBackendResolver backends, IWorkflowMailEndpointResolver endpoints,
        MailArchiveService archive = null,
        ReadTrackingRecorder readTracking = null,
        EventBus bus = null)
    {
        _data = data;
        _persistence = persistence;
        _backends = backends;
        _endpoints = endpoints;
        _archive = archive;
        // Falls back to a recorder built on the same persistence controller, so _readTracking is
        // never null.
        _readTracking = readTracking ?? new ReadTrackingRecorder(persistence);
        _bus = bus;
    }

    public async Task<IReadOnlyList<McpMailRef>> FetchEmailsAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        IReadOnlyList<EmailEntity> mails = await this._data.IdentifyAsync(ids, ct);
        // Output order and count follow what IdentifyAsync returns; ids it cannot resolve are
        // simply absent from the list.
        return mails.Select<EmailEntity, McpMailRef>(new Func<EmailEntity, McpMailRef>(ToRef)).ToList<McpMailRef>();
    }

    public Task<McpMailCommandResult> ArchiveAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default)
    {
        // The processed-by label is derived once from source and captured by the closure for every
        // mail in the batch.
        string by = EmailEntityExtensions.ProcessedByForSource(source);
        return ApplyToAllAsync(emailIds, "archive", (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)((EmailEntity e, CancellationToken c) => ApplyArchiveAsync(e, by, c)), ct);
    }

    public Task<McpMailCommandResult> MarkSeenAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default)
    {
        string by = EmailEntityExtensions.ProcessedByForSource(source);
        return ApplyToAllAsync(emailIds, "mark_read", (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)((EmailEntity e, CancellationToken c) => SetFlagAsync(e, MessageFlags.Seen, true, c)),
            ct, alsoLocal: e =>
            {
                e.IsRead = true;
                EmailEntityExtensions.SetProcessedByIfNil(e, by);
            },
            // 행위 기반 정법: 에이전트가 메일을 읽음으로 표시 = 읽기 근거(MCP 표면). id만
            // 던지고(Re-fetch 비용 0) 기록은 백그라운드. 본문 노출·메타 조작과 무관한 행위 신호.
            afterLocal: (e, c) => _readTracking.RecordAsync(e.Id, e.AccountEmail ?? "", "workflow_mcp", c));
    }

    public Task<McpMailCommandResult> MarkFlaggedAsync(IReadOnlyList<string> emailIds, bool flagged, string source, CancellationToken ct = default)
    {
        string by = EmailEntityExtensions.ProcessedByForSource(source);
        return ApplyToAllAsync(emailIds, flagged ? "star" : "unstar", (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)((EmailEntity e, CancellationToken c) => SetFlagAsync(e, MessageFlags.Flagged, flagged, c)),
            ct, alsoLocal: e =>
            {
                // The label is stamped only when the flag actually changes; starring an already
                // starred mail leaves the label alone.
                if (e.IsFlagged != flagged)
                    EmailEntityExtensions.SetProcessedByIfNil(e, by);
                e.IsFlagged = flagged;
            });
    }

    public Task<McpMailCommandResult> DeleteAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default)
    {
        string by = EmailEntityExtensions.ProcessedByForSource(source);
        return ApplyToAllAsync(
            emailIds, "delete",
            (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)ApplyDeleteAsync, ct,
            alsoLocal: e =>
            {
                // 이미 휴지통인 메일을 다시 지운 케이스는 라벨 박제 생략 — 사용자 원본 보존.
                if (!IsInTrash(e.FolderRole))
                    EmailEntityExtensions.SetProcessedByIfNil(e, by);
                // Overwrites any comma-separated role list with the single value "trash".
                e.FolderRole = "trash";
            },
            afterLocal: (e, _) =>
            {
                // ApplyToAllAsync only runs this hook when the local row was found and saved.
                NoteDraftDeleted(e);
                return Task.CompletedTask;
            });
    }

    private void NoteDraftDeleted(EmailEntity e)
    {
        // Nothing is published without a bus or an account, or when IsDraftToTrash rejects the
        // mail.
        if (_bus is null || string.IsNullOrEmpty(e.AccountEmail)) return;
        if (!EmailRepository.IsDraftToTrash(e.IsDraft, e.FolderRole, "trash")) return;
        // An exception thrown from Publish is logged with only the mail tag and exception type
        // name, so the delete itself still counts.
        try
        {
            _bus.Publish(new DraftDeleted(e.AccountEmail, e.Id, e.Uid, "trash"));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                "[McpMailCommand] 초안 삭제 신호 구독자 예외 — 무시 mail={Mail} code={Code}",
                LogPrivacy.MailTag(e.Id),
                ex.GetType().Name);
        }
    }

    private static bool IsInTrash(string folderRole)
    {
        // Matches any comma-separated entry case-insensitively; "inbox, Trash" gives true, and
        // null becomes "" and gives false.
        return (folderRole ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(t => string.Equals(t, "trash", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<int> SetReadAsync(IReadOnlyList<string> emailIds, bool isRead, CancellationToken ct = default)
    {
        // Unlike MarkSeenAsync, this stamps no processed-by label and records no read tracking.
        // Both fields of the result are built from the same count, so this returns the same number
        // that SetFlaggedAsync's SuccessCount would.
        int num = (await ApplyToAllAsync(emailIds, isRead ? "mark_read" : "mark_unread", (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)((EmailEntity e, CancellationToken c) => SetFlagAsync(e, MessageFlags.Seen, isRead, c)), ct, alsoLocal: e => e.IsRead = isRead)).UpdatedCount;
        return num;
    }

    public async Task<int> SetFlaggedAsync(IReadOnlyList<string> emailIds, bool flagged, CancellationToken ct = default)
    {
        int num = (await ApplyToAllAsync(emailIds, flagged ? "star" : "unstar", (Func<EmailEntity, CancellationToken, Task<ServerOutcome>>)((EmailEntity e, CancellationToken c) => SetFlagAsync(e, MessageFlags.Flagged, flagged, c)), ct, alsoLocal: e => e.IsFlagged = flagged)).SuccessCount;
        return num;
    }

    /// <summary>
    /// 서버 성공(=로컬 갱신 대상)은 성공으로 셈. 서버가 아직 로컬에 행이 없는 경우(백그라운드 스냅샷 연동
    /// 전 신규 도입, 이미 다른 경로로 이동됐거나 존재하지 않음) 예외는 카운트에서 빼고 ZeroAffected 경고로만 집계 — LLM은
    /// successCount=0 을 기반으로 "대상 없음" 자연어 응답 처리.
    /// </summary>
    private async Task<McpMailCommandResult> ApplyToAllAsync(
        IReadOnlyList<string> emailIds,
        string op,
        Func<EmailEntity, CancellationToken, Task<ServerOutcome>> imapAction,
        CancellationToken ct,
        Action<EmailEntity>? alsoLocal = null,
        Func<EmailEntity, CancellationToken, Task>? afterLocal = null)
    {
        // Ids that IdentifyAsync does not resolve are dropped silently and never reach the
        // counters or logs.
        IReadOnlyList<EmailEntity> mails = await this._data.IdentifyAsync(emailIds, ct);
        int localAffected = 0;
        foreach (EmailEntity e in mails)
        {
            try
            {
                // If the server action throws, control jumps to the catch and this mail's local
                // mutation and hook are skipped.
                ServerOutcome serverOutcome = await imapAction(e, ct);
                ServerOutcome outcome = serverOutcome;
                // Only Applied counts; NoEndpoint and NothingMoved still go on to the local update
                // below.
                if (outcome == ServerOutcome.Applied)
                    ++localAffected;
                // null means no local mutation was requested, false means the row was not found
                // locally, and true means it was saved.
                bool? localSaved = null;
                if (alsoLocal != null)
                    localSaved = await UpdateLocalAsync(e, alsoLocal, ct);
                if (localSaved == true)
                {
                    if (afterLocal != null)
                        await afterLocal(e, ct);
                }
                // The logged reason is "endpoint" for NoEndpoint and "zero" for NothingMoved.
                if (outcome != ServerOutcome.Applied)
                    Serilog.Log.Warning(
                        "[McpMailCommand] 서버 미반영 → 로컬만 적용 mail={Mail} op={Op} reason={Reason} local={Local}",
                        LogPrivacy.MailTag(e.Id),
                        op,
                        outcome == ServerOutcome.NoEndpoint ? "endpoint" : "zero",
                        localSaved.HasValue ? (localSaved.Value ? "saved" : "no_row") : "none");
            }
            catch (Exception ex)
            {
                // Any exception from the server call, the local save or the hook lands here; the
                // loop then continues with the next mail.
                Serilog.Log.Warning(ex, "[McpMailCommand] 상태 변경 실패: {Id}", LogPrivacy.MailTag(e.Id));
            }
        }
        // The count reflects server Applied outcomes only; local saves never add to it. With three
        // ids where two servers apply and one has no endpoint, the result is 2.
        return new McpMailCommandResult(localAffected, localAffected);
    }

    private async Task<ServerOutcome> SetFlagAsync(
        EmailEntity e, MessageFlags flag, bool set, CancellationToken ct)
    {
        string account, folderRole;
        // Without an account or IMAP endpoint, no server call is made.
        if (!TryEndpoint(e, out account, out _, out _, out folderRole))
            return ServerOutcome.NoEndpoint;
        IMailboxBackend backend = await this._backends.BackendForAsync(account, ct);
        MailboxItemRef item = new MailboxItemRef(e.Id, e.Uid, folderRole, e.RfcMessageID);
        // Seen routes to SetReadAsync; any other flag routes to SetFlaggedAsync.
        MailboxOpResult mailboxOpResult = flag != MessageFlags.Seen
            ? await backend.SetFlaggedAsync(item, set, account, ct)
            : await backend.SetReadAsync(item, set, account, ct);
        MailboxOpResult r = mailboxOpResult;
        if (r.IsSuccess)
            return ServerOutcome.Applied;
        // A failure throws rather than returning an outcome, so the caller skips the local update.
        // The reauth case names the account, and other failures carry the backend's reason.
        string message = r.Kind != MailboxOpKind.NeedsReauth
            ? $"[McpMailCommand] {flag} 변경 실패: {r.Reason}"
            : $"[McpMailCommand] {flag} 변경 실패 — 재동의 필요: {account}";
        throw new InvalidOperationException(message);
    }

    private async Task<ServerOutcome> ApplyDeleteAsync(EmailEntity e, CancellationToken ct)
    {
        string account, folderRole;
        if (!TryEndpoint(e, out account, out _, out _, out folderRole))
            return ServerOutcome.NoEndpoint;
        IMailboxBackend backend = await this._backends.BackendForAsync(account, ct);
        EmailOperationsManager.MailDeletionDescriptor descriptor = new EmailOperationsManager.MailDeletionDescriptor((uint)e.Uid, e.Id, e.RfcMessageID, folderRole, false);
        // A moved count of zero or less maps to NothingMoved, and the local trash mutation still
        // runs.
        return await backend.MoveToTrashAsync([descriptor], folderRole, account, ct) <= 0
            ? ServerOutcome.NothingMoved
            : ServerOutcome.Applied;
    }

    private async Task<ServerOutcome> ApplyArchiveAsync(EmailEntity e, string processedBy, CancellationToken ct)
    {
        // 보관 서비스가 있으면 원자 보관(로컬+서버 + 스냅샷 즉시 폐기) — 보관 메일이 계속 MCP로
        // 노출되던 강제 경로가 여기였다. 보관 서비스가 없거나 계정이 비면 기존 폴백.
        if (_archive is not null && !string.IsNullOrEmpty(e.AccountEmail))
        {
            // ArchiveAsync passes no local mutation, so the archive service alone handles the
            // local side here. NoLocalRow becomes NothingMoved, and every other outcome counts as
            // Applied.
            MailArchiveOutcome outcome = await this._archive.ArchiveAsync(
                new MailArchiveTarget(e.AccountEmail, e.Id, e.Uid, e.RfcMessageID,
                    e.FolderRole, e.IsOutgoing, e.IsArchived), ct, processedBy);
            return outcome == MailArchiveOutcome.NoLocalRow ? ServerOutcome.NothingMoved : ServerOutcome.Applied;
        }
        // Fallback path: the local row is marked archived first, and its result is ignored. The
        // lambda's e is the freshly loaded row, not the outer entity.
        await this.UpdateLocalAsync(e, e =>
        {
            if (!e.IsArchived)
                EmailEntityExtensions.SetProcessedByIfNil(e, processedBy);
            e.IsArchived = true;
        }, ct);
        // With no endpoint, the local change already made still counts as Applied.
        if (!TryEndpoint(e, out string account, out _, out _, out string folderRole))
            return ServerOutcome.Applied;
        try
        {
            // Backend lookup ignores cancellation, while the move itself still honours ct.
            IMailboxBackend backend = await _backends.BackendForAsync(account, CancellationToken.None);
            EmailOperationsManager.MailDeletionDescriptor descriptor =
                new(
                    (uint)e.Uid,
                    e.Id,
                    e.RfcMessageID,
                    folderRole,
                    e.IsOutgoing);
            await backend.MoveToArchiveAsync([descriptor], account, ct);
        }
        catch (Exception ex)
        {
            // A server-side archive failure is only logged. The mail still reports Applied because
            // the local flag was already set.
            Serilog.Log.Warning(ex, "[MCP][#2573] 보관 서버 반영 실패(로컬 축은 유지) id={Id}", LogPrivacy.MailTag(e.Id));
        }
        return ServerOutcome.Applied;
    }

    private bool TryEndpoint(EmailEntity e, out string account, out string host, out int port, out string folderRole)
    {
        // Outputs are filled before any early return, so folderRole is always normalized even when
        // false is returned. Callers discard host and port.
        account = e.AccountEmail ?? string.Empty;
        host = string.Empty;
        port = 0;
        folderRole = e.FolderRole ?? "inbox";
        folderRole = NormalizeFolderRole(folderRole);
        if (string.IsNullOrEmpty(account))
            return false;
        (string Host, int Port)? tuple = this._endpoints.ImapEndpoint(account);
        (string Host, int Port) valueOrDefault;
        // An account with no IMAP endpoint yields false, which callers map to NoEndpoint or treat
        // as local-only.
        if (!tuple.HasValue)
        {
            return false;
        }
        valueOrDefault = tuple.GetValueOrDefault();
        host = valueOrDefault.Host;
        port = valueOrDefault.Port;
        return true;
    }

    /// <summary>
    /// MetaContext가 복수 폴더 CSV(예: "inbox,received,sent")를 담을 수 있음. IMAP 라우팅용엔
    /// inbox > received > 기타 순으로 하나만 선택 — 같은 메일이 inbox·received에 공존해도
    /// 항상 같은 폴더로 라우팅되도록 결정적 순서 보장(이전엔 파싱 자체를 않아 CSV 통째로 SimpleName→IMAP 폴더명
    /// 매핑 실패 → 조용히 "INBOX" 폴백 → MCP 도착 보관/이동이 실제 메일과 어긋남).
    /// </summary>
    private static string NormalizeFolderRole(string folderRole)
    {
        // Examples: "sent,received" picks "received" and returns "inbox"; "sent,archive" returns
        // "sent"; "," and "" return "inbox". Matching here is case-sensitive, unlike IsInTrash.
        string[] parts = folderRole.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return "inbox";
        string chosen = parts.FirstOrDefault<string>(p => p == "inbox" || p == "received") ?? parts[0];
        return chosen != "received" ? chosen : "inbox";
    }

    // 실제 UPDATE가 일어났는지(=false면 대상 행이 이미 로컬에 없음) 호출자에 반환.
    private async Task<bool> UpdateLocalAsync(EmailEntity e, Action<EmailEntity> mutate, CancellationToken ct)
    {
        // Without an account, no store is opened and the result is false.
        if (string.IsNullOrEmpty(e.AccountEmail))
            return false;
        // Each call opens a fresh context on the account's own store and disposes it in the
        // finally block.
        EmailDbContext ctx = this._persistence.OpenStoreFor(e.AccountEmail!).Create();
        try
        {
            // The row is re-read by Id in this context, and that copy is mutated and saved; the
            // entity passed in is left unchanged.
            EmailEntity local = await ctx.Emails.FirstOrDefaultAsync(x => x.Id == e.Id, ct);
            bool updated;
            if (local == null)
                updated = false;
            else
            {
                mutate(local);
                await ctx.SaveChangesAsync(ct);
                updated = true;
            }
            return updated;
        }
        finally { if (ctx is not null) await ctx.DisposeAsync(); }
    }

    internal static McpMailRef ToRef(EmailEntity e)
    {
        string id = e.Id;
        string subject = e.Subject;
        string email = e.Email;
        string sender = e.Sender;
        string accountEmail = e.AccountEmail;
        bool isRead = e.IsRead;
        bool isFlagged = e.IsFlagged;
        bool isOutgoing = e.IsOutgoing;
        long threadId = e.ThreadID;
        DateTime? timestamp = e.Timestamp;
        string toRecipients = e.ToRecipients;
        string rfcMessageId = e.RfcMessageID;
        // Body text is derived from the plain and HTML bodies, either of which is null when Body
        // is missing.
        string body = EmailEntitySnapshot.BodyTextFor(e.Body?.ImapPlainBody, e.Body?.ImapHtmlBody);
        int hasAttachments;
        if (e.Body == null)
        {
            hasAttachments = 0;
        }
        else
        {
            // A mail without a body reports no attachments and a count of zero.
            hasAttachments = e.Body.HasAttachmentsHint ? 1 : 0;
        }
        int attachmentCount;
        if (e.Body == null)
        {
            attachmentCount = 0;
        }
        else
        {
            attachmentCount = e.Body.AttachmentsCount;
        }
        // MCP get_mail.attachments 에 local_path 절대경로 → 에이전트가 열 수 있도록.
        return new McpMailRef(
            id,
            subject,
            email,
            sender,
            accountEmail,
            isRead,
            isFlagged,
            isOutgoing,
            threadId,
            timestamp,
            toRecipients,
            rfcMessageId,
            body,
            hasAttachments != 0,
            attachmentCount,
            Attachments: (e.Body?.Attachments ?? new List<EmailAttachmentEntity>()).Select<EmailAttachmentEntity, McpAttachment>(a =>
            {
                string filename = a.Filename ?? "unknown";
                string mimeType = a.MimeType ?? "application/octet-stream";
                long size = a.Size;
                bool inline = a.IsInline;
                byte[] data = a.Data;
                // A null filename or MIME type gets a default. The availability flag is true when
                // stored bytes are non-empty or a local path is set.
                return new McpAttachment(filename, mimeType, size, inline, (data != null && data.Length > 0) || !string.IsNullOrEmpty(a.LocalPath), a.PartID, a.LocalPath);
            }).ToList<McpAttachment>(),
            References: EmailEntityInsightExtensions.ReferencesMessageIDs(e));
    }

    private enum ServerOutcome
    {
        /// <summary>서버가 실제 변경을 반영했음(=성공 카운트 대상).</summary>
        Applied,
        /// <summary>해당 메일 계정의 엔드포인트 조회 불가 — IMAP 경로 자체를 시도할 수 없었음.</summary>
        NoEndpoint,
        /// <summary>서버에서 실제로 처리된 메일이 없었음(예: 이동 대상 UID 없음).</summary>
        NothingMoved,
    }
}
