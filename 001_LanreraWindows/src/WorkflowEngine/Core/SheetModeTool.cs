using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Resolves a DataSheet node's effective <see cref="DataSheetMode"/>.
/// See <c>ai/api/sheet-tools.md</c>.</summary>
public static class SheetModeTool
{
    /// <summary>Translate a persisted legacy <see cref="DataSheetAction"/> into a
    /// mode for backwards-compat: ReadFromSheet / ExportCsv / null read; every
    /// other action writes.</summary>
    public static DataSheetMode LegacyMode(DataSheetAction? action)
    {
        // A node with no persisted action counts as a reader.
        if (action is null) return DataSheetMode.Read;
        return action is DataSheetAction.ReadFromSheet or DataSheetAction.ExportCsv
            ? DataSheetMode.Read
            : DataSheetMode.Write;
    }

    /// <summary>The mode the executor uses for a node.
    /// Precedence: (1) an explicit <paramref name="explicitMode"/> wins; (2) an
    /// unambiguous edge direction (incoming XOR outgoing) wins over a stale legacy
    /// action; (3) otherwise the persisted legacy-derived
    /// <paramref name="legacyFallback"/> decides.</summary>
    public static DataSheetMode ResolveMode(
        DataSheetMode? explicitMode, bool incoming, bool outgoing,
        DataSheetMode legacyFallback)
    {
        // An explicit mode wins even if the edges suggest the opposite direction.
        if (explicitMode is { } m) return m;
        // Only incoming edges means the node consumes upstream data, so it writes.
        if (incoming && !outgoing) return DataSheetMode.Write;
        if (outgoing && !incoming) return DataSheetMode.Read;
        // Both directions or no edges at all are ambiguous, so the persisted legacy mode decides.
        return legacyFallback;
    }
}

/// <summary>Computes the pre-resolved read value bag that the Write and
/// IfCondition <c>{{sheet.*}}</c> variables read. See
/// <c>ai/api/sheet-tools.md</c>.</summary>
public static class SheetProjectionTool
{
    /// <summary>The default separator used for batch value packing
    /// (comma + space).</summary>
    public const string DefaultSeparator = ", ";

    /// <summary>The pre-resolved value + list + count bags consumed by the
    /// Write and IfCondition <c>{{sheet.*}}</c> variables.</summary>
    public sealed class Projection
    {
        /// <summary>Resolved scalar values keyed by alias (canonical plus the
        /// legacy per-column <c>sheet_&lt;Name&gt;</c> form) and by the array
        /// forms <c>sheet_columns</c> / <c>sheet_first_&lt;Name&gt;</c>.</summary>
        public Dictionary<string, string> Strings { get; init; } = new(StringComparer.Ordinal);

        /// <summary>Resolved per-column value lists keyed by <c>sheet_&lt;Name&gt;_list</c>.
        /// These are raw list values, not the packed string form.</summary>
        public Dictionary<string, List<string>> Lists { get; init; } = new(StringComparer.Ordinal);

        /// <summary><c>sheet_row_count</c> + <c>sheet_column_count</c> +
        /// <c>sheet_&lt;Name&gt;_count</c> ints.</summary>
        public Dictionary<string, int> Counts { get; init; } = new(StringComparer.Ordinal);

        /// <summary>The sheet column display names in order.</summary>
        public List<string> ColumnNames { get; init; } = new();
    }

    /// <summary>Project the given sheet snapshot.</summary>
    public static Projection Project(
        IReadOnlyList<DataSheetRow> rows,
        IReadOnlyList<DataSheetColumn> columns,
        string separator = DefaultSeparator)
    {
        // Null inputs are treated as empty, so a null sheet still yields zero counts and an empty
        // sheet_columns entry.
        var rowsSafe = rows ?? [];
        var columnsSafe = columns ?? [];
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        var lists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);

        counts["sheet_row_count"] = rowsSafe.Count;
        counts["sheet_column_count"] = columnsSafe.Count;

        foreach (var col in columnsSafe)
        {
            // Missing and empty cells are dropped, so sheet_<Name>_count counts non-empty cells,
            // not rows. Example: 5 rows with 2 blank cells give a count of 3.
            var values = rowsSafe
                .Select(r => r.Cells.GetValueOrDefault(col.Id))
                .Where(v => !string.IsNullOrEmpty(v))
                .Select(v => v!)
                .ToList();
            // Example: values "a" and "b" with the default separator pack to "a, b".
            var packed = string.Join(separator, values);

            // Canonical { column Name (case-sensitive), value List, count }.
            strings[$"sheet_{col.Name}"] = packed;
            // The bare column name is also a key, so a column named sheet_columns or first_X can
            // collide with the other keys. Later writes win.
            strings[col.Name] = packed;
            lists[$"sheet_{col.Name}_list"] = values;
            counts[$"sheet_{col.Name}_count"] = values.Count;
        }

