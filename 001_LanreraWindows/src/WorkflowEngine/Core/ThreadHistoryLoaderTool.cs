/*
 * Loads a thread's messages up to limit, searching one named account or else each listed account
 * in turn.
 */
using Lanrera.Windows.Data;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class ThreadHistoryLoaderTool
{
    public static Task<List<MailboxArchiveLoaderTool.EmailSummary>> FetchAsync(EmailDbContext ctx, long threadId, string account, int limit = 20, CancellationToken ct = default)
    {
        // Ascending order before Take keeps the earliest limit messages of a long thread.
        var q = DataNodeFetchSupport.ThreadHistoryQuery(ctx, threadId, account).OrderBy(e => e.Timestamp);
        return DataNodeFetchSupport.FetchAndMapAsync(q.Take(limit), ct);
    }

    public static async Task<List<Dictionary<string, object?>>> FetchThreadHistoryForMcpAsync(
        long threadId,
        string account,
        IReadOnlyList<string> accounts,
        Func<string, EmailDbContext> openStore,
        int limit = 20,
        CancellationToken ct = default)
    {
        // A non-empty account replaces the accounts list entirely.
        var acctList = !string.IsNullOrEmpty(account) ? new List<string> { account } : accounts;
        foreach (var acct in acctList)
        {
            await using var ctx = openStore(acct);
            var rows = await FetchAsync(ctx, threadId, acct, limit, ct).ConfigureAwait(false);
            var emails = MailboxArchiveLoaderTool.MapForMcp(rows);
            // Later accounts are not queried once one yields rows; if none do, an empty list is
            // returned.
            if (emails.Count > 0) return emails;
        }

        return new();
    }
}
