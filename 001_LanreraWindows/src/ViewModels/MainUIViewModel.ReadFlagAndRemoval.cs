using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using System.Linq;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 간이 메일 UI 뷰모델 — 사이드바는 <see cref="NavigatorViewModel"/> 에 위임하고
/// 이 모듈은 최근 검색·읽음·별표·행 제거·보관을 다룬다.
/// </summary>
public partial class MainUIViewModel : ObservableObject, IDisposable, Lanrera.Windows.Core.ILogoutResettable, IMailCellHost
{
    /// <summary>
    /// 최근 검색어를 5개 한도로 보관 — 새 검색어를 맨 앞에 넣고(이미 있으면
    /// 그 자리에서 끌어올림), 한도를 넘긴 끝쪽을 잘라낸다. 2자 미만은 노이즈라 제외.
    /// </summary>
    private void AddToRecentSearches(string query)
    {
        var q = query.Trim();
        if (q.Length < 2) return;
        // Walk backwards so that RemoveAt does not shift entries the loop has not checked yet. The
        // match ignores case, so "Invoice" replaces an older "invoice", and the newly typed casing
        // is the one kept.
        for (int i = RecentSearches.Count - 1; i >= 0; i--)
        {
            if (string.Equals(RecentSearches[i], q, StringComparison.OrdinalIgnoreCase))
                RecentSearches.RemoveAt(i);
        }
        RecentSearches.Insert(0, q);
        // Insert runs before the trim, so a sixth distinct query pushes out the oldest entry at
        // the end. Example: five entries plus a new one gives six, and index 5 is removed.
        while (RecentSearches.Count > 5)
            RecentSearches.RemoveAt(RecentSearches.Count - 1);
        PersistRecentSearches();
    }

    /// <summary>
    /// 드롭다운 행 선택 → 그 검색어를 검색창에 넣고 바로 재검색.
    /// 키보드 강조를 내려 두지 않으면 강조 행의 다른 검색어가 SearchText 를 덮을 수 있다.
    /// </summary>
    private void SelectRecentSearch(string query)
    {
        if (string.IsNullOrEmpty(query)) return;
        SearchText = query;
        // Clear the keyboard highlight before submitting so the highlighted row cannot write a
        // different query back into SearchText.
        SelectedRecentSearchIndex = null;
        _ = SubmitSearchAsync();
    }

    private void RemoveFromRecentSearches(string query)
    {
        if (query == null) return;
        for (int i = RecentSearches.Count - 1; i >= 0; i--)
        {
            // This match is exact and case-sensitive, so only the string shown in the dropdown row
            // is removed.
            if (RecentSearches[i] == query)
                RecentSearches.RemoveAt(i);
        }
        _removedRecentSearch = query;
        try { PersistRecentSearches(); }
        finally { _removedRecentSearch = null; }
    }

