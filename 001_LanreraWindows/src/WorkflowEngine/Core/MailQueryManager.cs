using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// Pairs the rows not seen before with the cursor advanced past this collection. The cursor is
    /// returned to the caller here rather than stored.
    /// </summary>
    public readonly record struct IncrementalCollectResult(
        MailQueryTool.CollectResult New,
        MailCollectCursor ProposedCursor);

    /// <summary>
    /// Collects mail from a query source either as a full result or incrementally against a cursor
    /// loaded by state key. Both methods return null when there is no source. The incremental path
    /// runs the full query, loads the cursor, keeps only the rows whose ids are not already in the
    /// cursor, composes content from those rows, and proposes an advanced cursor. Output keys are
    /// exposed as constants and as an ordinal set.
    /// </summary>
    public sealed class MailQueryManager
    {
        public static readonly IReadOnlySet<string> PublicOutputKeys =
            new HashSet<string>(StringComparer.Ordinal)
            {
                RowsKey,
                ContentKey,
                CountKey
            };

        public const string RowsKey = "mail_rows";
        public const string ContentKey = "collected_mail_content";
        public const string CountKey = "collected_mail_count";

        public async Task<MailQueryTool.CollectResult?> CollectMailsAsync(
            IWorkflowMailQuerySource? source,
            string sender,
            DateTime from,
            DateTime to,
            string keyword,
            int limit,
            CancellationToken ct = default)
        {
            // A missing source gives null, not an empty result, so callers can tell "no source"
            // apart from "no mail".
            if (source is null)
            {
                return null;
            }

            var result = await MailQueryTool.CollectAsync(source, sender, from, to, keyword, limit, ct)
                .ConfigureAwait(false);
            return result;
        }

        public async Task<IncrementalCollectResult?> CollectIncrementalAsync(
            string stateKey,
            IWorkflowMailQuerySource? source,
            string sender,
            DateTime from,
            DateTime to,
            string keyword,
            int limit,
            CancellationToken ct = default)
        {
            if (source is null)
            {
                return null;
            }

            var collected = await MailQueryTool.CollectAsync(source, sender, from, to, keyword, limit, ct)
                .ConfigureAwait(false);
            // The cursor is loaded after the query, and its seen ids are copied into a set for
            // lookup.
            var cursor = MailIncrementTool.LoadCursor(stateKey);
            var fresh = MailIncrementTool.SelectNew(collected.Rows, new HashSet<string>(cursor.SeenIds));
            var content = MailQueryTool.Compose(fresh);
            // The cursor advances over the dedup keys of every collected row, including rows
            // already seen, while the content and count cover only the fresh rows.
            var proposed = MailIncrementTool.Advance(
                cursor,
                collected.Rows.Select(MailIncrementTool.DedupKey).ToList());
            return new IncrementalCollectResult(
                new MailQueryTool.CollectResult(fresh, content, fresh.Count),
                proposed);
        }
    }
}
