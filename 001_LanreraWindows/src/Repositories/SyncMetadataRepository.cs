/*
 * Keeps, per account and folder role, the highest UID fetched so far so sync can resume after it;
 * every call skips the database while local state is being wiped.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Repositories;

public class SyncMetadataRepository(IDbContextFactory<UserDbContext> factory) : ISyncMetadataRepository
{
    private static string Key(string accountEmail, string folderRole)
        => $"{accountEmail.ToLowerInvariant()}:{folderRole.ToLowerInvariant()}";

    public async Task<long> GetLastFetchedUidAsync(string accountEmail, string folderRole, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return 0;
        await using var ctx = factory.CreateDbContext();
        var entity = await ctx.SyncMetadata.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == Key(accountEmail, folderRole), ct);
        // 0 means nothing has been fetched yet, and is also returned during a wipe.
        return entity?.LastFetchedUID ?? 0;
    }

    public async Task UpdateLastFetchedUidAsync(string accountEmail, string folderRole, long lastUid, CancellationToken ct = default)
    {
        if (PersistenceTeardownGate.IsWipingLocalState) return;
        await using var ctx = factory.CreateDbContext();
        var id = Key(accountEmail, folderRole);
        var entity = await ctx.SyncMetadata.FindAsync(new object?[] { id }, ct);
        if (entity is null)
        {
            // A new row takes lastUid as given and keeps the caller's casing in AccountEmail and
            // FolderRole.
            ctx.SyncMetadata.Add(new SyncMetadataEntity
            {
                Id = id,
                AccountEmail = accountEmail,
                FolderRole = folderRole,
                LastFetchedUID = lastUid,
                LastSyncedAt = DateTime.UtcNow
            });
        }
        else
        {
            // The stored UID only moves up: a stored 120 with lastUid 100 stays 120, yet
            // LastSyncedAt is still refreshed.
            if (lastUid > entity.LastFetchedUID) entity.LastFetchedUID = lastUid;
            entity.LastSyncedAt = DateTime.UtcNow;
        }
        await ctx.SaveChangesAsync(ct);
    }
}
