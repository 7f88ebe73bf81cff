/*
 * Keeps a bounded history of trace messages per module in one process-wide instance, each stamped
 * with a monotonic clock reading, so recent steps can be printed on request. Append and Reset
 * change the shared dictionary under one lock. Dump copies a module's buffer under that lock and
 * formats the copy outside it, so appends that happen during formatting don't affect the output.
 */
using System.Globalization;
using System.Text;

namespace Lanrera.Windows.Logger;

/** <summary>Debug trace ring buffer — one rolling buffer per module.</summary> */
public sealed class TraceRing
{
    public static TraceRing Shared { get; } = new();

    private const int Capacity = 50;
    private const int DumpCount = 10;

    private readonly object _lock = new();
    private readonly Dictionary<string, List<Entry>> _buffers = new();

    private TraceRing() { }

    /** <summary>Append a message to the module's trace.</summary> */
    public void Append(string module, string message)
    {
        lock (_lock)
        {
            if (!_buffers.TryGetValue(module, out var buf))
            {
                buf = new List<Entry>(Capacity);
                _buffers[module] = buf;
            }

            // Once a buffer is full, the oldest entry is dropped first, so no module ever holds
            // more than 50 entries.
            if (buf.Count >= Capacity) buf.RemoveAt(0);
            buf.Add(new Entry(Uptime, message));
        }
    }

    /** <summary>Dump the last N messages (default 10) as a formatted string.</summary> */
    public string Dump(string module, int? last = null)
    {
        List<Entry> buf;
        lock (_lock)
        {
            buf = _buffers.TryGetValue(module, out var b)
                ? new List<Entry>(b) // snapshot
                : new List<Entry>();
        }

        int n = last ?? DumpCount;
        // Example: with 50 entries and n of 10, start is 40. With an empty buffer, or n of zero or
        // less, start reaches Count and Dump returns an empty string.
        int start = Math.Max(0, buf.Count - n);
        if (start >= buf.Count) return string.Empty;

        // Times are relative to the first printed entry, so the first line always shows 0.0s.
        double baseTime = buf[start].Timestamp;

        var sb = new StringBuilder();
        sb.Append($"┌─ trace dump ({module}) ─────────────");
        for (int i = start; i < buf.Count; i++)
        {
            double elapsed = buf[i].Timestamp - baseTime;
            string elapsedStr = elapsed.ToString("F1", CultureInfo.InvariantCulture);
            sb.Append($"\n│ [{elapsedStr}s] {buf[i].Message}");
        }
        sb.Append("\n└──────────────────────────────────");
        return sb.ToString();
    }

    /** <summary>Reset all buffers (for testing).</summary> */
    public void Reset()
    {
        lock (_lock)
        {
            _buffers.Clear();
        }
    }

    /** <summary>Process's monotonic clock as double seconds.</summary> */
    private static double Uptime => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    private readonly record struct Entry(double Timestamp, string Message);
}
