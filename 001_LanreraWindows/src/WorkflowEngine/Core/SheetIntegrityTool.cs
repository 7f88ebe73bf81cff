using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Pure (non-UI, no I/O) integrity checks for sheets: which nodes reference a sheet id,
/// reserved-name rejection for column creation, and unique-name derivation for copies.
/// Split out so the rules are unit-testable without a store or a window.
/// </summary>
public static class SheetIntegrityTool
{
    /// <summary>
    /// The config fields that carry a sheet id. Lookup (<em>which fields</em>), write
    /// (<em>how to set one</em>) and retargeting all derive from this one table, so
    /// adding a new sheet-typed field means adding exactly one row.
    /// </summary>
    private static readonly (string Name,
        Func<WorkflowNodeConfig, string> Get,
        Action<WorkflowNodeConfig, string> Set)[] SheetIdFields =
    [
        ("dataSheetId", c => c.DataSheetId, (c, v) => c.DataSheetId = v),
        ("documentSourceSheetId", c => c.DocumentSourceSheetId, (c, v) => c.DocumentSourceSheetId = v),
        ("webCrawlURLSheetId", c => c.WebCrawlUrlSheetId, (c, v) => c.WebCrawlUrlSheetId = v),
    ];

    /// <summary>The non-empty sheet-typed fields on a node config, in declaration order.</summary>
    public static List<(string Field, string SheetId)> SheetReferences(WorkflowNodeConfig? config)
    {
        var refs = new List<(string Field, string SheetId)>();
        if (config is null)
        {
            return refs;
        }

        foreach (var field in SheetIdFields)
        {
            var v = field.Get(config);
            // Null and empty both count as "no sheet". The `!` only satisfies the compiler,
            // because `v` is already known to be non-empty here.
            if (!string.IsNullOrEmpty(v))
            {
                refs.Add((field.Name, v!));
            }
        }

        return refs;
    }

    /// <summary>Every node field in one workflow that points at <paramref name="sheetId"/>.</summary>
    public static List<Hit> ReferencingNodes(WorkflowDefinition workflow, string sheetId)
    {
        var hits = new List<Hit>();
        if (workflow is null || string.IsNullOrEmpty(sheetId))
        {
            return hits;
        }

        for (var i = 0; i < workflow.Nodes.Count; i++)
        {
            var node = workflow.Nodes[i];
            foreach (var field in SheetIdFields)
            {
                // One node can add several hits, one for each field that matches. The index is the
                // node's position in the list, which a UI can use to jump to that node.
                if (string.Equals(field.Get(node.Config), sheetId, StringComparison.Ordinal))
                {
                    hits.Add(new Hit(workflow.Id, workflow.Name, i, node.Id, node.Name, field.Name));
                }
            }
        }

        return hits;
    }

    /// <summary>
    /// Every node field across all supplied workflows that points at
    /// <paramref name="sheetId"/>. A <em>disabled</em> workflow still counts.
    /// </summary>
    public static List<Hit> ReferencingNodesInAll(IEnumerable<WorkflowDefinition> workflows, string sheetId)
    {
        var hits = new List<Hit>();
        if (workflows is null || string.IsNullOrEmpty(sheetId))
        {
            return hits;
        }

        foreach (var workflow in workflows)
        {
            // No check for duplicate workflows is made here, so the same workflow passed twice
            // reports its hits twice.
            hits.AddRange(ReferencingNodes(workflow, sheetId));
        }

        return hits;
    }

    /// <summary>
    /// Repoint a config's sheet-id fields that currently equal <paramref name="oldId"/>
    /// onto <paramref name="newId"/>; returns the field names it rewrote.
    /// </summary>
    public static List<string> RebindSheetId(WorkflowNodeConfig? config, string oldId, string newId)
    {
        var changed = new List<string>();
        // Nothing is rewritten if either id is empty or both ids are equal, so the returned list
        // is empty in every such case.
        if (config is null || string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)
            || string.Equals(oldId, newId, StringComparison.Ordinal))
        {
            return changed;
        }

        foreach (var field in SheetIdFields)
        {
            // Every field holding the old id is moved, not just the first, so a node that uses one
            // sheet in two roles is repointed in both.
            if (string.Equals(field.Get(config), oldId, StringComparison.Ordinal))
            {
                field.Set(config, newId);
                changed.Add(field.Name);
            }
        }