    private void ClearRecentSearches()
    {
        RecentSearches.Clear();
        SelectedRecentSearchIndex = null;
        // 컬렉션만 비우고 파일을 두면 다음 실행에 목록이 되살아나 전체 삭제가 거짓말이 되니
        // 파일까지 지운다.
        try
        {
            // A missing file is not an error here, and the in-memory list is already empty either
            // way.
            if (System.IO.File.Exists(RecentSearchPath))
                System.IO.File.Delete(RecentSearchPath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[MainUI] 최근 검색 파일 삭제 실패 — 다음 실행에 목록이 되살아날 수 있다 · {Error}", ex.GetType().Name);
        }
        Serilog.Log.Information("[MainUI] 최근 검색 전체 삭제");
    }

    /// <summary>
    /// ↑/↓ 키보드 강조 이동 — 선택 행은 검색창 텍스트 미러링을 건드리지 않으므로
    /// 옮겨 다녀도 검색창 입력값은 유지된다. 첫 ↓ = 맨 위, 첫 ↑ = 맨 아래, 이후 순환.
    /// </summary>
    private void MoveRecentSearchSelection(bool down)
    {
        int count = RecentSearches.Count;
        if (count == 0) return;
        if (SelectedRecentSearchIndex is int i)
            SelectedRecentSearchIndex = down ? (i + 1) % count : (i - 1 + count) % count;
        else
            SelectedRecentSearchIndex = down ? 0 : count - 1;
    }

    /// <summary>
    /// 부팅 1회 로드 — 디스크 목록(최대 5개)으로 메모리 목록을 채운다.
    /// </summary>
    private void LoadRecentSearchesFromDisk()
    {
        try
        {
            var list = RecentSearchFile.Load();
            if (list == null) return;
            RecentSearches.Clear();
            // Take(5) holds the same cap as AddToRecentSearches even if the file holds more
            // entries.
            foreach (var q in list.Take(5)) RecentSearches.Add(q);
        }
        catch (Exception ex)
        {
            // JSON 이 깨지거나 파일이 잠겨 있어도 부팅·검색창은 평소대로 — 빈 목록으로 시작.
            Serilog.Log.Warning("[MainUI] 최근 검색 불러오기 실패 — 빈 목록으로 시작 · {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// 최근 검색 저장 — 디스크의 현재 목록과 합쳐(한도 5개) 다시 쓴다.
    /// </summary>
    private void PersistRecentSearches()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecentSearchPath)!);
            // Save takes the in-memory list as the snapshot to write. The callback then appends
            // disk entries the memory list lacks, after the current ones, until the list holds 5.
            // Entries written elsewhere survive without displacing newer searches.
            RecentSearchFile.Save(
                () => RecentSearches.ToList(),
                disk =>
                {
                    foreach (var q in disk)
                    {
                        // The cap is checked before each add, so at most 5 entries remain however
                        // long the disk list is.
                        if (RecentSearches.Count >= 5) break;
                        // The entry the user just removed is not merged back from disk.
                        if (q == _removedRecentSearch) continue;
                        // Contains is exact and case-sensitive, unlike the case-insensitive match
                        // in AddToRecentSearches.
                        if (!RecentSearches.Contains(q)) RecentSearches.Add(q);
                    }
                });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[MainUI] 최근 검색 저장 실패 — 다음 실행에 이번 변경이 빠진다 n={N} · {Error}", RecentSearches.Count, ex.GetType().Name);
        }
    }

    private string _removedRecentSearch;

    private GuardedJsonFile<List<string>> RecentSearchFile =>
        _recentSearchFile ??= new GuardedJsonFile<List<string>>(() => RecentSearchPath, "[MainUI] 최근 검색");

    private static string RecentSearchPath => AccountDataFolder.PathFor("recent-searches.json");

    // -------- 읽음·별표 --------

