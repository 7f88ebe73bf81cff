/*
 * Keeps a per-tool tally of calls, successes and last use time, and reports it against a list of
 * registered names that the caller supplies. Record feeds the tally, UnusedToolNames and
 * MetricsSnapshot read it, and Reset clears it. Every member takes the same lock, so these calls
 * may come from several threads at once.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class McpToolUsageMetrics
{
    private readonly Dictionary<string, ToolUsageEntry> _usage = [];
    private readonly object _lock = new();

    public void Record(string toolName, bool success)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // A repeat name updates the stored entry in place; the entry is a class, so the change
            // is kept without storing it again.
            if (_usage.TryGetValue(toolName, out var existing))
            {
                existing.CallCount++;
                if (success) existing.SuccessCount++;
                existing.LastUsedAt = now;
                return;
            }

            _usage[toolName] = new ToolUsageEntry
            {
                CallCount = 1,
                SuccessCount = success ? 1 : 0,
                LastUsedAt = now,
            };
        }
    }

    public IReadOnlyList<string> UnusedToolNames(IReadOnlyList<string> registeredNames)
    {
        lock (_lock)
        {
            // Names match with ordinal, case-sensitive comparison, so "Read" and "read" count as
            // different tools.
            var usedSet = new HashSet<string>(_usage.Keys);
            return registeredNames.Where(n => !usedSet.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }
    }

    public Dictionary<string, object?> MetricsSnapshot(IReadOnlyList<string> registeredNames)
    {
        lock (_lock)
        {
            var unusedDetailed = registeredNames
                .Where(n => !_usage.ContainsKey(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            // An empty registered list turns this filter off, so every recorded tool counts as
            // used; otherwise recorded names missing from the list are dropped.
            var usedEntries = _usage
                .Where(kv => registeredNames.Count == 0 || registeredNames.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value.CallCount)
                .ToList();
            // Only registered names are summed. For example, registered [a, b] with a called 3
            // times and an unlisted c called 5 times gives 3.
            var totalCalls = registeredNames.Sum(n => _usage.TryGetValue(n, out var e) ? e.CallCount : 0);

            return new Dictionary<string, object?>
            {
                ["registered_tool_count"] = registeredNames.Count,
                ["used_tool_count"] = usedEntries.Count,
                ["unused_tool_count"] = unusedDetailed.Count,
                ["unused_tool_names"] = unusedDetailed,
                ["total_tool_calls"] = totalCalls,
                ["top_used_tools"] = usedEntries.Take(20).Select(kv => new Dictionary<string, object?>
                {
                    ["name"] = kv.Key,
                    ["call_count"] = kv.Value.CallCount,
                    ["success_count"] = kv.Value.SuccessCount,
                    ["last_used_at"] = kv.Value.LastUsedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                }).ToList(),
            };
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _usage.Clear();
        }
    }

    /// <summary>
    /// These fields change only while the metrics lock is held.
    /// </summary>
    private sealed class ToolUsageEntry
    {
        public int CallCount;
        public int SuccessCount;
        public DateTime LastUsedAt;
    }
}
