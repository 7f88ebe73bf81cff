using Lanrera.Windows.Imap;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Prompt construction + the checked batch call + model-output normalization.
/// </summary>
/// <remarks>
/// <para>The prompt asks for ONE JSON object keyed by the planner's own keys, so the model is told
/// which keys exist instead of being asked to decide which columns need filling; the parser still
/// drops unknown keys.</para>
/// <para><see cref="ExtraSystemPrompt"/> keeps the email-writing format rules from being applied to a
/// table.</para>
/// </remarks>
public static partial class SheetColumnFillTool
{
    public const string ExtraSystemPrompt = """
        This request is structured data extraction, not email composition. Ignore all
        formatting, HTML, and email-writing rules above. Respond with a single raw JSON
        object and nothing else — no prose, no explanation, no code fence, no markdown.
        """;

    /// <summary>
    /// Below this, the batch call is not attempted.
    /// </summary>
    public const double MinCapSeconds = 12.0;

    /// <summary>
    /// The model only sees this many columns per call.
    /// </summary>
    public const int MaxColumnsPerBatch = 24;

    /// <summary>
    /// Needs no provider and no network, so the selection contract is testable without a model.
    /// </summary>
    public static Fill Classify(ColumnSpec spec, IReadOnlyDictionary<string, string> raw)
    {
        // Lowercased once so English hints match regardless of case; Korean hints are unaffected.
        var name = (spec.Name ?? string.Empty).Trim().ToLowerInvariant();

        // Order is precedence. A body column keeps the page body even when it has a task.
        if (ContainsAny(name, BodyNames))
        {
            // Falls back to the Korean "본문" key when the page has no "content" field.
            return FillOrSkip(CappedForStorage(Get(raw, "content") ?? Get(raw, "본문")));
        }

        // A URL column with no task is the page URL itself. A URL column WITH a task goes to the model.
        if (spec.Type == DataSheetColumnType.Url && (spec.Instruction ?? string.Empty).Trim().Length == 0)
        {
            return FillOrSkip(Get(raw, "url"));
        }

        // An instruction that is only "{{title}}" is a reference, not a task, so the column falls
        // through to the page-bound rules below.
        var hasTask = (spec.Instruction ?? string.Empty).Trim().Length > 0 && !IsPurePlaceholder(spec.Instruction);
        if (hasTask)
        {
            return Fill.Llm;
        }

        if (spec.Type == DataSheetColumnType.Status)
        {
            // Always Deterministic, never Skip, so a status column without a task is always given
            // a value.
            return Fill.Deterministic(StatusValue(spec.StatusOptions));
        }

        if (spec.Type == DataSheetColumnType.Date || IsDateName(name))
        {
            // The original name, not the lowercased one, is passed; DateValue lowercases it
            // itself.
            return FillOrSkip(DateValue(spec.Name ?? string.Empty, raw));
        }

        if (ContainsAny(name, SummaryNames))
        {
            return FillOrSkip(Get(raw, "summary") ?? Get(raw, "요약"));
        }

        if (ContainsAny(name, TitleNames))
        {
            return FillOrSkip(Get(raw, "title"));
        }

        if (ContainsAny(name, UrlNames))
        {
            // Reached for URL-named columns whose type is not Url, or whose Url-type instruction
            // was only a placeholder.
            return FillOrSkip(Get(raw, "url"));
        }

        if (ContainsAny(name, StatusNames))
        {
            return Fill.Deterministic(StatusValue(null));
        }

        // A source column records the host of the matched page.
        if (name == "source" || ContainsAny(name, SourceNames))
        {
            return FillOrSkip(SourceHost(Get(raw, "url")));
        }

        return Fill.Skip;
    }

