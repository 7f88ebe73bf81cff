/*
 * Keeps a run-id to trace correlation in a JSON file, so a resumed run can pick up its old trace
 * and span ids. Remember builds a traceparent string, checks that it parses, stamps it with the
 * UTC time, prunes by age and count, then saves. TryGet parses the stored string back, and Forget
 * and Clear remove entries. All calls share one lazily loaded dictionary under one lock, and every
 * public call swallows its exceptions, so a failure just means no correlation.
 */
using System.Text.Json;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// Durable run-id → trace correlation, so a run resumed after a restart keeps its trace.
/// Small bounded map in a file. Best-effort only.
/// </summary>
public static class RunTraceMap
{
    public const string FileName = "workflow-run-traces.json";

    /// <summary>Cap on how many runs are remembered at once; oldest go first.</summary>
    public static readonly int MaxEntries = Lanrera.Windows.Utilities.RetentionPolicy.Count("device.run_traces", 200);
    /// <summary>Drop runs not refreshed within this window.</summary>
    public static readonly TimeSpan Ttl = Lanrera.Windows.Utilities.RetentionPolicy.Keep("device.run_traces", TimeSpan.FromDays(7));

    /// <summary>
    /// Serializes every use of _map and the file; Load, Save and Prune take no lock themselves and
    /// rely on the caller holding this one.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null means not yet loaded; after the first Load this dictionary stays the live cache, and
    /// the file is not read again while it is set.
    /// </summary>
    private static Dictionary<string, Entry>? _map;

    public static void Remember(string runId, string traceId, string spanId)
    {
        if (string.IsNullOrEmpty(runId))
            return;
        try
        {
            // Wraps the ids in traceparent form, with version 00 and flags 01, so a single string
            // can be validated now and split back apart in TryGet; ids that fail the parse are
            // never stored.
            var tp = $"00-{traceId}-{spanId}-01";
            if (!LanreraTrace.TryParseTraceParent(tp, out _, out _))
                return;
            lock (Gate)
            {
                var map = Load();
                map[runId] = new Entry { Tp = tp, At = DateTime.UtcNow };
                // Entries leave the map only here or through Forget and Clear; TryGet leaves
                // expired entries in place and just refuses them.
                Prune(map, DateTime.UtcNow);
                Save(map);
            }
        }
        catch
        {
            // Correlation is secondary to executing the run. A trace/file failure must never stop a workflow.
        }
    }

    public static bool TryGet(string runId, out string traceId, out string spanId)
    {
        traceId = spanId = string.Empty;
        if (string.IsNullOrEmpty(runId))
            return false;
        try
        {
            lock (Gate)
            {
                if (!Load().TryGetValue(runId, out var entry))
                    return false;
                // An entry older than Ttl counts as missing, although it stays cached until a
                // later Remember prunes it.
                if (DateTime.UtcNow - entry.At > Ttl)
                    return false;
                return LanreraTrace.TryParseTraceParent(entry.Tp, out traceId, out spanId);
            }
        }
        catch
        {
            traceId = spanId = string.Empty;
            return false;
        }
    }

    public static void Forget(string runId)
    {
        if (string.IsNullOrEmpty(runId))
            return;
        try
        {
            lock (Gate)
            {
                var map = Load();
                if (map.Remove(runId))
                    Save(map);
            }
        }
        catch
        {
            // Best-effort; the TTL / count caps bound growth anyway.
        }
    }

    /// <summary>Forget everything and delete the file.</summary>
    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                // Replacing the cache with an empty map, rather than nulling it, stops the next
                // call from reading the file back in.
                _map = new Dictionary<string, Entry>(StringComparer.Ordinal);
                var path = FilePath();
                if (path is not null && File.Exists(path))
                    File.Delete(path);
            }
        }
        catch
        {
        }
    }

    internal static string? PathOverride { get; set; }

    internal static void ResetForTests()
    {
        lock (Gate)
            _map = null;
    }

    private static string? FilePath()
    {
        var o = PathOverride;
        if (o is { Length: > 0 })
            return o;
        try
        {
            return Path.Combine(AppDataFolder.Root, FileName);
        }
        catch
        {
            return null;
        }
    }

    private static Dictionary<string, Entry> Load()
    {
        if (_map is not null)
            return _map;
        _map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        try
        {
            var path = FilePath();
            if (path is null || !File.Exists(path))
                return _map;
            // Entries with a null Tp are dropped while copying, so every cached entry has a string
            // to parse.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
            if (loaded is not null)
                foreach (var (k, entry) in loaded)
                    if (entry?.Tp is not null)
                        _map[k] = entry;
        }
        catch
        {
            // Corrupt correlation never blocks anything: start empty, later Saves overwrite it.
            _map.Clear();
        }
        return _map;
    }

    private static void Save(Dictionary<string, Entry> map)
    {
        try
        {
            var path = FilePath();
            if (path is null)
                return;
            if (map.Count == 0)
            {
                // Nothing left worth carrying: remove the file rather than keep an empty-map JSON around.
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(map));
        }
        catch
        {
        }
    }

    private static void Prune(Dictionary<string, Entry> map, DateTime now)
    {
        // The TTL pass runs first, so stale entries never use up slots under the cap. For example,
        // with MaxEntries 200 and 203 entries left, the three with the oldest At are removed.
        foreach (var k in map.Where(kv => now - kv.Value.At > Ttl).Select(kv => kv.Key).ToList())
            map.Remove(k);
        if (map.Count <= MaxEntries)
            return;
        foreach (var k in map.OrderBy(kv => kv.Value.At).Take(map.Count - MaxEntries).Select(kv => kv.Key).ToList())
            map.Remove(k);
    }

    private sealed class Entry
    {
        /// <summary>
        /// Stores the whole traceparent string, the form that both Remember and TryGet pass to
        /// TryParseTraceParent.
        /// </summary>
        public string Tp { get; set; } = string.Empty;
        /// <summary>
        /// UTC time of the last Remember for this run; both the TTL check and the oldest-first cap
        /// compare against it.
        /// </summary>
        public DateTime At { get; set; }
    }
}
