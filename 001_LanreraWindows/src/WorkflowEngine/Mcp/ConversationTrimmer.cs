/*
 * Shrinks a chat message list to fit a token budget before it is sent on. The first message is
 * treated as the system prompt and is kept outside the budget; the rest is history. Messages
 * carrying the plan marker are kept first, then the newest messages until the budget runs out.
 * Dropped messages are replaced by a single system note: either a plain omission count, or a
 * server-written summary when consent is granted and the server call succeeds. Every summary
 * request that reaches the HTTP step is reported through AiObservation, whatever its outcome.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class ConversationTrimmer
{
    /// <summary>
    /// Budget in estimated tokens for the history only; the system prompt's tokens are never
    /// counted against it.
    /// </summary>
    public const int DefaultTokenBudget = 24_000;

    /// <summary>
    /// Optional. When null, the summary path gets no remote text and falls back to the plain
    /// omission note.
    /// </summary>
    private readonly ApiClient? _api;

    public ConversationTrimmer(ApiClient? api = null)
    {
        _api = api;
    }

    /// <summary>
    /// Returns a new list in every case, so callers can change it without touching the input. A
    /// list of zero or one message, or a history within budget, comes back with the same entries.
    /// </summary>
    public static List<Dictionary<string, object>> Trim(
        IReadOnlyList<Dictionary<string, object>> messages,
        int tokenBudget = DefaultTokenBudget)
    {
        if (messages.Count <= 1) return messages.ToList();

        var systemPrompt = messages[0];
        var history = messages.Skip(1).ToList();

        if (history.Count == 0) return messages.ToList();

        // Only the history is estimated, which matches SelectKeptIndices, since it also ignores
        // the system prompt.
        var totalTokens = TokenEstimator.EstimateTokens(history.Cast<IReadOnlyDictionary<string, object>>().ToList());
        if (totalTokens <= tokenBudget) return messages.ToList();

        // Example with budget 100 and five 30-token messages where index 1 has the plan marker:
        // index 1 gives 30, index 4 gives 60, index 3 gives 90, and index 2 would reach 120, so
        // the loop stops. Indices 1, 3 and 4 are kept and 2 messages are dropped.
        var (kept, droppedCount) = SelectKept(history, tokenBudget);

        if (droppedCount > 0)
        {
            var omissionNote = new Dictionary<string, object>
            {
                ["role"] = "system",
                ["content"] = $"[Omitted {droppedCount} earlier messages due to context size limit]"
            };
            // Kept messages follow in their original order, because SelectKept filters the history
            // by index rather than in the order they were chosen.
            return new List<Dictionary<string, object>> { systemPrompt, omissionNote }.Concat(kept).ToList();
        }

        return new List<Dictionary<string, object>> { systemPrompt }.Concat(kept).ToList();
    }

    /// <summary>
    /// Uses the same selection as Trim, but sends the dropped messages to the server for a summary.
    /// Without AiMail consent it hands off to Trim, so no history is sent for summarising.
    /// </summary>
    public async Task<List<Dictionary<string, object>>> TrimWithSemanticSummaryAsync(
        IReadOnlyList<Dictionary<string, object>> messages,
        int tokenBudget = DefaultTokenBudget,
        string lang = "en-US",
        CancellationToken ct = default)
    {
        if (messages.Count <= 1) return messages.ToList();

        if (!ConsentManager.IsGranted(ConsentItem.AiMail))
        {
            Log.Information("[ConversationTrimmer] AI 메일 처리 동의 없음 — 요약 없이 자른다");
            return Trim(messages, tokenBudget);
        }

        var systemPrompt = messages[0];
        var history = messages.Skip(1).ToList();
        if (history.Count == 0) return messages.ToList();

        var totalTokens = TokenEstimator.EstimateTokens(history.Cast<IReadOnlyDictionary<string, object>>().ToList());
        if (totalTokens <= tokenBudget) return messages.ToList();

        // Indices are needed here, unlike in Trim, because both the kept and the dropped lists
        // have to be built from them.
        var (keptIndices, _) = SelectKeptIndices(history, tokenBudget);
        var kept = history.Where((_, i) => keptIndices.Contains(i)).ToList();
        var dropped = history.Where((_, i) => !keptIndices.Contains(i)).ToList();
        var droppedCount = dropped.Count;
        // When nothing is dropped, no server call is made and no note is inserted.
        if (droppedCount == 0) return new List<Dictionary<string, object>> { systemPrompt }.Concat(kept).ToList();

        string summaryNote;
        var remote = await RequestServerSummaryAsync(dropped, lang, ct);
        // A null or empty reply, which covers every failure path in RequestServerSummaryAsync,
        // falls back to the same omission text that Trim uses.
        if (!string.IsNullOrEmpty(remote))
        {
            summaryNote = $"[Summary of {droppedCount} earlier messages]\n{remote}";
        }
        else
        {
            summaryNote = $"[Omitted {droppedCount} earlier messages due to context size limit]";
        }

        var summaryMsg = new Dictionary<string, object>
        {
            ["role"] = "system",
            ["content"] = summaryNote
        };

        return new List<Dictionary<string, object>> { systemPrompt, summaryMsg }.Concat(kept).ToList();
    }

    private static (List<Dictionary<string, object>> Kept, int DroppedCount) SelectKept(
        List<Dictionary<string, object>> history, int tokenBudget)
    {
        var (keptIndices, droppedCount) = SelectKeptIndices(history, tokenBudget);
        var kept = history.Where((_, i) => keptIndices.Contains(i)).ToList();
        return (kept, droppedCount);
    }

    /// <summary>
    /// The first pass keeps every plan-marker message regardless of budget, so the running total
    /// can already exceed it. The second pass walks from newest to oldest and stops at the first
    /// message that would overflow. An older, smaller message is therefore never picked up after a
    /// larger one has been refused.
    /// </summary>
    private static (HashSet<int> KeptIndices, int DroppedCount) SelectKeptIndices(
        List<Dictionary<string, object>> history, int tokenBudget)
    {
        var kept = new HashSet<int>();
        int tokens = 0;

        for (int i = 0; i < history.Count; i++)
        {
            if (ContainsPlanMarker(history[i]))
            {
                kept.Add(i);
                tokens += TokenEstimator.EstimateTokens(new[] { history[i] });
            }
        }

        for (int i = history.Count - 1; i >= 0; i--)
        {
            if (kept.Contains(i)) continue;
            var msgTokens = TokenEstimator.EstimateTokens(new[] { history[i] });
            if (tokens + msgTokens > tokenBudget) break;
            kept.Add(i);
            tokens += msgTokens;
        }

        // The dropped count is the history size minus the kept count, for example 5 - 3 = 2.
        return (kept, history.Count - kept.Count);
    }

    private static bool ContainsPlanMarker(IReadOnlyDictionary<string, object> msg)
    {
        // Content may be a plain string or an array of blocks with a text field. Both forms are
        // checked for the marker, matched ordinally and case-sensitively.
        var content = McpParams.AsString(McpParams.GetValueOrDefault(msg, "content"));
        if (content is not null && content.Contains("[LANRERA_PLAN]", StringComparison.Ordinal)) return true;

        var contentBlocks = McpParams.AsDictArray(McpParams.GetValueOrDefault(msg, "content"));
        if (contentBlocks is not null)
        {
            foreach (var block in contentBlocks)
            {
                var text = McpParams.AsString(McpParams.GetValueOrDefault(block, "text"));
                if (text is not null && text.Contains("[LANRERA_PLAN]", StringComparison.Ordinal)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the server summary, or null when there is nothing to send, no ApiClient, a
    /// non-success status, unparsable JSON, or any thrown exception including cancellation.
    /// Failures are logged and never rethrown.
    /// </summary>
    private async Task<string?> RequestServerSummaryAsync(
        List<Dictionary<string, object>> messages,
        string lang,
        CancellationToken ct)
    {
        if (messages.Count == 0) return null;
        if (_api is null) return null;

        // Only role and content are sent. Messages without a string role are left out, and content
        // for which McpParams.AsString yields null is sent as an empty string.
        var msgList = messages
            .Select(m => new Dictionary<string, object?>
            {
                ["role"] = McpParams.AsString(McpParams.GetValueOrDefault(m, "role")),
                ["content"] = McpParams.AsString(McpParams.GetValueOrDefault(m, "content")) ?? string.Empty,
            })
            .Where(m => m["role"] is not null)
            .ToList();

        var body = new Dictionary<string, object>
        {
            ["messages"] = msgList,
            ["lang"] = lang,
        };

        // Only sizes are logged, never message text: for example, three messages of 40, 60 and 0
        // characters give 3msg·100자.
        var inChars = msgList.Sum(m => (m["content"] as string)?.Length ?? 0);
        var inShape = $"{msgList.Count}msg·{inChars}자";
        var sw = Stopwatch.StartNew();

        try
        {
            using var http = _api.CreateClient();
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync("/llm/v1/agent/summarize_context", content, ct);

            if (!resp.IsSuccessStatusCode)
            {
                string errBody;
                // The error body is read only for the log line; a failure while reading it must
                // not replace the status outcome.
                try { errBody = await resp.Content.ReadAsStringAsync(ct); }
                catch { errBody = string.Empty; }
                ObserveSummary(AiOutcome.InfraHttp((int)resp.StatusCode),
                    sw.ElapsedMilliseconds, inShape, null,
                    $"status={(int)resp.StatusCode} body={LogPrivacy.Shape(errBody)} lang={lang} → 자리 문구로");
                return null;
            }

            var json = await resp.Content.ReadAsStringAsync(ct);
            string? summary = null, usedModel = null, tok = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or non-string summary leaves null. Model and usage are optional and
                // only enrich the log.
                summary = root.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                if (root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String) usedModel = m.GetString();
                if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                    tok = Hsg(usage, "prompt_tokens") + "/" + Hsg(usage, "completion_tokens");
            }
            catch (JsonException jex)
            {
                ObserveSummary("ai.infra.bad_response",
                    sw.ElapsedMilliseconds, inShape, null,
                    $"status={(int)resp.StatusCode} lang={lang} → 자리 문구로", jex);
                return null;
            }

            var extra = $"status={(int)resp.StatusCode} lang={lang}"
                      + (usedModel is null ? string.Empty : " model=" + usedModel)
                      + (tok is null ? string.Empty : " tok=" + tok);
            // An empty summary is still returned but logged as a contract outcome; the caller's
            // IsNullOrEmpty check then treats it like a failure.
            ObserveSummary(string.IsNullOrEmpty(summary) ? "ai.contract.empty" : "ok",
                sw.ElapsedMilliseconds, inShape,
                summary is null ? "-" : AiObservation.ShapeIn(summary),
                extra + (string.IsNullOrEmpty(summary) ? " → 자리 문구로" : string.Empty), null);
            return summary;
        }
        catch (Exception ex)
        {
            // Passing ct.IsCancellationRequested lets the outcome separate caller cancellation
            // from other exceptions.
            ObserveSummary(AiOutcome.FromException(ex, ct.IsCancellationRequested),
                sw.ElapsedMilliseconds, inShape, null,
                "lang=" + lang + " → 자리 문구로", ex);
            return null;
        }
    }

    /// <summary>
    /// Records one observation per summary request under context_summary, using "-" as the output
    /// shape when none is given.
    /// </summary>
    private static void ObserveSummary(string outcome, long ms, string? inShape, string? outShape, string note, Exception? ex = null)
    {
        var topic = AiObservation.Resolve("context_summary");
        var (cause, basis) = AiCause.For(outcome, null, false, null, "context_summary", false);
        AiObservation.Call(new AiCall("context_summary", outcome, ms)
        {
            GuideUser = "none",
            In = inShape, Out = outShape ?? "-",
            Cause = cause, CauseBasis = basis, Run = topic.Run,
            Note = note,
        }, ex);
    }

    /// <summary>
    /// Renders a numeric usage field as its raw JSON text, or "?" when it is missing or not a
    /// number. For example, prompt_tokens 120 with no completion_tokens logs tok=120/?.
    /// </summary>
    internal static string Hsg(JsonElement o, string k)
    {
        return !o.TryGetProperty(k, out var e) || e.ValueKind != JsonValueKind.Number
            ? "?" : e.GetRawText();
    }
}
