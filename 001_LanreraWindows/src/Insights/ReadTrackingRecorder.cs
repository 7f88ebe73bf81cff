using System.Linq;
using Lanrera.Windows.AppStatus.Sensors;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Utilities;
using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Owlu가 수집한 메일의 "열람 신호"를 계정 DB(<c>read_tracking_events</c>)에 남긴다.
/// 같은 (메일, 소스, 작업) 조합은 한 번만 저장한다. 단순 읽음(<c>ActionType</c>이 null)은
/// 메일당·소스당 한 번, 워크플로우 행동은 메일당·소스당·ActionType당 한 번.
/// </summary>
public sealed class ReadTrackingRecorder
{
    /// <summary>
    /// These values go into the Source column, and duplicates are checked per source.
    /// </summary>
    public const string SyncSource = "sync";
    public const string WorkflowMailEditSource = "workflow_mailedit";
    public const string WorkflowMcpSource = "workflow_mcp";

    // 보존 기간: 기본 90일. 보존 정책("device.read_tracking")으로 조정한다.
    internal static readonly int RetentionDays = RetentionPolicy.KeepDays("device.read_tracking", 90);

    private readonly PersistenceController _persistence;

    public ReadTrackingRecorder(PersistenceController persistence) => _persistence = persistence;

    /// <summary>
    /// 여러 메일의 읽음 이벤트를 한 번에 묶어 계정 DB에 기록한다.
    /// - 빈 ID는 건너뛰고, 중복 ID는 한 번만 처리한다.
    /// - 같은 (메일, 소스) 한 쌍의 단순 읽음은 한 번만 저장한다. 이미 기록된 메일은 행을 늘리지 않는다.
    /// </summary>
    /// <param name="emailIds">기록할 메일 ID들.</param>
    public async Task RecordReadsAsync(
        IReadOnlyCollection<string> emailIds,
        string accountEmail,
        string source,
        CancellationToken ct = default)
    {
        if (emailIds.Count == 0 || string.IsNullOrEmpty(accountEmail)) return;

        try
        {
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();

            // IDs are compared ordinally, so IDs that differ only by case are recorded separately.
            var ids = emailIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
            // A single IN query fetches every plain read already stored for this source, instead
            // of one lookup per mail. The EmailId null check keeps the projected values non-null
            // for the set.
            var alreadyRecorded = (await ctx.ReadTrackingEvents.AsNoTracking()
                    .Where(e => e.Source == source && e.ActionType == null && e.EmailId != null && ids.Contains(e.EmailId))
                    .Select(e => e.EmailId!)
                    .ToListAsync(ct))
                .ToHashSet(StringComparer.Ordinal);

            // The whole batch shares one timestamp, so these rows are pruned together.
            var now = DateTime.UtcNow;
            foreach (var id in ids.Where(id => !alreadyRecorded.Contains(id)))
            {
                ctx.ReadTrackingEvents.Add(new ReadTrackingEvent
                {
                    Id = Guid.NewGuid(),
                    EmailId = id,
                    AccountEmail = accountEmail,
                    Source = source,
                    ActionType = null,
                    ReadAt = now
                });
            }
            // All new rows are saved in one call. When every ID was already recorded, nothing is
            // added.
            await ctx.SaveChangesAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            InsightSensor.ReadTrackingFailed("ReadTrackingRecorder", "save", ex, null);
            // The count is the caller's input, including blank and duplicate IDs that were
            // skipped.
            Log.Warning(ex, "[ReadTrackingRecorder] 묶음 save 실패 — {Count}통, source={Source}", emailIds.Count, source);
        }
    }

    /// <summary>
    /// <paramref name="accountEmails"/> 각 계정 DB에서 <see cref="RetentionDays"/> 일보다
    /// 오래된 읽음·행동 이벤트를 일괄 삭제한다. 계정 하나가 실패해도
    /// 나머지 계정은 처리한다. 삭제 건수를 반환한다.
    /// </summary>
    public async Task<int> PruneOldEventsAsync(
        IEnumerable<string> accountEmails,
        DateTime? nowUtc = null,
        CancellationToken ct = default)
    {
        // The cutoff is strict. With 90 days, a row read exactly 90 days before now stays, and one
        // read 91 days before is deleted.
        var cutoff = (nowUtc ?? DateTime.UtcNow).AddDays(-RetentionDays);
        var total = 0;

        // Accounts are deduplicated ignoring case, so one store is never pruned twice in a run.
        foreach (var account in accountEmails.Where(a => !string.IsNullOrEmpty(a))
                                             .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                await using var ctx = _persistence.OpenStoreFor(account).Create();
                // ExecuteDeleteAsync deletes in the database without loading rows and returns the
                // number removed.
                total += await ctx.ReadTrackingEvents
                    .Where(e => e.ReadAt < cutoff)
                    .ExecuteDeleteAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                InsightSensor.ReadTrackingFailed("ReadTrackingRecorder", "prune", ex, null);
                Log.Warning(ex, "[ReadTrackingRecorder] prune 실패 — 계정 {Account}", LogPrivacy.MaskEmails(account));
            }
        }

        // The summary is logged only when rows were actually removed.
        if (total > 0)
            Log.Information("[ReadTrackingRecorder] {Days}일 지난 읽음 · 행동 이벤트 {Count}건 정리", RetentionDays, total);

        return total;
    }

    public Task RecordAsync(
        string emailId,
        string accountEmail,
        string source,
        CancellationToken ct = default)
    {
        // A null action means a plain read.
        return RecordAsync(emailId, accountEmail, source, actionType: null, ct);
    }

    /// <summary>
    /// 읽음 이벤트를 저장한다. 같은 메일에 같은 소스의 읽음은 한 번만 남긴다.
    /// 워크플로우(MailEdit/MCP)는 메일 읽음에 더해 작업(<paramref name="actionType"/>)도 기록하므로
    /// 작업 종류가 다르면 한 메일에 여러 행이 쌓일 수 있다. 같은 작업은 중복 기록하지 않는다.
    /// </summary>
    public async Task RecordAsync(
        string emailId,
        string accountEmail,
        string source,
        string? actionType,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(emailId) || string.IsNullOrEmpty(accountEmail)) return;

        try
        {
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
            bool already;
            if (actionType is null)
            {
                // A null action has its own query that matches ActionType against null explicitly,
                // so plain reads and workflow actions never count as each other's duplicates.
                already = await ctx.ReadTrackingEvents.AsNoTracking()
                    .AnyAsync(e => e.EmailId == emailId && e.Source == source && e.ActionType == null, ct);
            }
            else
            {
                // A workflow action only counts as a duplicate when mail, source and the same
                // ActionType all match; a plain read of that mail doesn't block it.
                already = await ctx.ReadTrackingEvents.AsNoTracking()
                    .AnyAsync(e => e.EmailId == emailId && e.Source == source && e.ActionType == actionType, ct);
            }
            // Returning here skips SaveChangesAsync, so a repeat visit writes nothing.
            if (already) return;

            ctx.ReadTrackingEvents.Add(new ReadTrackingEvent
            {
                Id = Guid.NewGuid(),
                EmailId = emailId,
                AccountEmail = accountEmail,
                Source = source,
                ActionType = actionType,
                ReadAt = DateTime.UtcNow
            });
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            InsightSensor.ReadTrackingFailed("ReadTrackingRecorder", "save", ex, null);
            Log.Warning(ex, "[ReadTrackingRecorder] save 실패 — email={Email}, source={Source}, action={Action}", LogPrivacy.MailTag(emailId), source, actionType ?? "read");
        }
    }
}
