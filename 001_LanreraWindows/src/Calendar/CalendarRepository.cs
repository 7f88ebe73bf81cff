using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 캘린더 영역의 DB 진입점. 일정 본문 CRUD는 <see cref="RemindStore"/>에 위임한다.
/// </summary>
public sealed class CalendarRepository
{
    private readonly PersistenceController _persistence;
    private readonly RemindStore _store;

    /// <summary>
    /// Builds its own RemindStore over the same persistence, so both share one database entry
    /// point.
    /// </summary>
    public CalendarRepository(PersistenceController persistence)
    {
        _persistence = persistence;
        _store = new RemindStore(persistence);
    }

    /// <summary>테스트가 RemindStore를 직접 꽂는 시임. 운영 경로는 위 생성자를 쓴다.</summary>
    public CalendarRepository(PersistenceController persistence, RemindStore store)
    {
        _persistence = persistence;
        _store = store;
    }

    /// <summary>
    /// Delegates to the store; items whose series started before the range may need
    /// GetRecurringMastersAsync as well.
    /// </summary>
    public Task<IReadOnlyList<RemindItem>> GetItemsInRangeAsync(string accountEmail, DateTime from, DateTime to,
        CancellationToken ct = default) => _store.FetchRangeAsync(accountEmail, from, to, ct);

    /// <summary>반복 마스터는 범위 창 조회에 잡히지 않을 수 있으므로 별도 질의로 보강한다.</summary>
    public Task<IReadOnlyList<RemindItem>> GetRecurringMastersAsync(string accountEmail, DateTime to,
        CancellationToken ct = default) => _store.FetchRecurringMastersAsync(accountEmail, to, ct);

    /// <summary>
    /// May insert a new row, unlike SaveExistingItemAsync.
    /// </summary>
    public Task<RemindItem> SaveItemAsync(RemindItem item, CancellationToken ct = default)
        => _store.SaveAsync(item, ct);

    /// <summary>프로바이더 동기화 결과 저장 — 원격 삭제된 행을 부활시키지 않는다(null 반환).</summary>
    public Task<RemindItem?> SaveExistingItemAsync(RemindItem item, CancellationToken ct = default)
        => _store.SaveIfExistsAsync(item, ct);

    /// <summary>
    /// mutate runs against the stored row found by account and id.
    /// </summary>
    public Task UpdateItemAsync(string accountEmail, string id, Action<RemindItem> mutate, CancellationToken ct = default)
        => _store.UpdateAsync(accountEmail, id, mutate, ct);

    public Task DeleteItemAsync(string accountEmail, string id, CancellationToken ct = default)
        => _store.DeleteAsync(accountEmail, id, ct);

    /// <summary>일정 캐시 명시 무효화.</summary>
    public void InvalidateItemCache(string? id) => _store.InvalidateCache(id);

    /// <summary>계정의 캘린더 이벤트 엔터티를 [from, to] 범위에서 시작 시각 순으로 조회한다.</summary>
    public async Task<IReadOnlyList<CalendarEventEntity>> GetInRangeAsync(string accountEmail, DateTime from,
        DateTime to, CancellationToken ct = default)
    {
        // A separate context per call is opened for the account's store and disposed when the
        // query completes.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // Both bounds are inclusive, and only the start time is compared, so events that begin
        // before from but run into the range are not returned.
        return await ctx.CalendarEvents.AsNoTracking()
            .Where(e => e.AccountEmail == accountEmail && e.StartAt >= from && e.StartAt <= to)
            .OrderBy(e => e.StartAt)
            .ToListAsync(ct);
    }
}
