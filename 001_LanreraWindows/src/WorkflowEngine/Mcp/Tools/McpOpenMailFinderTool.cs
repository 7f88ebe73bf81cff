using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// open_mail_finder — opens a standalone mail-finder screen that shows the user emails in
/// the SAME format/layout as the main reading pane (a virtualized card list), optionally
/// filtered by a query — useful when the user has hundreds of emails and needs to find one.
/// </summary>
public sealed class McpOpenMailFinderTool : McpToolBase
{
    private readonly IMcpServices _s;
    private const int MaxFinderLimit = 500;

    public McpOpenMailFinderTool(IMcpServices s) => _s = s;

    public override string Name => "open_mail_finder";
    public override string Description =>
        "Opens a mail finder screen that shows email cards (identical to the main reading pane) " +
        "filtered by a query, so the user can browse hundreds of emails and pick one. After the " +
        "user selects one, use get_focused_email to read the selected email, then reply/act on it. " +
        "Returns a summary of the emails shown.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Search text filtering sender, subject, body, and AI summary. Omit to show recent emails.", Required: false),
        ["account_email"] = new(McpParamType.String, "Limit to one account. Defaults to all accounts.", Required: false),
        ["limit"] = new(McpParamType.Int, "Maximum emails to show (default 200, max 500).", Required: false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.AgentScreen is null)
            return McpToolResult.Fail("The agent screen is unavailable in this build.");
        if (_s.MailRead is null)
            return McpToolResult.Fail("The mail store is unavailable.");

        var query = McpParams.String(p, "query")?.Trim() ?? string.Empty;
        var accountArg = McpParams.String(p, "account_email")?.Trim() ?? string.Empty;
        // A missing limit becomes 200; values are forced into 1..500, so 0 becomes 1 and 900
        // becomes 500.
        var limit = Math.Clamp(McpParams.Int(p, "limit") ?? 200, 1, MaxFinderLimit);
        // An empty account means all accounts; the same null treatment is applied to the query on
        // the fetch below.
        var account = string.IsNullOrEmpty(accountArg) ? null : accountArg;

        var emails = await _s.MailRead.FetchEmailEntitiesAsync(string.IsNullOrEmpty(query) ? null : query, account, limit);
        // The title is chosen on the trimmed query, so a whitespace-only query shows the
        // recent-emails title.
        var title = string.IsNullOrEmpty(query)
            ? Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.agentScreen.finder.titleRecent")
            : Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.agentScreen.finder.titleQuery", query);

        _s.AgentScreen.OpenMailFinder(new McpAgentFinderRequest
        {
            Query = query,
            AccountEmail = account,
            Limit = limit,
            Title = title,
        }, emails);

        // A bounded sample of what's on screen, for referencing individual emails by id
        // (e.g. replying via send_reply with that id). The full list is in the UI.
        var sample = emails.Take(20)
            .Select(e => AgentScreenToolSupport.Serialize(e, includeBody: false))
            .ToList();

        // With 350 emails the sample holds 20, so the message notes that only the first 20 are
        // summarised; count still reports 350.
        var sampleNote = emails.Count > sample.Count ? $" (showing the first {sample.Count} in this summary)" : string.Empty;
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["opened"] = true,
            ["query"] = query,
            ["count"] = emails.Count,
            ["emails"] = sample,
            ["message"] = $"Opened the mail finder with {emails.Count} emails{sampleNote}. " +
                "Ask the user to select the email they want; then call get_focused_email to read it.",
        });
    }
}