        // The first-row keys exist only when there is at least one row, so lookups on an empty
        // sheet miss rather than return "".
        if (rowsSafe.Count > 0)
        {
            var firstRow = rowsSafe[0];
            foreach (var col in columnsSafe)
            {
                // Unlike the packed lists, an empty first-row cell is kept as "".
                var firstValue = firstRow.Cells.GetValueOrDefault(col.Id) ?? "";
                strings[$"sheet_first_{col.Name}"] = firstValue;
                strings[$"first_{col.Name}"] = firstValue;
            }
        }

        var columnNames = columnsSafe.Select(c => c.Name).ToList();
        // Columns are joined by name in column order, so duplicate names appear twice here even
        // though the per-name keys above collapse to one.
        strings["sheet_columns"] = string.Join(separator, columnNames);

        return new Projection
        {
            Strings = strings,
            Lists = lists,
            Counts = counts,
            ColumnNames = columnNames,
        };
    }
}

/// <summary>Filters sheet rows by a structured condition. See
/// <c>ai/api/sheet-tools.md</c>.</summary>
public static class SheetQueryTool
{
    /// <summary>The comparator applied between a cell value and a configured
    /// filter value. <c>Equals</c> and <c>NotEquals</c> are case-insensitive;
    /// <c>GreaterThan</c> and <c>LessThan</c> parse both sides as invariant
    /// doubles and return false when either side fails to parse.</summary>
    public enum Comparator
    {
        Equals,
        NotEquals,
        Contains,
        StartsWith,
        EndsWith,
        GreaterThan,
        LessThan,
        IsEmpty,
        IsNotEmpty,
    }

    /// <summary>A filter condition: column id + comparator + filter value.</summary>
    public sealed class Condition
    {
        /// <summary>The sheet column id to test.</summary>
        public string ColumnId { get; }

        /// <summary>The comparator applied between the cell value and the filter
        /// value.</summary>
        public Comparator Comparator { get; }

        /// <summary>The filter value the comparator tests the cell value against.</summary>
        public string Value { get; }

        /// <summary>Construct a condition.</summary>
        public Condition(string columnId, Comparator comparator, string value = "")
        {
            ColumnId = columnId;
            Comparator = comparator;
            Value = value;
        }
    }

    /// <summary>Test one cell value against a comparator + filter value. Pure
    /// function, no I/O.</summary>
    public static bool Matches(string? cellValue, Comparator comparator, string? value)
    {
        var cell = cellValue ?? "";
        var val = value ?? "";
        switch (comparator)
        {
            case Comparator.Equals:
                return string.Equals(cell, val, StringComparison.OrdinalIgnoreCase);
            case Comparator.NotEquals:
                return !string.Equals(cell, val, StringComparison.OrdinalIgnoreCase);
            case Comparator.Contains:
                // Empty filter value matches every cell; otherwise case-insensitive
                // substring search.
                return val.Length == 0 || cell.Contains(val, StringComparison.OrdinalIgnoreCase);
            case Comparator.StartsWith:
                // Both sides are lowercased with the invariant culture and then compared
                // ordinally, so the test is case-insensitive.
                return cell.ToLowerInvariant().StartsWith(val.ToLowerInvariant(),
                    StringComparison.Ordinal);
            case Comparator.EndsWith:
                return cell.ToLowerInvariant().EndsWith(val.ToLowerInvariant(),
                    StringComparison.Ordinal);
            case Comparator.GreaterThan:
                // A non-numeric cell or filter value makes both GreaterThan and LessThan false,
                // never an error.
                return TryPair(cell, val, out var gA, out var gB) && gA > gB;
            case Comparator.LessThan:
                return TryPair(cell, val, out var lA, out var lB) && lA < lB;
            case Comparator.IsEmpty:
                return cell.Length == 0;
            case Comparator.IsNotEmpty:
                return cell.Length != 0;
            default:
                // Unknown enum values never match.
                return false;
        }
    }

    /// <summary>Filter a list of rows by one condition. Pure function, no I/O.
    /// Empty list when no rows match.</summary>
    public static List<DataSheetRow> FilterRows(IReadOnlyList<DataSheetRow> rows, Condition condition)
    {
        // A null row list yields an empty result rather than throwing.
        if (rows is null) return [];
        return rows.Where(row =>
        {
            var cell = row.Cells.GetValueOrDefault(condition.ColumnId);
            return Matches(cell, condition.Comparator, condition.Value);
        }).ToList();
    }

    private static bool TryPair(string cell, string value, out double a, out double b)
    {
        // The outs are zeroed first because the && can skip the second parse.
        a = 0d;
        b = 0d;
        return double.TryParse(cell.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out a) &&
        double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out b);
    }
}
