/*
 * Archives emails by exact ID. It cleans the IDs, fetches the matching emails, and refuses the
 * whole call if any requested ID is not an exact match. Only then does it archive, attributed to
 * "mcp_agent". The preview builds a confirmation card for the archive action from the same cleaned
 * IDs.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>archive_emails — 메일을 보관함으로 옮긴다. 삭제처럼 정확한 id 만 받는다.</summary>
public sealed class ArchiveEmailsTool(IMcpServices s) : McpToolBase, IMcpMailCardPreview
{
    public override string Name => "archive_emails";
    public override string Description => "Archives emails (moves them out of the inbox into the archive). Pass exact email IDs.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailIds"] = new(McpParamType.StringArray, "List of exact email IDs to archive", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Cleaning runs before the empty check, so a list that cleans down to nothing is reported
        // as missing.
        var ids = McpMailHelper.CleanIds(McpParams.StringArray(p, "emailIds"));
        if (ids.Count == 0) return McpToolResult.Fail("emailIds is required");
        if (s.MailCommand == null) return McpToolResult.Fail("The mail service is unavailable");
        var found = await s.MailCommand.FetchEmailsAsync(ids);
        var emails = McpMailHelper.ExactOnly(ids, found, out var rejected);
        // Any inexact ID fails the entire call before anything is archived.
        if (rejected.Count > 0) return McpMailHelper.RefuseNotExact(Name, rejected, ids.Count, "archiving", "archived");
        if (emails.Count == 0) return McpToolResult.Fail("No emails found");
        var r = await s.MailCommand.ArchiveAsync(McpMailHelper.Ids(emails), "mcp_agent");
        // `count` is what the mail service reports as archived; `total` is the number of cleaned
        // IDs requested, so the two can differ.
        return McpToolResult.Ok(new Dictionary<string, object> { ["count"] = r.SuccessCount, ["total"] = ids.Count });
    }

    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p) =>
        await MailConfirmCard.ForManageAsync(s.MailCommand, McpMailHelper.CleanIds(McpParams.StringArray(p, "emailIds")),
            MailManageAction.Archive, true);
}
