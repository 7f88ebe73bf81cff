/*
 * Two mail tools. The suggestion tool builds candidates from up to 50 sender-statistics entries
 * and, optionally, organization members whose email is not already listed. It renders the first 30
 * candidates as text lines in a prompt and returns the AI composer's reply text as is. The edit
 * tool resolves the requested IDs through McpMailHelper and refuses the whole request if any match
 * is only approximate. Otherwise it applies one action to the exactly matched IDs and reports the
 * count the mail service returns. The same class also builds a confirmation card preview from the
 * same parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>수신자 제안 (AI 컴포저 호출).</summary>
public sealed class MCPSuggestRecipientsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPSuggestRecipientsTool(IMcpServices s) => _s = s;
    public override string Name => "suggest_recipients";
    public override string Description => "Suggests suitable recipients based on conversation context, organization information, and sending history.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["context"] = new(McpParamType.String, "Context for recipient suggestion (email topic, purpose, etc.)", true),
        ["max_count"] = new(McpParamType.Int, "Maximum number of suggestions (default 10)", false),
        ["include_organizations"] = new(McpParamType.Bool, "Whether to include organization members (default true)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var context = McpParams.String(p, "context");
        if (context is null) return McpToolResult.Fail("context is required");
        // MailRead and AiComposer are both required; Contacts is optional, and organization
        // members are simply skipped without it.
        if (_s.MailRead is null || _s.AiComposer is null) return McpToolResult.Fail("Suggestion service is not available");
        // Defaults apply when the parameters are absent; maxCount only appears in the prompt text
        // and does not cap the reply.
        var maxCount = McpParams.Int(p, "max_count") ?? 10;
        var includeOrgs = McpParams.Bool(p, "include_organizations") ?? true;

        var stats = await _s.MailRead.FetchSenderStatisticsAsync();
        var candidates = new List<Dictionary<string, object?>>();
        // Caps statistics entries at 50, in the order FetchSenderStatisticsAsync returns them.
        foreach (var s in stats.Take(50))
        {
            var entry = new Dictionary<string, object?>
            {
                ["email"] = s.SenderEmail,
                ["message_count"] = s.Count,
                ["belongs_to_organization"] = s.BelongsToOrganization
            };
            // The name key is set only when a sender name exists; a missing key later renders as
            // an empty name.
            if (s.SenderName is not null) entry["name"] = s.SenderName;
            candidates.Add(entry);
        }

        if (includeOrgs && _s.Contacts != null)
        {
            var orgs = await _s.Contacts.FetchOrganizationsAsync();
            foreach (var org in orgs)
            {
                foreach (var member in org.MemberEmails)
                {
                    // Scans all current candidates for each member and skips any email already
                    // present, ignoring case. This also covers members added earlier from another
                    // organization.
                    if (candidates.Any(c => string.Equals(McpParams.AsString(McpParams.GetValueOrDefault(c, "email")), member, StringComparison.OrdinalIgnoreCase))) continue;
                    // The display name is awaited once per new member, one lookup after another.
                    var memberName = await _s.Contacts.DisplayNameAsync(member);
                    candidates.Add(new Dictionary<string, object?>
                    {
                        ["email"] = member,
                        ["name"] = memberName ?? "",
                        ["organization"] = org.Name,
                        ["message_count"] = 0,
                        ["belongs_to_organization"] = true
                    });
                }
            }
        }

        var candidateList = string.Join("\n", candidates.Take(30).Select(c =>
        {
            var email = McpParams.AsString(McpParams.GetValueOrDefault(c, "email")) ?? "";
            var name = McpParams.AsString(McpParams.GetValueOrDefault(c, "name")) ?? "";
            var count = McpParams.AsInt(McpParams.GetValueOrDefault(c, "message_count")) ?? 0;
            var org = McpParams.AsString(McpParams.GetValueOrDefault(c, "organization")) ?? "";
            return $"{email} ({name}, {count} emails{(string.IsNullOrEmpty(org) ? "" : ", organization: " + org)})";
        }));

        var prompt = $"Suggest up to {maxCount} recipients suitable for the following context.\n" +
                     $"Context: {context}\n\n" +
                     $"Candidate list:\n{candidateList}\n\n" +
                     $"Return a JSON array: [{{\"email\": \"...\", \"name\": \"...\", \"reason\": \"reason for suggestion\"}}]";
        // The prompt asks for a JSON array, but the reply is returned as raw text in
        // ai_suggestions without parsing.
        var outcome = await _s.AiComposer.RequestCompositionOutcomeAsync(prompt);
        // A failure reason is logged together with the candidate count, then turned into a failed
        // result.
        if (outcome.FailureReason is { } failure)
        {
            Log.Warning("[MCP suggest_recipients] AI 추천 실패({Reason}) — 후보 {Count}명", failure, candidates.Count);
            return McpToolResult.Fail("Recipient suggestion failed (" + failure + ")");
        }
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["context"] = context,
            ["ai_suggestions"] = outcome.TextOrEmpty,
            ["candidate_count"] = candidates.Count
        });
    }
}

/// <summary>이메일 일괄 편집 (읽음/플래그 변경, 보관, 삭제 통합).</summary>
public sealed class MCPEditEmailTool : McpToolBase, IMcpMailCardPreview
{
    private readonly IMcpServices _s;
    public MCPEditEmailTool(IMcpServices s) => _s = s;
    public override string Name => "edit_email";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Edits email properties in bulk. Handles read/flag/category changes, archiving, deletion, and more in a single tool.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["email_ids"] = new(McpParamType.StringArray, "List of exact target email IDs (from search_emails or get_email_by_id)", true),
        ["action"] = new(McpParamType.String, "Action: mark_read, mark_unread, flag, unflag, archive, delete", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // IDs pass through McpMailHelper.CleanIds; an empty result fails before anything is
        // fetched.
        var emailIds = McpMailHelper.CleanIds(McpParams.StringArray(p, "email_ids"));
        if (emailIds.Count == 0) return McpToolResult.Fail("email_ids is required");
        var action = McpParams.String(p, "action");
        if (action is null) return McpToolResult.Fail("action is required");
        if (_s.MailCommand is null) return McpToolResult.Fail("Mail service is not available");

        // 존재 확인 → 현존하는 것의 "정확한 ID"만 대상. 근소 매칭이 있으면 거부한다.
        var identifiers = emailIds;
        var fetched = await _s.MailCommand.FetchEmailsAsync(emailIds);
        var validEmails = McpMailHelper.ExactOnly(identifiers, fetched, out var approxTargets);
        // A single approximate match refuses the whole request, so nothing changes even when other
        // IDs matched exactly.
        if (approxTargets.Count > 0)
            return McpMailHelper.RefuseNotExact(Name, approxTargets, emailIds.Count, "editing", "changed");
        if (validEmails.Count == 0) return McpToolResult.Fail("Email not found");
        // Targets come from the fetched emails, not the raw input, so only confirmed exact IDs
        // reach the mail service.
        var targetIds = McpMailHelper.Ids(validEmails);

        var processed = 0;
        // The action string is matched case-sensitively. An unknown action is rejected only here,
        // after the existence fetch has already run.
        switch (action)
        {
            case "mark_read":
                // Each service call returns a different shape: a result object with UpdatedCount
                // or SuccessCount, or a plain integer. Each shape is reduced to one processed
                // count.
                processed = (await _s.MailCommand.MarkSeenAsync(targetIds, "mcp_agent")).UpdatedCount; break;
            case "mark_unread":
                processed = await _s.MailCommand.SetReadAsync(targetIds, false); break;
            case "flag":
                processed = await _s.MailCommand.SetFlaggedAsync(targetIds, true); break;
            case "unflag":
                processed = await _s.MailCommand.SetFlaggedAsync(targetIds, false); break;
            case "archive":
                processed = (await _s.MailCommand.ArchiveAsync(targetIds, "mcp_agent")).SuccessCount; break;
            case "delete":
                processed = (await _s.MailCommand.DeleteAsync(targetIds, "mcp_agent")).SuccessCount; break;
            default:
                return McpToolResult.Fail("Unknown action: " + action + ". Available: mark_read, mark_unread, flag, unflag, archive, delete");
        }
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["action"] = action,
            ["total"] = emailIds.Count,
            ["processed"] = processed,
            ["message"] = $"{action} completed ({processed} items)"
        });
    }

    /// <summary>
    /// Returns null when ManageActionOf does not recognize the action. Otherwise it builds the card
    /// from the same cleaned email IDs that ExecuteAsync would use.
    /// </summary>
    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object?> p)
    {
        if (MailConfirmCard.ManageActionOf(McpParams.String(p, "action")) is not { } action) return null;
        return await MailConfirmCard.ForManageAsync(
            _s.MailCommand, McpMailHelper.CleanIds(McpParams.StringArray(p, "email_ids")), action, true);
    }
}
