/*
 * Carries out the main view model's irreversible and restoring mail actions, plus its manual full
 * sync and teardown. Permanent deletion asks for confirmation, expands grouped rows, clears their
 * checkmarks and then works one account at a time: a permission gate, user lookup, backend call,
 * animated row removal and count refresh. Emptying the trash clears each account's server trash
 * and, if any account succeeded, records and clears the visible rows. Unarchiving moves each mail
 * locally and queues its server update on the `_archiveServerTail` chain, so these updates run one
 * after another in the order they were queued. `Dispose` detaches every subscription this class
 * holds.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
    using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
{
    #region Properties

    /// <summary>영구삭제 — 확인 뒤 휴지통·스팸함의 대상 행(묶음 포함)을 계정별로 서버에서 지운다.
    /// 권한이 없거나 계정을 해석하지 못한 계정은 건너뛰고, 서버 반영이 끝난 계정의 행만 목록에서 뺀다.</summary>
    private async Task DeleteForeverManyAsync(IReadOnlyList<EmailEntity> targets)
    {
        // An empty request returns before the confirmation dialog, so the user is never asked to
        // confirm zero mails.
        if (targets.Count == 0) return;
        if (!IrreversibleConfirm.Ask("mail.delete_forever",
                InsightLocalizer.L("sync.deleteForeverConfirmTitle"),
                InsightLocalizer.L("sync.deleteForeverConfirmMessage", targets.Count),
                InsightLocalizer.L("sync.deleteForever")))
            return;

        var candidates = ResolveActionCandidates(targets);
        if (candidates.Count == 0)
        {
            Serilog.Log.Information("[MainUI] 영구삭제 무동작 reason=no_candidate 대상 {Count}통 view={View}", targets.Count, ViewForLog);
            return;
        }

        // 같은 묶음에 든 메일은 한 행으로만 센다.
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var units = new List<(EmailEntity Row, string Account, List<EmailEntity> Mails)>();
        foreach (var (row, rowAccount) in candidates)
        {
            // A row already covered by an earlier row's group is skipped. For example, if rows A
            // and B share a group, A expands to {A, B}, B is skipped, and one unit holds two
            // mails.
            if (covered.Contains(MailKey(row))) continue;
            var group = ExpandTrashGroup(row);
            foreach (var mail in group) covered.Add(MailKey(mail));
            units.Add((row, rowAccount, group));
        }

        var allMails = units.SelectMany(u => u.Mails).ToList();
        Serilog.Log.Information("[MainUI] 영구삭제 {Units}행 · {Mails}통 source={Source} view={View} folder={Folder} mail={Mail}",
            units.Count, allMails.Count, IsSpamInbox ? "spam" : "trash", ViewForLog, FoldersForLog(allMails), MailIdsForLog(allMails));

        // `Remove` returns true only for keys that were checked, so the OR gathers whether
        // anything changed and selection listeners are notified once, not once per mail.
        var selectionChanged = false;
        foreach (var unit in units)
            foreach (var mail in unit.Mails)
                selectionChanged |= _checkedIds.Remove(MailKey(mail));
        if (selectionChanged) NotifySelectionChanged();

        // The units are flattened to (unit, mail) pairs and grouped by account, ignoring case. The
        // mails of one unit can therefore fall into different account groups.
        var byAccount = units
            .SelectMany(u => u.Mails.Select(m => (Unit: u, Mail: m)))
            .GroupBy(x => MailAccountOf(x.Mail, x.Unit.Account), StringComparer.OrdinalIgnoreCase);
        foreach (var group in byAccount)
        {
            var items = group.ToList();
            var account = group.Key;
            // A row is removed from the list only in the group that contains the row mail itself.
            // `mails` still carries every mail in this account, including group members of rows
            // handled elsewhere.
            var batch = items.Where(x => ReferenceEquals(x.Mail, x.Unit.Row)).Select(x => x.Unit).ToList();
            var mails = items.Select(x => x.Mail).ToList();

            // A denied account keeps its rows. Their checkmarks were already cleared above.
            if (await PermissionGate.DenyIfUnauthorizedAsync(account))
            {
                Serilog.Log.Information("[MainUI] 영구삭제 거절 reason=permission_denied account={Account} {Count}통", MaskForLog(account), items.Count);
                continue;
            }

            try
            {
                var user = await _users.GetAsync(account);
                if (user == null)
                {
                    Serilog.Log.Warning("[MainUI] 영구삭제 건너뜀 — 계정 미해석 account={Account} mail={Mail}", MaskForLog(account), MailIdsForLog(mails));
                    continue;
                }
                // The server source folder follows the current view: spam when the spam inbox is
                // shown, otherwise trash.
                var source = IsSpamInbox ? EmailOperationsManager.SourceFolder.Spam : EmailOperationsManager.SourceFolder.Trash;
                var descriptors = mails
                    .Select(m => new EmailOperationsManager.MailDeletionDescriptor((uint)m.Uid, m.Id, m.RfcMessageID, null, false))
                    .ToArray();
                var backend = await _backends.BackendForAsync(user.Email);
                var applied = await backend.PermanentlyDeleteAsync(descriptors, source, user.Email);
                NoteServerApplied("영구삭제", applied, items.Count, account, source.ToString(), mails, "확정");

                // `BeginBulk` and `EndBulk` sit in try/finally so the bulk section is always
                // closed, even if a row removal throws.
                BeginBulk();
                try
                {
                    foreach (var unit in batch) RemoveRowAnimated(unit.Row);
                }
                finally
                {
                    EndBulk();
                }
                // Counts are refreshed after each successful account, not once at the end.
                await Navigator.RefreshCountsAsync();
                await RefreshTrashCountAsync();
            }
            catch (MailboxOpDeferredException deferred)
            {
                NotifyServerMoveDeferred(deferred, MailIdsForLog(mails), "영구삭제");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[MainUI] 영구삭제 실패 — 행 유지 account={Account} {Count}통 mail={Mail}", MaskForLog(account), items.Count, MailIdsForLog(mails));
            }
        }
    }

    /// <summary>휴지통 비우기 — 범위 안 계정들의 서버 휴지통(Trash)을 전부 비운다.
    /// 한 계정이라도 비웠고 복원 가능한 목록이면 보이는 행을 모두 지운 뒤 목록·카운트를 다시 맞춘다.</summary>
    private async Task EmptyTrashAsync()
    {
        // Every account in the current scope is attempted. A failure or an unresolved user is
        // counted in `failed`, and the loop moves on to the next account.
        var accounts = ScopeAccounts();
        Serilog.Log.Information("[MainUI] 휴지통 비우기 시작 계정 {Count}개 view={View} visible={Visible}",
            accounts.Count, ViewForLog, Emails.Count);
        if (accounts.Count == 0)
        {
            Serilog.Log.Information("[MainUI] 휴지통 비우기 — 대상 계정 없음(무동작)");
            return;
        }

        var emptied = false;
        int ok = 0, failed = 0;
        foreach (var account in accounts)
        {
            try
            {
                var user = await _users.GetAsync(account);
                if (user == null) { failed++; Serilog.Log.Warning("[MainUI] 휴지통 비우기 건너뜀 — 계정 미해석 account={Account}", MaskForLog(account)); continue; }
                // When the user has no IMAP host, it is derived from the provider. A port of 0 or
                // less falls back to 993, the standard IMAP-over-TLS port.
                var host = user.ImapHost ?? DeriveHost(user.Provider);
                var port = user.ImapPort > 0 ? user.ImapPort : 993;
                await _ops.EmptyTrashAsync(user.Email, host, port);
                emptied = true;
                ok++;
                Serilog.Log.Information("[MainUI] 휴지통 비우기 계정 완료 account={Account} provider={Provider} host={Host}:{Port}", MaskForLog(account), user.Provider, host, port);
            }
            catch (Exception ex)
            {
                failed++;
                Serilog.Log.Warning(ex, "[MainUI] 휴지통 비우기 실패 account={Account} — 다음 계정 계속", MaskForLog(account));
            }
        }
        Serilog.Log.Information("[MainUI] 휴지통 비우기 끝 — 성공 {Ok} · 실패/건너뜀 {Failed} / 계정 {Total}개",
            ok, failed, accounts.Count);
        // If no account was emptied, the list and counts are left as they are.
        if (!emptied) return;

        try
        {
            if (IsRestorableInbox)
            {
                BeginBulk();
                try
                {
                    // Keys from both the pending sorted cache and the visible rows go into
                    // `_removedSinceReload` before the clear, so rows still waiting to be shown
                    // are marked as removed too.
                    var pendingSorted = _sortedCache;
                    if (pendingSorted is not null) foreach (var e in pendingSorted) _removedSinceReload.Add(MailKey(e));
                    foreach (var e in Emails) _removedSinceReload.Add(MailKey(e));
                    _selectionDirty = true;
                    Emails.Clear();
                }
                finally
                {
                    EndBulk();
                }
            }
            await Navigator.RefreshCountsAsync();
            await RefreshTrashCountAsync();
        }
        catch (Exception exEval)
        {
            Serilog.Log.Warning(exEval, "[MainUI] 휴지통 비우기 후 목록·카운트 정리 실패 view={View}", ViewForLog);
        }
    }

    /// <summary>서버 보관을 본문에서 분리해 반영 체인(<c>_mailArchive</c>)에 이음 — 로컬 폴더 이동 직후 호출.
    /// 같은 체인이라 다른 서버 작업과 겹치지 않고, 대상 지정이 실행 시점이라 복사 사이의 본문을 품는다(WI-5, ADR-0028 §6).</summary>
    private void ArchiveOnServerInBackground(EmailEntity e, bool restore)
    {
        // Both an account and a mail id are required to build the server target. If either is
        // missing, nothing is queued.
        var account = e.AccountEmail;
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(e.Id))
        {
            Serilog.Log.Warning("[MainUI] 서버 보관 반영 건너뜀 — {Missing} 없음 restore={Restore} mail={Mail}",
                string.IsNullOrEmpty(account) ? "계정" : "메일 id", restore, LogPrivacy.MailTag(e.Id));
            return;
        }
        var target = new MailArchiveTarget(account, e.Id, e.Uid, e.RfcMessageID, e.FolderRole, e.IsOutgoing, e.IsArchived);
        // 경로 1(리마인더 준동기화)이 "서버 원격 — 지역 밖"으로 오판해 되돌리지 않도록 1회성 억제(SPEC-Renewal v4.2.2 El-1, 8차-B #2).
        RecentLocalChangeRegistry.Shared.Mark(new[] { e.Id });
        // Each call captures the current tail and replaces it with a task that first awaits that
        // tail. Server archive updates therefore run in call order, and the caller does not wait
        // for them.
        var prior = _archiveServerTail;
        _archiveServerTail = Task.Run(async () =>
        {
            await prior.ConfigureAwait(false);
            // `restore` true means unarchive, so it is passed as `archive: false`.
            await _mailArchive.ReflectOnServerAsync(target, archive: !restore).ConfigureAwait(false);
        });
    }

    /// <summary>보관함 ToggleEntry(bookmark) — 보관 중이면 우편함으로 되돌린다.</summary>
    private Task UnarchiveAsync(EmailEntity? e) => e is null ? Task.CompletedTask : UnarchiveManyAsync(new[] { e });

    /// <summary>
    /// Removes the given mails from the archive: it filters and deduplicates them, then moves each
    /// one back to the folder its placement names. Every step for each mail is awaited in turn
    /// inside a single bulk section.
    /// </summary>
    private async Task UnarchiveManyAsync(IReadOnlyList<EmailEntity> targets)
    {
        // 제거 대기 중인 행과 중복 행은 뺀다.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var deduped = new List<EmailEntity>();
        foreach (var candidate in targets)
        {
            // Null entries and rows already waiting for removal are dropped. `seen.Add` returns
            // false for a repeated key, so only the first copy is kept.
            if (candidate is null || IsPendingRemoval(candidate)) continue;
            if (seen.Add(MailKey(candidate))) deduped.Add(candidate);
        }
        if (deduped.Count == 0)
        {
            Serilog.Log.Information("[MainUI] 보관 해제 무동작 reason=no_candidate 대상 {Count}통 view={View}", targets.Count, ViewForLog);
            return;
        }
        Serilog.Log.Information("[MainUI] 보관 해제 {Count}통 view={View} folder={Folder} mail={Mail}", deduped.Count, ViewForLog, FoldersForLog(deduped), MailIdsForLog(deduped));

        BeginBulk();
        try
        {
            foreach (var e in deduped) _checkedIds.Remove(MailKey(e));
            // Selection listeners are notified even when none of the mails was checked.
            NotifySelectionChanged();

            foreach (var e in deduped)
            {
                // The unarchived placement depends only on whether the mail is outgoing.
                var placement = MailArchiveService.PlacementFor(archive: false, isOutgoing: e.IsOutgoing);
                await ApplyLocalFolderMoveAsync(e, placement.FolderRole, placement.InboxType, placement.IsArchived);
                await RecordReadTrackingAsync(e, "unarchive");
                ArchiveOnServerInBackground(e, restore: true);     // 서버도 보관 해제
                RemoveRowAnimated(e);
            }
        }
        finally
        {
            EndBulk();
        }
        // Counts are refreshed once, after the bulk section ends.
        await Navigator.RefreshCountsAsync();
    }

    /// <summary>휴지통 행 수 — 복원 가능한 목록이면 보이는 행 수, 아니면 0.</summary>
    private async Task RefreshTrashCountAsync()
    {
        try
        {
            // The count is the number of visible rows only in a restorable list. Any exception
            // sets it to 0, and the method finishes without suspending.
            TrashEmailCount = IsRestorableInbox ? Emails.Count : 0;
        }
        catch
        {
            TrashEmailCount = 0;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// The busy flag is cleared in `finally`, so a failed sync does not leave the UI stuck in the
    /// running state.
    /// </summary>
    private async Task SyncNowAsync()
    {
        // 헤더 "전체 가져오기" = 수동 강제 전체 새로고침(SPEC-Renewal v3.2 항목 1, Ph-J8). 끝까지 받을 때까지 busy를 유지해 "새로고침"으로 오인하지 않는다(2-E).
        IsInitialSyncRunning = true;
        try
        {
            await _syncCoordinator.StartInitialSyncAsync();
        }
        finally
        {
            IsInitialSyncRunning = false;
        }
    }

    /// <summary>호스트가 비면 프로바이더 기준 IMAP 호스트를 유도한다.</summary>
    private static string DeriveHost(string? provider) => MailProviderPolicy.ResolveHosts(provider).ImapHost;

    #endregion
    #region Interface
    
    /// <summary>
    /// Detaches the language handler, disposes the stream subscriptions, cancels the search and
    /// removes the tour handlers. The shared tour manager's events would otherwise keep holding
    /// this instance.
    /// </summary>
    public void Dispose()
    {
        if (_languageManager is not null)
            _languageManager.LanguageDidChange -= OnLanguageDidChange;
        // Setting the manager to null means a later call skips the language unsubscribe.
        _languageManager = null;
        _changeSub?.Dispose();
        _syncSub?.Dispose();
        _folderSyncSub?.Dispose();
        _draftFailSub?.Dispose();
        // The search is cancelled before its token source is disposed, so any running search sees
        // the cancellation.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        TourManager.Shared.MainUI.OnStepChanged -= OnTourStepChanged;
        TourManager.Shared.MainUI.OnNeedsOpenWorkspace -= TourOpenWorkspaceContext;
        TourManager.Shared.MainUI.OnDismiss -= CleanupTourDemoEmails;
    }
    
    #endregion
}
