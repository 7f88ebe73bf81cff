namespace Lanrera.Windows.Repositories;

/// <summary>Folder roles present in an account's store and unread counts per folder (sidebar).</summary>
public interface IInboxRepository
{
    Task<IReadOnlyList<string>> GetFolderRolesAsync(string accountEmail, CancellationToken ct = default);
    Task<int> GetUnreadCountAsync(string accountEmail, string folderRole, CancellationToken ct = default);
}
