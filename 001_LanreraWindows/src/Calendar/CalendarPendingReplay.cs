using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 갇혀 있던 변경을 되갚는다 — 원격 쓰기가 막혀도 편집이 대기열에 남는다.
/// 전송 경로는 호출자가 넘긴 bridge 다(Google REST · Outlook Graph).
/// </summary>
internal static class CalendarPendingReplay
{
    /// <summary>
    /// 비우기(DequeueAll)부터 되갚기 끝까지 한 번에 하나만 돈다.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// 쌓인 것을 한 번 비우며 보낸다. 성공분은 줄에서 없애고, 실패한 것은 재시도 횟수를 올린다.
    /// </summary>
    public static async Task ReplayAsync(
        PendingOperationStore pendingOps,
        GoogleCalendarBridge bridge,
        RemindStore store,
        string source,
        CancellationToken ct = default)
    {
        // The gate is static, so replays from every caller and source run one at a time in this
        // process.
        await Gate.WaitAsync(ct);
        try
        {
        // The whole queue is taken at once. Edits queued after this call wait for the next replay.
        var pending = pendingOps.DequeueAll();
        if (pending.Count == 0)
        {
            return;
        }

        var pushOk = 0;
        var pushTotal = 0;
        var deleteOk = 0;
        var deleteTotal = 0;
        var droppedNoItem = 0;
        foreach (var op in pending)
        {
            // 실어 보낼 항목이 없는 줄은 되갚을 방도가 없어 버린다.
            if (op.Item == null)
            {
                // Without an item there is nothing to send, so the entry is removed rather than
                // retried forever.
                pendingOps.Remove(op.Id);
                droppedNoItem++;
                continue;
            }

            if (op.Type == PendingOperationType.Push)
            {
                pushTotal++;
                var result = await bridge.PushAsync(
                    op.Item, op.PreferredCalendar, op.OriginalCalendarId, op.OriginalAccountEmail, ct: CancellationToken.None);
                if (result != null)
                {
                    pushOk++;
                    // 성공분(ExternalEventId 등)을 로컬에 되저장한다 — 없는 행은 되살리지 않는다.
                    try
                    {
                        await store.SaveIfExistsAsync(result, CancellationToken.None);
                        Log.Information("[CalendarReplay] replay push 성공분 되저장 — id={Id} externalEventId={Ext} calendarId={Cal} source={Source}",
                            result.Id, result.ExternalEventId, LogPrivacy.MaskEmails(result.CalendarId), source);
                    }
                    catch (Exception saveEx)
                    {
                        Log.Error(saveEx, "[CalendarReplay] replay 성공분 되저장 실패 — ExternalEventId 유실, 다음 편집이 POST 로 나갈 수 있음 (id={Id}) source={Source}",
                            result.Id, source);
                    }
                    // The entry is removed even when the local save fails, so a saved push is not
                    // sent twice.
                    pendingOps.Remove(op.Id);
                }
                else
                {
                    pendingOps.IncrementRetry(op.Id);
                }

                continue;
            }

            // Every entry that is not a Push is treated as a delete.
            deleteTotal++;
            if (await bridge.DeleteAsync(op.Item, op.PreferredCalendar, CancellationToken.None))
            {
                pendingOps.Remove(op.Id);
                deleteOk++;
            }
            else
            {
                pendingOps.IncrementRetry(op.Id);
            }
        }

        Log.Information(
            "[CalendarReplay] 오프라인 대기열 재생 source={Source} — push {PushOk}/{PushTotal} · delete {DeleteOk}/{DeleteTotal} · 버림(item 없음) {Dropped} · 실패 {Failed}(재시도 횟수 +1)",
            source,
            pushOk,
            pushTotal,
            deleteOk,
            deleteTotal,
            droppedNoItem,
            (pushTotal - pushOk) + (deleteTotal - deleteOk));
        }
        finally
        {
            Gate.Release();
        }
    }
}