        return changed;
    }

    /// <summary>
    /// The names among <paramref name="columns"/> that collide with the reserved
    /// workflow keys. Empty when every name is usable.
    /// </summary>
    public static List<string> RejectedReservedColumns(IEnumerable<DataSheetColumn>? columns)
        => RejectedReservedNames(columns?.Select(c => c.Name));

    /// <summary>
    /// The names among <paramref name="names"/> that collide with the reserved workflow
    /// keys. Works on plain header text as well as on <see cref="DataSheetColumn"/> names.
    /// </summary>
    public static List<string> RejectedReservedNames(IEnumerable<string>? names)
    {
        var rejected = new List<string>();
        if (names is null)
        {
            return rejected;
        }

        foreach (var name in names)
        {
            // A null name counts as empty and is skipped. Surrounding whitespace is stripped
            // before the reserved check, so " id " is judged as "id" and reported trimmed.
            var trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length > 0 && WorkflowReservedKeys.IsReserved(trimmed))
            {
                rejected.Add(trimmed);
            }
        }

        return rejected;
    }

    /// <summary>
    /// <paramref name="desired"/>, or the first free " (n)"-suffixed variant of it given
    /// the names already taken — compared trimmed and case-insensitively.
    /// </summary>
    public static string UniqueSheetName(IEnumerable<string> existingNames, string desired)
    {
        var taken = existingNames.Select(Norm).ToHashSet(StringComparer.Ordinal);

        var baseName = Norm(desired);
        if (!taken.Contains(baseName))
        {
            // This returns the caller's string as given, untrimmed, even though the check was made
            // on the normalised form.
            return desired;
        }

        // Searching from 2 means the first copy is "Name (2)", so "Name" and "Name (2)" read as
        // the first and second of a pair. The loop always ends, because the taken set is finite.
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseName} ({i})";
            if (!taken.Contains(candidate))
            {
                // The free slot is found with the normalised name, but the returned name is built
                // from the caller's text. Its casing and padding are kept, so " Report " with
                // "report" taken gives " Report  (2)".
                return $"{desired} ({i})";
            }
        }
    }

    /// <summary>
    /// Names are compared after trimming and lower-casing with the invariant culture, so "Sales "
    /// and "sales" collide.
    /// </summary>
    internal static string Norm(string? v) => (v ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Columns for a freshly imported file-backed sheet: one per header (blank headers
    /// become <c>column_N</c>), all as text. Each name inherits the id of a same-named
    /// existing column; headers outside <paramref name="existing"/> get brand-new ids.
    /// Pure (no I/O), so it is testable without a store or a file.
    /// </summary>
    public static List<DataSheetColumn> LinkedFileColumns(
        IReadOnlyList<string> headers, IEnumerable<DataSheetColumn>? existing = null)
    {
        var names = headers.Select((header, idx) =>
            header.Length == 0 ? $"column_{idx + 1}" : header).ToList();
        if (names.Count == 0)
        {
            return new List<DataSheetColumn>();
        }

        // Same-named columns inherit in order, so a duplicate header still maps 1:1.
        var inherited = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
        // The name lookup is ordinal and untrimmed, so "Price" and "price " do not share an id.
        foreach (var column in existing ?? Enumerable.Empty<DataSheetColumn>())
        {
            if (!inherited.TryGetValue(column.Name, out var ids))
            {
                inherited[column.Name] = ids = new Queue<string>();
            }
            ids.Enqueue(column.Id);
        }

        return names.Select(name =>
        {
            var column = new DataSheetColumn { Name = name, Type = DataSheetColumnType.Text };
            // Once a name's queue is drained, later duplicates keep the id the new column was
            // created with. With existing ids [a1] for "x" and headers ["x", "x"], the first
            // column gets a1 and the second a new id.
            if (inherited.TryGetValue(name, out var ids) && ids.Count > 0)
            {
                column.Id = ids.Dequeue();
            }
            return column;
        }).ToList();
    }

    /// <summary>One referencing field.</summary>
    public sealed record Hit(string WorkflowId, string WorkflowName, int NodeIndex, string NodeId, string NodeName, string Field);
}
