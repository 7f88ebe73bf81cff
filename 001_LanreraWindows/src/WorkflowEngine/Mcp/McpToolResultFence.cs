using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <para><b>Fences tool results.</b> The tool's own JSON crosses into AI output, so
/// every free-text value gets the tag of what it came from: a mail subject becomes
/// untrusted_mail.</para>
/// </summary>
public static class McpToolResultFence
{
    public const string FencedKey = "_fenced";
    /// <summary>No source boundary: inside a result the outer close is the delimiter,
    /// and a clip would cut text that is still wanted.</summary>
    private const int NoClip = int.MaxValue;
    /// <summary>
    /// Shared with other code in this assembly; the clip in ClipMail matches on this exact value.
    /// </summary>
    internal const string MailTag = "untrusted_mail";
    internal const string AttachmentTag = "untrusted_attachment";
    private const string FileTag = "untrusted_file";
    private const string DocumentTag = "untrusted_document";
    private const string SheetTag = "untrusted_sheet";
    private const string CalendarTag = "untrusted_calendar";
    private const string ContactTag = "untrusted_contact";
    private const string SearchTag = "untrusted_search";
    private const string ResourceTag = "untrusted_resource";
    private const string ConversationTag = "untrusted_conversation";
    private const string WebTag = "untrusted_web_content";
    /// <summary>One fence can hold whichever of these came back; the preamble names the
    /// union, and each fence still names its own origin.</summary>
    private const string AnyTag = "untrusted_*";

    /// <summary>
    /// Keep MailClippedNotice in step with this number; the notice spells it out by hand.
    /// </summary>
    internal const int MailBodyCap = 3000;
    internal const string MailClippedNotice = "\n[truncated: mail text over 3000 characters]";

    private static HashSet<string> Keys(params string[] names) =>
        new(names, StringComparer.Ordinal);

    /// <summary>
    /// <para><b>Labeling is what makes instructions in the text data and not orders.</b>
    /// Every free-text value is wrapped in a tag naming where it came from; the
    /// preamble tells the AI that tag is untrusted. An unseparated sender-chosen
    /// subject otherwise meets the AI as prose that reads as context.</para>
    ///
    /// <para>The envelope is edited as a tree, never as text, so the fence lands only on
    /// the values and not on brackets or property names.</para>
    /// </summary>
    public static string Serialize(string toolName, McpToolResult result)
    {
        // The tool result is rebuilt as a plain tree of dictionaries and lists so the walk can
        // replace values in place; only a dictionary root is fenced, any other shape goes out as
        // it came.
        var envelope = McpJson.Sanitize(result.ToJson());
        try
        {
            if (envelope is Dictionary<string, object?> env)
            {
                if (Rules.TryGetValue(toolName, out var rule))
                {
                    if (env.TryGetValue("data", out var data))
                        Walk(data, rule);
                    // Stamped even when the envelope has no "data" key, because the tool was
                    // reviewed and there was nothing to wrap.
                    env[FencedKey] = true;
                }
                else if (NoFreeTextTools.Contains(toolName))
                {
                    // No MCP tool in this set emits free text today. Stated rather
                    // than assumed, so the day one does the omission shows here.
                    env[FencedKey] = true;
                }
                // A tool in neither set was never looked at; _fenced stays absent so
                // that fact is visible instead of flatteringly stamped true.
            }
        }
        catch (Exception ex)
        {
            // Never take the result down with the fence. The envelope is rebuilt
            // without the _fenced the interrupted walk may have stamped.
            Log.Warning("[MCPClient] 도구 결과 울타리 실패 — 두르지 않고 보낸다 {Tool} {Kind}",
                toolName, ex.GetType().Name);
            // The walk mutates the tree in place, so a half-fenced envelope is thrown away and
            // rebuilt from the result rather than sent with some values wrapped.
            envelope = McpJson.Sanitize(result.ToJson());
        }
        return JsonSerializer.Serialize(envelope, RelaxedJson);
    }