    /// <summary>
    /// One model call covering every task column. Columns with no task are never sent.
    ///
    /// <c>goal</c> is the flow's own prompt. It rides along as context so each column's own
    /// instruction has the picture of the user's task.
    /// </summary>
    public static string BuildBatchPrompt(
        IReadOnlyList<ColumnSpec> specs,
        IReadOnlyDictionary<string, string> raw,
        string goal = "",
        int maxContentLength = MaxContentLengthDefault)
    {
        // Columns past the 24th are absent from the prompt, and ParseBatchObject still accepts
        // their keys if the model sends them anyway, so they only get values by chance.
        var batch = specs.Count <= MaxColumnsPerBatch ? specs : specs.Take(MaxColumnsPerBatch).ToList();

        // For example keys "k1" and "k2" give {"k1": "...", "k2": "..."}, the exact object shape
        // the model must return.
        var keyObject = string.Join(", ", batch.Select(s => $"\"{s.Key}\": \"...\""));
        var sb = new System.Text.StringBuilder();
        sb.Append("Extract values for ONE table row from the web page below.\n");
        sb.Append("Respond with ONLY a JSON object mapping each column KEY to its value:\n");
        sb.Append("{").Append(keyObject).Append("}\n\n");

        sb.Append("Rules:\n");
        sb.Append("- Include EVERY key listed below, exactly as written. Do not add keys.\n");
        sb.Append("- If the page does not contain the information, use an empty string \"\". Never invent,\n");
        // Same placeholders as the Hallucinations set, which Normalize drops anyway.
        sb.Append("  guess, or write placeholders such as \"N/A\", \"unknown\", \"미상\", \"-\".\n");
        sb.Append("- Values are plain text on a single line: no markdown, no HTML.");

        var goalLine = (goal ?? string.Empty).Trim();
        if (goalLine.Length > 0)
        {
            sb.Append("\n\n[Overall goal]\n").Append(goalLine);
        }

        sb.Append("\n\n[Columns]");
        foreach (var c in batch)
        {
            sb.Append("\n- key \"").Append(c.Key).Append("\" | name \"").Append(c.Name).Append('"');
            var hint = TypeHint(c);
            if (hint is not null)
            {
                sb.Append(" | ").Append(hint);
            }
            var inst = (c.Instruction ?? string.Empty).Trim();
            if (inst.Length > 0)
            {
                sb.Append(" | ").Append(inst);
            }
        }

        sb.Append("\n\n[Page]");
        var url = Get(raw, "url");
        if (!string.IsNullOrEmpty(url))
        {
            sb.Append("\nurl: ").Append(url);
        }
        var title = Get(raw, "title");
        if (!string.IsNullOrEmpty(title))
        {
            sb.Append("\ntitle: ").Append(title);
        }
        // When the page has no content field, the summary stands in as the page text.
        var content = Get(raw, "content") ?? Get(raw, "summary") ?? string.Empty;
        if (content.Length > 0)
        {
            // Only the prompt is clipped here; the stored body cell is clipped separately at
            // 30000.
            sb.Append("\n\n[Content]\n").Append(Prefix(content, maxContentLength));
        }

        return sb.ToString();
    }

    /// <summary>Strict types go into the prompt so the model is not left to guess a shape the normalizer rejects.</summary>
    public static string? TypeHint(ColumnSpec spec) => spec.Type switch
    {
        DataSheetColumnType.Date => "type date (YYYY-MM-DD)",
        DataSheetColumnType.Number => "type number (digits only)",
        DataSheetColumnType.Email => "type email (a single email address)",
        DataSheetColumnType.Url => "type url (absolute http(s) URL)",
        DataSheetColumnType.Status => "one of: " + string.Join(" / ", ResolveStatusOptions(spec.StatusOptions)),
        _ => null,
    };