    private async Task ToggleReadAsync(EmailEntity e)
    {
        var account = string.IsNullOrEmpty(Navigator.SelectedEmailAccount)
            ? e?.AccountEmail : Navigator.SelectedEmailAccount;
        if (e is null || string.IsNullOrEmpty(account))
        {
            Serilog.Log.Information("[MainUI] 읽음 토글 무동작 reason={Reason} view={View} mail={Mail}",
                e is null ? "no_mail" : "no_account", ViewForLog, LogPrivacy.MailTag(e?.Id));
            return;
        }
        var newRead = !e.IsRead;
        Serilog.Log.Information("[MainUI] 읽음 토글 → read={Read} account={Account} view={View} folder={Folder} mail={Mail}",
            newRead, MaskForLog(account), ViewForLog, RoleForLog(e.FolderRole), LogPrivacy.MailTag(e.Id));
        if (await Manager.Auth.PermissionGate.DenyIfUnauthorizedAsync(account))
        {
            Serilog.Log.Information("[MainUI] 읽음 토글 거절 reason=permission_denied account={Account} mail={Mail}",
                MaskForLog(account), LogPrivacy.MailTag(e.Id));
            return;
        }
        // The local flag changes only after the permission gate, so a denied toggle leaves the row
        // as it was.
        e.IsRead = newRead;
        await PersistRowFlagsAsync(e, read: newRead, processedBy: newRead ? "user" : null);
        if (newRead)
            await RecordReadTrackingAsync(e);
        await Navigator.RefreshCountsAsync();

        // 서버 반영은 로컬 반영과 분리 — UI 스레드에서 await 하지 않는다.
        var item = new MailboxItemRef(e.Id, e.Uid, e.FolderRole ?? "inbox", e.RfcMessageID);
        // Run the server call in the background without awaiting it. The local state is already
        // changed and is not rolled back if the call fails; the failure is only logged.
        _ = Task.Run(async () => { try { await (await _backends.BackendForAsync(account)).SetReadAsync(item, newRead, account); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[MainUI] 읽음 훅 실패 {Action} {Mail}", ReadMarkHook.Describe(newRead), LogPrivacy.MailTag(e.Id)); } });
    }

    private async Task MarkSeenManyAsync(IReadOnlyList<EmailEntity> targets)
    {
        var unread = new List<(EmailEntity mail, string account)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in targets)
        {
            // Skip read mails, tour demo mails and repeats by MailKey, so the same mail selected
            // twice is marked and sent only once.
            if (e is null || e.IsRead || IsTourDemoEmail(e) || !seen.Add(MailKey(e)))
                continue;
            var acc = string.IsNullOrEmpty(Navigator.SelectedEmailAccount)
                ? e.AccountEmail : Navigator.SelectedEmailAccount;
            if (!string.IsNullOrEmpty(acc))
                unread.Add((e, acc));
        }
        if (unread.Count == 0)
        {
            Serilog.Log.Information("[MainUI] 읽음으로 표시 무동작 reason=no_unread 대상 {Count}통 view={View}",
                targets.Count, ViewForLog);
            return;
        }
        // The permission gate runs once per account set, not once per mail. Only mails of denied
        // accounts are dropped, and the rest go ahead.
        var denied = await DeniedAccountsAsync(
            from u in unread select u.account);
        var mails = unread.Where(u => !denied.Contains(u.account)).ToList();
        if (mails.Count == 0)
        {
            Serilog.Log.Information("[MainUI] 읽음으로 표시 거절 reason=permission_denied 안읽음 {Count}통 · 거절 계정 {Denied}개",
                unread.Count, denied.Count);
            return;
        }
        Serilog.Log.Information("[MainUI] 읽음으로 표시(read=true) {Count}통 · 거절 계정 {Denied}개 view={View} folder={Folder} mail={Mail}",
            mails.Count, denied.Count, ViewForLog, FoldersForLog(mails.Select(u => u.mail)), MailIdsForLog(mails.Select(u => u.mail).ToList()));
        foreach (var (mail, _) in mails)
        {
            mail.IsRead = true;
            await PersistRowFlagsAsync(mail, read: true, processedBy: "user");
            await RecordReadTrackingAsync(mail);
        }
        await Navigator.RefreshCountsAsync();

        // Accounts are grouped ignoring case, and the first mail's spelling of the account is
        // sent. This gives one batched server call per account.
        foreach (var group in mails.GroupBy(u => u.account, StringComparer.OrdinalIgnoreCase))
        {
            var account = group.First().account;
            var groupMails = group.Select(u => u.mail).ToList();
            var items = groupMails.Select(m => new MailboxItemRef(m.Id, m.Uid, m.FolderRole ?? "inbox", m.RfcMessageID)).ToList();
            _ = Task.Run(() => PushReadStateToServerAsync(account, items, groupMails));
        }
    }

    // -------- 미리보기 자동 읽음 --------
    // 설정 "미리보기에서 메일을 열면 자동으로 읽음으로 표시" — 선택한 메일에 MarkReadDelayMs 만큼
    // 머문 뒤 읽음 처리한다. 그 사이 선택이 바뀌면 예약은 무반응으로 끝난다.

    internal bool IsRestoringSelection => _restoringSelection;

    /// <summary>복원·연동 전용 — 가시 영역 전환을 촉발하지 않고 선택/상세만 맞춘다(RestoreMessageModeAsync 등).</summary>
    internal void SelectWithoutViewSideEffects(EmailEntity e)
    {
        if (ReferenceEquals(SelectedEmail, e))
            return;
        // Reset in finally so that an exception from the SelectedEmail setter cannot leave side
        // effects suppressed.
        _suppressSelectionSideEffects = true;
        try
        {
            SelectedEmail = e;
        }
        finally
        {
            _suppressSelectionSideEffects = false;
        }
    }

    /// <summary>검색·새로고침 직후 — 선택이 비어 있으면 첫 행을 고른다(선택이 있으면 유지).</summary>
    internal void SelectFirstIfNothingSelected()
    {
        if (SelectedEmail is not null)
            return;
        var first = Emails.FirstOrDefault();
        if (first is null)
            return;
        SelectedEmail = first;
    }

    private void ScheduleMarkReadOnView(EmailEntity e)
    {
        var cts = new CancellationTokenSource();
        // Only the latest token source counts. An earlier schedule that was not cancelled still
        // fails the ReferenceEquals check when it fires.
        _markReadCts = cts;
        var key = MailKey(e);
        Task.Delay(MarkReadDelayMs, cts.Token).ContinueWith(t =>
        {
            // A cancelled delay ends here without posting to the UI thread.
            if (t.IsCanceled) return;
            UiThread.RunOrPost(() =>
            {
                // Check again on the UI thread, because cancellation or a newer schedule can
                // happen between the delay finishing and this callback running.
                if (cts.IsCancellationRequested || !ReferenceEquals(_markReadCts, cts))
                    return;
                _markReadCts = null;
                // 예약 시점의 선택을 참조로 믿지 않고 키로 재확인 — 선택이 바뀌었으면 무반응
                var sel = SelectedEmail;
                if (sel == null || !string.Equals(MailKey(sel), key, StringComparison.Ordinal))
                    return;
                // The setting is read when the timer fires, not when it was scheduled, so turning
                // it off during the delay stops the mark.
                if (sel.IsRead || !Views.Settings.GeneralSettingsViewModel.AutoMarkAsReadInPreviewSetting)
                    return;
                _ = MarkReadOnViewAsync(sel);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// 프리뷰 자동 읽음 — 설정 ON 에서 MarkReadDelayMs 머문 뒤 호출.
    /// 로컬 반영 뒤 계정의 백엔드 SetReadAsync 로 서버에도 반영한다.
    /// </summary>
    private async Task MarkReadOnViewAsync(EmailEntity e)
    {
        try
        {
            e.IsRead = true;
            await PersistRowFlagsAsync(e, read: true, processedBy: "user");
            await RecordReadTrackingAsync(e);
            // Like the toggles, an empty SelectedEmailAccount falls back to the mail's account.
            var account = string.IsNullOrEmpty(Navigator.SelectedEmailAccount)
                ? e.AccountEmail : Navigator.SelectedEmailAccount;
            if (!string.IsNullOrEmpty(account))
            {
                var item = new MailboxItemRef(e.Id, e.Uid, e.FolderRole ?? "inbox", e.RfcMessageID);
                var user = await _users.GetAsync(account);
                if (user != null)
                {
                    var res = await (await _backends.BackendForAsync(user.Email)).SetReadAsync(item, true, user.Email);
                    if (!res.IsSuccess)
                        Serilog.Log.Warning("[MainUI] 프리뷰 자동읽음 서버 반영 실패 mail={Mail} kind={Kind} reason={Reason}",
                            LogPrivacy.MailTag(e.Id), res.Kind, res.Reason);
                }
            }
            await Navigator.RefreshCountsAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MainUI] 프리뷰 자동읽음 예외 account={Account} folder={Folder} mail={Mail}",
                MaskForLog(e.AccountEmail), RoleForLog(e.FolderRole), LogPrivacy.MailTag(e.Id));
        }
    }

    /// <summary>
    /// 사용자가 직접 읽음 처리하거나 별표를 단 메일을 읽음 추적 기록에 남긴다
    /// (actionType: null = 읽음, "flag" = 별표).
    /// </summary>
    private async Task RecordReadTrackingAsync(EmailEntity e, string actionType = null)
    {
        var account = e.AccountEmail ?? Navigator.SelectedEmailAccount;
        if (string.IsNullOrEmpty(e.Id) || string.IsNullOrEmpty(account)) return;
        await _readTracking.RecordAsync(e.Id, account, "user", actionType);
    }

    private async Task ToggleFlagAsync(EmailEntity e)
    {
        var account = string.IsNullOrEmpty(Navigator.SelectedEmailAccount)
            ? e?.AccountEmail : Navigator.SelectedEmailAccount;
        if (e is null || string.IsNullOrEmpty(account))
        {
            Serilog.Log.Information("[MainUI] 별표 토글 무동작 reason={Reason} view={View} mail={Mail}",
                e is null ? "no_mail" : "no_account", ViewForLog, LogPrivacy.MailTag(e?.Id));
            return;
        }
        var newFlagged = !e.IsFlagged;
        Serilog.Log.Information("[MainUI] 별표 토글 → flagged={Flagged} account={Account} view={View} folder={Folder} mail={Mail}",
            newFlagged, MaskForLog(account), ViewForLog, RoleForLog(e.FolderRole), LogPrivacy.MailTag(e.Id));
        if (await Manager.Auth.PermissionGate.DenyIfUnauthorizedAsync(account))
        {
            Serilog.Log.Information("[MainUI] 별표 토글 거절 reason=permission_denied account={Account} mail={Mail}",
                MaskForLog(account), LogPrivacy.MailTag(e.Id));
            return;
        }
        e.IsFlagged = newFlagged;
        await PersistRowFlagsAsync(e, flagged: newFlagged, processedBy: "user");
        if (newFlagged) await RecordReadTrackingAsync(e, "flag");

        // 서버 반영은 UI 스레드에서 await 하지 않는다.
        var item = new MailboxItemRef(e.Id, e.Uid, e.FolderRole ?? "inbox", e.RfcMessageID);
        _ = Task.Run(() => PushFlaggedStateToServerAsync(account, item, newFlagged, e));
    }

    // 내가 방금 바꾼 읽음·별표의 메일 ID 와 시각을 기록한다 — 같은 ID 의 변경 알림이 돌아오면
    // ConsumeSelfEcho 로 내 변경의 메아리인지 가린다. 32개를 넘으면 SelfEchoTtl 지난 항목을 정리.
    private void NoteSelfEcho(string id)
    {
        var now = Environment.TickCount64;
        // Stale entries are pruned only once the map holds more than 32. If none are older than
        // SelfEchoTtl, the map keeps growing past 32.
        if (_selfEchoIds.Count > 32)
        {
            List<string> stale = null;
            foreach (var (key, at) in _selfEchoIds)
                if (now - at > (long)SelfEchoTtl.TotalMilliseconds)
                    (stale ??= new List<string>()).Add(key);
            if (stale != null)
                foreach (var key in stale) _selfEchoIds.Remove(key);
        }
        // A repeat change of the same ID only refreshes its time.
        _selfEchoIds[id] = now;
    }

    /// <summary>
    /// Remove consumes the entry either way. An expired entry is dropped and returns false, so each
    /// note matches at most one echo.
    /// </summary>
    private bool ConsumeSelfEcho(string id) =>
        _selfEchoIds.Remove(id, out var at) && Environment.TickCount64 - at <= (long)SelfEchoTtl.TotalMilliseconds;

    /// <summary>
    /// 목록에서 보이던 행의 플래그를 MailStore 에도 반영한다 — 그래야 폴더를 벗어났다
    /// 돌아와도 DB에서 다시 읽은 목록에 변경이 남는다.
    /// `processedBy`는 있을 때만 채워서 "누가 바꿨는지" 흔적을 남긴다(null이면 유지).
    /// </summary>
    private async Task PersistRowFlagsAsync(EmailEntity e, bool? flagged = null, bool? read = null, string processedBy = null)
    {
        // The in-memory ProcessedBy is set before the demo and account checks, so it changes even
        // when nothing is written to the DB.
        if (processedBy != null) e.SetProcessedByIfNil(processedBy);
        var account = e.AccountEmail ?? Navigator.SelectedEmailAccount;
        if (IsTourDemoEmail(e)) return;
        if (string.IsNullOrEmpty(account))
        {
            Serilog.Log.Warning("[MainUI] 행 플래그 로컬 반영 건너뜀 — 계정 없음 mail={Mail} flagged={Flagged} read={Read}",
                LogPrivacy.MailTag(e.Id), flagged, read);
            return;
        }
        // The echo is noted before the DB write, so a change notice that arrives during the write
        // is already recognized as our own.
        NoteSelfEcho(e.Id);
        try
        {
            await Task.Run(() =>
            {
                // A fresh context is used per call on a pool thread and disposed at the end of the
                // lambda.
                using var ctx = _persistence.OpenStoreFor(account).Create();
                var db = ctx.Emails.FirstOrDefault(x => x.Id == e.Id);
                if (db is null)
                {
                    // DB 에 행이 없으면(이미 옮겨졌거나 지워짐) 이 반영만 건너뛴다.
                    Serilog.Log.Warning("[MainUI] 행 플래그 로컬 반영 건너뜀 — DB 행 없음 mail={Mail} account={Account}",
                        LogPrivacy.MailTag(e.Id), LogPrivacy.MaskEmails(account));
                    return;
                }
                if (flagged.HasValue) db.IsFlagged = flagged.Value;
                if (read.HasValue) db.IsRead = read.Value;
                if (processedBy != null) db.SetProcessedByIfNil(processedBy);
                ctx.SaveChanges();
            });
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[MainUI] 행 플래그 로컬 반영 실패 mail={Mail}", LogPrivacy.MailTag(e.Id)); }
    }

    // -------- 삭제·보관 --------

    /// <summary>
    /// 리스트 행 퇴장 애니메이션 — 뷰가 채운다. 없으면 행을 즉시 제거한다.
    /// </summary>
    public Func<EmailEntity, Task> AnimateRowRemovalAsync { get; set; }

    /// <summary>행 퇴장 애니메이션 취소 — 뷰가 채운다.</summary>
    public Action<EmailEntity> CancelRowRemovalAnimation { get; set; }

    private bool IsPendingRemoval(EmailEntity e) => _pendingRemovalIds.Contains(MailKey(e));

    /// <summary>
    /// 행 제거(보관·삭제 공용). 퇴장 애니메이션을 틀고 애니가 끝나면 컬렉션에서 뺀다.
    /// 진행 중 재조작은 IsPendingRemoval 로 막는다. AnimateRowRemovalAsync 가
    /// 없으면 즉시 제거하고, 이미 예약된 행이면 무반응.
    /// </summary>
    private void RemoveRowAnimated(EmailEntity e)
    {
        var anim = AnimateRowRemovalAsync;
        // With no animation hook set by the view, the row is removed at once and no pending key is
        // recorded.
        if (anim is null)
        {
            FocusNeighborAfterRemoving(e);
            Emails.Remove(e);
            MarkRemovedFromFilteredList(e);
            return;
        }
        // A key that is already pending means an animation is running for this row, so a second
        // archive or delete does nothing.
        if (!_pendingRemovalIds.Add(MailKey(e)))
            return;
        // Focus moves before anything else because FocusNeighborAfterRemoving needs the row's
        // current index in Emails.
        FocusNeighborAfterRemoving(e);
        // 애니가 도는 동안에도 필터 후보에서는 먼저 빠지게 한다.
        MarkRemovedFromFilteredList(e);
        _ = DeferRemoveAfterAnimationAsync(e, anim);
    }

    /// <summary>
    /// 애니메이션 완료 전 행이 재평가되어 복귀하지 못하도록 필터 후보에서 먼저 제거한다.
    /// 원본 목록(Emails)은 건드리지 않는다.
    /// </summary>
    private void MarkRemovedFromFilteredList(EmailEntity e)
    {
        // 읽기 화면이 이 행을 가리키고 있으면 비운다.
        if (string.Equals(ReadingSelectedMailKey, MailKey(e), StringComparison.Ordinal))
            ReadingSelectedMailKey = null;
        // 새로 빠진 경우에만 필터 재평가를 알린다.
        if (_removedSinceReload.Add(MailKey(e)))
            OnFilteredMembershipChanged();
    }

    /// <summary>
    /// 제거 표시를 되돌린다 — 같은 키의 행이 목록에 다시 들어오면 필터 후보로 복귀시킨다
    /// (표시가 없었으면 무음).
    /// </summary>
    private void UnmarkRemovedFromFilteredList(EmailEntity e)
    {
        if (_removedSinceReload.Remove(MailKey(e)))
            OnFilteredMembershipChanged();
    }

    /// <summary>
    /// 제거 대상 행이 선택/호버를 들고 있으면 제거 전에 이웃 행으로
    /// 옮겨 놓는다 — 사라진 행을 가리키는 포커스가 남지 않게.
    /// 다음 행(없으면 이전 행)으로 옮기고 둘 다 없으면 비운다.
    /// </summary>
    private void FocusNeighborAfterRemoving(EmailEntity email)
    {
        var sel = IsSameRow(SelectedEmail, email);
        var hov = IsSameRow(HoveredEmail, email);
        if (!sel && !hov) return;
        int idx = Emails.IndexOf(email);
        EmailEntity neighbor = null;
        if (idx >= 0)
        {
            // Prefer the next row, else the previous one. Example: removing index 2 of 3 rows (the
            // last) selects index 1, and a lone row leaves null.
            if (idx + 1 < Emails.Count) neighbor = Emails[idx + 1];
            else if (idx > 0) neighbor = Emails[idx - 1];
        }
        Serilog.Log.Information("[MainUI] 제거 前 인접 포커스 mail={Mail} idx={Index} next={Next} 선택={Sel} 호버={Hov}",
            LogPrivacy.MailTag(email.Id), idx, LogPrivacy.MailTag(neighbor?.Id), sel, hov);
        if (hov) HoveredEmail = neighbor;
        if (sel) SelectedEmail = neighbor;
    }

    /// <summary>같은 행 판정 — 참조가 같거나 비어 있지 않은 MailKey 가 같으면 같은 행.</summary>
    private static bool IsSameRow(EmailEntity a, EmailEntity b)
    {
        if (a is null || b is null) return false;
        if (ReferenceEquals(a, b)) return true;
        var key = MailKey(a);
        // An empty key never matches, so two keyless rows count as the same only by reference.
        return key is { Length: > 0 } && string.Equals(key, MailKey(b), StringComparison.Ordinal);
    }

    private async Task DeferRemoveAfterAnimationAsync(
        EmailEntity e,
        Func<EmailEntity, Task> anim)
    {
        try
        {
            await anim(e);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MainUI] 행 제거 애니메이션 실패 mail={Mail}", LogPrivacy.MailTag(e.Id));
        }
        // Only the call that still holds the pending key removes the row. If the key is already
        // gone, the row stays in Emails.
        if (!_pendingRemovalIds.Remove(MailKey(e)))
            return;
        Emails.Remove(e);
        await RefreshTrashCountAsync();
    }

    private Task ArchiveAsync(EmailEntity e) =>
        e is null ? Task.CompletedTask : ArchiveManyAsync([e]);

    private Task ArchiveTargetsAsync(IReadOnlyList<EmailEntity> targets)
    {
        var live = targets
            .Where(e => e is not null && !IsPendingRemoval(e))
            .ToList();
        if (live.Count == 0)
            return Task.CompletedTask;

        // 보관/보관 해제 방향은 ShouldUnarchive 로 정하고, 그 방향에 맞는 행만 넘긴다.
        var unarchive = ShouldUnarchive(live.Select(m => m.IsArchived).ToList(), IsArchiveToolbarMode);
        // When unarchiving, pass only the archived rows; when archiving, only the unarchived ones.
        // Rows already in the target state are not sent.
        var changed = live.Where(e => e.IsArchived == unarchive).ToList();
        if (!unarchive)
            return ArchiveManyAsync(changed);
        return UnarchiveManyAsync(changed);
    }

    // 전부 보관됨이면 해제, 보관함 툴바에서는 하나라도 보관됨이면 해제, 그 밖에는 보관.
    internal static bool ShouldUnarchive(IReadOnlyList<bool> archivedFlags, bool archiveToolbarMode)
    {
        // An empty list means archive, but ArchiveTargetsAsync returns before reaching here in
        // that case.
        if (archivedFlags.Count == 0) return false;
        // For example, flags [true, false] unarchive only in archive toolbar mode and archive
        // otherwise.
        if (archivedFlags.All(a => a)) return true;
        return archiveToolbarMode && archivedFlags.Any(a => a);
    }
}
