/*
 * Adds a list of email addresses to an organization through the contacts service and turns the
 * service's outcome into a tool result. Both parameters are read first, and a missing one throws
 * instead of returning a failure. When the outcome is not detailed, only overall success is known.
 * When it is detailed, a missing organization, an outcome where nothing was added, and a partial
 * success each get their own result shape.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class AddOrganizationMembersTool(IMcpServices s) : McpToolBase
{
    public override string Name => "add_organization_members";
    public override string Description => "Adds members to an existing organization";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["organizationId"] = new(McpParamType.String, "Organization ID", true),
        ["emails"]         = new(McpParamType.StringArray, "List of emails to add", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A null from McpParams counts as absent. Unlike the sheet tools, this tool throws for a
        // missing parameter instead of returning a Fail result.
        var orgId  = McpParams.String(p, "organizationId") ?? throw McpToolException.MissingParameter("organizationId");
        var emails = McpParams.StringArray(p, "emails")    ?? throw McpToolException.MissingParameter("emails");

        if (s.Contacts == null)
            return McpToolResult.Fail("Organization service is unavailable");

        // A missing organization is reported separately from addresses that could not be added.
        var outcome = await s.Contacts.AddMembersDetailedAsync(emails, orgId);

        // Without detail there is no per-address information, so "added" is the number of
        // requested addresses rather than a confirmed count. For example, passing three emails
        // reports added = 3.
        if (!outcome.Detailed)
            return outcome.Succeeded
                ? McpToolResult.Ok(new Dictionary<string, object?> { ["added"] = emails.Count })
                : McpToolResult.Fail("Failed to add members");

        // This is checked before Succeeded so that an unknown organization id gets its own message
        // pointing to get_organizations, not the generic no-members failure.
        if (!outcome.OrganizationFound)
            return McpToolResult.Fail(
                $"Organization not found: {orgId}. Call get_organizations to list the existing organization ids.");

        // With the organization found, a failed outcome is reported as a contact problem, and only
        // the size of NotContacts is shown.
        if (!outcome.Succeeded)
            return McpToolResult.Fail(
                $"No members were added: {outcome.NotContacts.Count} address(es) are not a contact of the signed-in account");

        // "added" is a count, but "alreadyMembers" is passed through exactly as the outcome holds
        // it.
        var result = new Dictionary<string, object?>
        {
            ["added"]          = outcome.Added.Count,
            ["alreadyMembers"] = outcome.AlreadyMembers,
        };
        // The notAdded and reason keys appear only when at least one address was not a contact, so
        // readers of the result must treat them as optional.
        if (outcome.NotContacts.Count > 0)
        {
            // Partial success is reported, not hidden.
            result["notAdded"] = outcome.NotContacts;
            result["reason"]   = "not a contact of the signed-in account";
        }
        return McpToolResult.Ok(result);
    }
}
