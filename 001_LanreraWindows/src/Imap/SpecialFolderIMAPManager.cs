/*
 * Downloads the trash or spam folder of several accounts in parallel and reports, per account,
 * whether it worked and the earliest message date fetched. Each account gets its own client: the
 * folder path is resolved through EmailOperationsManager, opened read-only, then either fully
 * fetched (50 messages or fewer) or fetched for the last month through FetchHelpers. Failures are
 * caught per account so one bad account never stops the others. A progress fraction is reported
 * once at start and after each account finishes, whether it succeeded or not.
 */
using System.Collections.Concurrent;
using Lanrera.Windows.Logger;
using MailKit;
using MailKit.Net.Imap;

namespace Lanrera.Windows.Imap;

public sealed class SpecialFolderIMAPManager
{
    private readonly LanreraImapClientFactory _factory;
    private readonly EmailOperationsManager _ops;
    private readonly FetchHelpers _fetcher;
    private readonly ImapLogger _log;

    public SpecialFolderIMAPManager(
        LanreraImapClientFactory factory,
        EmailOperationsManager ops,
        FetchHelpers fetcher,
        ImapLogger log)
    {
        _factory = factory;
        _ops = ops;
        _fetcher = fetcher;
        _log = log;
    }

    public async Task<DownloadResult> DownloadAsync(
        string folderType,  // "trash" or "spam"
        IList<(string Email, string Password, int Port)> accounts,
        Action<double>? onProgress = null,
        CancellationToken ct = default)
    {
        // Concurrent collections are needed because the account lambdas run at the same time and
        // write results by email; a duplicate email overwrites its map entries and can appear
        // twice in the failed list.
        var startDates = new ConcurrentDictionary<string, DateTimeOffset>();
        var successMap = new ConcurrentDictionary<string, bool>();
        var failedAccounts = new ConcurrentBag<string>();

        var total = accounts.Count;
        var completed = 0;

        // Returning here keeps the progress division below from using a zero total; onProgress is
        // not called at all.
        if (total == 0)
            return new DownloadResult(startDates, successMap, failedAccounts.ToList());

        onProgress?.Invoke(0);

        await Task.WhenAll(accounts.Select(async acct =>
        {
            try
            {
                using var client = await _factory.ConnectAsync(acct.Email, acct.Password, acct.Port, ct);
                string imapPath;
                // Matching is case-insensitive, so "Spam" and "spam" both resolve through the spam
                // lookup.
                switch (folderType.ToLowerInvariant())
                {
                    case "trash":
                        imapPath = await _ops.ResolveTrashAsync(client, acct.Email, ct);
                        break;
                    case "spam":
                        imapPath = await _ops.ResolveSpamAsync(client, acct.Email, ct);
                        break;
                    default:
                        imapPath = "[Gmail]/" + folderType; // fallback
                        break;
                }

                var folder = client.GetFolder(imapPath);
                await folder.OpenAsync(MailKit.FolderAccess.ReadOnly, ct);

                var count = folder.Count;
                IList<MailKit.IMessageSummary> summaries;
                // A folder of 51 or more messages only yields messages since one month before now,
                // so older messages are not in the summaries.
                if (count <= 50)
                {
                    // Small box — fetch everything in one tight SEARCH + FETCH.
                    var allUids = await folder.SearchAsync(MailKit.Search.SearchQuery.All, ct);
                    summaries = await folder.FetchAsync(allUids,
                        MailKit.MessageSummaryItems.BodyStructure | MailKit.MessageSummaryItems.Envelope |
                        MailKit.MessageSummaryItems.Flags | MailKit.MessageSummaryItems.InternalDate |
                        MailKit.MessageSummaryItems.Size | MailKit.MessageSummaryItems.References |
                        MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.GMailMessageId |
                        MailKit.MessageSummaryItems.GMailThreadId | MailKit.MessageSummaryItems.GMailLabels,
                        ct);
                    _log.Info("{Type}/{Email}: full fetch {N} msgs", folderType, acct.Email, summaries.Count);
                }
                else
                {
                    var since = DateTime.UtcNow.AddMonths(-1);
                    summaries = await _fetcher.FetchByDateRangeAsync(folder, since, null, ct);
                    _log.Info(
                        "{Type}/{Email}: 1mo fetch {N} msgs (total={Tot})",
                        folderType, acct.Email, summaries.Count, count);
                }

                // Each message uses its internal date, else its envelope date, else now; the
                // minimum is taken, and an empty fetch gives now.
                startDates[acct.Email] = summaries
                    .Select(s => s.InternalDate ?? s.Envelope?.Date ?? DateTimeOffset.UtcNow)
                    .DefaultIfEmpty(DateTimeOffset.UtcNow)
                    .Min();

                successMap[acct.Email] = true;
            }
            catch (Exception ex)
            {
                _log.Warn("{Type}/{Email} fetch failed: {Err}", folderType, acct.Email, ex.Message);
                successMap[acct.Email] = false;
                failedAccounts.Add(acct.Email);
            }
            finally
            {
                // The increment is atomic because completions race; with four accounts the
                // callbacks see 0.25, 0.5, 0.75 and 1 in some order, possibly on different
                // threads.
                var done = Interlocked.Increment(ref completed);
                onProgress?.Invoke((double)done / total);
            }
        }));

        return new DownloadResult(startDates, successMap, failedAccounts.ToList());
    }

    public sealed record DownloadResult(
        IDictionary<string, DateTimeOffset> StartDates,
        IDictionary<string, bool> SuccessMap,
        IList<string> FailedAccounts);
}
