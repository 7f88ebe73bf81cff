using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// Row and sheet rules of the data sheet node: read/write mode, automatic column matching, duplicate
/// rows and the target sheet id (static, each the rule the sheet tools hold), and the AI steps that
/// propose a column schema, row values and column instructions (instance, through the AI client).
/// </summary>
public sealed class DataSheetManager
{
    private readonly IWorkflowAiClient _ai;

    public DataSheetManager(IWorkflowAiClient ai) => _ai = ai;

    /// <summary>Up to <paramref name="maxColumns"/> columns (name and type) for data of the given content.</summary>
    public async Task<List<DataSheetColumn>> GenerateColumnSchemaTypedAsync(string taskHint, string content, int maxColumns,
        CancellationToken ct = default)
    {
        var prompt = $"Design a table for the data below. Task: {taskHint}\n" +
            $"Return ONLY a JSON array of at most {maxColumns} objects {{\"name\": string, \"type\": \"text\"|\"email\"|\"status\"|\"number\"|\"date\"|\"url\"}}.\n\n" +
            PromptSanitizer.Fence(content, "source_content");
        var columns = new List<DataSheetColumn>();
        using var doc = await AskJsonAsync(prompt, ct).ConfigureAwait(false);
        if (doc?.RootElement.ValueKind != JsonValueKind.Array) return columns;
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("name", out var n)) continue;
            var name = StringifyCell(n).Trim();
            if (name.Length == 0 || columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
            var type = el.TryGetProperty("type", out var t) && Enum.TryParse<DataSheetColumnType>(StringifyCell(t), true, out var parsed)
                ? parsed : DataSheetColumnType.Text;
            columns.Add(new DataSheetColumn { Name = name, Type = type });
            if (columns.Count >= maxColumns) break;
        }
        return columns;
    }

    /// <summary>Values for one row, keyed by the spec keys; empty when the call or the answer fails.</summary>
    public async Task<Dictionary<string, string>> GenerateRowValuesAsync(
        IReadOnlyList<(string Key, string Name, string Instruction)> specs, string content, CancellationToken ct = default)
    {
        var lines = string.Join("\n", specs.Select(s => $"- \"{s.Key}\": {s.Name}" + (s.Instruction.Length > 0 ? $" ({s.Instruction})" : string.Empty)));
        var prompt = "Fill one table row from the data below. Return ONLY one JSON object with these keys; use \"\" when the data has no value:\n" +
            lines + "\n\n" + PromptSanitizer.Fence(content, "source_content");
        return await AskObjectAsync(prompt, specs.Select(s => s.Key).ToHashSet(StringComparer.Ordinal), ct).ConfigureAwait(false);
    }

    /// <summary>A short fill instruction per column header (keyed by header).</summary>
    public async Task<Dictionary<string, string>> SuggestColumnInstructionsAsync(IReadOnlyList<string> headers, string? guideline,
        CancellationToken ct = default)
    {
        var prompt = "For each table column below, write a one-line instruction telling what value to put in it" +
            (string.IsNullOrWhiteSpace(guideline) ? string.Empty : $" (guideline: {guideline})") +
            ". Return ONLY one JSON object keyed by the column name.\n" + string.Join("\n", headers.Select(h => "- " + h));
        return await AskObjectAsync(prompt, headers.ToHashSet(StringComparer.Ordinal), ct).ConfigureAwait(false);
    }

    private async Task<JsonDocument?> AskJsonAsync(string prompt, CancellationToken ct)
    {
        var outcome = await _ai.RequestExtractionOutcomeAsync(prompt, EmailEntitySnapshot.Empty, ct).ConfigureAwait(false);
        if (outcome.IsFailure) return null;
        try { return JsonDocument.Parse(LLMJSONTool.StripFences(outcome.TextOrEmpty)); }
        catch (JsonException) { return null; }
    }

    private async Task<Dictionary<string, string>> AskObjectAsync(string prompt, IReadOnlySet<string> keys, CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var doc = await AskJsonAsync(prompt, ct).ConfigureAwait(false);
        if (doc?.RootElement.ValueKind != JsonValueKind.Object) return result;
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (keys.Contains(prop.Name)) result[prop.Name] = StringifyCell(prop.Value);
        return result;
    }

    /// <summary>Explicit mode first, then the wiring of port 1, then the legacy action.</summary>
    public static DataSheetMode ResolveMode(DataSheetMode? mode, bool hasInput1, bool hasOutput1, DataSheetAction? legacyAction) =>
        SheetModeTool.ResolveMode(mode, hasInput1, hasOutput1, SheetModeTool.LegacyMode(legacyAction));

    /// <summary>Cells keyed by column id, filled from the placeholders named like the columns.</summary>
    public static Dictionary<string, string> AutoMatchCells(IReadOnlyList<DataSheetColumn>? columns, Func<string, string> resolve) =>
        SheetAutoMatchTool.MatchByColumnName(columns, resolve);

    /// <summary>
    /// Whether an existing row holds the same values as the new cells — compared on
    /// <paramref name="keyColumnIds"/> when given, else on every key of the new cells.
    /// </summary>
    public static bool IsDuplicateRow(IReadOnlyDictionary<string, string?> cells,
        IEnumerable<IReadOnlyDictionary<string, string?>> rows, IReadOnlyCollection<string>? keyColumnIds) =>
        rows.Any(r => SameCells(cells, r, keyColumnIds));

    /// <summary>The id of the first existing row with the same cells, or null.</summary>
    public static string? MatchExistingRowId(IReadOnlyDictionary<string, string?> cells,
        IEnumerable<(string Id, IReadOnlyDictionary<string, string> Cells)> rows) =>
        rows.FirstOrDefault(r => SameCells(cells, r.Cells!, null)).Id;

    /// <summary>The first non-empty candidate id; none resolves → <see cref="DataSheetManagerException"/>.</summary>
    public static string ResolveSheetId(IEnumerable<string?> sheetIds) =>
        SheetIdResolveTool.FirstNonEmpty(sheetIds) ?? throw DataSheetManagerException.SheetNotResolved();

    /// <summary>A JSON value as cell text: strings as they are, null as empty, anything else as its JSON.</summary>
    public static string StringifyCell(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => value.GetRawText(),
    };

    private static bool SameCells(IReadOnlyDictionary<string, string?> cells, IReadOnlyDictionary<string, string?> row,
        IReadOnlyCollection<string>? keys)
    {
        foreach (var key in keys ?? (IReadOnlyCollection<string>)cells.Keys.ToList())
        {
            cells.TryGetValue(key, out var a);
            row.TryGetValue(key, out var b);
            if (!string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
