namespace Lanrera.Windows.Repositories;

/// <summary>Per-folder sync progress (last fetched UID) of each account.</summary>
public interface ISyncMetadataRepository
{
    Task<long> GetLastFetchedUidAsync(string accountEmail, string folderRole, CancellationToken ct = default);
    Task UpdateLastFetchedUidAsync(string accountEmail, string folderRole, long lastUid, CancellationToken ct = default);
}
