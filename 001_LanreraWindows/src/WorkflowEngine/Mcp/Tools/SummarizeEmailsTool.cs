/*
 * Builds an AI-written summary of recent emails, optionally limited to one sender: it fetches mail
 * details through MailRead, turns them into a bulleted prompt and asks AiComposer to write the
 * summary. Fails at once when either service is missing, and fails when the composer returns
 * nothing.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Source: MCPSummaryTools.swift → SummarizeEmailsTool.
/// A 1:1 port. Compose a summary prompt via AiComposer.RequestCompositionAsync.
/// </summary>
public sealed class SummarizeEmailsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public SummarizeEmailsTool(IMcpServices s) { _s = s; }

    public override string Name => "summarize_emails";
    public override string Description => "Summarizes emails from a specific time period or sender.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["sender"] = new(McpParamType.String, "Sender email address (optional)", false),
        ["limit"] = new(McpParamType.Int, "Number of emails to summarize (default 10)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.MailRead is null || _s.AiComposer is null)
            return McpToolResult.Fail("Analysis service is unavailable");
        var sender = McpParams.String(p, "sender");
        // limit falls back to 10 when the parameter is absent.
        var limit = McpParams.Int(p, "limit") ?? 10;

        IReadOnlyList<McpMailDetailEntry> mailData;
        // Any non-null sender narrows the fetch to that single address; otherwise the most recent
        // mail is fetched.
        if (sender is not null)
            mailData = await _s.MailRead.FetchMailDetailsAsync(new[] { sender }, limit);
        else
            mailData = await _s.MailRead.FetchRecentMailDetailsAsync(limit);

        // Each mail becomes one line of subject and body snippet; with no mail the prompt still
        // goes out with a placeholder line.
        var mailText = mailData.Count == 0
            ? "(no email data)"
            : string.Join("\n", mailData.Select(d => $"- {d.Subject}: {d.BodySnippet}"));

        // The count named in the prompt is the number actually fetched, so limit 10 with only 3
        // mails found gives a prompt about 3 emails.
        var prompt = sender is not null
            ? $"Summarize the {mailData.Count} most recent emails received from {sender}:\n{mailText}"
            : $"Summarize the {mailData.Count} most recent emails:\n{mailText}";

        var summary = await _s.AiComposer.RequestCompositionAsync(prompt);
        // Null or empty composer output is a failure; emailCount repeats the fetched count.
        return string.IsNullOrEmpty(summary)
            ? McpToolResult.Fail("Failed to generate summary")
            : McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["summary"] = summary,
                ["emailCount"] = mailData.Count
            });
    }
}
