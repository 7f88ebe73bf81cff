/*
 * Builds a summary of one sender for an MCP tool call. It runs the all-time message count and the
 * all-senders statistics query concurrently. After both finish, it fetches the latest 20 messages,
 * the contact display name and the organization list one after another. Organizations match when
 * any member email equals the sender, ignoring case. A missing senderEmail throws, while a missing
 * mail-read or contacts service returns a failure result. The result always carries the count
 * metrics, the organization flag and their metricBasis labels; displayName and organizations are
 * added only when they have values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Analyzes the relationship with a specific sender (frequency, organization affiliation,
/// display name).
/// </summary>
public sealed class AnalyzeSenderRelationshipTool : McpToolBase
{
    private readonly IMcpServices _s;
    public AnalyzeSenderRelationshipTool(IMcpServices s) { _s = s; }

    public override string Name => "analyze_sender_relationship";
    public override string Description => "Analyzes the relationship with a specific sender (frequency, main topics, etc.).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["senderEmail"] = new(McpParamType.String, "Sender email address to analyze", Required: true),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // A null from McpParams.String becomes a MissingParameter exception rather than a Fail
        // result.
        var sender = McpParams.String(p, "senderEmail")
            ?? throw McpToolException.MissingParameter("senderEmail");

        // Both services are used below, so the check runs before any query starts; callers get a
        // readable failure instead of an exception.
        if (_s.MailRead is null || _s.Contacts is null)
            return McpToolResult.Fail("Analysis service is unavailable");

        // Total exchange count with this sender, all-time (not capped). Fetched concurrently
        // with the sender statistics below.
        var totalEmailsTask = _s.MailRead.CountEmailsBySenderAsync(sender);

        // The stats list covers all senders; it is only used to look up this sender's
        // display name as a fallback.
        var statsTask = _s.MailRead.FetchSenderStatisticsAsync();

        // Once WhenAll completes, reading .Result cannot block, and a fault in either query
        // surfaces from this await.
        await Task.WhenAll(totalEmailsTask, statsTask);
        var totalEmails = totalEmailsTask.Result;
        var senderStats = statsTask.Result;
        var senderStat = senderStats.FirstOrDefault(s => string.Equals(s.SenderEmail, sender, System.StringComparison.OrdinalIgnoreCase));

        // This is capped at 20, matching the "most_recent_20_messages" label; it reports fewer
        // when the history is shorter.
        var recentEmails = await _s.MailRead.FetchSenderHistoryAsync(sender, 20);
        var displayName = await _s.Contacts.DisplayNameAsync(sender);

        // Every organization is loaded and filtered in memory by its member list.
        var orgs = (await _s.Contacts.FetchOrganizationsAsync())
            .Where(o => o.MemberEmails.Any(m => string.Equals(m, sender, System.StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var result = new Dictionary<string, object?>
        {
            ["senderEmail"] = sender,
            ["totalEmails"] = totalEmails,
            ["recentMessageCount"] = recentEmails.Count,
            ["belongsToOrganization"] = orgs.Count > 0,
            ["metricBasis"] = new Dictionary<string, object?>
            {
                ["totalEmails"] = "all_time_cumulative",
                ["recentMessageCount"] = "most_recent_20_messages",
            },
        };
        // The contact name wins and the statistics name is only the fallback. For example, a null
        // contact name with a stats name of "Bob" gives displayName "Bob"; when both are null the
        // key is left out.
        if ((displayName ?? senderStat?.SenderName) is { } name) result["displayName"] = name;
        // The key appears only when belongsToOrganization is true, so the two stay consistent.
        if (orgs.Count > 0) result["organizations"] = orgs.Select(o => o.Name).ToList();

        return McpToolResult.Ok(result);
    }
}
