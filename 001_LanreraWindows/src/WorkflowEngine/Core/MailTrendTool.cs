/*
 * Turns mail rows (string dictionaries read through the "date", "sender", "isRead" and
 * "hasAttachment" keys) into a time-bucketed trend made of a Markdown table, a one-line footer and
 * a list of trend-line records. Aggregate first maps each row to a TrendItem holding its bucket
 * key, dimension value and unread and attachment flags, then groups those items by bucket. The
 * table, the footer and the trend lines are all built from that one grouping. Dated buckets sort
 * ordinally and the undated bucket comes last. All helpers are static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Mail-trend aggregation (pure computation): plain classes, strings, dictionaries, dates and math only,
/// no UI or service types.
/// </summary>
public static class MailTrendTool
{
    /// <summary>Dimension token used when the trend is not split by a dimension.</summary>
    public const string TotalDimensionToken = "total";
    public const string UnknownDimensionToken = "(unknown)";
    public const string UndatedBucketToken = "(undated)";

    /// <summary>
    /// One normalized row; Dim is TotalDimensionToken when the trend is not split, so the same
    /// grouping code serves every dimension.
    /// </summary>
    private readonly record struct TrendItem(string Bucket, string Dim, bool Unread, bool Attach);

    public static MailTrendResult Aggregate(
        IReadOnlyList<Dictionary<string, string>> rows,
        MailTrendBucket bucket, MailTrendDimension dimension, MailTrendMetric metric, int topN)
    {
        var items = new List<TrendItem>(rows.Count);
        foreach (var r in rows)
        {
            // —— bucket ——
            var bucketKey = TryParseIso(Get(r, "date"), out var dt) ? BucketKey(dt, bucket) : UndatedBucketToken;
            var dim = DimensionValue(r, dimension);
            // Only the exact lowercase strings set a flag, so a missing key or "False" counts as
            // read and as having no attachment.
            items.Add(new TrendItem(bucketKey, dim, Get(r, "isRead") == "false", Get(r, "hasAttachment") == "true"));
        }
        int total = items.Count;

        var byBucket = items.GroupBy(i => i.Bucket).ToDictionary(g => g.Key, g => g.ToList());
        // Ordinal order is chronological here because every key format is zero-padded, for example
        // "2024-W09" sorts before "2024-W10".
        var bucketsSorted = byBucket.Keys.Where(k => k != UndatedBucketToken)
                                    .OrderBy(k => k, StringComparer.Ordinal).ToList();
        bool hasUndated = byBucket.ContainsKey(UndatedBucketToken);
        var bucketsForRows = hasUndated ? bucketsSorted.Concat(new[] { UndatedBucketToken }).ToList() : bucketsSorted;

        List<string> dimColumns;
        if (dimension == MailTrendDimension.Total)
        {
            dimColumns = new List<string> { TotalDimensionToken };
        }
        else
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var it in items) counts[it.Dim] = counts.GetValueOrDefault(it.Dim) + 1;
            var ordered = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                                .Select(kv => kv.Key);
            // A topN of zero or below still keeps one column, and ties are broken by ordinal key;
            // with counts a=5, b=5, c=2 and topN 2, the columns are a and b, and c goes to Other.
            dimColumns = ordered.Take(Math.Max(1, topN)).ToList();
        }
        // Other appears only when topN cut off at least one dimension value, so a short list adds
        // no empty column.
        bool hasOther = dimension != MailTrendDimension.Total
                        && items.Select(i => i.Dim).ToHashSet(StringComparer.Ordinal).Except(dimColumns).Any();

        // —— Markdown table ——
        var header = new StringBuilder("| Period ");
        // Pipes in sender or domain values are escaped so they cannot split a cell; bucket keys
        // come from fixed formats and are written as they are.
        foreach (var dc in dimColumns) header.Append($"| {EscapePipes(dc)} ");
        if (hasOther) header.Append("| Other ");
        header.Append("| Total |");
        var sep = new StringBuilder("|---");
        // The separator gets one cell per column in the same order as the header (Period, each
        // dimension, Other, Total), so both rows have the same width.
        foreach (var _ in dimColumns) sep.Append("|---");
        if (hasOther) sep.Append("|---");
        sep.Append("|---|");

        var lines = new List<string> { header.ToString(), sep.ToString() };
        foreach (var b in bucketsForRows)
        {
            var bucketItems = byBucket.GetValueOrDefault(b) ?? new List<TrendItem>();
            var perDim = bucketItems.GroupBy(i => i.Dim).ToDictionary(dg => dg.Key, dg => dg.ToList());
            var row = new StringBuilder($"| {b} ");
            foreach (var dc in dimColumns)
                row.Append($"| {MetricCell(perDim.GetValueOrDefault(dc) ?? new List<TrendItem>(), metric)} ");
            if (hasOther)
            {
                // The Other cell applies the metric to all items outside the chosen columns
                // together, so it shows one combined rate and not a sum of rates.
                var other = bucketItems.Where(i => !dimColumns.Contains(i.Dim)).ToList();
                row.Append($"| {MetricCell(other, metric)} ");
            }
            // The Total cell applies the metric to the whole bucket; with a rate metric it is the
            // bucket's overall rate and not the sum of its cells.
            row.Append($"| {MetricCell(bucketItems, metric)} |");
            lines.Add(row.ToString());
        }

        // —— Footer insight ——
        string footer = $"Total {total} mails · {bucketsSorted.Count} buckets ({BucketRaw(bucket)})";
        // The mail total includes undated rows, but the bucket count, the peak and the change use
        // only dated buckets.
        if (bucketsSorted.Count > 0)
        {
            // A later bucket replaces the current peak only when its count is strictly greater, so
            // on a tie the earliest bucket wins; with counts 3, 5, 5 the peak is the second
            // bucket.
            var peak = bucketsSorted.Select(b => (b, byBucket.GetValueOrDefault(b)?.Count ?? 0))
                                    .Aggregate((a, x) => x.Item2 > a.Item2 ? x : a);
            footer += $" · peak {peak.b} ({peak.Item2} mails)";
        }
        if (bucketsSorted.Count >= 2)
        {
            int first = byBucket.GetValueOrDefault(bucketsSorted[0])?.Count ?? 0;
            int last = byBucket.GetValueOrDefault(bucketsSorted[^1])?.Count ?? 0;
            if (first > 0)
            {
                // Change compares the first and last dated buckets only, ignoring those in
                // between; first 4 and last 5 give 25, shown as "+25%", and first 4 and last 3
                // give "-25%".
                int pct = (int)Math.Round((last - first) / (double)first * 100, MidpointRounding.AwayFromZero);
                footer += $" · change {(pct >= 0 ? "+" : "")}{pct}% (first→last)";
            }
        }
        if (hasUndated)
            footer += $" · undated {byBucket.GetValueOrDefault(UndatedBucketToken)?.Count ?? 0} (excluded from stats)";

        // —— Full set of dimension values (the total dimension uses its single token) ——
        List<string> tdimFullSet;
        // Unlike the table columns, the trend lines list every dimension value in ordinal order,
        // including the values folded into Other.
        if (dimension != MailTrendDimension.Total)
            tdimFullSet = items.Select(i => i.Dim).ToHashSet(StringComparer.Ordinal)
                               .OrderBy(gg => gg, StringComparer.Ordinal).ToList();
        else
            tdimFullSet = new List<string>{ TotalDimensionToken };

        // —— Trend lines: only non-empty (bucket × group) cells with count, unread % and attachment % as integers ——
        var trendLines = new List<Dictionary<string, string>>();
        foreach (var b in bucketsForRows)
        {
            var bucketItems = byBucket.GetValueOrDefault(b) ?? new List<TrendItem>();
            var perDimT = bucketItems.GroupBy(i => i.Dim).ToDictionary(dg => dg.Key, dg => dg.ToList());
            foreach (var d in tdimFullSet)
            {
                // When the trend is not split, the whole bucket is the one group.
                var sub = dimension != MailTrendDimension.Total
                          ? (perDimT.GetValueOrDefault(d) ?? new List<TrendItem>())
                          : bucketItems;
                // Combinations with no mails are skipped, so the trend lines hold only cells that
                // occur.
                if (sub.Count == 0) continue;
                int cnt = sub.Count;
                int unread = sub.Count(i => i.Unread);
                int attach = sub.Count(i => i.Attach);
                trendLines.Add(new Dictionary<string, string>
                {
                    ["period"] = b, ["group"] = d,
                    ["count"] = cnt.ToString(CultureInfo.InvariantCulture),
                    ["unread_pct"] = PctInt(unread, cnt),
                    ["attach_pct"] = PctInt(attach, cnt),
                });
            }
        }

        return new MailTrendResult(string.Join("\n", lines), footer, total, trendLines);
    }

    // —— private helpers ——

    private static string Get(Dictionary<string, string> r, string key) =>
        r.TryGetValue(key, out var s) ? s : string.Empty;

    /// <summary>Parses an ISO date (UTC assumed when unmarked) and converts it to local time; returns false when parsing fails (bucket = (undated)).</summary>
    private static bool TryParseIso(string s, out DateTime date)
    {
        // AssumeUniversal treats strings without an offset as UTC and AdjustToUniversal returns
        // the UTC value; the local conversion then makes bucket edges follow the machine's time
        // zone, so a timestamp late in a UTC day can fall into the next local day.
        if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            // AdjustToUniversal then ToLocalTime: UTC → local.
            date = DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            return true;
        }
        date = default;
        return false;
    }

    /// <summary>
    /// Week keys use the ISO week-numbering year, so days near a year boundary can carry the
    /// neighbouring year's number; unknown values fall back to day keys.
    /// </summary>
    private static string BucketKey(DateTime date, MailTrendBucket bucket) => bucket switch
    {
        MailTrendBucket.Day => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        MailTrendBucket.Week => string.Format(CultureInfo.InvariantCulture, "{0:D4}-W{1:D2}", ISOWeek.GetYear(date), ISOWeek.GetWeekOfYear(date)),
        MailTrendBucket.Month => date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    };

    /// <summary>Dimension value of a row.</summary>
    private static string DimensionValue(Dictionary<string, string> r, MailTrendDimension dimension) => dimension switch
    {
        MailTrendDimension.Total => TotalDimensionToken,
        MailTrendDimension.Sender => Get(r, "sender").ToLowerInvariant() is { Length: > 0 } s ? s : UnknownDimensionToken,
        MailTrendDimension.Domain => Get(r, "sender").ToLowerInvariant() is var addr && addr.LastIndexOf('@') is var at && at >= 0
                                     && addr.Substring(at + 1) is { Length: > 0 } host ? host : UnknownDimensionToken,
        _ => TotalDimensionToken,
    };

    /// <summary>
    /// An empty list shows "0" for Count but "-" for the rate metrics, so a missing cell is not
    /// read as 0%.
    /// </summary>
    private static string MetricCell(List<TrendItem> items, MailTrendMetric metric)
    {
        int total = items.Count;
        return metric switch
        {
            MailTrendMetric.Count => total.ToString(CultureInfo.InvariantCulture),
            MailTrendMetric.UnreadRate => total == 0 ? "-"
                : FmtPercent(items.Count(i => i.Unread), total),
            MailTrendMetric.AttachRate => total == 0 ? "-"
                : FmtPercent(items.Count(i => i.Attach), total),
            _ => total.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Rounds half away from zero and appends "%"; 1 of 3 gives 33.33, shown as "33%".
    /// </summary>
    private static string FmtPercent(int part, int whole) =>
        whole <= 0 ? "-" : ((int)Math.Round(part / (double)whole * 100, MidpointRounding.AwayFromZero))
            .ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Same rounding as FmtPercent but without the sign and with "0" for an empty group, so
    /// trend-line values always parse as integers; 1 of 8 gives 12.5, shown as "13".
    /// </summary>
    private static string PctInt(int part, int whole) =>
        whole <= 0 ? "0" : ((int)Math.Round(part / (double)whole * 100, MidpointRounding.AwayFromZero))
            .ToString(CultureInfo.InvariantCulture);

    private static string EscapePipes(string s) => s.Replace("|", "\\|");

    /// <summary>
    /// Gives the unit name shown in the footer, for example "week" in "(week)".
    /// </summary>
    private static string BucketRaw(MailTrendBucket b) => b switch
    {
        MailTrendBucket.Day => "day",
        MailTrendBucket.Week => "week",
        MailTrendBucket.Month => "month",
        _ => "week",
    };
}
