/*
 * Hands out tool handles for the mail aggregation node and exposes the trend aggregation as a
 * single pass-through call. Each acquired handle is recorded in a list guarded by a lock.
 * CancelAsync and DisposeAsync empty that list. Acquisition finishes synchronously, and the
 * handles carry only a tool name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public sealed class MailAggregateManager : INodeToolManager, IAsyncDisposable, INodeToolOutputKeys<MailAggregateManager>
    {
        public const string TableKey = "mail_agg_table";
        public const string StatsKey = "mail_agg_stats";
        public const string CountKey = "mail_agg_count";
        public const string RowsKey = "mail_agg_rows";

        /// <summary>
        /// Guards _liveHandles, so acquire and cancel can run from different threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<MailAggregateManagerToolHandle> _liveHandles = new List<MailAggregateManagerToolHandle>();

        public static IReadOnlySet<string> PublicOutputKeys { get; } =
            new HashSet<string>(StringComparer.Ordinal)
            {
                TableKey, StatsKey, CountKey, RowsKey
            };

        /// <summary>
        /// A fixed bound of 4096 is returned on every read.
        /// </summary>
        public BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(4096);

        public MailTrendResult Aggregate(
            IReadOnlyList<Dictionary<string, string>> rows,
            MailTrendBucket bucket,
            MailTrendDimension dimension,
            MailTrendMetric metric,
            int topN)
            => MailTrendTool.Aggregate(rows, bucket, dimension, metric, topN);

        public ValueTask<IToolHandle> AcquireAsync(string toolName)
        {
            var handle = new MailAggregateManagerToolHandle(toolName);
            lock (_lock)
            {
                _liveHandles.Add(handle);
            }

            // No await takes place, so the handle is already available in the returned ValueTask.
            return ValueTask.FromResult<IToolHandle>(handle);
        }

        public ValueTask CancelAsync()
        {
            lock (_lock)
            {
                // The handles are dropped without calling Release on them. That call does nothing
                // for this handle type anyway.
                _liveHandles.Clear();
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Disposing is the same as cancelling, so it can safely be repeated on an empty list.
        /// </summary>
        public ValueTask DisposeAsync() => CancelAsync();

        private sealed class MailAggregateManagerToolHandle : IToolHandle
        {
            public string ToolName { get; }

            public MailAggregateManagerToolHandle(string toolName)
            {
                ToolName = toolName;
            }

            public void Release()
            {
            }
        }
    }
}
