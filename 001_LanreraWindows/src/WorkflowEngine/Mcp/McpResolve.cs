using System.Text;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The single resolution helper MCP tools use to map a workflow or sheet reference onto an existing record.
/// <para>
/// <see cref="WorkflowAsync"/> / <see cref="SheetAsync"/> do the id-or-name lookup, so an exact match is
/// unchanged. When that misses, <see cref="WorkflowNotFoundAsync"/> / <see cref="SheetNotFoundAsync"/> build
/// an error that quotes the requested reference, lists the real workflows/sheets (`id`, `name`, and for a
/// sheet its column and row count) and, when the reference is only a few edits away from exactly one
/// record, names that nearest candidate. It never silently picks a substitute.
/// </para>
/// </summary>
public sealed class McpResolve
{
    private readonly IMcpServices _services;

    // A reference this many character-edits away from EXACTLY ONE real record is almost certainly the model
    // mangling that record's id, so the error may name it. Any WIDER (> this) and we stay silent rather than
    // recommend a long-shot id.
    private const int NearMissMaxDistance = 4;
    // Shorter than this and the edit-distance test is too loose to mean anything — ignore it. This is what
    // lets a junk reference like "1fdacf" (six characters, could be anything) surface as a clean not-found.
    private const int NearMissMinLength = 8;
    // How many records the not-found error enumerates; the cap keeps a single error a bounded size.
    private const int NotFoundListLimit = 20;

    public McpResolve(IMcpServices services)
    {
        _services = services;
    }

    /// <summary>
    /// Resolves a workflow id-or-name to its exact id AND name via <c>FetchByIdOrNameAsync</c>.
    /// Returns null when nothing matches — the caller should then fail via <see cref="WorkflowNotFoundAsync"/>.
    /// </summary>
    public async Task<(string Id, string Name)?> WorkflowAsync(string idOrName, CancellationToken ct = default)
    {
        var store = _services.Workflows;
        // A missing store yields the same null as a real miss, so callers go on to the not-found
        // error. That error then reports "no workflows stored".
        if (store == null) return null;
        var wf = await store.FetchByIdOrNameAsync(idOrName, ct);
        return wf != null ? (wf.Id, wf.Name) : null;
    }

    /// <summary>
    /// Resolves a sheet id-or-name to its exact id AND name, scoped to the (already resolved) workflow.
    /// Returns null when nothing matches.
    /// </summary>
    public async Task<(string Id, string Name)?> SheetAsync(string workflowId, string sheetIdOrName, CancellationToken ct = default)
    {
        var store = _services.DataSheets;
        if (store == null) return null;
        // The lookup is scoped by workflowId, so a sheet with the same name in another workflow
        // does not resolve here.
        var sheet = await store.LoadSheetByIdOrNameAsync(workflowId, sheetIdOrName, ct);
        return sheet != null ? (sheet.Id, sheet.Name) : null;
    }

    /// <summary>
    /// Raises the workflow-list notification so the Workflows page reflects a created/renamed/edited workflow.
    /// </summary>
    public void NotifyWorkflowListChanged() => _services.WorkflowNotifier?.NotifyWorkflowListChanged();

    public void NotifyWorkflowDeleted(string workflowId) => _services.WorkflowNotifier?.NotifyWorkflowDeleted(workflowId);

