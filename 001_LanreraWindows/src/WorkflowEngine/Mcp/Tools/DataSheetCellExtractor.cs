using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Extracts the column-edit values sheet-row MCP tools accept — a nested <c>data</c> object or,
/// failing that, loose top-level column-name:value parameters (the model's favourite shape).
/// Resolved values are keyed by full column id.
/// </summary>
internal static class DataSheetCellExtractor
{
    /// <summary>
    /// Pull the column-edit values out of the request — accepts a nested <c>data</c> object, or
    /// falls back to loose top-level column-name:value parameters (the shape the model uses most).
    /// Returns the matched cell values keyed by full column id, plus every top-level key the
    /// extractor refused (reserved keys excluded). A nested <c>data</c> object and the
    /// loose-parameter sweep run independently and their skipped keys are unioned.
    /// The returned column names for the failure message come from the sheet's own columns
    /// (display names), never the raw ids.
    /// </summary>
    public static (Dictionary<string, string> Cells, string? FailureMessage, IReadOnlyList<string> Skipped) ExtractCells(
        IReadOnlyDictionary<string, object> p, IReadOnlyList<DataSheetColumn> columns, HashSet<string> reservedKeys)
    {
        // The three sets let a top-level key count as a column by exact name, lower-cased name or
        // id before any value is resolved.
        var columnNames = new HashSet<string>(columns.Select(c => c.Name));
        var columnNamesLower = new HashSet<string>(columns.Select(c => c.Name.ToLowerInvariant()));
        var columnIds = new HashSet<string>(columns.Select(c => c.Id), StringComparer.Ordinal);

        var skippedFromData = new List<string>();
        var skippedFromTopLevel = new List<string>();
        // Skipped keys from both paths are merged in first-seen order, with ordinal duplicates
        // dropped.
        IReadOnlyList<string> AllSkipped() => Dedupe(skippedFromData.Concat(skippedFromTopLevel));

        // Split the request's own non-reserved top-level keys into column names / ids (lifted)
        // and everything else (recorded as skipped).
        var topLevel = new Dictionary<string, object>();
        foreach (var (key, value) in p)
        {
            // Reserved keys such as ids of the target are neither lifted nor reported as skipped.
            if (reservedKeys.Contains(key)) continue;
            // Both the key and the names are lower-cased with the invariant culture, so "Email"
            // and "EMAIL" both reach a column named "email".
            if (columnIds.Contains(key) || columnNames.Contains(key) || columnNamesLower.Contains(key.ToLowerInvariant()))
                topLevel[key] = value;
            else
                skippedFromTopLevel.Add(key);
        }

        // PATH 1: the nested `data` object. If none of its keys resolves to a column, the
        // extraction falls through to the loose sweep below instead of stopping.
        var dataDict = McpParams.Dict(p, "data");
        if (dataDict != null)
        {
            // Keys inside data that match nothing are recorded even when the data path succeeds,
            // so a partial write still reports them.
            var (resolved, skippedInData) = MatchColumns(dataDict, columns);
            skippedFromData.AddRange(skippedInData);
            // A data object that resolves at least one column wins, and loose top-level columns
            // are then ignored.
            if (resolved.Count > 0) return (resolved, null, AllSkipped());
        }

        // PATH 2: loose top-level parameters — every lifted key must resolve by id, display
        // name, or case-insensitive name.
        if (topLevel.Count > 0)
        {
            var (resolved, skippedInTopLevel) = MatchColumns(topLevel, columns);
            // These skips go into the same list as the data skips, since AllSkipped unions both
            // lists anyway.
            skippedFromData.AddRange(skippedInTopLevel);
            if (resolved.Count > 0) return (resolved, null, AllSkipped());
        }

        // Neither path produced a single matchable column — report the union of the rejected
        // keys in both the message and the returned list.
        var skipped = AllSkipped();
        var available = string.Join(", ", columns.Select(c => c.Name));
        // With nothing skipped, the note is left out so the message is not padded with an empty
        // list.
        var skippedNote = skipped.Count == 0
            ? ""
            : $" These keys matched no column and were rejected: [{string.Join(", ", skipped)}].";
        // The example falls back to "Name" only when the sheet has no columns at all.
        return (new Dictionary<string, string>(), $"The data parameter must contain a column-name:value object.{skippedNote} Available columns: [{available}]. Example: {{\"data\": {{\"{columns.FirstOrDefault()?.Name ?? "Name"}\": \"value\"}}}}", skipped);
    }

