/*
 * Answers sidebar queries from the account's email store, opening a fresh context per call and
 * reading without saving: the set of folder roles present, and how many unread mails a folder role
 * holds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Repositories;

/// <summary>사이드바용 합성 폴더 목록 + 폴더별 읽지 않은 수.</summary>
public class InboxRepository(
    PersistenceController persistence,
    ILogger<InboxRepository>? logger = null) : IInboxRepository
{
    public async Task<IReadOnlyList<string>> GetFolderRolesAsync(string accountEmail, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
            return await ctx.Emails
                .AsNoTracking()
                .Where(e => !string.IsNullOrWhiteSpace(e.FolderRole))
                .Select(e => e.FolderRole!)
                .Distinct()
                .ToListAsync(ct);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is logged when a logger exists and turns into an
            // empty list, so the sidebar shows no folders instead of failing.
            logger?.LogError(ex, "Failed to list folder roles for {Account}", accountEmail);
            return Array.Empty<string>();
        }
    }

    public async Task<int> GetUnreadCountAsync(string accountEmail, string folderRole, CancellationToken ct = default)
    {
        await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.Emails.CountAsync(e => e.AccountEmail == accountEmail && e.FolderRole == folderRole && !e.IsRead, ct);
    }
}