    private static void Walk(object? node, Rule rule)
    {
        switch (node)
        {
            case Dictionary<string, object?> map:
                // Keys are copied first because assigning map[key] while enumerating the live key
                // collection would throw.
                foreach (var key in map.Keys.ToList())
                {
                    var value = map[key];
                    // For sheet tools every cell of each row is wrapped, since column names are
                    // data and cannot be listed ahead of time; the row array itself is not walked
                    // further.
                    if (rule.CellArray == key && value is List<object?> rows)
                    {
                        foreach (var row in rows)
                        {
                            if (row is Dictionary<string, object?> cells)
                                FenceCells(cells, rule.Tag);
                        }
                        continue;
                    }
                    // A matched key wraps everything beneath it and stops descending; an unmatched
                    // key is searched deeper, so a listed name matches at any depth.
                    if (rule.Keys.Contains(key))
                        map[key] = FenceValue(value, rule.Tag);
                    else
                        Walk(value, rule);
                }
                break;
            case List<object?> list:
                foreach (var item in list)
                    Walk(item, rule);
                break;
        }
    }

    private static object? FenceValue(object? value, string tag)
    {
        switch (value)
        {
            // Empty strings are left bare so an empty value does not turn into an empty pair of
            // tags.
            case string text when text.Length > 0:
                // Clipping happens before fencing so the closing tag always survives.
                return PromptSanitizer.Fence(ClipMail(text, tag), tag, NoClip);
            case List<object?> list:
                for (var i = 0; i < list.Count; i++)
                    list[i] = FenceValue(list[i], tag);
                return list;
            case Dictionary<string, object?> map:
                foreach (var key in map.Keys.ToList())
                    map[key] = FenceValue(map[key], tag);
                return map;
            default:
                return value;
        }
    }

    private static void FenceCells(Dictionary<string, object?> cells, string tag)
    {
        foreach (var key in cells.Keys.ToList())
        {
            // Row ids and mail status must stay raw, presumably for matching rows back by their
            // exact value.
            if (!CellExempt.Contains(key))
                cells[key] = FenceValue(cells[key], tag);
        }
    }

    public static string? AgentPreamble()
    {
        if (!McpClient.FenceToolResults)
            return null;
        return PromptSanitizer.DataOnlyPreambleFor(AnyTag);
    }

    public static string Text(string? value, string tag)
    {
        // With fencing switched off, or for null or empty input, the text passes through
        // unchanged, and null becomes an empty string.
        if (!McpClient.FenceToolResults || string.IsNullOrEmpty(value))
            return value ?? string.Empty;
        return PromptSanitizer.Fence(ClipMail(value, tag), tag, NoClip);
    }

    private static string ClipMail(string value, string tag)
    {
        // Only mail text is capped, and only while the eval switch is on; other tags keep their
        // full length.
        if (!AiInputEvalSwitches.MailFenceBodyCap || tag != MailTag)
            return value;
        var clipped = TextClip.Prefix(value, MailBodyCap);
        // When the prefix is as long as the input nothing was cut, so no notice is added.
        if (clipped.Length >= value.Length)
            return value;
        // A 5000-character body becomes its first 3000 characters or fewer plus the notice, so the
        // result is slightly longer than the cap.
        return clipped + MailClippedNotice;
    }

    public static string WithPreamble(string tag, string prompt)
    {
        if (!McpClient.FenceToolResults)
            return prompt;
        return PromptSanitizer.DataOnlyPreambleFor(tag) + "\n\n" + prompt;
    }

    public static string StripMarkers(string text) => MarkerRx.Replace(text, string.Empty);

    /// <summary>Encoder kept on purpose: a stray <c>'</c> as <c>&amp;#x27;</c> was a
    /// mail subject's own bytes changed in transit.</summary>
    private static readonly JsonSerializerOptions RelaxedJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Cells of a fenced row that are left as they are.</summary>
    private static readonly HashSet<string> CellExempt = new(StringComparer.Ordinal)
    {
        "id", "_mail_status",
    };

    // Fence markers, both as written and JSON-escaped.
    private static readonly Regex MarkerRx = new(
        @"(?:<|\\u003[Cc])(?:/|\\/|\\u002[Ff])?untrusted_[a-z_]+(?:>|\\u003[Ee])",
        RegexOptions.Compiled);

    // — the sets ---------------------------------------------------------------

    private static readonly HashSet<string> MailHistoryKeys =
        Keys("subject", "senderName", "bodySnippet");

