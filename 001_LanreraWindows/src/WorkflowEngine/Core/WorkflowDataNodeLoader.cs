/*
 * Fills a workflow execution context with text values drawn from the mailbox databases of the
 * linked accounts before a run. PreloadDataNodesAsync first reads data tied to the trigger email
 * (thread, sender history, organization) from the trigger account's store. It then sums counts,
 * recent mail and category breakdowns over the resolved target accounts, and finally ranks top
 * senders over the linked accounts. Each database context is created from PersistenceController
 * for one account and disposed in a finally block before the next one is opened. The MCP-facing
 * methods pass the same linked-account list and a store factory on to the loader tools.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.WorkflowEngine.Config;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 데이터 노드 프리로드 (스레드기록/발신자대화기록/조직이름/전체메일보관함/최근답장 등).
/// </summary>
public sealed class WorkflowDataNodeLoader
{
    private readonly PersistenceController _persistence;
    /// <summary>
    /// Invoked on each use rather than read once, so every preload or MCP call sees the account
    /// list as it is at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _linkedEmails;

    public WorkflowDataNodeLoader(
        PersistenceController persistence,
        Func<IReadOnlyList<string>> linkedEmails)
    {
        _persistence = persistence;
        _linkedEmails = linkedEmails;
    }

    /// <summary>이벤트 이메일·트리거 계정 DB에서 데이터 노드 값을 주입합니다.</summary>
    public async Task PreloadDataNodesAsync(
        WorkflowExecutionContext context,
        CancellationToken ct = default)
    {
        var email = context.TriggerEmail;
        // Blank entries are dropped. With no usable account the method returns before storing
        // anything, so none of the keys below are set.
        var accounts = _linkedEmails().Where(e => !string.IsNullOrEmpty(e)).ToList();
        if (accounts.Count == 0)
            return;

        // DataNodeLoaderTool picks which accounts feed the aggregate counts, using the trigger
        // account and the linked list. An empty result also ends the preload with nothing stored.
        var targetAccounts = DataNodeLoaderTool.ResolveTargetAccounts(email.AccountEmail, accounts);
        if (targetAccounts.Count == 0)
            return;

        // The reporting period comes from the workflow's nodes. periodStart bounds the period
        // counts and the category breakdown below.
        var reportRange = DataNodeLoaderTool.ResolveReportRange(context.Workflow.Nodes);
        var periodStart = DataNodeLoaderTool.StartDate(reportRange);

        if (!string.IsNullOrEmpty(email.AccountEmail))
        {
            // Trigger-specific keys are read only from the trigger account's own store, through a
            // context separate from the per-account ones opened in the loop.
            var primaryCtx = _persistence.OpenStoreFor(email.AccountEmail).Create();
            try
            {
                // A ThreadId of 0 means no thread, so neither thread key is stored. The same
                // fetched list is stored twice: once in the default brief format and once with
                // brief: false.
                if (email.ThreadId != 0)
                {
                    var threadEmails = await ThreadHistoryLoaderTool.FetchAsync(
                        primaryCtx, email.ThreadId, email.AccountEmail, ct: ct);
                    context.Store("스레드기록", DataNodeLoaderTool.FormatEmailList(threadEmails));
                    context.Store("스레드전체", DataNodeLoaderTool.FormatEmailList(threadEmails, brief: false));
                }

                if (!string.IsNullOrEmpty(email.Email))
                {
                    var senderEmails = await SenderHistoryLoaderTool.FetchAsync(
                        primaryCtx, email.Email, email.AccountEmail, ct: ct);
                    context.Store("발신자대화기록", DataNodeLoaderTool.FormatEmailList(senderEmails));
                }

                var domain = email.SenderDomain;
                // The is var pattern always matches and only names the awaited result. Both
                // organization keys are stored only when a sender domain exists and the lookup
                // returns a value.
                if (domain is not null
                    && await OrganizationInfoLoaderTool.FetchAsync(primaryCtx, domain, ct) is var orgInfo
                    && orgInfo.HasValue)
                {
                    context.Store("조직이름", orgInfo.Value.Name);
                    context.Store("조직도메인", domain);
                }
            }
            finally
            {
                await primaryCtx.DisposeAsync();
            }
        }

        // Counts are summed across target accounts. Recent mail lists and category maps are
        // collected per account and combined after the loop.
        var totalReceived = 0;
        var totalSent = 0;
        var totalPeriodReceived = 0;
        var totalPeriodSent = 0;
        var allRecentReplies = new List<MailboxArchiveLoaderTool.EmailSummary>();
        var allRecentSent = new List<MailboxArchiveLoaderTool.EmailSummary>();
        var categoryParts = new List<IReadOnlyDictionary<string, int>>();

        foreach (var account in targetAccounts)
        {
            var archiveCtx = _persistence.OpenStoreFor(account).Create();
            try
            {
                totalReceived += await DataNodeFetchSupport.CountEmailsAsync(
                    DataNodeFetchSupport.ReceivedQuery(archiveCtx, account), ct);
                totalSent += await DataNodeFetchSupport.CountEmailsAsync(
                    MailboxArchiveLoaderTool.SentQuery(archiveCtx, account), ct);
                totalPeriodReceived += await DataNodeFetchSupport.CountEmailsAsync(
                    DataNodeFetchSupport.ReceivedQuery(archiveCtx, account, periodStart), ct);
                totalPeriodSent += await DataNodeFetchSupport.CountEmailsAsync(
                    MailboxArchiveLoaderTool.SentQuery(archiveCtx, account, periodStart), ct);

                allRecentReplies.AddRange(
                    await MailboxArchiveLoaderTool.FetchRecentRepliesAsync(archiveCtx, account, ct: ct));
                allRecentSent.AddRange(
                    await MailboxArchiveLoaderTool.FetchRecentSentAsync(archiveCtx, account, ct: ct));
                categoryParts.Add(
                    await MailboxArchiveLoaderTool.FetchCategoryBreakdownAsync(archiveCtx, account, periodStart, ct));
            }
            finally
            {
                await archiveCtx.DisposeAsync();
            }
        }

        var allCategories = DataNodeLoaderTool.MergeCategoryCounts(categoryParts);

        context.Store("전체메일보관함", DataNodeLoaderTool.MailboxSummaryText(totalReceived, totalSent));
        context.Store("전체받은메일", DataNodeLoaderTool.EmailCountText(totalReceived));
        context.Store("전체보낸메일", DataNodeLoaderTool.EmailCountText(totalSent));
        context.Store("최근답장", DataNodeLoaderTool.FormatEmailList(
            DataNodeLoaderTool.TakeMostRecent(allRecentReplies)));
        context.Store("최근발송", DataNodeLoaderTool.FormatEmailList(
            DataNodeLoaderTool.TakeMostRecent(allRecentSent)));
        context.Store("기간받은메일", DataNodeLoaderTool.EmailCountText(totalPeriodReceived));
        context.Store("기간보낸메일", DataNodeLoaderTool.EmailCountText(totalPeriodSent));
        context.Store("조회기간", DataNodeLoaderTool.ReportRangeDisplayName(reportRange));
        // Top senders use the full linked list, deduplicated inside FetchTopSendersAsync, rather
        // than targetAccounts, and are capped at 5 entries.
        context.Store("상위발신자", await FetchTopSendersAsync(accounts, 5, ct));
        // CategoryTotal chooses the percentage base from the period and all-time received counts.
        context.Store("카테고리비중", MailboxArchiveLoaderTool.FormatCategoryBreakdown(
            allCategories, DataNodeLoaderTool.CategoryTotal(totalPeriodReceived, totalReceived)));

        Log.Verbose(
            "[DataNodeLoader] 데이터 노드 프리로드 완료 ({Label})",
            DataNodeLoaderTool.AccountLabel(targetAccounts));
    }

    internal async Task<string> FetchTopSendersAsync(
        IReadOnlyList<string> accounts,
        int limit,
        CancellationToken ct)
    {
        var parts = new List<IReadOnlyList<TopSenderRow>>();
        // Accounts that differ only in letter case are opened once. An account that returns a null
        // row list is skipped rather than merged.
        foreach (var account in accounts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var archiveCtx = _persistence.OpenStoreFor(account).Create();
            try
            {
                var rows = await TopSendersLoaderTool.FetchAllRowsAsync(archiveCtx, ct);
                if (rows is not null)
                    parts.Add(rows);
            }
            finally
            {
                await archiveCtx.DisposeAsync();
            }
        }

        return TopSendersLoaderTool.FormatTopSenders(
            TopSendersLoaderTool.MergeAccounts(parts, limit));
    }

    /// <summary>
    /// The tool gets a factory instead of an open context, so it creates a store for each account
    /// it queries. The account list is read at call time.
    /// </summary>
    public Task<List<Dictionary<string, object>>> FetchThreadHistoryForMcpAsync(
        long threadId,
        string? account,
        int limit = 20,
        CancellationToken ct = default) =>
        ThreadHistoryLoaderTool.FetchThreadHistoryForMcpAsync(
            threadId, account, _linkedEmails(),
            acc => _persistence.OpenStoreFor(acc).Create(), limit, ct);

    public Task<List<Dictionary<string, object>>> FetchSenderHistoryForMcpAsync(
        string senderEmail,
        int limit = 20,
        CancellationToken ct = default) =>
        SenderHistoryLoaderTool.FetchSenderHistoryForMcpAsync(
            senderEmail, _linkedEmails(),
            acc => _persistence.OpenStoreFor(acc).Create(), limit, ct);

    public async Task<List<Dictionary<string, object>>> FetchRecentSentForMcpAsync(
        int limit = 20,
        CancellationToken ct = default) =>
        await MailboxArchiveLoaderTool.FetchRecentSentForMcpAsync(
            _linkedEmails(), acc => _persistence.OpenStoreFor(acc).Create(), limit, ct);
}
