using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

internal static class McpAgentScreenGuard
{
    /// <summary>
    /// A missing agent screen counts as no review open.
    /// </summary>
    public static bool IsComposeReviewLive(IMcpServices s) => s.AgentScreen?.IsComposeReviewLive ?? false;

    public static string RedirectMessage(string toolName) =>
        "A compose review screen is currently open with the draft the user is looking at. " +
        $"Calling {toolName} here would send a DIFFERENT body than the one on screen, and sending " +
        "cannot be undone. Call send_composed_email instead — it sends exactly what the user sees. " +
        "If the user really wants to send a different email, first ask them to close the compose " +
        "screen (the ✕ in its header), then retry.";

    /// Structured payload for the redirect transcript marker — shared by the executor and
    /// the settle path so both produce byte-identical blocked results.
    public static Dictionary<string, object> RedirectData => new()
    {
        ["composeReviewOpen"] = true,
        ["use_tool_instead"] = "send_composed_email",
    };
}

internal static class AgentScreenToolSupport
{
    public const int BodyCharLimit = 5000;

    /// <summary>
    /// Reads an address list that an agent may hand back as an array ("to":["a","b"]) or as a bare
    /// string ("to":"alice@example.com",  or "a@x.com,b@y.com" / "a@x.com;b@y.com"). Models regularly send
    /// the bare-string form, and McpParams.StringArray returns null for a string value, so without this
    /// a valid recipient was silently dropped. Empty entries are removed and each is trimmed; a value
    /// that is neither an array nor a string yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> ReadAddresses(IReadOnlyDictionary<string, object> p, string key)
    {
        var arr = McpParams.StringArray(p, key);
        if (arr is not null)
            return Normalize(arr);
        var s = McpParams.String(p, key);
        return string.IsNullOrWhiteSpace(s) ? Array.Empty<string>() : Normalize([s]);
    }

    /// <summary>Trims each address and removes empty entries; also splits a single string carrying
    /// several addresses separated by commas or semicolons.</summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string> raw)
    {
        // Null and empty input both return a shared empty array instead of a new list.
        if (raw is null || raw.Count == 0)
            return Array.Empty<string>();
        // Duplicates are kept, and the order of the input is preserved.
        return raw
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .SelectMany(s => s.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    public static Dictionary<string, object> Serialize(EmailEntity e, bool includeBody)
    {
        var data = new Dictionary<string, object>
        {
            ["id"] = e.Id ?? string.Empty,
            ["subject"] = e.Subject ?? string.Empty,
            ["sender_name"] = e.Sender ?? string.Empty,
            ["sender_email"] = e.Email ?? string.Empty,
            ["account_email"] = e.AccountEmail ?? string.Empty,
        };
        // The date key is added only when a timestamp exists, so callers must treat it as
        // optional.
        if (e.Timestamp is { } ts)
            data["date"] = ts.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        // AI content is surfaced only when it exists, so an "I don't see an AI summary"
        // answer is the store speaking, not a missing field. A REDACTED summary exposes the
        // mask so the agent can say something about it instead of zero when asked "what is
        // this email about" — the masked spans themselves are never sent anywhere.
        if (!string.IsNullOrEmpty(e.AiSummary))
        {
            data["ai_summary"] = e.AiSummary!;
            // The redaction hint is added only together with the summary it describes.
            if (RedactedSummary.IsRedacted(e.AiSummary))
            {
                data["summary_redacted"] = true;
                data["summary_hint"] = "Some personal details in this summary are masked (■■■). They are not real values — never quote them. Read the email body if you need them.";
            }
        }

        // Recipients and the body (its first BodyCharLimit characters) are included only when the
        // body is requested, so the finder sample leaves them out.
        if (includeBody)
        {
            data["recipients"] = e.ToRecipients ?? string.Empty;
            data["body"] = Utilities.TextClip.Prefix(
                Core.EmailEntitySnapshot.BodyTextFor(e.Body?.ImapPlainBody, e.Body?.ImapHtmlBody), BodyCharLimit) ?? string.Empty;
        }

        return data;
    }
}