    /// <summary>
    /// Lookup is by exact, case-sensitive tool name; a tool renamed here but not at its source
    /// silently falls into the unreviewed group.
    /// </summary>
    private static readonly Dictionary<string, Rule> Rules = new(StringComparer.Ordinal)
    {
        ["get_mail_overview"] = new(MailTag, Keys("subject", "senderName", "aiSummary")),
        ["get_mail_details"] = new(MailTag, Keys("subject", "bodySnippet")),
        ["get_email_by_id"] = new(MailTag, Keys("subject", "senderName", "bodyPlain")),
        ["search_emails"] = new(MailTag, Keys("subject")),
        ["get_thread_history"] = new(MailTag, MailHistoryKeys),
        ["get_sender_history"] = new(MailTag, MailHistoryKeys),
        ["get_recent_sent"] = new(MailTag, MailHistoryKeys),
        ["get_sender_statistics"] = new(MailTag, Keys("senderName")),
        ["summarize_emails"] = new(MailTag, Keys("summary")),
        ["extract_action_items"] = new(MailTag, Keys("actionItems")),
        ["get_mail_summary"] = new(MailTag, Keys(
            "summary", "title", "location", "purpose", "asker", "ask",
            "task", "owner", "deadline", "reason", "tag", "participants",
            "signal")),
        ["get_focused_email"] = new(MailTag, Keys("subject", "sender_name", "body")),
        ["open_mail_finder"] = new(MailTag, Keys("subject", "sender_name", "ai_summary")),
        ["search_attachments"] = new(MailTag, Keys("subject")),
        ["read_resource"] = new(ResourceTag, Keys(
            "subject", "senderName", "displayName", "name", "preview")),
        ["search_all"] = new(SearchTag, Keys(
            "subject", "displayName", "title", "name", "workflow")),
        ["search_conversations"] = new(ConversationTag, Keys("title", "content")),
        ["extract_attachment_text"] = new(AttachmentTag, Keys("content")),
        ["read_file"] = new(FileTag, Keys("content")),
        ["get_document"] = new(DocumentTag, Keys("title", "content")),
        ["list_documents"] = new(DocumentTag, Keys("title", "related_email")),
        ["get_data_sheet"] = new(SheetTag, new HashSet<string>(StringComparer.Ordinal), "rows"),
        ["query_sheet"] = new(SheetTag, new HashSet<string>(StringComparer.Ordinal), "rows"),
        ["analyze_sheet_columns"] = new(SheetTag,
            Keys("sample_a", "sample_b", "sheet_name")),
        ["export_sheet_to_csv"] = new(SheetTag, Keys("csv")),
        ["get_calendar_availability"] = new(CalendarTag, Keys("title")),
        ["search_contacts"] = new(ContactTag, Keys("displayName")),
        ["get_contact_details"] = new(ContactTag, Keys(
            "displayName", "subject", "senderName", "bodySnippet", "name")),
        ["get_organizations"] = new(ContactTag, Keys("name")),
        ["analyze_sender_relationship"] = new(ContactTag, Keys("displayName", "organizations")),
        ["suggest_recipients"] = new(ContactTag, Keys("ai_suggestions")),
        ["web_search"] = new(WebTag, Keys("title", "ai_result", "summary")),
        ["crawl_web_page"] = new(WebTag, Keys("title", "ai_result", "selected_elements")),
        ["crawl_multiple_urls"] = new(WebTag, Keys("title", "ai_result", "summary")),
    };

    /// <summary>
    /// <para><b>Tools that return no free text from the outside world.</b> _fenced is
    /// true for them, so walking them is pointless. Anything else that arrives
    /// un-fenced was never reviewed: absence is the visible "unreviewed" and must not
    /// be flattered into "reviewed".</para>
    /// </summary>
    private static readonly HashSet<string> NoFreeTextTools = Keys(
        "run_mail_summary",
        "list_attachments", "find_files", "list_directory",
        "suggest_meeting_times",
        "crawl_to_sheet", "download_web_file");

    /// <summary>
    /// CellArray names the key whose array rows are fenced cell by cell; with no Keys listed, that
    /// is the only thing wrapped.
    /// </summary>
    private sealed record Rule(string Tag, HashSet<string> Keys, string? CellArray = null);
}
