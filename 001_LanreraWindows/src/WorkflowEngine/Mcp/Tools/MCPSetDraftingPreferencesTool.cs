/*
 * Handles set_drafting_preferences, a write tool that changes a workflow's default language and
 * signature style and saves it. After the workflow is found and passes the CanWrite check, the
 * current preferences are read, or built from defaults when none exist. Only the supplied
 * arguments are overwritten, the result is written back onto the workflow, and the store update is
 * followed by a list-change notification. A failure while reading or writing the preferences
 * returns before UpdateAsync is called.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Set workflow drafting preferences.
    /// </summary>
    public sealed class MCPSetDraftingPreferencesTool : McpToolBase
    {
        private readonly IMcpServices _s;
        private readonly McpResolve _resolve;
        public MCPSetDraftingPreferencesTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

        public override string Name => "set_drafting_preferences";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
        public override string Description => "Changes the workflow's drafting preferences (default language, signature style).";
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
            ["default_language"] = new(McpParamType.String, "Default language code (e.g. ko, en, ja)"),
            ["signature_style"] = new(McpParamType.String, "Signature style text"),
        };

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
        {
            var workflowId = McpParams.String(p, "workflow_id");
            if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
            if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
            var wf = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            // Reject writes to a workflow that cannot be written yet
            if (!WorkflowAgentFields.CanWrite(wf))
                return MCPGetAutomationSettingsTool.NotWritable(wf, Name);

            // A false return means the stored value could not be read; a true return with null
            // means no preferences exist yet, which the next line handles.
            if (!WorkflowAgentFields.TryGetDraftingPreferences(wf, out var existing))
                return MCPGetAutomationSettingsTool.Unreadable(wf, Name, "draftingPreferences");
            // Defaults are built with the workflow localizer, and the supplied arguments are then
            // applied on top of them.
            var prefs = existing ?? WorkflowDraftingPreferences.CreateDefault(WorkflowLocalizer.L);
            // An omitted argument leaves the existing value untouched, so a call with only
            // default_language keeps the current signature style.
            if (McpParams.String(p, "default_language") is { } lang) prefs.DefaultLanguage = lang;
            if (McpParams.String(p, "signature_style") is { } sigStyle) prefs.SignatureStyle = sigStyle;
            // Writing back can fail as well; in that case UpdateAsync is not called and the
            // failure names the same field.
            if (!WorkflowAgentFields.TrySetDraftingPreferences(wf, prefs))
                return MCPGetAutomationSettingsTool.Unreadable(wf, Name, "draftingPreferences");

            // The notification comes after the save has been awaited.
            await _s.Workflows.UpdateAsync(wf);
            _resolve.NotifyWorkflowListChanged();

            // The response reports the final values, including any that this call left unchanged.
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = workflowId,
                ["default_language"] = prefs.DefaultLanguage,
                ["signature_style"] = prefs.SignatureStyle,
                ["message"] = "Drafting preferences updated",
            });
        }
    }
}
