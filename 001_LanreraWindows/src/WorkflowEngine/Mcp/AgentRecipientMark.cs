using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

// From one compose capture (before = the prior copy, sent = the executed
// result): tag each recipient row the agent added for the send just made —
// added = in sent but neither in the prior recipients nor something the user
// wrote in their text — then mark the accumulated agent set on the target
// (prior tags preserved, kept only while still a recipient).
internal static class AgentRecipientMark
{
    internal static void Apply(
        WorkflowNodeConfig target, WorkflowNodeConfig? before, WorkflowNodeConfig sent,
        IEnumerable<string>? userTexts)
    {
        // Placeholder rows ({{…}}) never carry an agent tag.
        var texts = userTexts?.ToList() ?? new List<string>();
        var beforeRows = before?.RecipientEmails ?? new List<string>();
        // A row counts as agent-added only if it is non-blank, not a placeholder, absent from the
        // prior copy and not typed by the user.
        var added = (sent.RecipientEmails ?? new List<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r) && !r.Contains("{{", StringComparison.Ordinal)
                        && !beforeRows.Contains(r) && !UserWrote(r, texts));
        var rows = target.RecipientEmails ?? new List<string>();
        // Earlier tags survive only while the row is still in the target's recipients; duplicates
        // collapse by exact, case-sensitive match.
        var kept = (before?.AgentWrittenRecipients ?? new List<string>()).Concat(added)
            .Distinct(StringComparer.Ordinal).Where(rows.Contains).ToList();
        // An empty set is stored as null, not as an empty list.
        target.AgentWrittenRecipients = kept.Count > 0 ? kept : null;
    }

    // Every parsed address in the row appears in the user's text.
    private static bool UserWrote(string row, IReadOnlyList<string> texts)
    {
        // A row that parses to no address is never treated as user-written, so it can still be
        // tagged.
        var parts = EmailTool.SplitAddressList(new[] { row });
        return parts.Count > 0
            && parts.All(a => texts.Any(t => t.Contains(a.Trim(), StringComparison.OrdinalIgnoreCase)));
    }
}
