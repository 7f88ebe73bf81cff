using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The AI composition seam the MCP tools call: it sends fully-assembled prompts to the
/// configured model and hands back the raw reply. When a call yields no usable reply,
/// callers fall back to their own deterministic result, so a broken or unconfigured
/// provider never blocks them.
/// </summary>
public interface IMcpAiComposer
{
    /// <summary>Sends one fully-assembled prompt to the configured model and returns its raw
    /// text. The prompt already carries its own instructions; this method does not re-shape
    /// it. Returns <c>null</c> when no provider is configured or the call fails.</summary>
    Task<string?> RequestCompositionAsync(string prompt, CancellationToken ct = default);

    /// <summary>
    /// The document-routing twin: the SAME configured model, for a prompt that already
    /// carries its own epilogue and is passed through as-is. By default it goes through
    /// <see cref="RequestCompositionAsync"/>. Returns <c>null</c> when no provider is
    /// configured or the call fails (the caller falls back to its own heuristic).
    /// </summary>
    Task<string?> RequestDocumentCompositionAsync(string prompt, CancellationToken ct = default)
        => RequestCompositionAsync(prompt, ct);

    /// <summary>Fills every column of one sheet row in ONE call through
    /// <see cref="RequestCompositionOutcomeAsync"/>: a failure reason becomes an unavailable
    /// outcome, otherwise the reply is parsed as the batch object.</summary>
    public async Task<SheetColumnFillTool.BatchOutcome> ExtractSheetRowAsync(
        IReadOnlyList<SheetColumnFillTool.ColumnSpec> specs,
        IReadOnlyDictionary<string, string> raw,
        int maxContentLength,
        CancellationToken ct = default)
    {
        // The batch prompt is built with an empty string in its third argument, and the whole row
        // goes out as a single model call. Specs and raw values travel together, so every column
        // is filled from the same reply.
        var outcome = await RequestCompositionOutcomeAsync(
            SheetColumnFillTool.BuildBatchPrompt(specs, raw,
                string.Empty, maxContentLength), ct).ConfigureAwait(false);
        // A non-null failure reason takes precedence over any text, so an unreachable model always
        // yields an unavailable outcome and is never parsed as an empty batch. Only a reply with
        // no failure reason reaches the parser, which reads TextOrEmpty against the same specs
        // that shaped the prompt.
        return outcome.FailureReason is { } why
            ? SheetColumnFillTool.BatchOutcome.Unavailable(why)
            : SheetColumnFillTool.ParseBatchObject(outcome.TextOrEmpty, specs);
    }


    /// <summary>Typed composition: the reply text on success, or a failure reason when the
    /// model is unreachable, so callers never see a fake success.</summary>
    Task<Lanrera.Windows.WorkflowEngine.Core.LlmCallOutcome> RequestCompositionOutcomeAsync(
        string prompt,
        CancellationToken ct = default);

    /// <summary>Top-N web snippets for <paramref name="query"/>. <c>Performed</c> is false
    /// when the implementation cannot search.</summary>
    Task<(bool Performed, Lanrera.Windows.WorkflowEngine.Core.WebSearchNativeResult? Result)> WebSearchAsync(
        string query,
        int maxResults,
        CancellationToken ct = default);
}
