/*
 * Four contact and organization tools over IMcpServices.Contacts, with MailRead also used for
 * contact details. Each checks its required arguments first, so missing ones throw before the
 * service null check. The tools then reshape service results into dictionaries for McpToolResult.
 * Organization membership is matched in memory against the full organization list.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>MCP — 연락처/조직 조회 및 생성.</summary>
public sealed class SearchContactsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public SearchContactsTool(IMcpServices s) => _s = s;
    public override string Name => "search_contacts";
    public override string Description => "Searches contacts by name or email";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Search term (name or email)", true),
        ["limit"] = new(McpParamType.Int, "Number of results (default 20)", false),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Only a null query throws, so an empty string is passed on to the search. limit defaults
        // to 20 and is not range-checked.
        var q = McpParams.String(p, "query") ?? throw McpToolException.MissingParameter("query");
        var limit = McpParams.Int(p, "limit") ?? 20;
        if (_s.Contacts == null) return McpToolResult.Fail("Contacts service is unavailable");
        var results = await _s.Contacts.SearchContactsAsync(q, limit);
        var output = results.Select(c =>
        {
            // displayName is omitted rather than sent as null when the contact has none.
            var d = new Dictionary<string, object?> { ["email"] = c.Email, ["messageCount"] = c.MessageCount };
            if (c.DisplayName != null) d["displayName"] = c.DisplayName;
            return d;
        }).ToList();
        return McpToolResult.Ok(new Dictionary<string, object?> { ["count"] = output.Count, ["contacts"] = output });
    }
}

public sealed class GetContactDetailsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public GetContactDetailsTool(IMcpServices s) => _s = s;
    public override string Name => "get_contact_details";
    public override string Description => "Retrieves detailed information about a specific contact (conversation history, organizations, statistics)";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["email"] = new(McpParamType.String, "Contact email", true),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Both Contacts and MailRead are needed, and either one missing gives the same failure
        // message.
        var email = McpParams.String(p, "email") ?? throw McpToolException.MissingParameter("email");
        if (_s.Contacts == null || _s.MailRead == null) return McpToolResult.Fail("Contacts service is unavailable");
        var displayName = await _s.Contacts.DisplayNameAsync(email);
        var history = await _s.MailRead.FetchSenderHistoryAsync(email, 10);
        var allOrgs = await _s.Contacts.FetchOrganizationsAsync();
        // Every organization is fetched and then filtered here, matching the email against members
        // while ignoring case.
        var orgs = allOrgs.Where(o => o.MemberEmails.Any(m => string.Equals(m, email, StringComparison.OrdinalIgnoreCase))).ToList();
        var result = new Dictionary<string, object?> { ["email"] = email };
        if (displayName != null) result["displayName"] = displayName;
        result["recentMessages"] = history;
        // Only the id and name of each matching organization are returned. The sender history is
        // passed through as the mail service returned it.
        result["organizations"] = orgs.Select(o => new Dictionary<string, object?> { ["id"] = o.Id, ["name"] = o.Name }).ToList();
        return McpToolResult.Ok(result);
    }
}

public sealed class GetOrganizationsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public GetOrganizationsTool(IMcpServices s) => _s = s;
    public override string Name => "get_organizations";
    public override string Description => "Retrieves the list of existing organizations";
    /// <summary>
    /// This tool takes no arguments.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        if (_s.Contacts == null) return McpToolResult.Fail("Organization service is unavailable");
        var orgs = await _s.Contacts.FetchOrganizationsAsync();
        // Both the full member list and its count are returned for each organization.
        var output = orgs.Select(o => new Dictionary<string, object?>
        {
            ["id"] = o.Id, ["name"] = o.Name, ["memberCount"] = o.MemberEmails.Count, ["members"] = o.MemberEmails,
        }).ToList();
        return McpToolResult.Ok(new Dictionary<string, object?> { ["count"] = output.Count, ["organizations"] = output });
    }
}

public sealed class CreateOrganizationTool : McpToolBase
{
    private readonly IMcpServices _s;
    public CreateOrganizationTool(IMcpServices s) => _s = s;
    public override string Name => "create_organization";
    public override string Description => "Creates a new organization and adds members";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["name"] = new(McpParamType.String, "Organization name", true),
        ["memberEmails"] = new(McpParamType.StringArray, "List of member emails", false),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var name = McpParams.String(p, "name");
        // Unlike search_contacts, an empty name is rejected the same way as a missing one.
        if (string.IsNullOrEmpty(name)) throw McpToolException.MissingParameter("name");
        // Omitted members give an empty list, so an organization can be created without members.
        var emails = McpParams.StringArray(p, "memberEmails") ?? [];
        if (_s.Contacts == null) return McpToolResult.Fail("Organization service is unavailable");
        var org = await _s.Contacts.CreateOrganizationAsync(name, emails);
        // A null result from the service is reported as a failure and not as an exception.
        if (org == null) return McpToolResult.Fail("Failed to create organization");
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["id"] = org.Id, ["name"] = org.Name, ["memberCount"] = org.MemberEmails.Count,
        });
    }
}
