using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Serilog;

// MainUIViewModel partial — 메일 동사: 폴더 이동 로컬 선반영(ApplyLocalFolderMoveAsync) ·
// 휴지통/스팸 복원(RestoreAsync/RestoreManyAsync) · 영구 삭제 단건(DeleteForeverAsync).
namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel
{
    /// <summary>
    /// 폴더 이동이 공유하는 '로컬 선반영' — 엔티티 필드를 바꾸고 저장소에 반영한다.
    /// 투어 샘플 메일과 계정을 알 수 없는 메일은 저장하지 않고, 저장 실패는 로그만 남긴다.
    /// </summary>
    private async Task ApplyLocalFolderMoveAsync(EmailEntity e, string folderRole, string inboxType, bool? isArchived = null, string? processedBy = null)
    {
        e.FolderRole = folderRole;
        e.InboxType = inboxType;
        if (isArchived is { } a) e.IsArchived = a;
        if (processedBy != null) e.SetProcessedByIfNil(processedBy);
        var account = e.AccountEmail ?? Navigator.SelectedEmailAccount;
        // Tour mail only changes in memory. The entity fields above are still updated.
        if (IsTourDemoEmail(e)) return;                                       // 투어 샘플 — 로컬 전용 메일
        if (string.IsNullOrEmpty(account))
        {
            Log.Warning("[MainUI] 폴더 이동 로컬 반영 건너뜀 — 계정 없음 mail={Mail} role={Role}", LogPrivacy.MailTag(e.Id), folderRole);
            return;
        }
        // The echo is registered before the store write, so the change notification this write
        // triggers is recognised as our own.
        NoteSelfEcho(e.Id);                                                  // 자기 에코 흡수 등록
        try
        {
            await Task.Run(() => _emailRepo.ApplyLocalFolderMoveAsync(
                account, e.Id, folderRole, inboxType, isArchived,
                processedBy: processedBy));
        }
        catch (Exception ex)
        {
            // A store failure is swallowed, so callers go on as if the local move succeeded.
            Log.Warning(ex, "[MainUI] 폴더 이동 로컬 반영 실패 mail={Mail} role={Role}", LogPrivacy.MailTag(e.Id), folderRole);
        }
    }

    /// <summary>
    /// 휴지통/스팸 복원 단건 — 일괄 경로에 위임.</summary>
    private Task RestoreAsync(EmailEntity? e) => e == null ? Task.CompletedTask : RestoreManyAsync(new[] { e });

    /// <summary>
    /// 휴지통/스팸 복원 일괄 — 후보 해석 → 묶음 펼침 → 거절/예정 제거 계정 제외 → 선택 해제 → 로컬 폴더 이동 →
    /// 행 제거 → 개수 새로고침 → 계정별 서버 복원(백그라운드). 서버 실패 시 해당 계정 건만 낙관 반영을 롤백한다.</summary>
    private async Task RestoreManyAsync(IReadOnlyList<EmailEntity> targets)
    {
        var candidates = ResolveActionCandidates(targets);
        if (candidates.Count == 0)
        {
            Log.Information("[MainUI] 복원 무동작 reason=no_candidate 대상 {Count}통 view={View}", targets.Count, ViewForLog);
            return;
        }
        // This is read once up front. The background task uses this value, so a view change before
        // the server call finishes does not switch between spam and trash restore.
        var fromSpam = IsSpamInbox;
        // 묶음 펼침 — 이미 다른 묶음에 포함된 본문은 다시 펼치지 않는다
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var expanded = new List<(EmailEntity Rep, string Account, List<EmailEntity> Group)>();
        foreach (var (e, act) in candidates)
        {
            // A mail already absorbed by an earlier candidate's group is skipped. Without this it
            // would be restored and sent to the server twice.
            if (seen.Contains(MailKey(e))) continue; // 펼침이 접어 잡은 본문 중복 방지
            var g = ExpandTrashGroup(e);
            foreach (var m in g) seen.Add(MailKey(m));
            expanded.Add((e, act, g));
        }
        // 거절 계정 일괄 조회
        var denied = await DeniedAccountsAsync(expanded.SelectMany(x => x.Group.Select(t => MailAccountOf(t, x.Account))));
        var units = new List<RestoreUnit>();
        foreach (var (e, account, group) in expanded)
        {
            if (denied.Contains(account) || IsPendingRemoval(e)) continue;
            // 대표 본문은 남기고, 거절 계정에 속한 형제 본문은 뺀다
            var livingGroup = group.Where(t => ReferenceEquals(t, e) || !denied.Contains(MailAccountOf(t, account))).ToList();
            // Snapshots must be taken here, before ApplyLocalFolderMoveAsync overwrites
            // FolderRole, InboxType and IsArchived.
            var gsnap = livingGroup.Where(t => !ReferenceEquals(t, e)).Select(t => (t, t.FolderRole, t.InboxType, t.IsArchived)).ToList();
            var descriptors = livingGroup.Select(t => new EmailOperationsManager.MailDeletionDescriptor(
                (uint)t.Uid, t.Id, t.RfcMessageID, t.FolderRole, t.IsOutgoing)).ToArray();
            units.Add(new RestoreUnit(
                new LocalMoveSnapshot(e, account, e.FolderRole, e.InboxType, e.IsArchived, Emails.IndexOf(e)),
                livingGroup, gsnap, descriptors));
        }
        if (units.Count == 0)
        {
            Log.Information("[MainUI] 복원 무동작 reason=denied_or_pending 후보 {Candidates} · 거절 계정 {Denied}개", candidates.Count, denied.Count);
            return;
        }
        Log.Information("[MainUI] {Op} 복원 {Units}행 · {Mails}통(거절 계정 {Denied}개) view={View} folder={Folder} mail={Mail}",
            fromSpam ? "스팸" : "휴지통", units.Count, units.Sum(u => u.Group.Count), denied.Count, ViewForLog,
            FoldersForLog(units.SelectMany(u => u.Group)), MailIdsForLog(units.SelectMany(u => u.Group).ToList()));
        BeginBulk();
        try
        {
            // The checked entries are cleared before the rows disappear, so the selection never
            // points at removed mail.
            foreach (var u in units) foreach (var m in u.Group) _checkedIds.Remove(MailKey(m));
            NotifySelectionChanged();
            // 로컬 폴더 이동 — 임시/보낸/받은 편지함으로 되돌린다
            foreach (var u in units)
                foreach (var m in u.Group)
                {
                    // The target folder comes from the mail itself: drafts return to draft,
                    // outgoing mail to sent, and everything else to the inbox. Its pre-trash
                    // folder is not used.
                    var (rfldr, inbox) = m.IsDraft ? ("draft", "Draft") : m.IsOutgoing ? ("sent", "Sent") : ("inbox", "Received");
                    await ApplyLocalFolderMoveAsync(m, rfldr, inbox);
                }
            // 행 사라짐
            foreach (var u in units) RemoveRowAnimated(u.Rep.Mail);
        }
        finally { EndBulk(); }
        await Navigator.RefreshCountsAsync();
        await RefreshTrashCountAsync();
        // 계정별 서버 복원 — 한 계정의 실패가 다른 계정 건까지 롤백하지 않게 계정별로 나눈다
        foreach (var by in units.SelectMany(u => u.Group.Select((t, i) => (u, t, d: u.Descriptors[i])))
            .GroupBy(x => MailAccountOf(x.t, x.u.Rep.Account), StringComparer.OrdinalIgnoreCase))
        {
            var cc = by.ToList();
            var account = by.Key;
            var descriptors = cc.Select(x => x.d).ToArray();
            var reps = cc.Select(x => x.t).ToList();
            // 실패 롤백은 표시 행뿐 아니라 펼친 형제 본문까지 되돌린다
            var repSnapshots = cc.Where(x => ReferenceEquals(x.t, x.u.Rep.Mail)).Select(x => x.u.Rep).ToList();
            // Siblings are matched back to the snapshot taken before the local move by reference,
            // not by key. First() relies on every non-representative member of a unit's group
            // having a snapshot in Folded, which holds because gsnap is built from the same
            // livingGroup.
            var foldedSnapshots = cc.Where(x => !ReferenceEquals(x.t, x.u.Rep.Mail))
                .Select(x => x.u.Folded.First(f => ReferenceEquals(f.Mail, x.t))).ToList();
            // This is fire-and-forget. The method returns before the server answers, and any
            // failure is handled inside the task. UI work is posted back through UiThread.
            _ = Task.Run(async () =>
            {
                try
                {
                    var user = await _users.GetAsync(account) ?? throw new InvalidOperationException("account not resolved: " + account);
                    var backend = await _backends.BackendForAsync(user.Email);
                    var applied = fromSpam ? await backend.RestoreFromSpamAsync(descriptors, user.Email)
                                           : await backend.RestoreFromTrashAsync(descriptors, user.Email);
                    NoteServerApplied(fromSpam ? "스팸 복원" : "휴지통 복원", applied, reps.Count, account, fromSpam ? "spam" : "trash", reps, "반영");
                }
                catch (MailboxOpDeferredException de)
                {
                    NotifyServerMoveDeferred(de, MailIdsForLog(reps), "휴지통/스팸 복원");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[MainUI] 휴지통/스팸 복원 실패 — 낙관 반영 롤백 mail={Mail}", MailIdsForLog(reps));
                    var title = InsightLocalizer.L("restore.fail.title");
                    var body = InsightLocalizer.L("restore.fail.body");
                    UiThread.Post(() =>
                    {
                        // 펼친 형제 본문은 저장 필드로 직접 되돌리고, 표시 행은 스냅샷 롤백에 맡긴다
                        foreach (var fs in foldedSnapshots)
                            _ = ApplyLocalFolderMoveAsync(fs.Mail, fs.Role ?? "inbox", fs.Inbox ?? "Received", fs.IsArchived);
                        // Only the representative rows go through the snapshot rollback, which
                        // also puts the list row back. Expanded siblings were never shown as rows,
                        // so they are reverted by rewriting their stored fields above instead.
                        RollbackLocalMovesAsync(repSnapshots, title, body);
                    });
                }
            });
        }
    }

    /// <summary>
    /// 목록 '영구 삭제' 단건 — 일괄 경로에 위임.</summary>
    private Task DeleteForeverAsync(EmailEntity? e) => e == null ? Task.CompletedTask : DeleteForeverManyAsync(new[] { e });
}