    /// <summary>
    /// The checked batch call, bounded by <paramref name="capSeconds"/>.
    /// </summary>
    public static async Task<BatchOutcome> ExtractRowBatchAsync(
        IWorkflowAiClient ai,
        IReadOnlyList<ColumnSpec> specs,
        IReadOnlyDictionary<string, string> raw,
        string goal,
        double capSeconds,
        CancellationToken ct = default,
        int maxContentLength = MaxContentLengthDefault)
    {
        // Nothing to ask: an empty Ok result, with no model call and no time spent.
        if (specs.Count == 0)
        {
            return BatchOutcome.Ok(new Dictionary<string, string>(0));
        }

        // A budget below 12 seconds is reported like a timeout without making the call.
        if (capSeconds < MinCapSeconds)
        {
            return BatchOutcome.Unavailable("cap_exceeded");
        }

        var prompt = BuildBatchPrompt(specs, raw, goal, maxContentLength);
        // Linked so the caller's token also cancels the call and the timer.
        using var capCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<LlmCallOutcome> call;
        // The observation scope wraps only the call start; the await happens outside it.
        using (AiObservation.Use("sheet_extract", null, "sheet.fill", ExtraSystemPrompt))
        {
            call = ai.SendWorkflowActionRequestOutcomeAsync(prompt, "compose", EmailEntitySnapshot.Empty, ExtraSystemPrompt, capCts.Token);
        }
        var delay = Task.Delay(TimeSpan.FromSeconds(capSeconds), capCts.Token);

        var finished = await Task.WhenAny(call, delay).ConfigureAwait(false);
        // Cancels whichever task lost: the timer after a reply, or the model call after a timeout.
        capCts.Cancel();

        if (!ReferenceEquals(finished, call))
        {
            return BatchOutcome.Unavailable("cap_exceeded");
        }

        LlmCallOutcome outcome;
        try
        {
            outcome = await call.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The call itself was cancelled, either by the caller's token or by the cancellation
            // linked to the cap.
            return BatchOutcome.Unavailable("cap_exceeded");
        }

        // Reports only; the parse below decides.
        if (outcome.Which == LlmCallOutcome.Kind.Text)
        {
            // Runs before parsing and cannot change the result.
            CheckBatchRules(outcome.Text!, specs);
        }

        return outcome.Which switch
        {
            LlmCallOutcome.Kind.Empty => BatchOutcome.Unavailable(BatchUnavailableReason.EmptyResponse),
            LlmCallOutcome.Kind.Failed => BatchOutcome.Unavailable(outcome.Reason ?? BatchUnavailableReason.EmptyResponse),
            _ => ParseBatchObject(outcome.Text!, specs),
        };
    }

    /// <summary>
    /// Observes whether the reply is JSON only and holds exactly the planned keys.
    /// Reports only; the outcome is unchanged.
    /// </summary>
    private static void CheckBatchRules(string raw, IReadOnlyList<ColumnSpec> specs)
    {
        try
        {
            var shape = AiObservation.JsonShapeOf(raw);
            if (shape == "json")
            {
                AiObservation.CheckPassed("sheet_extract", "json.only");
            }
            else
            {
                AiObservation.CheckFailed("sheet_extract", "json.only", "json", shape);
            }

            // Mirrors ParseBatchObject's extraction so the reported checks describe the same
            // object that is parsed.
            var trimmed = LLMJSONTool.StripFences(raw);
            var first = trimmed.IndexOf('{');
            var last = trimmed.LastIndexOf('}');
            if (first < 0 || last <= first)
            {
                AiObservation.CheckSkipped("sheet_extract", "refs.known");
                AiObservation.CheckSkipped("sheet_extract", "json.schema");
                return;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(trimmed.Substring(first, last - first + 1));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                AiObservation.CheckSkipped("sheet_extract", "refs.known");
                AiObservation.CheckSkipped("sheet_extract", "json.schema");
                return;
            }
            var keys = new HashSet<string>(specs.Select(s => s.Key), StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unknown = 0;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (keys.Contains(p.Name)) seen.Add(p.Name);
                else unknown++;
            }
            if (unknown == 0)
            {
                AiObservation.CheckPassed("sheet_extract", "refs.known");
            }
            else
            {
                AiObservation.CheckFailed("sheet_extract", "refs.known",
                    $"보낸 키 {keys.Count}개만", $"모르는 키 {unknown}개");
            }
            // Counts only known keys, so duplicates or extra keys cannot hide a missing one.
            var missing = keys.Count - seen.Count;
            if (missing == 0)
            {
                AiObservation.CheckPassed("sheet_extract", "json.schema");
            }
            else
            {
                AiObservation.CheckFailed("sheet_extract", "json.schema",
                    $"키 {keys.Count}개 전부", $"빠진 키 {missing}개");
            }
        }
        catch (System.Text.Json.JsonException)
        {
            AiObservation.CheckSkipped("sheet_extract", "refs.known");
            AiObservation.CheckSkipped("sheet_extract", "json.schema");
        }
        catch
        {
            // Observation only. The parse below is the decision and handles a bad shape.
        }
    }

