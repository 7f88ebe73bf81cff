/*
 * Exposes three write tools an agent can call on mail (mark as read, set or clear the important
 * flag, move to trash) and a static helper they share. Each ExecuteAsync checks its parameters and
 * returns a Fail result when the mail command service is absent. It then resolves the requested
 * ids through FetchEmailsAsync and passes only the resolved ids to the matching command, under the
 * "mcp_agent" actor. Each tool also builds a confirmation card from the same parameters through
 * MailConfirmCard.ForManageAsync. Only deletion trims the ids first and refuses the whole batch
 * unless every id matches a fetched email exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MarkAsReadTool(IMcpServices s) : McpToolBase, IMcpMailCardPreview
{
    public override string Name => "mark_as_read";
    public override string Description => "Marks emails as read.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailIds"] = new(McpParamType.StringArray, "List of email IDs or subjects to mark as read", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Ids are passed to the fetch as given, with no trimming; the schema describes them as ids
        // or subjects.
        var ids = McpParams.StringArray(p, "emailIds");
        if (ids == null || ids.Count == 0) return McpToolResult.Fail("emailIds is required");
        if (s.MailCommand == null) return McpToolResult.Fail("The mail service is unavailable");
        // Only emails the fetch resolves are marked, so an id that resolves to nothing is silently
        // skipped unless none resolve at all.
        var emails = await s.MailCommand.FetchEmailsAsync(ids);
        if (emails.Count == 0) return McpToolResult.Fail("No emails found");
        var r = await s.MailCommand.MarkSeenAsync(McpMailHelper.Ids(emails), "mcp_agent");
        // total counts the requested ids, not the resolved ones. For example, 3 ids of which 2
        // resolve give a total of 3, and markedRead holds whatever UpdatedCount the service
        // reports.
        return McpToolResult.Ok(new Dictionary<string, object> { ["markedRead"] = r.UpdatedCount, ["total"] = ids.Count });
    }

    /// <summary>
    /// A missing emailIds becomes an empty list rather than null, so the card builder always
    /// receives a list.
    /// </summary>
    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p) =>
        await MailConfirmCard.ForManageAsync(s.MailCommand, McpParams.StringArray(p, "emailIds") ?? new List<string>(), MailManageAction.MarkRead, false);
}

public sealed class FlagEmailTool(IMcpServices s) : McpToolBase, IMcpMailCardPreview
{
    public override string Name => "flag_email";
    public override string Description => "Sets or clears the important flag on emails.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailIds"] = new(McpParamType.StringArray, "List of email IDs or subjects", true),
        ["flagged"] = new(McpParamType.Bool, "true = mark important, false = clear", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var ids = McpParams.StringArray(p, "emailIds");
        if (ids == null || ids.Count == 0) return McpToolResult.Fail("emailIds is required");
        // Bool returns a nullable value, so an absent flag is told apart from false and rejected
        // instead of silently clearing flags.
        var flagged = McpParams.Bool(p, "flagged");
        if (flagged == null) return McpToolResult.Fail("flagged is required");
        if (s.MailCommand == null) return McpToolResult.Fail("The mail service is unavailable");
        var emails = await s.MailCommand.FetchEmailsAsync(ids);
        if (emails.Count == 0) return McpToolResult.Fail("No emails found");
        // The same flagged value is applied to every resolved email, and it is echoed back so the
        // agent can see which way the change went.
        var r = await s.MailCommand.MarkFlaggedAsync(McpMailHelper.Ids(emails), flagged.Value, "mcp_agent");
        return McpToolResult.Ok(new Dictionary<string, object> { ["updated"] = r.SuccessCount, ["flagged"] = flagged.Value });
    }

    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p)
    {
        // Without a flag the action can't be chosen between Flag and Unflag, so no card is built.
        if (McpParams.Bool(p, "flagged") is not { } flagged) return null;
        return await MailConfirmCard.ForManageAsync(s.MailCommand, McpParams.StringArray(p, "emailIds") ?? new List<string>(),
            flagged ? MailManageAction.Flag : MailManageAction.Unflag, false);
    }
}

/// <summary>
/// Deletes emails (moves them to the trash). Only ids that match an email exactly are accepted;
/// if any requested id does not match, nothing is deleted.
/// </summary>
public sealed class DeleteEmailsTool(IMcpServices s) : McpToolBase, IMcpMailCardPreview
{
    public override string Name => "delete_emails";
    public override string Description => "Deletes emails (moves them to the trash).";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailIds"] = new(McpParamType.StringArray, "List of exact email IDs to delete (from search_emails or get_email_by_id)", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // CleanIds drops null, blank and whitespace-only entries, so a list of only blanks is
        // treated the same as a missing list.
        var ids = McpMailHelper.CleanIds(McpParams.StringArray(p, "emailIds"));
        if (ids.Count == 0) return McpToolResult.Fail("emailIds is required");
        if (s.MailCommand == null) return McpToolResult.Fail("The mail service is unavailable");
        // Refuse the whole batch if any requested id does not match exactly.
        var requested = ids;
        var found = await s.MailCommand.FetchEmailsAsync(ids);
        // The comparison is ordinal, so an id that differs only in case or is a subject text is
        // rejected.
        var emails = McpMailHelper.ExactOnly(requested, found, out var rejected);
        // The refusal returns before DeleteAsync runs, so a single mismatch among many ids leaves
        // every email untouched.
        if (rejected.Count > 0) return McpMailHelper.RefuseNotExact(Name, rejected, ids.Count, "deletion", "deleted");
        if (emails.Count == 0) return McpToolResult.Fail("No emails found");
        var r = await s.MailCommand.DeleteAsync(McpMailHelper.Ids(emails), "mcp_agent");
        // total is the count of cleaned ids, which can be larger than the number deleted when
        // duplicate ids were requested.
        return McpToolResult.Ok(new Dictionary<string, object> { ["deleted"] = r.SuccessCount, ["total"] = ids.Count });
    }

    /// <summary>
    /// The card uses the same cleaned ids as ExecuteAsync, so the preview covers the ids the
    /// deletion will check.
    /// </summary>
    public async Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p) =>
        await MailConfirmCard.ForManageAsync(s.MailCommand, McpMailHelper.CleanIds(McpParams.StringArray(p, "emailIds")),
            MailManageAction.Delete, true);
}

/// <summary>Shared id handling and refusal messages for the mail tools.</summary>
internal static class McpMailHelper
{
    /// <summary>Trimmed, non-empty ids; an empty list when none are given.</summary>
    public static List<string> CleanIds(IEnumerable<string>? ids)
    {
        // The result is never null; callers test Count instead of checking for null.
        var cleaned = new List<string>();
        if (ids == null) return cleaned;
        foreach (var id in ids)
        {
            // The null-conditional keeps a null element from throwing; it becomes null and is
            // skipped below.
            var trimmed = id?.Trim();
            if (!string.IsNullOrEmpty(trimmed)) cleaned.Add(trimmed);
        }
        return cleaned;
    }

    /// <summary>
    /// The subset of the found emails whose id was literally among the requested ids, each once.
    /// Requested ids with no exact match are returned in <paramref name="rejected"/>, without duplicates.
    /// </summary>
    public static IReadOnlyList<McpMailRef> ExactOnly(IReadOnlyList<string> requested, IReadOnlyList<McpMailRef> found, out IReadOnlyList<string> rejected)
    {
        // Example: requested [a, b, a, c] and found [a, a, x]. Here x is dropped because it is not
        // in scope, and a is kept once because got.Add fails the second time, so exact is [a] and
        // rejected is [b, c].
        var inScope = new HashSet<string>(requested, StringComparer.Ordinal);
        var exact = new List<McpMailRef>();
        var got = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in found)
            if (inScope.Contains(r.Id) && got.Add(r.Id))
                exact.Add(r);
        var unknown = new List<string>();
        // This walks the requested list rather than the set, so rejected ids keep their request
        // order; the Contains check on the list removes repeats.
        foreach (var id in requested)
            if (!got.Contains(id) && !unknown.Contains(id)) unknown.Add(id);
        rejected = unknown;
        return exact;
    }

    /// <summary>
    /// The refusal for ids that do not match exactly: says nothing was done and names the way to get a real id.
    /// </summary>
    public static McpToolResult RefuseNotExact(string tool, IReadOnlyList<string> rejected, int requested, string action, string done)
    {
        // The warning logs the tool name, the rejected and requested counts and the action word.
        // It logs no ids.
        Log.Warning("[MCP/{Tool}] 거절 — 정확한 메일 id 가 아님 {Rejected}/{Requested}개 (제목 부분일치로는 {Action} 하지 않는다)",
            tool, rejected.Count, requested, action);
        // At most five ids are named. For example, 7 rejected ids print the first five followed by
        // " (+2)".
        var sample = string.Join(", ", rejected.Take(5)) + (rejected.Count > 5 ? $" (+{rejected.Count - 5})" : string.Empty);
        return McpToolResult.Fail(
            $"Email not found by exact id: {sample}. Use search_emails or get_email_by_id to obtain the exact email id " +
            $"— subject-based guesses are not accepted for {action}. Nothing was {done}.");
    }

    /// <summary>
    /// Projects the emails to their ids in the same order, sized up front to the email count.
    /// </summary>
    public static IReadOnlyList<string> Ids(IReadOnlyList<McpMailRef> emails)
    {
        var outIds = new List<string>(emails.Count);
        foreach (var e in emails) outIds.Add(e.Id);
        return outIds;
    }
}