    /// <summary>
    /// Builds the not-found error for a workflow reference. Because the model sees the REAL id of every
    /// workflow that exists, its next move can be to reuse that id instead of guessing again.
    /// </summary>
    public static async Task<McpToolResult> WorkflowNotFoundAsync(
        IMcpServices services,
        string requestedId,
        CancellationToken ct = default)
    {
        // A null reference becomes the empty string, and surrounding whitespace is trimmed before
        // it is quoted and compared. An empty or short reference never gets a suggestion because
        // it falls under NearMissMinLength.
        var requested = (requestedId ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append("Workflow not found: \"").Append(requested).Append("\". Do NOT fabricate workflow ids.");

        IReadOnlyList<WorkflowDefinition> all;
        try
        {
            var store = services.Workflows;
            // A null store and a store that throws both end up as an empty list. The caller then
            // gets the "nothing stored" message rather than an exception.
            all = store == null ? Array.Empty<WorkflowDefinition>() : await store.FetchAllAsync(ct);
        }
        catch
        {
            // The listing is a UX nicety; it must never turn a clean not-found into a second failure.
            all = Array.Empty<WorkflowDefinition>();
        }

        // With nothing stored, the message skips the suggestion and the listing and points
        // straight at creation.
        if (all.Count == 0)
        {
            sb.Append(" No workflows are stored right now, so no id or name can match — do NOT retry with another guess. ")
              .Append("Call create_workflow_skeleton first and reuse the id it returns.");
            return McpToolResult.Fail(sb.ToString());
        }

        // Most recently updated first: the workflow the model just built/renamed/modified is very often the
        // one it then goes looking for.
        var ordered = all.OrderByDescending(w => w.UpdatedAt).ToList();
        // The suggestion does not depend on the sort order, because ties are detected across all
        // candidates. The order only decides which 20 records get listed.
        var nearest = Nearest(requested, ordered, w => w.Id, w => w.Name);
        if (nearest != null)
        {
            sb.Append(" Did you mean \"").Append(nearest.Id).Append("\" (").Append(nearest.Name).Append(")? ")
              .Append("That is only a suggestion: this call still failed and nothing was substituted for you. ")
              .Append("If that is the workflow you meant, retry with the full id exactly as written above.");
        }

        // The error restates the name form as another way to address the workflow.
        sb.Append(" A workflow can be addressed either by its exact id (a 36-character UUID) or by its exact name ")
          .Append("(case-insensitive). Copy an id verbatim — dropping even one character makes the lookup fail. ");

        sb.Append("Workflows that exist right now (").Append(all.Count).Append(" total, most recently updated first");
        // Example: with 35 workflows the text reads "35 total, most recently updated first,
        // showing the first 20".
        if (all.Count > NotFoundListLimit) sb.Append(", showing the first ").Append(NotFoundListLimit);
        sb.Append("):");
        foreach (var w in ordered.Take(NotFoundListLimit))
        {
            sb.Append("\n  - id=\"").Append(w.Id).Append("\" name=\"").Append(w.Name).Append('"');
        }
        if (all.Count > NotFoundListLimit)
        {
            sb.Append("\nCall list_workflows if the one you want is not in this list.");
        }

        return McpToolResult.Fail(sb.ToString());
    }

    /// <summary>
    /// Builds the not-found error for a data-sheet reference. Mirrors <see cref="WorkflowNotFoundAsync"/>;
    /// the sheet list is scoped to the workflow the tool already resolved, because a sheet from another
    /// workflow is a different (wrong) target and must not be offered as a substitute.
    /// </summary>
    public static async Task<McpToolResult> SheetNotFoundAsync(
        IMcpServices services,
        string workflowId,
        string requestedSheet,
        CancellationToken ct = default)
    {
        var requested = (requestedSheet ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append("Data sheet not found: \"").Append(requested).Append("\". Do NOT fabricate sheet ids.")
          .Append(" Do NOT create a duplicate sheet to work around this.");

        IReadOnlyList<WorkflowDataSheet> all;
        try
        {
            var store = services.DataSheets;
            // The sheet list is loaded per workflow, so suggestions can never cross workflows.
            all = store == null ? Array.Empty<WorkflowDataSheet>() : await store.LoadAllSheetsAsync(workflowId, ct);
        }
        catch
        {
            all = Array.Empty<WorkflowDataSheet>();
        }

        if (all.Count == 0)
        {
            sb.Append(" This workflow has no data sheets at all, so no id or name can match — do NOT retry with another guess. ")
              .Append("Call create_data_sheet first and reuse the id it returns.");
            return McpToolResult.Fail(sb.ToString());
        }

        // Listing each sheet's column and row count lets the next call reuse the right sheet.
        var ordered = all.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var nearest = Nearest(requested, ordered, s => s.Id, s => s.Name);
        if (nearest != null)
        {
            sb.Append(" Did you mean \"").Append(nearest.Id).Append("\" (").Append(nearest.Name).Append(")? ")
              .Append("That is only a suggestion: this call still failed and nothing was substituted for you. ")
              .Append("If that is the sheet you meant, retry with the full id exactly as written above.");
        }

        sb.Append(" A data sheet can be addressed either by its exact id (a 36-character UUID) or by its exact name ")
          .Append("(case-insensitive), and it must belong to this workflow — a sheet from another workflow will never match. ");

        sb.Append("Data sheets in this workflow (").Append(all.Count).Append(" total");
        if (all.Count > NotFoundListLimit) sb.Append(", showing the first ").Append(NotFoundListLimit);
        sb.Append("):");
        foreach (var s in ordered.Take(NotFoundListLimit))
        {
            // The column and row counts let the model tell apart sheets with similar names. This
            // assumes Columns and Rows are non-null on every loaded sheet.
            sb.Append("\n  - id=\"").Append(s.Id).Append("\" name=\"").Append(s.Name)
              .Append("\" (").Append(s.Columns.Count).Append(" columns, ").Append(s.Rows.Count).Append(" rows)");
        }
        if (all.Count > NotFoundListLimit)
        {
            sb.Append("\nCall list_data_sheets if the one you want is not in this list.");
        }

        return McpToolResult.Fail(sb.ToString());
    }

    /// <summary>
    /// The record this reference most plausibly meant, but ONLY when that test yields exactly one answer.
    /// Two tests, either of which is enough:
    /// <list type="bullet">
    ///   <item><description>PREFIX — the reference is at least <see cref="NearMissMinLength"/> characters and
    ///   is a leading substring of a real id or name (or the other way round). This is the natural failure
    ///   mode of a truncated copy.</description></item>
    ///   <item><description>EDIT DISTANCE — a Levenshtein distance of at most
    ///   <see cref="NearMissMaxDistance"/> to exactly one id or name.</description></item>
    /// </list>
    /// A tie, or no candidate close enough, yields null — never a substitute the caller did not name.
    /// </summary>
    private static T? Nearest<T>(
        string requested,
        IReadOnlyList<T> candidates,
        Func<T, string> idOf,
        Func<T, string> nameOf) where T : class
    {
        // Requests shorter than 8 characters never get a suggestion. For example, "1fdacf" (6
        // characters) returns null before any candidate is scored.
        if (requested.Length < NearMissMinLength) return null;

        T? best = null;
        var bestDistance = int.MaxValue;
        var tied = false;

        foreach (var candidate in candidates)
        {
            // A candidate is scored by the closer of its id and its name, so a near miss on either
            // one counts.
            var distance = System.Math.Min(
                NearMissDistance(requested, idOf(candidate)),
                NearMissDistance(requested, nameOf(candidate)));

            // A strictly better candidate clears any earlier tie. Example: distances 3, 3, then 2
            // leave the third candidate as the untied best.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
                tied = false;
            }
            else if (distance == bestDistance && distance != int.MaxValue)
            {
                tied = true;
            }
        }

        // Three things each suppress the suggestion: no candidates, a tie at the best distance, or
        // a best distance above 4.
        if (best is null || tied || bestDistance > NearMissMaxDistance) return null;
        return best;
    }

    /// <summary>PREFIX match first (distance = the leftover suffix length), then edit distance.</summary>
    private static int NearMissDistance(string requested, string candidate)
    {
        // An empty id or name never matches. This also keeps an empty candidate from passing the
        // prefix test, since every string starts with "".
        if (string.IsNullOrEmpty(candidate)) return int.MaxValue;

        // Prefix case, where the reference is a truncated candidate. Example: an 8-character
        // reference that begins a 12-character id scores 4, so it can be suggested. A 10-character
        // reference against a 36-character id scores 26 and is rejected.
        if (requested.Length >= NearMissMinLength &&
            candidate.StartsWith(requested, StringComparison.OrdinalIgnoreCase))
        {
            // The score is the number of characters left over. Because the score must not exceed
            // 4, only short truncations can produce a suggestion.
            return candidate.Length - requested.Length;
        }
        // Reverse prefix case, where the reference carries extra trailing text after a candidate
        // of at least 8 characters.
        if (candidate.Length >= NearMissMinLength &&
            requested.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
        {
            return requested.Length - candidate.Length;
        }

        // If neither prefix case applies, the score is a case-insensitive edit distance capped at
        // NearMissMaxDistance.
        return BoundedEditDistance(requested, candidate, NearMissMaxDistance);
    }

    /// <summary>
    /// Levenshtein distance with an early exit once a row's best is already past <paramref name="max"/>,
    /// so most candidates do not need the full matrix.
    /// </summary>
    private static int BoundedEditDistance(string a, string b, int max)
    {
        // The length difference alone is a lower bound on the edit distance. For example, lengths
        // 36 and 30 already differ by 6, which is more than 4, so the pair is rejected without
        // building any rows.
        if (System.Math.Abs(a.Length - b.Length) > max) return int.MaxValue;

        // Only two rows are kept, so memory is proportional to the length of b rather than
        // a.Length × b.Length.
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            // The smallest value in a row is a lower bound for every later row. Once it exceeds
            // max, the final distance must exceed it too, which makes the early exit exact.
            var rowBest = curr[0];
            for (var j = 1; j <= b.Length; j++)
            {
                // Characters are compared case-insensitively, matching the case-insensitive prefix
                // test. Example: "ABCDEFGH" against "abcdefgx" scores 1.
                var cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                // The three terms are deletion, insertion, and substitution-or-match.
                var value = System.Math.Min(System.Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
                curr[j] = value;
                if (value < rowBest) rowBest = value;
            }
            if (rowBest > max) return int.MaxValue;

            // The row arrays are swapped rather than reallocated, so after the loop the last
            // computed row is in prev.
            var swap = prev;
            prev = curr;
            curr = swap;
        }

        // A distance over max is reported as int.MaxValue, the same sentinel the early exits use,
        // so callers only ever compare against the cap.
        return prev[b.Length] <= max ? prev[b.Length] : int.MaxValue;
    }
}