    /// <summary>
    /// Strip fences, <b>extract</b> the object and keep only the planned keys. No known key at all is a
    /// parse failure.
    /// </summary>
    public static BatchOutcome ParseBatchObject(string? raw, IReadOnlyList<ColumnSpec> specs)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return BatchOutcome.Unavailable(BatchUnavailableReason.EmptyResponse);
        }

        var body = LLMJSONTool.StripFences(trimmed);
        // From the first '{' to the last '}', so prose around the object is ignored; two separate
        // objects would make the span invalid JSON and become ParseFailed.
        var first = body.IndexOf('{');
        var last = body.LastIndexOf('}');
        if (first < 0 || last < 0 || first >= last)
        {
            return BatchOutcome.Unavailable(BatchUnavailableReason.ParseFailed);
        }

        var extracted = body.Substring(first, last - first + 1);
        var keys = new HashSet<string>(specs.Select(s => s.Key), StringComparer.Ordinal);
        var found = new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extracted);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return BatchOutcome.Unavailable(BatchUnavailableReason.ParseFailed);
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Unknown keys are dropped silently; they are only counted by CheckBatchRules.
                if (!keys.Contains(prop.Name))
                {
                    continue;
                }
                found[prop.Name] = DataSheetManager.StringifyCell(prop.Value);
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return BatchOutcome.Unavailable(BatchUnavailableReason.ParseFailed);
        }

        // A reply with an object but none of the planned keys is a failure, not an empty success.
        return found.Count == 0 ? BatchOutcome.Unavailable(BatchUnavailableReason.ParseFailed) : BatchOutcome.Ok(found);
    }

    /// <summary>
    /// Strips HTML with <see cref="HtmlStripOptions.MacOSCanonical"/>, drops placeholder answers and
    /// checks the value against the column type. Null means the cell stays empty.
    /// </summary>
    public static string? Normalize(string? value, ColumnSpec spec)
    {
        // Null and HTML-only answers both end up empty here and leave the cell blank.
        var v = HTMLTool.Strip(value ?? string.Empty, HtmlStripOptions.MacOSCanonical).Trim();
        if (v.Length == 0) return null;

        // A placeholder is not a value ("N/A", the model answering "정보 없음").
        if (Hallucinations.Contains(v.ToLowerInvariant())) return null;

        switch (spec.Type)
        {
            case DataSheetColumnType.Date:
                return DateNormalizeTool.IsoDay(v);
            case DataSheetColumnType.Number:
                // Keeps every digit, '.' and '-' wherever they appear, so "1,234원" gives "1234"
                // and "3-5" gives "3-5".
                var digits = new string(v.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
                return digits.Length == 0 ? null : digits;
            case DataSheetColumnType.Status:
                // Returns the option's own spelling, so "DONE" is stored as the configured option;
                // an answer outside the list becomes null.
                return ResolveStatusOptions(spec.StatusOptions).FirstOrDefault(o => string.Equals(o, v, StringComparison.OrdinalIgnoreCase));
            case DataSheetColumnType.Url:
                return v.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? v : null;
            case DataSheetColumnType.Email:
                return v.Contains('@') ? v : null;
            default:
                return v;
        }
    }
}
