using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Serilog;
using Lanrera.Windows.Core;
using System.Net.Http;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel
{
    /// <summary>
    /// Runs fire-and-forget, so every failure must be caught inside this method rather than by the
    /// caller.
    /// </summary>
    private async Task PushReadStateToServerAsync(string account, IReadOnlyList<MailboxItemRef> items, IReadOnlyList<EmailEntity> mails)
    {
        // 첫 await 가 CHANGE 2-B 의 _users.GetAsync(Task 예외 전파)라 DI 해석 예외도 fire-and-forget 로 삼켜지지 않게
        // 이 경계 안에 둔다.
        IReadOnlyList<MailboxItemRef> failedItems;
        try
        {
            var user = await _users.GetAsync(account);
            if (user == null)
            {
                // Nothing was changed on the server, so the local read state is left as it is.
                Log.Warning("[MainUI] 읽음 서버 반영 건너뜀 — 계정 미해석 account={Account} mail={Mail}", MaskForLog(account), MailIdsForLog(mails));
                return;
            }
            var backend = await _backends.BackendForAsync(user.Email);
            failedItems = await backend.SetReadManyAsync(items, true, user.Email);
            // Ok is the total minus the failures; for example 10 items with 2 failed logs 8/10.
            Log.Information("[MainUI] 읽음 서버 반영 {Ok}/{Total}통 account={Account}", items.Count - failedItems.Count, items.Count, MaskForLog(account));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MainUI] 읽음 서버 반영 예외 account={Account} mail={Mail}", MaskForLog(account), MailIdsForLog(mails));
            // Any exception counts as every item failing, so the whole batch is reverted to unread
            // below.
            failedItems = items;
        }
        if (failedItems.Count == 0) return;

        // Failed refs are matched back to local mails by GraphId against EmailEntity.Id with
        // ordinal comparison, so only mails whose id exactly equals a failed GraphId are rolled
        // back.
        var failedIds = new HashSet<string>(failedItems.Select(f => f.GraphId), StringComparer.Ordinal);
        var rollback = mails.Where(m => failedIds.Contains(m.Id)).ToList();
        Log.Warning("[MainUI] 읽음 서버 반영 실패 {Failed}/{Total}통 → 로컬 원복 account={Account} mail={Mail}",
            rollback.Count, mails.Count, MaskForLog(account), MailIdsForLog(rollback));

        // Entity flags and their persisted rows are changed on the UI thread, and the count
        // refresh runs after every row has been restored.
        await UiThread.PostAsync(async () =>
        {
            foreach (var m in rollback)
            {
                // Rollback only ever sets unread, because this path only pushes read=true to the
                // server.
                m.IsRead = false;
                await PersistRowFlagsAsync(m, read: false);
            }
            // 원복이 unread 카운트를 올렸으므로 카운트를 새로 고친다.
            await Navigator.RefreshCountsAsync();
        });
    }

    private async Task PushFlaggedStateToServerAsync(string account, MailboxItemRef item, bool newFlagged, EmailEntity e)
    {
        // _users.GetAsync 가 Task 예외로 실패해도 그걸 관찰하는 경계가 이 호출스태 try 뿐이라(fire-and-forget)
        // DI 해석 예외도 여기서 삼킨다. 반영 실패(결과·예외) 시에만 로컬 IsFlagged 를 원복한다.
        MailboxOpResult result;
        try
        {
            var user = await _users.GetAsync(account);
            if (user == null)
            {
                Log.Warning("[MainUI] 별표 서버 반영 건너뜀 — 계정 미해석 account={Account} mail={Mail}", MaskForLog(account), LogPrivacy.MailTag(e.Id));
                return;
            }
            var backend = await _backends.BackendForAsync(user.Email);
            result = await backend.SetFlaggedAsync(item, newFlagged, user.Email);
        }
        catch (Exception ex)
        {
            // An exception is folded into a failed result so that one path handles both logging
            // and rollback.
            result = MailboxOpResult.Failed(ex.Message);
        }
        if (result.IsSuccess) return;

        Log.Warning("[MainUI] 별표 서버 반영 실패 → 로컬 원복 mail={Mail} kind={Kind} reason={Reason}", LogPrivacy.MailTag(e.Id), result.Kind, result.Reason);
        await UiThread.PostAsync(async () =>
        {
            // Restores the value from before the toggle; newFlagged is what the user asked for, so
            // its negation is the prior state.
            e.IsFlagged = !newFlagged;
            await PersistRowFlagsAsync(e, flagged: !newFlagged);
        });
    }

    private async Task MoveToTrashServerBatchAsync(string account, IReadOnlyList<EmailOperationsManager.MailDeletionDescriptor> descriptors, string sourceRole, IReadOnlyList<EmailEntity> mails, IReadOnlyList<LocalMoveSnapshot> batch)
    {
        try
        {
            var user = await _users.GetAsync(account);
            // Throwing here routes an unresolved account into the generic catch, so the local move
            // is rolled back instead of silently kept.
            if (user == null) throw new InvalidOperationException("account not resolved: " + account);
            var backend = await _backends.BackendForAsync(user.Email);
            var ok = await backend.MoveToTrashAsync(descriptors.ToList(), sourceRole, user.Email);
            NoteServerApplied("휴지통 이동", ok, mails.Count, account, sourceRole, mails, "반영");
        }
        catch (MailboxOpDeferredException dex)
        {
            // 시스템 폴더(Archive — 특수 폴더는 우선순위 안전망 면제) 같은 영구 불가는 큐에 넣지 않은 채 per-id Unknown(실측 569건 '미지의
            // 오류') — 사용자에게 즉시 알리고 큐잉 안 함(로컬 배치 유지, 리프레시 때 정상화).
            NotifyServerMoveDeferred(dex, MailIdsForLog(mails), "휴지통 이동");
        }
        catch (Exception ex)
        {
            // 변환 없이 로컬 이동된 상태를 새로고침이 원복해 '제목은 제자리인데 목록에서 사라지는' UX가 됐다(실측 59건).
            // 서버 이동 실패를 로컬 낙관 반영 롤백으로 복구한다.
            Log.Warning(ex, "[MainUI] 휴지통 이동 실패 — 낙관 반영 롤백 mail={Mail}", MailIdsForLog(mails));
            // Cleared before the rollback is posted so the restored rows are no longer treated as
            // recently moved.
            Lanrera.Windows.Imap.Sync.RecentlyMovedRegistry.Shared.Clear(mails.Select(m => m.Id).ToArray());
            var title = Lanrera.Windows.Insights.InsightLocalizer.L("trash.fail.title");
            var body = Lanrera.Windows.Insights.InsightLocalizer.L("trash.fail.body");
            // The rollback and the failure notice run on the UI thread, since the restored rows
            // are bound to the list.
            UiThread.Post(() => RollbackLocalMovesAsync(batch, title, body));
        }
    }
}
