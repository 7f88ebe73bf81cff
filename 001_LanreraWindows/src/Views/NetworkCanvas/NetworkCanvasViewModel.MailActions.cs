/*
 * Loads canvas-visible mails from several accounts into one newest-first list, and runs the canvas
 * row actions (trash, archive, mark seen) per account. Delete and mark-seen first pass each
 * account through a permission gate. Trash works local-first: it saves the move, updates the
 * in-memory mail and removes it from RelatedEmails and RecentEmails, then pushes each source
 * folder's batch to the server in the background. A generic server failure undoes the stored and
 * in-memory move, and RecentlyMovedRegistry.Shared is marked before the local move and cleared on
 * that undo. Organization lookup by name and account label listing fall back to null or an empty
 * list on any problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 네트워크 캔버스 뷰 상태 — 계정별 메일 적재, 메일 행 동작(휴지통·보관·읽음), 조직 조회.
/// </summary>
public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
{
    // ── 계정별 메일 적재 — 캔버스에 보이는 메일만, 최신순 ──
    private async Task<List<EmailEntity>> CollectCanvasMailsAsync(IReadOnlyList<string> accounts, Func<EmailEntity, bool> predicate)
    {
        var merged = new List<EmailEntity>();
        foreach (var account in accounts)
        {
            var mails = await _emails.GetEmailsAsync(account, null, 0, 5000);
            merged.AddRange(mails.Where(e => IsCanvasMailVisible(e) && predicate(e)));
        }
        // Mails with no Timestamp count as DateTime.MinValue, so they sort after all dated mails
        // across every account.
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).ToList();
    }

    // ── 휴지통 이동 — 로컬에 먼저 옮기고 목록에서 빼고, 서버는 출발 폴더별로 백그라운드에서 반영 ──
    private async Task TrashOnCanvasAsync(string account, IReadOnlyList<EmailEntity> mails)
    {
        // Captures folder role, inbox type and archived flag before the loop below overwrites
        // them; both the rollback and the per-source grouping rely on these original values.
        var batch = mails.Select(m => (Mail: m, PrevFolderRole: m.FolderRole, PrevInboxType: m.InboxType, PrevArchived: m.IsArchived)).ToList();
        if (batch.Count == 0) return;
        // Ids are registered as moved to trash before any local write.
        RecentlyMovedRegistry.Shared.MarkMovedToTrashOrSpam(batch.Select(m => m.Mail.Id).ToArray());
        foreach (var m in batch)
        {
            // The stored move is saved before the in-memory fields change and the mail leaves both
            // visible lists.
            await _emails.ApplyLocalFolderMoveAsync(account, m.Mail.Id, "trash", "Trash", false);
            m.Mail.FolderRole = "trash";
            m.Mail.InboxType = "Trash";
            m.Mail.IsArchived = false;
            RelatedEmails.Remove(m.Mail);
            RecentEmails.Remove(m.Mail);
        }
        // Groups by original folder, with null treated as "inbox"; for example two inbox mails
        // plus one archived mail give two separate server pushes, each with its own source.
        foreach (var group in batch.GroupBy(m => m.PrevFolderRole ?? "inbox"))
        {
            var part = group.ToList();
            var descriptors = part.Select(m => new EmailOperationsManager.MailDeletionDescriptor((uint)m.Mail.Uid, m.Mail.Id, m.Mail.RfcMessageID, null, false)).ToArray();
            // Not awaited, so this method returns before the server answers; every outcome is
            // handled inside PushTrashToServerAsync.
            _ = Task.Run(() => PushTrashToServerAsync(account, descriptors, group.Key, part));
        }
    }

    // ── 휴지통 이동 서버 반영 — 실패하면 로컬 원복 + 알림 ──
    private async Task PushTrashToServerAsync(
        string account,
        EmailOperationsManager.MailDeletionDescriptor[] descriptors,
        string source,
        List<(EmailEntity Mail, string? PrevFolderRole, string? PrevInboxType, bool PrevArchived)> batch)
    {
        try
        {
            var backend = await _backends.BackendForAsync(account);
            int applied = await backend.MoveToTrashAsync(descriptors, source, account);
            // A partial server result is only logged; the local move stays in place.
            if (applied < descriptors.Length)
            {
                Log.Warning("[canvas] 휴지통 이동 서버 반영 {Applied}/{Total}통 — 나머지 서버 미반영 account={Account} from={Source} mail={Mail}",
                    applied, descriptors.Length, MaskForLog(account), EmailOperationsManager.RoleForLog(source),
                    ActionLog.Mails(batch.Select(m => m.Mail.Id)));
            }
        }
        catch (MailboxOpDeferredException deferred)
        {
            // A deferred operation is logged and left for later retry, with no rollback.
            Log.Warning("[canvas] 휴지통 이동 서버 미반영 — 원장 재시도 대기(롤백 안 함) account={Account} {Done}/{Total} reauth={Reauth}",
                MaskForLog(account), deferred.Succeeded, deferred.Total, deferred.NeedsReauth);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[canvas] 휴지통 이동 실패 — 로컬 원복 account={Account} n={N}", MaskForLog(account), batch.Count);
            // Any other failure clears the registry marks and restores each mail's stored folder.
            RecentlyMovedRegistry.Shared.Clear(batch.Select(m => m.Mail.Id).ToArray());
            foreach (var m in batch)
            {
                try
                {
                    // Missing previous values fall back to "inbox" and "Received"; one mail's
                    // restore failure is logged and the rest still run.
                    await _emails.ApplyLocalFolderMoveAsync(account, m.Mail.Id, m.PrevFolderRole ?? "inbox", m.PrevInboxType ?? "Received", m.PrevArchived);
                }
                catch (Exception restoreEx)
                {
                    Log.Warning(restoreEx, "[canvas] 휴지통 원복 저장 실패 {Id}", LogPrivacy.MailTag(m.Mail.Id));
                }
            }
            // When no localized text exists, the key itself is shown.
            var title = LocOrNull("trash.fail.title") ?? "trash.fail.title";
            var body = LocOrNull("trash.fail.body") ?? "trash.fail.body";
            // Entity fields are reset on the UI thread, together with the banner.
            UiThread.Post(() =>
            {
                foreach (var d in batch)
                {
                    d.Mail.FolderRole = d.PrevFolderRole;
                    d.Mail.InboxType = d.PrevInboxType;
                    d.Mail.IsArchived = d.PrevArchived;
                }
                UserNotice.Banner(title, body);
            });
        }
    }

    // ── 제안 조직 찾기 — 같은 이름의 로컬 조직 id, 없으면 null ──
    internal async Task<string?> FindLocalOrganizationIdAsync(string? orgName)
    {
        var target = (orgName ?? "").Trim();
        // A null or blank name returns null without touching the store.
        if (target.Length == 0)
            return null;
        try
        {
            var account = await StoreAccountAsync(nameof(FindLocalOrganizationIdAsync));
            if (string.IsNullOrEmpty(account))
                return null;
            var organizations = await _store.ListOrganizationsAsync(account);
            // Names are trimmed and compared case-insensitively; with duplicates the first listed
            // organization wins.
            var match = organizations.FirstOrDefault(o => string.Equals((o.Name ?? "").Trim(), target, StringComparison.OrdinalIgnoreCase));
            return match?.Id.ToString();
        }
        catch (Exception ex)
        {
            // Any exception is treated as not found.
            Log.Warning("[NetworkCanvas] 제안 조직 찾기 실패 — 없음으로 본다(수락하면 새로 만든다 · 같은 이름이면 저장소가 합친다) code={Code}", ex.GetType().Name);
            return null;
        }
    }

    // ── 계정 라벨 — 계정·메인 UI가 없거나 실패하면 빈 목록 ──
    public async Task<IReadOnlyList<string>> LabelCatalogForAccountAsync(string? account)
    {
        // A null account falls back to the session user, trimmed.
        var resolved = (account ?? _session.CurrentUserEmail)?.Trim();
        if (string.IsNullOrEmpty(resolved))
            return Array.Empty<string>();
        var main = TryMainUI();
        if (main is null)
            return Array.Empty<string>();
        try
        {
            return await main.LabelsForAccountAsync(resolved);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    // ── 메일 행 동작 — 발신 계정별 묶음, 한 묶음 실패는 나머지를 막지 않음. 첫 오류 문구를 돌려준다 ──
    public async Task<string?> PerformMailActionAsync(MailRowAction action, IReadOnlyList<EmailEntity> targets)
    {
        // Nothing to do is not an error, so null is returned.
        if (targets.Count == 0)
            return null;

        var rows = new List<(EmailEntity Mail, string Account)>();
        foreach (var mail in targets)
        {
            // Mails whose account cannot be resolved are dropped without notice.
            var account = (mail.AccountEmail ?? _session.CurrentUserEmail)?.Trim();
            if (!string.IsNullOrEmpty(account))
                rows.Add((mail, account));
        }
        if (rows.Count == 0)
            return LocOrNull("network.mailAccountNotFound");

        // Archive skips the gate. Each distinct account is checked once, case-insensitively, and
        // denied accounts lose all their rows. If every account is denied, the result is null.
        if (action != MailRowAction.Archive)
        {
            var denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in rows.Select(r => r.Account).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (await PermissionGate.DenyIfUnauthorizedAsync(account))
                    denied.Add(account);
            }
            rows = rows.Where(r => !denied.Contains(r.Account)).ToList();
            if (rows.Count == 0)
                return null;
        }

        string? firstError = null;
        // Accounts differing only in case form one group, acting under the first row's spelling.
        foreach (var group in rows.GroupBy(r => r.Account, StringComparer.OrdinalIgnoreCase))
        {
            var account = group.First().Account;
            var mails = group.Select(r => r.Mail).ToList();
            try
            {
                switch (action)
                {
                    case MailRowAction.Delete:
                        await TrashOnCanvasAsync(account, mails);
                        break;
                    case MailRowAction.Archive:
                        await ArchiveOnCanvasAsync(account, mails);
                        break;
                    case MailRowAction.MarkSeen:
                        await MarkSeenOnCanvasAsync(account, mails);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[canvas] 메일 동작 실패 — action={Action} account={Account} n={N} code={Code} (이 계정 묶음만 · 나머지는 계속)",
                    action.ToString(), MaskForLog(account), mails.Count, ActionLog.Code(ex));
                // Only the first failing group's message is returned: if the second and third of
                // three accounts fail, the second's message comes back and the third is only
                // logged.
                firstError ??= ex.Message;
            }
        }
        return firstError;
    }
}
