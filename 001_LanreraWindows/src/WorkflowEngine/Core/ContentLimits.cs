namespace Lanrera.Windows.WorkflowEngine.Core;

using Lanrera.Windows.Utilities;

/// <summary>
/// Character limits used by the workflow engine for prompts, tool results and stored cells.
/// </summary>
public static class ContentLimits
{
    /// <summary>Common character window of an LLM prompt input.</summary>
    public const int PromptInput = 8000;

    /// <summary>Longer character window of an LLM prompt input.</summary>
    public const int PromptInputLong = 10000;

    /// <summary>Character cap of an internal tool result passed on.</summary>
    public const int ToolResult = 15000;

    /// <summary>Upper bound of a stored cell's content.</summary>
    public const int StorageCell = 30000;

    /// <summary>The summary history character cap per email.</summary>
    public const int PromptSummaryPerRow = 3000;

    /// <summary>The mail body history character cap per email.</summary>
    public const int PromptBodyPerRow = 6000;

    /// <summary>The total cap of the aggregated prompt.</summary>
    public const int PromptAggregateTotal = 15000;

    /// <summary>
    /// Clips an internal tool result to at most <paramref name="max"/> characters.
    /// Returns the clipped text and whether it was cut off.
    /// </summary>
    public static (string Text, bool Truncated) ClipToolResult(string? text, int max = ContentLimits.ToolResult)
    {
        // Null is treated as empty, so the result is ("", false).
        var source = text ?? string.Empty;
        var clipped = TextClip.Prefix(source, max);
        // Truncated is true only when characters were actually dropped, so text exactly at max
        // reports false.
        var truncated = clipped.Length < source.Length;
        return (clipped, truncated);
    }
}
