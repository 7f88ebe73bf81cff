/*
 * Collects action items from a list of emails. It requires a non-empty emailIds list and the
 * mail-command and AI-composer services. Each fetched email becomes a "Subject/Body" snippet with
 * the body clipped at 500 characters, and emails with neither subject nor body are skipped. The
 * snippets are joined with "---" separators under a fixed instruction and sent to the composer in
 * one request. The composer's reply comes back unparsed as the actionItems string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Extracts to-dos / action items from emails. Each selected email's subject and body are
/// extracted, then handed to the AI composer to pull out tasks, requests, and deadlines as a
/// JSON array.
/// </summary>
public sealed class ExtractActionItemsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public ExtractActionItemsTool(IMcpServices s) { _s = s; }

    public override string Name => "extract_action_items";
    public override string Description => "Extracts to-dos / action items from emails.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["emailIds"] = new(McpParamType.StringArray, "List of email IDs to analyze", Required: true),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var ids = McpParams.StringArray(p, "emailIds")
            ?? throw McpToolException.MissingParameter("emailIds");
        // An empty list is rejected the same way as an absent one.
        if (ids.Count == 0) throw McpToolException.MissingParameter("emailIds");
        if (_s.MailCommand is null || _s.AiComposer is null)
            return McpToolResult.Fail("Analysis service is unavailable");

        var emails = await _s.MailCommand.FetchEmailsAsync(ids);
        var bodies = emails
            .Select(email =>
            {
                var subject = email.Subject ?? "";
                var body = email.BodyPlain ?? "";
                // Returning null marks the email for removal by the Where/Cast that follows.
                if (string.IsNullOrEmpty(subject) && string.IsNullOrEmpty(body)) return null;
                var maxLength = 500;
                // Only the body goes through TextClip.Prefix; the subject is kept whole.
                var preview = TextClip.Prefix(body, maxLength);
                return $"Subject: {subject}\nBody: {preview}";
            })
            .Where(t => t is not null)
            .Cast<string>()
            .ToList();
        // This also covers the case where none of the IDs resolved to an email.
        if (bodies.Count == 0) return McpToolResult.Fail("No email body content to analyze");

        // The JSON shape is only requested in the prompt; nothing here parses or checks the reply
        // against it.
        var question =
            "Extract to-dos, requests, and action items from the following emails. Return a JSON array.\n" +
            "Each item: {\"task\": \"description of the task\", \"priority\": \"high/medium/low\", \"deadline\": \"mentioned deadline or null\"}\n\n" +
            string.Join("\n---\n", bodies);

        var response = await _s.AiComposer.RequestCompositionAsync(question);
        // A null or empty reply fails. analyzedCount uses the fetched email count, so emails
        // skipped for having no content are still counted; three fetched with one empty reports 3.
        return string.IsNullOrEmpty(response)
            ? McpToolResult.Fail("Failed to extract action items")
            : McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["actionItems"] = response,
                ["analyzedCount"] = emails.Count,
            });
    }
}
