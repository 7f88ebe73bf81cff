/*
 * Handles set_monitored_accounts, a write tool that replaces a workflow's whole monitored-account
 * list with the given email strings. Arguments are validated first. The workflow is then fetched,
 * checked with CanWrite, updated through TrySetMonitoredAccounts, saved, and announced through
 * NotifyWorkflowListChanged. Accounts missing from the new list are dropped, which is how removal
 * works.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Set workflow monitored email accounts.
    /// </summary>
    public sealed class MCPSetMonitoredAccountsTool : McpToolBase
    {
        private readonly IMcpServices _s;
        private readonly McpResolve _resolve;
        public MCPSetMonitoredAccountsTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

        public override string Name => "set_monitored_accounts";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
        public override string Description => "Sets the workflow's monitored email accounts. Adds or removes the accounts the workflow watches.";
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
            ["accounts"] = new(McpParamType.StringArray, "List of email accounts to monitor", Required: true),
        };

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
        {
            var workflowId = McpParams.String(p, "workflow_id");
            if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
            var accounts = McpParams.StringArray(p, "accounts");
            // An empty list is rejected just like a missing one, so this tool cannot clear every
            // monitored account.
            if (accounts is null || accounts.Count == 0) return McpToolResult.Fail("An accounts list is required");
            if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
            var wf = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            // Reject writes to a workflow that cannot be written yet
            if (!WorkflowAgentFields.CanWrite(wf))
                return MCPGetAutomationSettingsTool.NotWritable(wf, Name);

            // Replace the monitored accounts wholesale
            var accountList = accounts.Select(WorkflowMonitoredAccount.Create);
            // The Select above is lazy, so each WorkflowMonitoredAccount is created only when
            // TrySetMonitoredAccounts enumerates it. A false result returns before the save.
            if (!WorkflowAgentFields.TrySetMonitoredAccounts(wf, accountList))
                return MCPGetAutomationSettingsTool.Unreadable(wf, Name, "monitoredAccounts");
            await _s.Workflows.UpdateAsync(wf);
            _resolve.NotifyWorkflowListChanged();

            // The response echoes the input strings and their count; for example, two addresses
            // give "Monitoring configured for 2 account(s)".
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = workflowId,
                ["monitored_accounts"] = accounts,
                ["message"] = $"Monitoring configured for {accounts.Count} account(s)",
            });
        }
    }
}
