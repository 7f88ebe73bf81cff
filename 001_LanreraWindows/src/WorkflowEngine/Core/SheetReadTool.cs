using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Core-level orchestrator that loads a sheet snapshot and applies a
/// scope + max-row cap. See <c>ai/api/sheet-tools.md</c>.</summary>
public static class SheetReadTool
{
    /// <summary>The three scope modes the Read mode supports.</summary>
    public enum ScopeKind
    {
        /// <summary>Return every row in the sheet (subject to max-row cap).</summary>
        All,
        /// <summary>Return rows whose <see cref="Scope.Column"/> cell contains
        /// <see cref="Scope.Value"/> (case-insensitive).</summary>
        Filtered,
        /// <summary>Return the most recent N rows (subject to max-row cap).</summary>
        Latest,
    }

    /// <summary>A scope: kind + target column + filter value + latest count.</summary>
    public readonly record struct Scope(
        ScopeKind Kind,
        string Column,
        string Value,
        int Count)
    {
        /// <summary>The "all rows" scope.</summary>
        public static Scope All { get; } = new(ScopeKind.All, string.Empty, string.Empty, 0);

        /// <summary>The "rows whose column contains value" scope.</summary>
        public static Scope Filtered(string column, string value) =>
            new(ScopeKind.Filtered, column ?? string.Empty, value ?? string.Empty, 0);

        /// <summary>The "most recent N rows" scope.</summary>
        public static Scope Latest(int count) => new(ScopeKind.Latest, string.Empty, string.Empty, count);
    }

    /// <summary>The result of <see cref="Apply"/>: the source sheet + the rows
    /// after scope + cap, plus the number of rows that matched the scope before
    /// the cap was applied.</summary>
    public readonly record struct Result(
        WorkflowDataSheet Sheet,
        List<DataSheetRow> Rows,
        int MatchedCount)
    {
        /// <summary>True when the scope matched more rows than the cap allowed
        /// through.</summary>
        public bool Truncated => MatchedCount > Rows.Count;
    }

    /// <summary>Default maximum number of rows Read returns when the caller
    /// hasn't supplied a per-call cap. Bounds memory on 10k+ row sheets.</summary>
    public const int DefaultMaxRows = 1000;

    /// <summary>Compose the store load with <see cref="Apply"/>. Returns
    /// <c>null</c> when there is no store or the store has no sheet for the
    /// pair.</summary>
    public static Result? Read(
        IWorkflowDataSheetStore? store,
        string workflowId,
        string sheetId,
        Scope scope = default,
        int maxRows = DefaultMaxRows)
    {
        var sheet = store?.LoadSheet(workflowId, sheetId);
        if (sheet is null) return null;
        return Apply(sheet, scope, maxRows);
    }

    /// <summary>Pure: apply a scope then a max-row cap to a sheet snapshot.</summary>
    public static Result Apply(
        WorkflowDataSheet sheet,
        Scope scope = default,
        int maxRows = DefaultMaxRows)
    {
        // A Filtered scope with an empty value matches nothing, unlike Comparator.Contains where
        // an empty filter value matches everything.
        var scoped = scope.Kind switch
        {
            ScopeKind.Filtered => string.IsNullOrEmpty(scope.Value)
                ? []
                : sheet.Rows.Where(r =>
                        (r.Cells.GetValueOrDefault(scope.Column ?? string.Empty) ?? string.Empty)
                        .Contains(scope.Value, StringComparison.OrdinalIgnoreCase))
                    .ToList(),
            ScopeKind.Latest => sheet.Rows.TakeLast(Math.Max(0, scope.Count)).ToList(),
            _ => sheet.Rows.ToList(),
        };
        // The count is taken before the cap so Truncated can report rows that were dropped.
        var matched = scoped.Count;
        // A negative maxRows disables the cap; 0 returns no rows but still reports the matched
        // count.
        if (maxRows >= 0 && scoped.Count > maxRows)
            scoped = scoped.Take(maxRows).ToList();
        return new Result(sheet, scoped, matched);
    }
}

/// <summary>Helper for resolving a row's stored *unresolved* value templates
/// against a resolver at execute time. See <c>ai/api/sheet-tools.md</c>.</summary>
public static class SheetRowDataTool
{
    /// <summary>Re-resolve each stored unresolved value through the executor's
    /// variable resolver, producing the resolved value dictionary.</summary>
    public static Dictionary<string, string> ResolveCells(
        IReadOnlyDictionary<string, string>? rowData,
        Func<string, string> resolve)
    {
        var ret = new Dictionary<string, string>(StringComparer.Ordinal);
        if (rowData is null) return ret;
        // Keys are copied unchanged; only values pass through the resolver.
        foreach (var (key, rawValue) in rowData)
            ret[key] = resolve(rawValue);
        return ret;
    }
}
