/*
 * Collects per-run and per-node timings from finished workflow executions and turns them into a
 * dashboard summary and threshold alerts. RecordRun is the single entry point: under one lock it
 * appends the run, updates the per-node-type samples and rebuilds the dashboard. After releasing
 * the lock it checks the alert rules and publishes events to the optional event bus. Readers get
 * the dashboard as an immutable object that is replaced wholesale on each update, and
 * MetricsSnapshot flattens it into a string-keyed dictionary.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// In-memory metrics collector for workflow engine performance monitoring.
/// Tracks run outcomes, node-level timing, and failure patterns.
/// Thread-safe.
/// </summary>
public sealed class WorkflowMetrics
{
    /// <summary>
    /// When null, the alert checks still run but nothing is published.
    /// </summary>
    private readonly Lanrera.Windows.Core.EventBus? _bus;
    /// <summary>
    /// The 24-hour figures come only from this retained window, so heavy traffic can make them
    /// cover less than a full day.
    /// </summary>
    private const int MaxRecentRuns = 500;

    private readonly object _lock = new();
    private readonly List<RunMetric> _recentRuns = [];
    /// <summary>
    /// Each list holds at most 200 samples, oldest first.
    /// </summary>
    private readonly Dictionary<string, List<int>> _nodeLatencies = [];   // nodeType → durations ms
    /// <summary>
    /// Always replaced, never mutated, so a reference returned by Dashboard stays internally
    /// consistent after later updates.
    /// </summary>
    private DashboardData _dashboardData = new();

    public WorkflowMetrics(Lanrera.Windows.Core.EventBus? bus = null) { _bus = bus; }

    /* ── Public API ──────────────────────────── */

    public DashboardData Dashboard { get { lock (_lock) return _dashboardData; } }

    public void RecordRun(WorkflowExecutionContext context)
    {
        // Duration is measured when RecordRun is called, so any delay before recording adds to it.
        var durationMs = (int)(DateTime.UtcNow - context.StartedAt).TotalMilliseconds;
        // Any status other than Completed counts as a failure.
        var success = context.Status == WorkflowExecutionContext.ExecutionStatus.Completed;
        var nodeLog = context.ExecutionLog;

        var metric = new RunMetric(
            RunId: context.RunId,
            WorkflowId: context.Workflow.Id,
            WorkflowName: context.Workflow.Name,
            Success: success,
            DurationMs: durationMs,
            NodeCount: nodeLog.Count,
            Timestamp: DateTime.UtcNow,
            FailedNodeType: nodeLog.FirstOrDefault(e => e.Result == NodeExecutionEntry.EntryResult.Failed)?.NodeType.RawValue());

        RunMetric capturedMetric;
        lock (_lock)
        {
            _recentRuns.Add(metric);
            // Trims from the front so the oldest runs go first; with 501 entries, one is removed.
            if (_recentRuns.Count > MaxRecentRuns)
                _recentRuns.RemoveRange(0, _recentRuns.Count - MaxRecentRuns);

            // Update node-level latencies
            foreach (var entry in nodeLog)
            {
                var nodeType = entry.NodeType.RawValue();
                // Entries without a completion time are recorded as 0 ms and pull the node
                // averages down.
                var duration = entry.CompletedAt is { } completedAt ? (int)(completedAt - entry.StartedAt).TotalMilliseconds : 0;
                if (!_nodeLatencies.TryGetValue(nodeType, out var list))
                    _nodeLatencies[nodeType] = list = [];
                list.Add(duration);
                // Keep last 200 samples per node type
                if (list.Count > 200) _nodeLatencies[nodeType] = list.Skip(list.Count - 200).ToList();
            }

            // Runs inside the lock because it reads the lists that were just changed.
            UpdateDashboardLocked();
            capturedMetric = metric;
        }

        // Called outside the lock so event handlers never run while the lock is held; CheckAlerts
        // takes the lock again for its own copy, which may include runs recorded by other threads
        // in between.
        CheckAlerts(capturedMetric);
    }

    private void UpdateDashboardLocked()
    {
        var now = DateTime.UtcNow;
        // Both windows are measured against the same "now", so a run is never in the last hour
        // without also being in the last 24 hours.
        var last24h = _recentRuns.Where(r => (now - r.Timestamp).TotalSeconds < 86400).ToList();
        var last1h = _recentRuns.Where(r => (now - r.Timestamp).TotalSeconds < 3600).ToList();

        var successCount = last24h.Count(r => r.Success);
        var failCount = last24h.Count - successCount;
        // An empty window yields a rate of 0 rather than dividing by zero.
        var successRate = last24h.Count > 0 ? (double)successCount / last24h.Count : 0;

        var durations = last24h.Select(r => r.DurationMs).OrderBy(d => d).ToList();
        // Integer division truncates: durations of 100 and 101 ms average to 100.
        var avgMs = durations.Count == 0 ? 0 : (int)durations.Sum() / durations.Count;
        var p95 = Percentile(durations, 0.95);
        var p99 = Percentile(durations, 0.99);

        var topFailNodes = last24h
            .Where(r => r.FailedNodeType != null)
            .GroupBy(r => r.FailedNodeType!)
            .Select(g => new NodeFailMetric(g.Key, g.Count()))
            .OrderByDescending(m => m.FailCount)
            .Take(5)
            .ToList();

        // Only the 10 node types with the highest average latency are kept.
        var nodePerf = _nodeLatencies
            .Select(kv =>
            {
                var sorted = kv.Value.OrderBy(x => x).ToList();
                return new NodePerformance(kv.Key,
                    AvgMs: sorted.Count == 0 ? 0 : (int)sorted.Sum() / sorted.Count,
                    P95Ms: Percentile(sorted, 0.95),
                    SampleCount: sorted.Count);
            })
            .OrderByDescending(p => p.AvgMs)
            .Take(10)
            .ToList();

        _dashboardData = new DashboardData
        {
            TotalRuns24h = last24h.Count,
            SuccessCount24h = successCount,
            FailCount24h = failCount,
            SuccessRate24h = successRate,
            RunsLastHour = last1h.Count,
            AvgDurationMs = avgMs,
            P95DurationMs = p95,
            P99DurationMs = p99,
            TopFailNodes = topFailNodes,
            NodePerformance = nodePerf,
            LastUpdated = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Nearest-rank lookup on an ascending list, with no interpolation.
    /// </summary>
    private static int Percentile(IReadOnlyList<int> sorted, double pct)
    {
        if (sorted.Count == 0) return 0;
        // With 10 samples and 0.95, index 9 is the maximum; with 100 samples and 0.95, index 95;
        // the Min clamps the case where pct times count reaches the length.
        return sorted[Math.Min((int)(sorted.Count * pct), sorted.Count - 1)];
    }

    /* ── Alerts ──────────────────────────────── */

    private void CheckAlerts(RunMetric metric)
    {
        List<RunMetric> snapshot;
        // Copies the last 10 runs so the rate is computed without holding the lock.
        lock (_lock) { snapshot = _recentRuns.Skip(Math.Max(0, _recentRuns.Count - 10)).ToList(); }

        var failRate = snapshot.Count == 0 ? 0 : (double)snapshot.Count(r => !r.Success) / snapshot.Count;
        // With 5 failures in 10 runs the rate is 0.5 and the alert fires; 3 failures in 4 runs
        // does not, because at least 5 runs are required.
        if (failRate >= 0.5 && snapshot.Count >= 5)
            _bus?.Publish(new WorkflowHighFailureRate(failRate, snapshot.Count, Lanrera.Windows.Insights.InsightLocalizer.L("wf.metrics.highFailureRate", snapshot.Count, (int)(failRate * 100))));

        // The 30-second limit is strict; the message shows whole seconds truncated, so 45,900 ms
        // reads as 45.
        if (metric.DurationMs > 30_000)
            _bus?.Publish(new WorkflowSlowExecution(metric.WorkflowName, metric.DurationMs, Lanrera.Windows.Insights.InsightLocalizer.L("wf.metrics.slowExecution", metric.WorkflowName, metric.DurationMs / 1000)));
    }

    /* ── Logout cleanup ──────────────────────── */

    public void ClearAllForLogout()
    {
        lock (_lock)
        {
            // Also replaces the dashboard, so readers immediately see empty figures with a fresh
            // LastUpdated time.
            _nodeLatencies.Clear();
            _recentRuns.Clear();
            _dashboardData = new DashboardData();
        }
    }

    /* ── Snapshot ────────────────────────────── */

    public Dictionary<string, object> MetricsSnapshot()
    {
        // Reads the property once so every field comes from the same dashboard instance.
        var d = Dashboard;
        // The success rate is emitted as a formatted string, and the timestamp uses round-trip ISO
        // 8601 format.
        return new Dictionary<string, object>
        {
            ["total_runs_24h"] = d.TotalRuns24h,
            ["success_count_24h"] = d.SuccessCount24h,
            ["fail_count_24h"] = d.FailCount24h,
            ["success_rate_24h"] = Lanrera.Windows.Utilities.StringNormalizer.FormatPercentage(d.SuccessRate24h, 1),
            ["runs_last_hour"] = d.RunsLastHour,
            ["avg_duration_ms"] = d.AvgDurationMs,
            ["p95_duration_ms"] = d.P95DurationMs,
            ["p99_duration_ms"] = d.P99DurationMs,
            ["top_fail_nodes"] = d.TopFailNodes.Select(n => (Dictionary<string, object>)new() { ["node_type"] = n.NodeType, ["fail_count"] = n.FailCount }).ToList(),
            ["slowest_nodes"] = d.NodePerformance.Take(5).Select(n => (Dictionary<string, object>)new() { ["node_type"] = n.NodeType, ["avg_ms"] = n.AvgMs, ["p95_ms"] = n.P95Ms }).ToList(),
            ["last_updated"] = d.LastUpdated.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /* ── Record types ────────────────────────── */

    public readonly record struct RunMetric(
        string RunId, string WorkflowId, string WorkflowName,
        bool Success, int DurationMs, int NodeCount,
        DateTime Timestamp, string? FailedNodeType);

    /// <summary>
    /// Init-only, so fields are fixed once the instance is built in UpdateDashboardLocked or on
    /// reset.
    /// </summary>
    public sealed class DashboardData
    {
        public int TotalRuns24h { get; init; }
        public int SuccessCount24h { get; init; }
        public int FailCount24h { get; init; }
        public double SuccessRate24h { get; init; }
        public int RunsLastHour { get; init; }
        public int AvgDurationMs { get; init; }
        public int P95DurationMs { get; init; }
        public int P99DurationMs { get; init; }
        public IReadOnlyList<NodeFailMetric> TopFailNodes { get; init; } = Array.Empty<NodeFailMetric>();
        public IReadOnlyList<NodePerformance> NodePerformance { get; init; } = Array.Empty<NodePerformance>();
        /// <summary>
        /// Defaults to creation time, which keeps an empty dashboard timestamped.
        /// </summary>
        public DateTime LastUpdated { get; init; } = DateTime.UtcNow;
    }

    public readonly record struct NodeFailMetric(string NodeType, int FailCount);
    /// <summary>
    /// AvgMs and P95Ms are computed from the retained samples, of which there are at most 200.
    /// </summary>
    public readonly record struct NodePerformance(string NodeType, int AvgMs, int P95Ms, int SampleCount);
}
