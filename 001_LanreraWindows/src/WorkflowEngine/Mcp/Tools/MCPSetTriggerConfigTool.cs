/*
 * Handles set_trigger_config, a write tool that edits the first trigger node of a workflow: its
 * node type and name, its target email list and its target organization ID. The type change runs
 * first and clears target fields that do not belong to the new type. The explicit target arguments
 * are applied afterwards, so values passed in the same call survive that clearing. The node is
 * changed in place, the workflow is saved, and the list change is announced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Change workflow trigger node settings.
    /// </summary>
    public sealed class MCPSetTriggerConfigTool : McpToolBase
    {
        private readonly IMcpServices _s;
        private readonly McpResolve _resolve;
        public MCPSetTriggerConfigTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

        public override string Name => "set_trigger_config";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
        public override string Description => "Changes the workflow's trigger node settings. Handles trigger type changes and target email/organization/category configuration.";
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
            ["trigger_type"] = new(McpParamType.String, "Trigger type: trigger_email_address, trigger_organization, trigger_schedule"),
            ["target_emails"] = new(McpParamType.StringArray, "List of target email addresses (for trigger_email_address)"),
            ["target_organization_id"] = new(McpParamType.String, "Target organization ID (for trigger_organization)"),
        };

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
        {
            var workflowId = McpParams.String(p, "workflow_id");
            if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
            if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
            var wf = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            // Only the first node in the Trigger category is edited; a workflow without one fails
            // before any optional argument is read.
            WorkflowNode? triggerNode = wf.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
            if (triggerNode is null) return McpToolResult.Fail("No trigger node exists");

            if (McpParams.String(p, "trigger_type") is { } triggerTypeStr)
            {
                // A bare name gets the prefix, so "schedule" becomes "trigger_schedule". The check
                // is ordinal and case-sensitive, so any string not starting with lowercase
                // "trigger_" is prefixed.
                var normalized = triggerTypeStr.StartsWith("trigger_", System.StringComparison.Ordinal) ? triggerTypeStr : "trigger_" + triggerTypeStr;
                // Both "ai_inbox" and "trigger_ai_inbox" are refused here, before the type lookup.
                if (normalized == "trigger_ai_inbox")
                    return McpToolResult.Fail("trigger_ai_inbox is deprecated (ver.0.1.0). Available: trigger_email_address, trigger_organization, trigger_schedule");
                // The value must parse to a known node type in the Trigger category, so a valid
                // raw value of a non-trigger node type is rejected as well.
                if (WorkflowNodeTypeExtensions.FromRawValue(normalized) is not { } triggerType || triggerType.Category() != WorkflowNodeCategory.Trigger)
                    return McpToolResult.Fail($"Invalid trigger_type: {triggerTypeStr}. Available: trigger_email_address, trigger_organization, trigger_schedule");

                var oldType = triggerNode.NodeType;
                // The node name is reset to the type's display name even when the type did not
                // change.
                triggerNode.NodeType = triggerType;
                triggerNode.Name = triggerType.DisplayName();

                // Trigger specific configuration
                if (oldType != triggerType)
                {
                    // Switching from trigger_organization to trigger_email_address clears
                    // TargetOrganizationId and keeps TargetEmails, while switching to
                    // trigger_schedule clears both. Keeping the same type clears nothing.
                    if (triggerType != WorkflowNodeType.TriggerEmailAddress)
                        triggerNode.Config.TargetEmails = null;
                    if (triggerType != WorkflowNodeType.TriggerOrganization)
                        triggerNode.Config.TargetOrganizationId = null;
                }
            }

            // This is applied whatever the trigger type, and the new list replaces the old one
            // rather than adding to it.
            if (McpParams.StringArray(p, "target_emails") is { } targetEmails)
                triggerNode.Config.TargetEmails = targetEmails.ToList();

            if (McpParams.String(p, "target_organization_id") is { } orgId)
                triggerNode.Config.TargetOrganizationId = orgId;

            // The save runs even when no optional argument was given, apart from the name reset
            // above.
            await _s.Workflows.UpdateAsync(wf);
            _resolve.NotifyWorkflowListChanged();

            // The response reports the node's resulting type, which is the old type when
            // trigger_type was omitted.
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = workflowId,
                ["trigger_type"] = triggerNode.NodeType.RawValue(),
                ["message"] = "Trigger configuration updated",
            });
        }
    }
}