    /// <summary>
    /// Build the message a row write returns — when keys were dropped, a success also carries
    /// the applied column count and the skipped-keys notice.
    /// </summary>
    public static string BuildRowMessage(string baseMessage, int appliedCount, IReadOnlyList<string> skipped, IReadOnlyList<DataSheetColumn> columns)
    {
        // A clean write returns the caller's message unchanged, so the applied count appears only
        // alongside a skipped-keys notice.
        if (skipped.Count == 0) return baseMessage;
        return $"{baseMessage}. Applied {appliedCount} column(s). {BuildSkippedNotice(skipped, columns)}";
    }

    /// <summary>
    /// What the assistant should read when keys were dropped from an otherwise-successful write.
    /// Names the rejected keys and the sheet's real columns (display names, never ids).
    /// </summary>
    internal static string BuildSkippedNotice(IReadOnlyList<string> skipped, IReadOnlyList<DataSheetColumn> columns)
    {
        if (skipped.Count == 0) return string.Empty;
        var keys = string.Join(", ", skipped);
        var available = string.Join(", ", columns.Select(c => c.Name));
        return $"SKIPPED (not columns in this sheet): [{keys}] — their values were NOT saved. " +
            $"This sheet's columns are [{available}]. " +
            "Report the skipped fields to the user instead of claiming everything was saved; if they should be kept, call add_sheet_column first and then retry.";
    }

    private static IReadOnlyList<string> Dedupe(IEnumerable<string> keys)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();
        foreach (var key in keys) if (seen.Add(key)) ordered.Add(key);
        // An empty result returns the shared empty array instead of allocating a list.
        return ordered.Count == 0 ? Array.Empty<string>() : ordered;
    }

    /// <summary>
    /// Map a key→value bag onto the sheet's columns: a key is taken literally as a column id,
    /// otherwise by display name, otherwise by lower-cased name. Keys that match no column are
    /// reported as skipped.
    /// </summary>
    internal static (Dictionary<string, string> Resolved, List<string> Skipped) MatchColumns(
        IReadOnlyDictionary<string, object> data, IReadOnlyList<DataSheetColumn> columns)
    {
        var byName = SheetColumnResolverTool.NameToIdIndex(columns);
        var byLower = new Dictionary<string, string>(StringComparer.Ordinal);
        // When two names differ only in case, the later column overwrites the earlier in this
        // index, so the lower-case fallback picks the last one.
        foreach (var c in columns) byLower[c.Name.ToLowerInvariant()] = c.Id;
        var columnIds = columns.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var resolved = new Dictionary<string, string>();
        var unmatched = new List<string>();
        foreach (var (k, v) in data)
        {
            // Column id keys are literal.
            if (columnIds.Contains(k)) { resolved[k] = CellText(v); continue; }
            if (byName.TryGetValue(k, out var matchId)
                || byLower.TryGetValue(k.ToLowerInvariant(), out matchId))
            {
                // The name index may hold a null id, and such a key is reported as skipped rather
                // than written.
                if (matchId == null) { unmatched.Add(k); continue; }
                // If two keys resolve to the same column, the later key's value is kept.
                resolved[matchId] = CellText(v);
                continue;
            }

            unmatched.Add(k);
        }

        return (resolved, unmatched);
    }

    /// <summary>
    /// A value that is neither a recognised string nor null is stored as its ToString text; null
    /// becomes an empty string.
    /// </summary>
    private static string CellText(object? v) => McpParams.AsString(v) ?? v?.ToString() ?? "";
}
