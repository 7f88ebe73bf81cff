/*
 * Counts error rows per install and code within each time cell, lets the first few through, and
 * folds the rest into one summary row per cell. Admit is the gate: it ends older cells, counts the
 * row, and returns false once the count passes the keep limit, remembering the latest such row.
 * Nothing here sends rows; summaries are handed back in the ready lists of Admit, DrainEnded and
 * DrainAll, and the caller must forward them. All cell state lives in one dictionary guarded by
 * one lock, and Shared gives a single process-wide instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Serilog;

namespace Lanrera.Windows.AppStatus
{
    // 한 installId가 같은 오류를 되풀이해 보내는 것을 칸마다 몇 건으로 끊고, 나머지는 칸 끝에 한 줄로 묶는다.
    // 칸은 UTC 600초 단위를 쓴다.
    internal sealed class ErrorRepeatCap
    {
        /// <summary>
        /// Admit returns true for the first five rows of a cell. Eight equal rows in one cell give
        /// five trues, three falses, and later one summary with suppressed = 3.
        /// </summary>
        internal const int KeepPerCell = 5;
        internal const int CellSeconds = 600;
        internal const int MaxCells = 256;
        /// <summary>
        /// Written into each summary row and tested by IsCapSummary, so a summary that passes back
        /// through Admit is never counted.
        /// </summary>
        internal const string SuppressReasonWord = "error_cap_10m";
        internal static ErrorRepeatCap Shared { get; } = new ErrorRepeatCap();
        private sealed class Cell
        {
            public long Bucket;
            public string Code = "";
            public int Seen;
            public int Suppressed;
            public Dictionary<string, object> LastSuppressed;
            public long Order;
        }
        private readonly object _gate = new();
        private readonly Dictionary<string, Cell> _cells = new(StringComparer.Ordinal);
        private long _order;
        /// <summary>
        /// Only a level string exactly equal to "error" or "crash" is capped; a missing or
        /// non-string level, or "Error", is not.
        /// </summary>
        internal static bool IsErrorRow(Dictionary<string, object> row)
        {
            var level = row.GetValueOrDefault("level") as string;
            return level == "error" || level == "crash";
        }
        internal static bool IsCapSummary(Dictionary<string, object> row) =>
            string.Equals(row.GetValueOrDefault("suppressReason") as string, SuppressReasonWord, StringComparison.Ordinal);
        /// <summary>
        /// Uses the row's ts when it is a string that parses as a date, read as UTC when it carries
        /// no offset; otherwise it uses nowUtc.
        /// </summary>
        internal static long BucketOf(Dictionary<string, object> row, DateTime nowUtc)
        {
            var when = nowUtc;
            if (row.GetValueOrDefault("ts") is string ts
                && DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                when = parsed.UtcDateTime;
            return BucketOfTime(when);
        }
        private static long BucketOfTime(DateTime utc)
        {
            var specified = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            var epoch = DateTime.UnixEpoch;
            var seconds = (specified - epoch).TotalSeconds;
            // Floors to whole seconds, then to 600-second cells. For example, 1,199 s past the
            // epoch gives cell 1, 1,200 s gives cell 2, and -1 s gives cell -1.
            return (long)Math.Floor(Math.Floor(seconds) / CellSeconds);
        }
        internal bool Admit(Dictionary<string, object> row, DateTime nowUtc, out List<Dictionary<string, object>> ready)
        {
            ready = new List<Dictionary<string, object>>();
            // Non-error rows and summaries pass without touching any state; on this path no ended
            // cells are collected, so ready stays empty.
            if (!IsErrorRow(row) || IsCapSummary(row)) return true;
            var code = row.GetValueOrDefault("code") as string ?? "-";
            var installId = row.GetValueOrDefault("installId") as string ?? "-";
            // A row stamped before the current clock cell is counted in the clock cell, since
            // older cells are closed below on every call.
            var bucket = Math.Max(BucketOf(row, nowUtc), BucketOfTime(nowUtc));
            // The unit separator keeps install "a" with code "bc" apart from install "ab" with
            // code "c"; a missing part counts as "-".
            var key = installId + "\u001F" + code;
            lock (_gate)
            {
                CollectEndedLocked(BucketOfTime(nowUtc), ready);
                // Happens only when a cell lies ahead of the clock because an earlier row carried
                // a future ts. This row is then let through without being counted.
                if (_cells.TryGetValue(key, out var existing) && bucket < existing.Bucket) return true;
                // A row in a later cell closes the old one, emitting its summary if it has one,
                // and starts a fresh count.
                if (_cells.TryGetValue(key, out existing) && bucket > existing.Bucket) { EndLocked(key, existing, ready); existing = null; }
                if (existing == null)
                {
                    // Eviction runs before insertion, so the dictionary never holds more than
                    // MaxCells cells.
                    if (_cells.Count >= MaxCells) EvictOldestLocked(ready);
                    existing = new Cell { Bucket = bucket, Code = code, Order = ++_order };
                    _cells[key] = existing;
                }
                existing.Seen++;
                if (existing.Seen <= KeepPerCell) return true;
                existing.Suppressed++;
                existing.LastSuppressed = new Dictionary<string, object>(row);
                if (existing.Suppressed == 1)
                    Log.Information("[ErrorCap] 같은 오류 10분 칸 넘침 — {Keep}건 뒤로는 세었다가 칸 끝에 한 줄로 보낸다 code={Code} cell={Cell}",
                        KeepPerCell, code, bucket);
                return false;
            }
        }
        /// <summary>
        /// Without this call, ended cells are collected only when the next error row reaches Admit.
        /// </summary>
        internal List<Dictionary<string, object>> DrainEnded(DateTime nowUtc)
        {
            var ready = new List<Dictionary<string, object>>();
            lock (_gate) CollectEndedLocked(BucketOfTime(nowUtc), ready);
            return ready;
        }
        /// <summary>
        /// Emits a summary for every cell with suppressions, whether or not its time cell has
        /// ended, then empties all state.
        /// </summary>
        internal List<Dictionary<string, object>> DrainAll()
        {
            var ready = new List<Dictionary<string, object>>();
            lock (_gate)
            {
                foreach (var cell in _cells.Values)
                    if (cell.Suppressed > 0 && cell.LastSuppressed != null) ready.Add(Summary(cell));
                _cells.Clear();
            }
            return ready;
        }
        internal int Clear()
        {
            lock (_gate) { var n = _cells.Count; _cells.Clear(); return n; }
        }
        internal int CellCountForTests { get { lock (_gate) return _cells.Count; } }
        private void CollectEndedLocked(long nowBucket, List<Dictionary<string, object>> ready)
        {
            List<string> ended = null;
            foreach (var (key, cell) in _cells) if (cell.Bucket < nowBucket) (ended ??= new()).Add(key);
            if (ended == null) return;
            foreach (var key in ended) EndLocked(key, _cells[key], ready);
        }
        private void EndLocked(string key, Cell cell, List<Dictionary<string, object>> ready)
        {
            if (cell.Suppressed > 0 && cell.LastSuppressed != null) ready.Add(Summary(cell));
            _cells.Remove(key);
        }
        private void EvictOldestLocked(List<Dictionary<string, object>> ready)
        {
            string victim = null; Cell when = null;
            // Picks the smallest Order, which is the cell created first, not the one with the
            // lowest Bucket.
            foreach (var (key, cell) in _cells) if (when == null || cell.Order < when.Order) { victim = key; when = cell; }
            if (victim != null && when != null) EndLocked(victim, when, ready);
        }
        private static Dictionary<string, object> Summary(Cell cell)
        {
            // Copies the last suppressed row and adds two keys; any suppressed or suppressReason
            // value already in that row is overwritten.
            var row = new Dictionary<string, object>(cell.LastSuppressed);
            row["suppressed"] = cell.Suppressed;
            row["suppressReason"] = SuppressReasonWord;
            Log.Debug("[ErrorCap] 묶은 한 줄 code={Code} cell={Cell} n={N}", cell.Code, cell.Bucket, cell.Suppressed);
            return row;
        }
    }
}
