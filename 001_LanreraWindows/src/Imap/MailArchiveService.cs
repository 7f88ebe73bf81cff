using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

/// <summary>보관/보관 해제 대상 메일.</summary>
public readonly record struct MailArchiveTarget(
    string AccountEmail,
    string EmailId,
    long Uid,
    string RfcMessageId,
    string FolderRole,
    bool IsOutgoing,
    bool IsArchived);

/// <summary>보관/보관 해제 후 로컬 스토어에 기록할 위치.</summary>
public readonly record struct MailArchivePlacement(string FolderRole, string InboxType, bool IsArchived);

/// <summary>
/// 메일 보관 축의 단일 적용 진입점 — 로컬 스토어 갱신과 서버 반영을 <b>한 벌</b>로 합친다.
///
/// 로컬 갱신이 서버 반영보다 먼저(낙관적), 서버 실패는 로그만 남기고 로컬 변경은 유지한다.
/// 그리고 <b>이미 그 상태면 아무 일도 하지 않는다</b>.
/// </summary>
public sealed class MailArchiveService
{
    private readonly IEmailRepository _emails;
    private readonly Func<string, CancellationToken, Task<IMailboxBackend>> _backendFor;

    /// <summary>
    /// This adapts the resolver to the delegate form so tests can pass any backend factory.
    /// </summary>
    public MailArchiveService(IEmailRepository emails, MailBackendResolver backends)
        : this(emails, (account, ct) => backends.BackendForAsync(account, ct)) { }

    public MailArchiveService(IEmailRepository emails, Func<string, CancellationToken, Task<IMailboxBackend>> backendFor)
    {
        _emails = emails;
        _backendFor = backendFor;
    }

    /// <summary>
    /// 보관/보관 해제의 행위 계약 — 백엔드와 무관한 순수 결정 표.
    /// </summary>
    /// <param name="archive">true=보관, false=보관 해제.</param>
    /// <param name="isOutgoing">보낸 메일 여부 — 보관 해제의 복귀 칸(받은/보낸) 결정에만 쓰인다.</param>
    public static MailArchivePlacement PlacementFor(bool archive, bool isOutgoing)
        => archive
            ? new MailArchivePlacement("all_mail", "All Mail", true)
            : isOutgoing
                ? new MailArchivePlacement("sent", "Sent", false)
                : new MailArchivePlacement("inbox", "Received", false);

    /// <summary>보관 함으로 옮김: 로컬 범위를 보관 칸(All Mail)으로 다시 쓰고 서버에 반영한다.</summary>
    /// <param name="processedBy">맥락 귀속: 보관을 일으킨 화면/액션(예 "sidebar.drop"·"viewmodel.archive.single")이
    /// 로컬 행 스탬프에 함께 기록된다.</param>
    public Task<MailArchiveOutcome> ArchiveAsync(MailArchiveTarget target, CancellationToken ct = default, string? processedBy = null)
        => ApplyAsync(target, archive: true, ct, processedBy);

    /// <summary>보관 함에서 꺼냄: 로컬 범위를 방향 칸(받은/보낸 — 보낸 메일이면 보낸 편지함)으로 되돌리고 서버 반영.</summary>
    public Task<MailArchiveOutcome> UnarchiveAsync(MailArchiveTarget target, CancellationToken ct = default)
        => ApplyAsync(target, archive: false, ct, processedBy: null);

    private async Task<MailArchiveOutcome> ApplyAsync(MailArchiveTarget target, bool archive, CancellationToken ct, string? processedBy)
    {
        var op = archive ? "보관" : "보관 해제";

        // 이미 그 상태면 아무 일도 하지 않는다.
        if (target.IsArchived == archive)
        {
            // AlreadyInPlace means neither the store nor the server is touched.
            Serilog.Log.Information("[MailArchive] {Op} 건너뜀 — 이미 그 상태 id={Id}", op, LogPrivacy.MailTag(target.EmailId));
            return MailArchiveOutcome.AlreadyInPlace;
        }

        // Unarchive picks sent or inbox only from IsOutgoing, not from the folder the mail was in
        // before it was archived.
        var placement = PlacementFor(archive, target.IsOutgoing);

        // 1) 로컬 스토어를 서버 반영보다 먼저 갱신한다.
        var localApplied = await _emails.ApplyLocalFolderMoveAsync(target.AccountEmail, target.EmailId, placement.FolderRole, placement.InboxType, placement.IsArchived, ct, processedBy).ConfigureAwait(false);
        // With no local row, the server is never contacted, so the server state cannot get ahead
        // of the store.
        if (!localApplied)
        {
            Serilog.Log.Warning("[MailArchive] {Op} 로컬 저장 실패 — 스토어에 행 없음(서버 미전송) id={Id}", op, LogPrivacy.MailTag(target.EmailId));
            return MailArchiveOutcome.NoLocalRow;
        }

        // 최근 로컬 변경으로 표시한다.
        Imap.Sync.RecentLocalChangeRegistry.Shared.Mark([target.EmailId]);

        // The descriptor sent to the server carries the new folder role and archived flag, not the
        // ones the target held before the move.
        var reflected = target with
        {
            FolderRole = placement.FolderRole,
            IsArchived = placement.IsArchived,
        };

        // 2) 서버 반영 — 실패는 ReflectOnServerAsync 가 흡수한다(로컬 변경은 유지).
        _ = await ReflectOnServerAsync(reflected, archive, ct).ConfigureAwait(false);
        // Applied is returned even when the server step failed or returned 0; the local change
        // stands either way.
        return MailArchiveOutcome.Applied;
    }

    /// <summary>
    /// 서버 반영: 해당 계정 백엔드가 보관 축으로 이동/복귀한다.
    /// 반환값은 백엔드가 돌려준 건수이며, 건너뛰거나 실패하면 0.
    /// </summary>
    public async Task<int> ReflectOnServerAsync(MailArchiveTarget target, bool archive, CancellationToken ct = default)
    {
        var op = archive ? "보관" : "보관 해제";
        // An empty account or id makes the method return 0 without resolving a backend.
        if (string.IsNullOrEmpty(target.AccountEmail) || string.IsNullOrEmpty(target.EmailId))
        {
            Serilog.Log.Warning("[MailArchive] {Op} 서버 반영 건너뜀 — {Missing} 비어 있음 id={Id}",
                op, string.IsNullOrEmpty(target.AccountEmail) ? "account" : "email_id", LogPrivacy.MailTag(target.EmailId));
            return 0;
        }

        // A negative Uid is clamped to 0 before the cast to uint, so it cannot wrap around to a
        // large value.
        var descriptor = new EmailOperationsManager.MailDeletionDescriptor(
            (uint)Math.Max(target.Uid, 0L), target.EmailId, target.RfcMessageId, target.FolderRole, target.IsOutgoing);
        try
        {
            var backend = await _backendFor(target.AccountEmail, ct).ConfigureAwait(false);
            return archive
                ? await backend.MoveToArchiveAsync([descriptor], target.AccountEmail, ct).ConfigureAwait(false)
                : await backend.RestoreFromArchiveAsync([descriptor], target.AccountEmail, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller is rethrown. Other OperationCanceledExceptions
            // fall into the general handler and return 0.
            throw;
        }
        catch (Exception ex)
        {
            // 서버 반영 실패는 경고로 남기고 로컬 변경은 유지한다.
            Serilog.Log.Warning(ex, "[MailArchive][#2573] {Op} 서버 반영 실패(로컬 축은 유지) id={Id}", op, LogPrivacy.MailTag(target.EmailId));
            // Failures are only logged here, so the caller has no rollback to perform.
            return 0;
        }
    }
}
