/*
 * Turns the result JSON of a conversation-search tool call into a list of conversation references
 * with titles, dates and role-tagged snippets. Parsing accepts the fields either at the root or
 * inside a "data" object, requires a true "found" flag, and skips malformed items one by one
 * instead of rejecting the whole result.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>Pure parsing of a conversation-search tool result into navigable references.</summary>
public static class ConversationRefParseTool
{
    public static IReadOnlyList<ConversationReference> Parse(McpToolCallDisplay display)
    {
        var refs = new List<ConversationReference>();
        // A null or empty result yields an empty list without attempting to parse.
        if (string.IsNullOrEmpty(display.ResultJson)) return refs;
        try
        {
            using var doc = JsonDocument.Parse(display.ResultJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return refs;
            // When a "data" object wraps the payload, all later fields are read from inside it;
            // otherwise from the root.
            if (root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
                root = d;
            // Only a JSON boolean true counts; a missing, false, string or numeric "found" returns
            // no references.
            if (!root.TryGetProperty("found", out var f) || f.ValueKind != JsonValueKind.True) return refs;
            if (!root.TryGetProperty("conversations", out var list) || list.ValueKind != JsonValueKind.Array) return refs;
            foreach (var item in list.EnumerateArray())
            {
                // Items lacking a string conversation_id or title are skipped, while the remaining
                // items are still collected.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("conversation_id", out var idEl) || idEl.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("title", out var titleEl) || titleEl.ValueKind != JsonValueKind.String)
                    continue;

                // A missing or non-string date, like one that fails ParseDate, falls back to the
                // current local time.
                var date = item.TryGetProperty("date", out var dateEl) && dateEl.ValueKind == JsonValueKind.String
                    ? ParseDate(dateEl.GetString()) : DateTime.Now;

                var snippets = new List<ConversationSnippet>();
                if (item.TryGetProperty("snippets", out var snips) && snips.ValueKind == JsonValueKind.Array)
                    foreach (var s in snips.EnumerateArray())
                    {
                        if (s.ValueKind != JsonValueKind.Object) continue;
                        // The role is "user" only when the string matches this exact literal; any
                        // other, missing or non-string role becomes "assistant".
                        var role = s.TryGetProperty("role", out var ro) && ro.ValueKind == JsonValueKind.String && ro.GetString() == "사용자" ? "user" : "assistant";
                        // Missing or non-string content becomes an empty snippet rather than
                        // skipping it.
                        var content = s.TryGetProperty("content", out var co) && co.ValueKind == JsonValueKind.String ? co.GetString()! : string.Empty;
                        snippets.Add(new ConversationSnippet(role, content));
                    }

                refs.Add(new ConversationReference(idEl.GetString()!, titleEl.GetString()!, date, snippets));
            }
        }
        catch (JsonException ex)
        {
            // Logs only the length and exception type; references collected before the malformed
            // point are still returned.
            Log.Debug("[ConversationRefParse] 결과 JSON 을 읽지 못함 — 참조 없음 len={Len} code={Code}",
                display.ResultJson.Length, ex.GetType().Name);
        }
        return refs;
    }

    private static DateTime ParseDate(string? text)
    {
        return DateTime.TryParseExact(text, "M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeLocal, out var dt)
            ? DateTime.SpecifyKind(dt, DateTimeKind.Local)
            : DateTime.Now;
    }
}
