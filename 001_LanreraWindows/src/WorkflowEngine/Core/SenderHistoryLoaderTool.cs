/*
 * Loads the most recent mail from one sender. FetchAsync queries a single account store, newest
 * first, capped at limit. FetchSenderHistoryForMcpAsync opens a store per account through
 * openStore, gathers each account's capped rows, and maps the merged result to dictionaries.
 */
using Lanrera.Windows.Data;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class SenderHistoryLoaderTool
{
    public static Task<List<MailboxArchiveLoaderTool.EmailSummary>> FetchAsync(
        EmailDbContext ctx,
        string senderEmail,
        string account,
        int limit = 20,
        CancellationToken ct = default)
    {
        var q = DataNodeFetchSupport.SenderHistoryQuery(ctx, senderEmail, account).OrderByDescending(e => e.Timestamp);
        return DataNodeFetchSupport.FetchAndMapAsync(q.Take(limit), ct);
    }

    public static async Task<List<Dictionary<string, object?>>> FetchSenderHistoryForMcpAsync(
        string senderEmail,
        IReadOnlyList<string> accounts,
        Func<string, EmailDbContext> openStore,
        int limit = 20,
        CancellationToken ct = default)
    {
        // With N accounts this can hold up to N × limit rows before the final cut; for example, 3
        // accounts with limit 20 gather up to 60.
        var all = new List<MailboxArchiveLoaderTool.EmailSummary>();
        foreach (var acct in accounts)
        {
            // Each store is disposed at the end of its own loop pass, after its rows are read.
            await using var ctx = openStore(acct);
            var rows = await FetchAsync(ctx, senderEmail, acct, limit, ct).ConfigureAwait(false);
            all.AddRange(rows);
        }

        // The combined list is re-sorted by time and cut to limit again, so the newest mail across
        // all accounts is kept.
        return DataNodeLoaderTool.TakeLimit<Dictionary<string, object?>>(
            MailboxArchiveLoaderTool.MapForMcp(all.OrderByDescending(s => s.Date ?? DateTime.MinValue)), limit);
    }
}
