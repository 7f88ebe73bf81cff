/*
 * Queries over stored emails and their AI summaries: listing accounts, checking for a ready
 * summary, fetching emails that have no summary, and counting or describing emails still waiting
 * for their body.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.AiProposal.Services;

public interface IAiSummaryStore
{
    Task<IReadOnlyList<string>> ListAccountsAsync(CancellationToken ct = default);

    Task<bool> HasAnyReadySummaryAsync(string account, CancellationToken ct = default);

    /// <summary>
    /// The limit defaults to 100 emails per call.
    /// </summary>
    Task<IReadOnlyList<AiRequestEmailPayload>> FetchEmailsMissingSummaryAsync(string account, int limit = 100, CancellationToken ct = default);

    Task<int> CountEmailsAwaitingBodyAsync(CancellationToken ct = default);

    Task<EmailEntity> FetchEmailDetailAsync(string account, string id, CancellationToken ct = default);

    Task<AwaitingBodyBreakdown> DescribeEmailsAwaitingBodyAsync(CancellationToken ct = default);
}
