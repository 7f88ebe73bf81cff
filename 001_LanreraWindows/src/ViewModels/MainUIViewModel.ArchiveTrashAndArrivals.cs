/*
 * Handles three mail-list actions: archiving with a one-step undo, moving to trash, and batching
 * new-mail arrivals for the new-mail counter. Archive and trash first change local state inside a
 * BeginBulk/EndBulk bracket and remove rows with animation. The server work is then started in the
 * background, grouped per account and source folder for trash. A failed server move can restore
 * the local state through the rollback helpers. Arrivals are queued under `_arrivalGate`, drained
 * after a short delay on a background thread, judged against the stored row, and applied on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Windows.ViewModels
{
    public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
    {
        /// <summary>
        /// Archives each distinct, non-pending mail in `targets` and stores one undo batch for all
        /// of them. Snapshots are taken before any row is removed, so each `Index` is the row's
        /// position in the list as it was seen; a mail outside `Emails` gets -1.
        /// </summary>
        private async Task ArchiveManyAsync(IReadOnlyList<EmailEntity> targets)
        {
            var batch = new List<EmailEntity>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in targets)
            {
                // `seen.Add` returns false for a key already taken, so duplicates collapse. For
                // example, targets [a, a, b] become batch [a, b]. Null mails and mails whose
                // removal is still pending are dropped as well.
                if (e is null || IsPendingRemoval(e) || !seen.Add(MailKey(e))) continue;
                batch.Add(e);
            }
            if (batch.Count == 0) return;

            // `EndBulk` runs from `finally`, so the bulk bracket closes even if a move throws
            // partway through the batch.
            BeginBulk();
            try
            {
                foreach (var e in batch) _checkedIds.Remove(MailKey(e));
                NotifySelectionChanged();

                // 되돌릴 한 묶음 — 체크 3통이면 실행 취소도 3통을 함께 원래 쪽으로 돌린다.
                var snaps = batch.Select(e => new UndoArchiveSnapshot(e, e.FolderRole, e.InboxType, e.IsArchived, Emails.IndexOf(e))).ToList();
                // This replaces any earlier undo batch, so only the most recent archive action can
                // be undone.
                LastUndoArchive = snaps;
                // Role, inbox type, archived flag and index are logged from the first snapshot
                // only, even when the batch spans several folders.
                Log.Information("[MainUI][Undo] 보관 스냅샷 등록 {Count}통 mail={Mail} role={Role} inboxType={InboxType} wasArchived={WasArchived} idx={Index} view={View} scope={Scope} folder={Folder}",
                    snaps.Count, MailIdsForLog(batch), RoleForLog(snaps[0].FolderRole), RoleForLog(snaps[0].InboxType), snaps[0].WasArchived, snaps[0].Index, RoleForLog(Navigator.SelectedInboxType), ViewForLog, FoldersForLog(batch));

                foreach (var e in batch)
                {
                    // The target placement depends on whether the mail is outgoing, so one batch
                    // can land sent and received mail in different places.
                    var placement = MailArchiveService.PlacementFor(archive: true, isOutgoing: e.IsOutgoing);
                    await ApplyLocalFolderMoveAsync(e, placement.FolderRole, placement.InboxType, placement.IsArchived, "user");
                    await RecordReadTrackingAsync(e, "archive");
                    // The undo path calls this same method with `true` for mails that were not
                    // archived before.
                    ArchiveOnServerInBackground(e, false);
                    RemoveRowAnimated(e);
                }
            }
            finally
            {
                EndBulk();
            }
            // This runs only after `EndBulk`, and it is not reached if a move inside the loop
            // throws.
            await Navigator.RefreshCountsAsync();
        }
        // 되돌리기가 이 메일을 다시 이 목록에 넣어도 보이는지.
        private bool BelongsToCurrentListScope(EmailEntity e)
        {
            // A null selected view is treated as "Received".
            var view = Navigator.SelectedInboxType ?? "Received";
            if (!IsStandardInboxType(view)) return false;                  // 보관함·휴지통·스팸을 보는 동안엔 어느 쪽에도 돌리지 않는다
            return BelongsToInboxScope(e, view);
        }

        // 실행 취소 — 보관 묶음을 스냅샷의 원래 쪽으로 되돌리고, 보던 목록에 속하면 원래 자리에 다시 넣는다.
        private async Task UndoArchiveAsync()
        {
            var snaps = LastUndoArchive;
            if (snaps is not { Count: > 0 })
            {
                Log.Information("[MainUI][Undo] 되돌릴 보관 스냅샷 없음 — 무시");
                return;
            }

            EmailEntity focusBack = null;
            BeginBulk();
            try
            {
                // Snapshots are replayed in ascending saved index, and unknown positions (-1) go
                // last. Inserting lower positions first puts rows back in their old order. For
                // example, saved indices 2 and 5 are restored at 2 and then at 5.
                foreach (var snap in snaps.OrderBy(x => x.Index < 0 ? int.MaxValue : x.Index))
                {
                    var e = snap.Email;
                    // `Remove` returns true only while the delayed removal was still pending,
                    // which means the row is still in `Emails` and its removal animation must be
                    // stopped.
                    var cancelled = _pendingRemovalIds.Remove(MailKey(e));
                    Log.Information("[MainUI][Undo] 진입 mail={Mail} snapRole={SnapRole} snapInboxType={SnapInboxType} view={View} 지연제거취소={Cancelled} 목록에있음={InList}",
                        LogPrivacy.MailTag(e.Id), RoleForLog(snap.FolderRole), RoleForLog(snap.InboxType), ViewForLog, cancelled, Emails.Contains(e));
                    if (cancelled) CancelRowRemovalAnimation?.Invoke(e);

                    // A null saved role or inbox type falls back to "inbox"/"Inbox". Passing null
                    // as the last argument, instead of "user" as in the archive path, marks this
                    // move differently.
                    await ApplyLocalFolderMoveAsync(e, snap.FolderRole ?? "inbox", snap.InboxType ?? "Inbox", snap.WasArchived, null);
                    if (!snap.WasArchived) ArchiveOnServerInBackground(e, true);

                    bool shown;
                    if (Emails.Contains(e))
                    {
                        shown = true;
                        UnmarkRemovedFromFilteredList(e);
                        Log.Information("[MainUI][Undo] 재삽입 불요 — 이미 목록에 있음(지연제거 취소) mail={Mail}", LogPrivacy.MailTag(e.Id));
                    }
                    else if (BelongsToCurrentListScope(e))
                    {
                        // The saved index is used only when it is still in the range 0..Count.
                        // Otherwise a single-mail undo goes to the top, and a multi-mail undo
                        // skips the insert. For example, with Index 7, Count 3 and two snapshots
                        // the result is -1: the folder state is restored but no row is added.
                        var index = snap.Index >= 0 && snap.Index <= Emails.Count ? snap.Index : snaps.Count == 1 ? 0 : -1;
                        if (index >= 0)
                        {
                            Emails.Insert(index, e);
                            // `TotalCount` follows `Emails.Count` only when no sorted cache
                            // exists.
                            if (_sortedCache is null) TotalCount = Emails.Count;
                        }
                        UnmarkRemovedFromFilteredList(e);
                        shown = index >= 0;
                        Log.Information("[MainUI][Undo] 재삽입 {Result} mail={Mail} idx={Index} total={Total}",
                            index >= 0 ? "성공" : "생략(화면 밖이던 체크 메일 — 판정에만 되돌림)", LogPrivacy.MailTag(e.Id), index, TotalCount);
                    }
                    else
                    {
                        shown = false;
                        Log.Information("[MainUI][Undo] 재삽입 스킵 — 현재 메일함 소속 아님 mail={Mail} role={Role} inboxType={InboxType} view={View}",
                            LogPrivacy.MailTag(e.Id), RoleForLog(e.FolderRole), RoleForLog(e.InboxType), ViewForLog);
                    }
                    // Focus goes to the first mail that is visible again, in replay order.
                    if (shown && focusBack is null) focusBack = e;
                }
            }
            finally
            {
                EndBulk();
            }
            // Selection happens after `EndBulk`, so it acts on the final list.
            if (focusBack is not null) SelectWithoutViewSideEffects(focusBack);
            // Clearing the batch makes a second undo a logged no-op.
            LastUndoArchive = null;
            await Navigator.RefreshCountsAsync();
        }

        /// <summary>
        /// A null mail completes without doing anything; otherwise the single-mail case reuses the
        /// batch path.
        /// </summary>
        private Task TrashAsync(EmailEntity e) =>
            e is not null ? TrashManyAsync(new[] { e }) : Task.CompletedTask;

        /// <summary>
        /// Dedupes the targets the same way as archive, and picks an account for each mail. The
        /// selected account in the navigator wins over the mail's own `AccountEmail`. Mails with
        /// neither account are counted and dropped, and a warning is logged.
        /// </summary>
        private List<(EmailEntity Mail, string Account)> ResolveActionCandidates(IReadOnlyList<EmailEntity> targets)
        {
            var candidates = new List<(EmailEntity Mail, string Account)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unresolved = 0;
            foreach (var e in targets)
            {
                if (e is null || IsPendingRemoval(e) || !seen.Add(MailKey(e))) continue;
                var account = string.IsNullOrEmpty(Navigator.SelectedEmailAccount) ? e.AccountEmail : Navigator.SelectedEmailAccount;
                if (string.IsNullOrEmpty(account)) unresolved++;
                else candidates.Add((e, account));
            }
            if (unresolved > 0)
                Log.Warning("[MainUI] 동작 대상에서 제외 — 계정을 못 정한 메일 {N}통 (대상 {Total} · 진행 {Ok})", unresolved, targets.Count, candidates.Count);
            return candidates;
        }

        /// <summary>
        /// Each account is checked once, because `Distinct` ignores case; the returned set is
        /// case-insensitive too. The checks run one after another.
        /// </summary>
        private static async Task<HashSet<string>> DeniedAccountsAsync(IEnumerable<string> accounts)
        {
            var denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts.Distinct(StringComparer.OrdinalIgnoreCase))
                if (await PermissionGate.DenyIfUnauthorizedAsync(account)) denied.Add(account);
            return denied;
        }

        /// <summary>
        /// The mail's own account wins, and the fallback is used only when that account is null or
        /// empty.
        /// </summary>
        private static string MailAccountOf(EmailEntity mail, string fallback) =>
            !string.IsNullOrEmpty(mail.AccountEmail) ? mail.AccountEmail : fallback;

        /// <summary>
        /// An empty list logs as an empty string rather than calling `ActionLog.Mails`.
        /// </summary>
        private static string MailIdsForLog(IReadOnlyList<EmailEntity> mails) =>
            mails.Count == 0 ? string.Empty : ActionLog.Mails(mails.Select(m => m.Id));

        /// <summary>
        /// Exposes the current drain task for tests, and returns a completed task when no drain has
        /// started.
        /// </summary>
        internal Task ArrivalDrainForTests => Volatile.Read(ref _arrivalDrain) ?? Task.CompletedTask;

        /// <summary>
        /// Old highlights are pruned before the new id is added. A repeated id only moves its
        /// timestamp forward.
        /// </summary>
        internal void NoteHeaderArrived(string account, string id)
        {
            PruneStaleArrivals();
            RecentlyArrivedEmailIds.Add(id);
            (_arrivedAt ??= new Dictionary<string, long>(StringComparer.Ordinal))[id] = Environment.TickCount64;
            QueueArrivalCheck(account, id);
        }

        /// <summary>
        /// Removes highlight entries older than `ArrivalHighlightTtl` from both the timestamp map
        /// and `RecentlyArrivedEmailIds`. Stale ids are collected first because the dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private void PruneStaleArrivals()
        {
            var byId = _arrivedAt;
            if (byId is not { Count: > 0 }) return;
            var now = Environment.TickCount64;
            List<string> stale = null;
            foreach (var (id, t) in byId)
                if (now - t > (long)ArrivalHighlightTtl.TotalMilliseconds) (stale ??= new()).Add(id);
            if (stale is null) return;
            foreach (var id in stale) { byId.Remove(id); RecentlyArrivedEmailIds.Remove(id); }
        }

        /// <summary>
        /// Only the arrival that finds no pending list starts a drain. Later arrivals join that
        /// list until the drain takes it under the same lock, and an arrival after the swap starts
        /// the next drain.
        /// </summary>
        private void QueueArrivalCheck(string account, string id)
        {
            var idle = false;
            lock (_arrivalGate)
            {
                idle = _arrivalPending is null;
                (_arrivalPending ??= new()).Add((account, id));
            }
            if (idle) Volatile.Write(ref _arrivalDrain, DrainArrivalChecksAsync());
        }

        private async Task DrainArrivalChecksAsync()
        {
            List<string> unhighlight;                                            // 화면에 띄우는 강조 뺌(읽은 도착 · 행이 없던 알림) — 새 메일 수에 넣지는 않는다.
            List<(string Account, string Id, bool IsRead)> arrived;
            try
            {
                // Because of `ConfigureAwait(false)`, the rest runs off the UI thread, which is
                // why the verdicts are posted back through `UiThread.Post`.
                await Task.Delay(ArrivalBatchDelay).ConfigureAwait(false);      // 묶음을 모을 틈
                List<(string Account, string Id)> batch;
                // Taking the list and nulling it together under `_arrivalGate` is what lets the
                // next `QueueArrivalCheck` see the queue as idle.
                lock (_arrivalGate) { batch = _arrivalPending ?? new(); _arrivalPending = null; }
                arrived = new List<(string, string, bool)>();
                unhighlight = new List<string>();
                int skipped = 0, unreadable = 0;
                foreach (var (acc, id) in batch)
                {
                    EmailEntity row;
                    try
                    {
                        // A failed read counts as unreadable and skips only this id, not the whole
                        // batch.
                        row = await _emailRepo.GetByIdAsync(acc, id).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        unreadable++;
                        Serilog.Log.Debug("[MainUI] 새 메일 판정 — 행 읽기 실패 {Kind} mail={Mail}", ex.GetType().Name, LogPrivacy.MailTag(id));
                        continue;
                    }
                    // 재동기화가 읽기 상태를 되돌릴 수 있어, 새 메일 +1은 DB 기준 '안 읽음'일 때만 한다.
                    var (unread, counted) = JudgeArrival(row);
                    if (!unread) unhighlight.Add(id); // 읽음 또는 행 없음 → 화면에 이미 올린 펄스를 뺀다
                    // A missing row is both unhighlighted, since `JudgeArrival` returns
                    // unread=false, and counted as unreadable.
                    if (row is null) unreadable++;
                    else if (counted) arrived.Add((acc, id, row.IsRead));
                    else skipped++;
                }
                if (skipped + unreadable > 0)
                    Serilog.Log.Debug("[MainUI] 새 메일 판정 — 도착 {Total}건 중 셈 {Counted} · 거름 {Skipped}(휴지통 · 스팸 · 임시보관 · 보관 · 내가 쓴 · 읽은) · 행 없음 {Missing} · 강조 뺌 {Unhighlighted}(읽은 · 없는 행)",
                        batch.Count, arrived.Count, skipped, unreadable, unhighlight.Count);
                // When nothing changes, nothing is posted to the UI thread.
                if (arrived.Count == 0 && unhighlight.Count == 0) return;
                UiThread.Post(() => ApplyArrivalVerdicts(unhighlight, arrived));
            }
            catch (Exception ex)
            {
                // Ids queued but not yet taken are discarded, so this batch never reaches the
                // new-mail count.
                lock (_arrivalGate) { _arrivalPending = null; }                   // 다음 동기에서 다시 시킬 일을 남기지 않는다
                Log.Warning("[MainUI] 새 메일 판정 실패 — {Kind} (이번 묶음은 새 메일 수에 넣지 않는다)", ex.GetType().Name);
            }
        }

        private void ApplyArrivalVerdicts(IReadOnlyList<string> unhighlight, IReadOnlyList<(string Account, string Id, bool IsRead)> arrived)
        {
            foreach (var id in unhighlight) RecentlyArrivedEmailIds.Remove(id);
            if (arrived.Count == 0) return;
            // While the initial sync runs, highlights are still removed above, but nothing is
            // added to the count.
            if (_syncCoordinator.IsInitialSyncRunning) return;
            foreach (var (acc, id, isRead) in arrived)
                _syncState.AddNewEmailIfUnread(id, isRead, acc);
            NewEmailCountSinceIdle = _syncState.GetUnreadNewEmailCount();
            RecomputeSyncStage();
        }

        /// <summary>
        /// A null row gives (false, false): it is not unread and not counted.
        /// </summary>
        internal static (bool Unread, bool Counted) JudgeArrival(EmailEntity row) =>
            row is not null ? (!row.IsRead, IsNewArrivalForCount(row)) : (false, false);

        /// <summary>
        /// A mail counts as a new arrival only if it is unread, and not a draft, outgoing or
        /// archived. Its folder role must not be trash/spam or carry a draft, drafts, sent or
        /// archive token, and its inbox type must not be Draft or Sent. For example, an unread mail
        /// whose role has the "sent" token returns false.
        /// </summary>
        internal static bool IsNewArrivalForCount(EmailEntity e)
        {
            if (e.IsRead || e.IsDraft || e.IsOutgoing || e.IsArchived) return false;
            if (GraphFolderRole.IsTrashOrSpam(e.FolderRole) || GraphFolderRole.HasRoleToken(e.FolderRole, "draft") ||
                GraphFolderRole.HasRoleToken(e.FolderRole, "drafts") || GraphFolderRole.HasRoleToken(e.FolderRole, "sent") ||
                GraphFolderRole.HasRoleToken(e.FolderRole, "archive")) return false;
            if (string.Equals(e.InboxType, "Draft", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.InboxType, "Sent", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Lists at most four distinct folder roles, ignoring case, with "?" for a null role.
        /// </summary>
        private static string FoldersForLog(IEnumerable<EmailEntity> mails) =>
            string.Join(",", mails.Select(m => m.FolderRole ?? "?").Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(4).Select(RoleForLog));

        /// <summary>
        /// "*" stands for no selected account; otherwise the masked account and the view role are
        /// joined by "/".
        /// </summary>
        private string ViewForLog => (string.IsNullOrEmpty(Navigator.SelectedEmailAccount) ? "*" : MaskForLog(Navigator.SelectedEmailAccount)) + "/" + RoleForLog(Navigator.SelectedInboxType);
        private static string RoleForLog(string role) => LogPrivacy.FolderTag(role);
        /// <summary>
        /// If masking throws, a fixed placeholder is logged instead of the raw text.
        /// </summary>
        private static string MaskForLog(string text) { try { return LogPrivacy.MaskEmails(text); } catch { return "(가림 실패)"; } }
        private static string LabelForLog(string label) { try { return LogPrivacy.Pseudonym(label) + "(" + LogPrivacy.Shape(label) + ")"; } catch { return "?"; } }

        /// <summary>
        /// Moves mails to trash on the local side first, then on the server in background batches.
        /// Mails of denied accounts and mails with a pending removal are filtered out. Each
        /// snapshot keeps the previous folder state and list index, so a failed server batch can
        /// roll back.
        /// </summary>
        private async Task TrashManyAsync(IReadOnlyList<EmailEntity> targets)
        {
            var candidates = ResolveActionCandidates(targets);
            if (candidates.Count == 0)
            {
                Serilog.Log.Information("[MainUI] 휴지통 이동 무동작 reason=no_candidate 대상 {Count}통 view={View}",
                    targets.Count, ViewForLog);
                return;
            }

            var denied = await DeniedAccountsAsync(candidates.Select(c => c.Account));
            var moves = candidates
                .Where(c => !denied.Contains(c.Account) && !_pendingRemovalIds.Contains(MailKey(c.Mail)))
                .Select(c => new LocalMoveSnapshot(c.Mail, c.Account, c.Mail.FolderRole, c.Mail.InboxType, c.Mail.IsArchived, Emails.IndexOf(c.Mail)))
                .ToList();
            // The two no-op branches log different reasons: no resolvable candidate, or candidates
            // that were all denied or pending.
            if (moves.Count == 0)                                 // 후보는 있었으나 거절·지연제거 중이라 실제 손댈 게 없는 가지 — 위의 no_candidate와 구분한다
            {
                Serilog.Log.Information("[MainUI] 휴지통 이동 무동작 reason=denied_or_pending 후보 {Candidates} · 거절 계정 {Denied}개",
                    candidates.Count, denied.Count);
                return;
            }


            Serilog.Log.Information("[MainUI] 휴지통 이동 {Count}통(후보 {Candidates} · 거절 계정 {Denied}개) view={View} folder={Folder} mail={Mail}", moves.Count, candidates.Count, denied.Count, ViewForLog, FoldersForLog(moves.Select(m => m.Mail)), MailIdsForLog(moves.Select(m => m.Mail).ToList()));

            BeginBulk();
            try
            {
                foreach (var m in moves) _checkedIds.Remove(MailKey(m.Mail));
                NotifySelectionChanged();
                // Moved ids are registered before any local change.
                RecentlyMovedRegistry.Shared.MarkMovedToTrashOrSpam(moves.Select(m => m.Mail.Id).ToArray());

                foreach (var m in moves)
                {
                    // The archived flag is always cleared when a mail goes to trash.
                    await ApplyLocalFolderMoveAsync(m.Mail, "trash", "Trash", false, "user");
                    RemoveRowAnimated(m.Mail);
                }
                // Read tracking is recorded only after every row has been moved and removed.
                foreach (var m in moves) await RecordReadTrackingAsync(m.Mail, "trash");
            }
            finally { EndBulk(); }
            await Navigator.RefreshCountsAsync();

            // Batches are keyed by the lower-cased account and the previous role, with null
            // treated as "inbox". For example, three inbox mails and one archived mail of the same
            // account become two server batches.
            foreach (var group in moves.GroupBy(m => (account: m.Account.ToLowerInvariant(), prev: m.PrevRole ?? "inbox")))
            {
                var batch = group.ToList();
                var account = batch[0].Account; var sourceRole = group.Key.prev;
                // `Uid` is cast to `uint` for the deletion descriptor.
                var descriptors = batch.Select(m => new EmailOperationsManager.MailDeletionDescriptor((uint)m.Mail.Uid, m.Mail.Id, m.Mail.RfcMessageID, null, false)).ToArray();
                var mails = batch.Select(m => m.Mail).ToList();
                // The server batch is started and not awaited, so this method returns before the
                // server result is known.
                _ = Task.Run(() => MoveToTrashServerBatchAsync(account, descriptors, sourceRole, mails, batch));
            }
        }

        /// <summary>
        /// Logs a server move that was deferred for retry. A banner is shown only when
        /// re-authentication is not needed, and it is posted to the UI thread.
        /// </summary>
        private static void NotifyServerMoveDeferred(MailboxOpDeferredException dex, string mailId, string opLabel)
        {
            Serilog.Log.Warning("[MainUI] {Op} 서버 미반영 — 원장 재시도 대기(롤백 안 함) mail={Mail} op={PendingOp} {Done}/{Total} reauth={Reauth} reason={Reason}",
                opLabel, mailId, dex.Op, dex.Succeeded, dex.Total, dex.NeedsReauth, dex.Message);
            if (dex.NeedsReauth) return; // 재로그인이 답이다 — 배너로 띄우지 않는다
            var titleKey = "mailop.deferred.title"; var bodyKey = "mailop.deferred.body";
            var title = InsightLocalizer.L(titleKey); var body = InsightLocalizer.L(bodyKey);
            UiThread.Post(() => UserNotice.Banner(title, body));
        }

        /// <summary>
        /// A full result is logged as information; a partial one (applied &lt; requested) is logged
        /// as a warning.
        /// </summary>
        private static void NoteServerApplied(string op, int applied, int requested, string account, string source, IReadOnlyList<EmailEntity> mails, string verb = "반영")
        {
            if (applied >= requested) Serilog.Log.Information("[MainUI] {Op} 서버 {Verb} {Applied}/{Requested}통 account={Account} from={Source} mail={Mail}", op, verb, applied, requested, MaskForLog(account), RoleForLog(source), MailIdsForLog(mails));
            else Serilog.Log.Warning("[MainUI] {Op} 서버 {Verb} {Applied}/{Requested}통 — 나머지 서버 미반영 account={Account} from={Source} mail={Mail}", op, verb, applied, requested, MaskForLog(account), RoleForLog(source), MailIdsForLog(mails));
        }

        /// <summary>
        /// Wraps one mail as a one-item rollback, and uses an empty account when `AccountEmail` is
        /// null.
        /// </summary>
        private Task RollbackLocalMoveAsync(EmailEntity e, string prevRole, string prevInbox, bool prevArchived, int index, string bannerTitle, string bannerBody)
            => RollbackLocalMovesAsync(new[] { new LocalMoveSnapshot(e, e.AccountEmail ?? string.Empty, prevRole, prevInbox, prevArchived, index) }, bannerTitle, bannerBody);

        /// <summary>
        /// Restores each mail's previous folder state in ascending saved index, with unknown
        /// positions last. A null role defaults to "inbox", and a null inbox type defaults to
        /// "Received". Any exception is logged and swallowed, so the caller never sees a rollback
        /// failure.
        /// </summary>
        private async Task RollbackLocalMovesAsync(IReadOnlyList<LocalMoveSnapshot> moves, string bannerTitle, string bannerBody)
        {
            try
            {
                foreach (var m in moves.OrderBy(x => x.Index < 0 ? int.MaxValue : x.Index))
                {
                    var e = m.Mail;
                    await ApplyLocalFolderMoveAsync(e, m.PrevRole ?? "inbox", m.PrevInbox ?? "Received", m.PrevArchived, null);
                    if (!Emails.Contains(e) && BelongsToCurrentListScope(e))
                    {
                        // The saved index is clamped into range, and -1 skips the insert. Either
                        // way the row is unmarked from the filtered list.
                        if (m.Index >= 0) Emails.Insert(Math.Clamp(m.Index, 0, Emails.Count), e);
                        UnmarkRemovedFromFilteredList(e);
                    }
                }
                // The banner is shown before the counts refresh, and only if every restore above
                // succeeded.
                UserNotice.Banner(bannerTitle, bannerBody);
                await Navigator.RefreshCountsAsync();
                await RefreshTrashCountAsync();
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[MainUI] 낙관 반영 롤백 실패 mail={Mail}", MailIdsForLog(moves.Select(m => m.Mail).ToList())); }
        }
    }
}
