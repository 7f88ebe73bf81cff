namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Prompt A's <c>[Tool Memory]</c> block. The preamble's STABLE ORDER + cache-marker
/// content comes from a byte-exact capture of this text.
/// </summary>
public static class ToolMemoryPromptTool
{
    public static string? Build(IReadOnlyDictionary<string, List<Dictionary<string, object?>>> toolMemory)
    {
        // Empty slots are filtered out, so memory with only empty lists produces no block at all
        // (null).
        var memory = toolMemory.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (memory.Count == 0)
        {
            return null;
        }

        var lines = new List<string>
        {
            "[Tool Memory — RESULTS FROM EARLIER TURNS IN THIS CONVERSATION]",
            "",
            "CRITICAL RULE:",
            "Memory below contains results from EARLIER turns. They MAY or MAY NOT be relevant to the current user query.",
            "",
            "USE memory (and do NOT call search/overview tools) when:",
            "  - The user's current query clearly matches an item in memory (by subject / sender / date / filename).",
            "  - The user refers to a previous result ('그중에', '아까 찾은', '이 메일', 'that one').",
            "  - The match is plausible across translation / abbreviation / partial wording.",
            "",
            "IGNORE memory (call fresh search/overview tools) when:",
            "  - The user's query is about something NOT present in memory.",
            "  - The memory entries are on a different topic/time range than the current query.",
            "",
            "PREFERENCE: Memory-first, search-fallback.",
            "  When a memory item plausibly matches, call the by-id tool (e.g. get_email_by_id) DIRECTLY using the memory's email_id.",
            "  If the by-id call returns not_found, THEN fall back to a fresh search.",
            "",
            "DATA:"
        };

        // Fixed slot order keeps the block's text stable between turns; slots with other names are
        // never written.
        foreach (var key in new[] { "emails", "attachments", "attachment_listings", "email_details" })
        {
            if (!memory.TryGetValue(key, out var entries) || entries.Count == 0)
            {
                continue;
            }

            lines.Add("");
            lines.Add($"{key} ({entries.Count}):");
            foreach (var entry in entries)
            {
                // Ordinal-key order. `subject` is the one prompt-injectable field — it
                // leaves the memory only wrapped, so an injected subject must not
                // re-enter the loop as an unmarked directive.
                var pairs = string.Join("  ", entry.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + (kv.Key == "subject" ? McpToolResultFence.Text(FormatValue(kv.Value), "untrusted_mail") : FormatValue(kv.Value))));
                lines.Add("  - " + pairs);
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// null becomes an empty string, so "key=" with nothing after it means null.
    /// </summary>
    static string FormatValue(object? value) => value switch
    {
        null => "",
        string s => s,
        // string is IEnumerable<char>, so it must not reach this branch (it would join as chars).
        System.Collections.IEnumerable e when value is not string => "[" + string.Join(", ", e.Cast<object?>().Select(x => McpParams.AsString(x) ?? x?.ToString() ?? "")) + "]",
        _ => McpParams.AsString(value) ?? value.ToString() ?? ""
    };
}
