/*
 * Builds the request that asks a language model to group sending addresses (lanes) into
 * organizations, then reads its JSON reply back into ProposedOrg records. SystemPromptFor adds a
 * grouping-axis directive and a scope directive to the fixed SystemPrompt. BuildMessage puts the
 * user's confirmed and rejected groupings ahead of the fenced sheet. Parse must get the same lane
 * list, in the same order, that was used to build the sheet, because it rebuilds every handle from
 * a lane's position through SenderGrid.RefAt. Parse tolerates stray text around the JSON, drops
 * malformed items and reports what it kept and skipped through ParseStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.NetworkCanvas
{
    /// <summary>
    /// What the model said an organization is - nothing but names.
    /// </summary>
    public sealed record ProposedOrg(
        string Name,
        IReadOnlyList<SenderLane> Lanes,
        string Why)
    {
        /// <summary>
        /// Parse in this file never sets this, so every record it creates carries null here.
        /// </summary>
        public string? PlacementBasis { get; init; }

        /// <summary>
        /// The addresses behind this grouping, deduplicated ignoring case, in lane order.
        /// </summary>
        public IReadOnlyList<string> MemberEmails =>
            Lanes.Select(l => l.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Total mails across this org's addresses.</summary>
        public int MailCount => Lanes.Sum(l => l.MailCount);
    }

    /// <summary>
    /// Asks the model to group sending addresses into organizations.
    ///
    /// Each lane carries a handle (<c>L0001</c>) assigned in prompt order, and the parser
    /// resolves handles back through that same mapping. The handle is the contract, not
    /// the string; see <see cref="Parse(string, IReadOnlyList{SenderLane})"/>.
    /// </summary>
    public static class OrgProposal
    {
        /// <summary>The fence tag the digest travels under.</summary>
        private const string GridTag = "sender_sheet";

        /// <summary>The sheet's byte budget.</summary>
        internal const int GridBudget = 120000;

        /// <summary>The longest name the model may return; longer ones are rejected.</summary>
        private const int MaxNameLength = 40;

        /// <summary>
        /// Nothing in this class reads it; it is public for callers.
        /// </summary>
        public const string Action = "compose";

        /// <summary>
        /// Most of these rules are only requests to the model. Parse itself checks just four
        /// things: each ref must be a known handle, each ref goes to one group, a name must be 1 to
        /// 40 characters after trimming, and a group must have at least one lane. The 20-character
        /// name limit, the three-address minimum and the split test are never checked after the
        /// reply comes back.
        /// </summary>
        public const string SystemPrompt =
            "This request is NOT email composition. Ignore every format rule and email-writing rule above.\n" +
            "You are grouping email SENDING ADDRESSES into organizations for a personal mail app's contact map.\n" +
            "\n" +
            "[The sheet]\n" +
            "Each \"sender\" is one domain. Each \"lane\" under it is ONE sending address:\n" +
            "  ref      the handle you MUST use to refer to this lane. Copy it verbatim.\n" +
            "  id       the address. Its local part is a strong signal (\"no-reply\" vs \"marketing\").\n" +
            "  n        how many mails came from it.\n" +
            "  hint     shallow purpose guesses. They are hints only - often absent, sometimes wrong.\n" +
            "  subj     representative subject lines.\n" +
            "  body     representative body lines, and the footer identity when one was found.\n" +
            "  identity / display   who the domain says it is.\n" +
            "\n" +
            "[What an organization is]\n" +
            "A group of lanes the user would think of as ONE thing on their contact map.\n" +
            "That thing is usually a company - but it does not have to be. When several small\n" +
            "companies do the same KIND of work and none of them writes enough to deserve its own\n" +
            "card, they are one organization named by what they are, not by any member:\n" +
            "\"game companies\", \"stock image sites\", \"streaming tools\".\n" +
            "A big sender still keeps its own organization. Both kinds live side by side, flat -\n" +
            "there is no parent or sub-organization, and every lane belongs to exactly one group.\n" +
            "A group that would hold fewer than three addresses is not worth showing; grow it or\n" +
            "drop it. Never ship a card with one or two addresses on it.\n" +
            "\n" +
            "[Rules]\n" +
            "1. Same domain does NOT always mean same organization. When lanes from one company serve\n" +
            "   clearly different purposes - broadcast/activity notices vs marketing promotions,\n" +
            "   account/security vs newsletters - they MAY be split.\n" +
            "2. The test for splitting is this, and it cuts BOTH ways:\n" +
            "     - the company sent at least ~15 mails in total, AND\n" +
            "     - each half keeps at least ~5 mails.\n" +
            "   When BOTH pass, you SHOULD split - do not merge them back for tidiness.\n" +
            "     Example: a platform that sent 34 activity notices and 7 promotions is TWO\n" +
            "     organizations, because the user thinks of alerts and marketing separately.\n" +
            "   When EITHER fails, keep that company as ONE organization. A handful of\n" +
            "   off-purpose mails is a variant of the same relationship, not a second organization.\n" +
            "     Example: splitting a company that sent 9 mails into three organizations is wrong.\n" +
            "3. Same domain DOES mean same organization when the lanes serve the same purpose.\n" +
            "   Never scatter one company across organizations for a reason you cannot state in \"why\".\n" +
            "4. Different domains may form one organization when they are plainly the same service\n" +
            "   (a product domain and its support or billing domain).\n" +
            "   Do NOT merge two companies because their names look alike. Merge across domains only\n" +
            "   when the sheet itself shows they are the same service - the footer identity, the\n" +
            "   display name, or the body says so. Similar spelling is not evidence.\n" +
            "5. Each ref belongs to AT MOST ONE organization. Never repeat a ref.\n" +
            "6. SIZE RULE - an organization needs AT LEAST THREE addresses, and four or more is\n" +
            "   better. Two addresses is not an organization; one is just a contact.\n" +
            "7. When a company cannot reach three on its own, do NOT discard it and do NOT ship a\n" +
            "   two-address card. Grow the group by widening the axis. You have three axes and\n" +
            "   they are equally valid - pick whichever yields a real group:\n" +
            "     - by company    : one brand's addresses          (\"Google\", \"Discord\")\n" +
            "     - by kind       : small companies doing the same thing\n" +
            "                       (\"게임\", \"이미지 소재\", \"방송 도구\")\n" +
            "     - by purpose    : the same kind of mail across companies\n" +
            "                       (\"프로모션\", \"계정·보안\", \"정책·약관\")\n" +
            "   Worked example from a real mailbox: a Minecraft maker (1 address), a game store (1),\n" +
            "   a Korean publisher (2) and four game platforms (1 each) are ONE organization \"게임\" -\n" +
            "   while a game company writing from 5 addresses keeps its own card next to it.\n" +
            "   That is correct and expected. Big and small groups live side by side.\n" +
            "8. Prefer the axis that makes FEWER, BIGGER groups. If splitting a company by purpose\n" +
            "   would leave either half under three addresses, do not split it - either keep the\n" +
            "   company whole, or send the small half into a purpose group shared with other\n" +
            "   companies. Never emit a two-address card just to honour rule 1.\n" +
            "9. Leave a lane out ONLY when no axis reaches three - no company, no kind, no purpose.\n" +
            "   Being small is a reason to widen the axis, not a reason to drop.\n" +
            "10. Use only refs that appear in the sheet. Never invent one.\n" +
            "\n" +
            "[Already rejected]\n" +
            "Groupings listed under [Rejected] were shown to the user before and the user said NO.\n" +
            "Do NOT propose them again - not under a new name, and not with one lane added or removed.\n" +
            "Those lanes may still join a DIFFERENT grouping, just never that one again.\n" +
            "\n" +
            "[Already confirmed]\n" +
            "Organizations listed under [Confirmed] were decided by the user. Reproduce each of them\n" +
            "exactly - same name, same refs - and never move their refs into another organization.\n" +
            "Decide only the remaining refs.\n" +
            "\n" +
            "[Output]\n" +
            "Reply with ONE JSON object and nothing else. No markdown fence, no commentary, no explanation\n" +
            "before or after.\n" +
            "  {\"orgs\":[{\"name\":\"...\",\"refs\":[\"L1\",\"L2\"],\"why\":\"...\"}]}\n" +
            "The keys are exactly orgs / name / refs / why and are always ASCII.\n" +
            "\"name\" is what the user sees: a short noun phrase, at most 20 characters, no quotation marks.\n" +
            "For a kind-group, name the kind (\"게임\", \"방송 도구\"), never one member's brand.\n" +
            "\"why\" is one short clause naming what these lanes have in common.\n" +
            "Write \"name\" and \"why\" in the response language stated elsewhere in this prompt.";

        // ---- What the user asked the model to prefer this run --------------------------

        /// <summary>Group by WHO sends. The established behaviour, and the default.</summary>
        public const string GranularityAffiliation = "affiliation";

        /// <summary>Group by WHAT THE MAIL IS, across companies.</summary>
        public const string GranularityMailType = "mail_type";

        /// <summary>Scope: leave out senders whose mail is only marketing.</summary>
        public const string ScopeWork = "work";

        /// <summary>The propose prompt for the user's two choices.</summary>
        public static string SystemPromptFor(string granularity, string scope) =>
            SystemPrompt + "\n\n" +
            AxisDirective(granularity) + "\n\n" +
            ScopeDirective(scope);

        /// <summary>
        /// Only "mail_type", in any letter case, picks the purpose directive. Null, empty,
        /// "affiliation" or any unknown value gets the company directive, which is why affiliation
        /// acts as the default.
        /// </summary>
        private static string AxisDirective(string granularity) =>
            string.Equals(granularity, GranularityMailType, StringComparison.OrdinalIgnoreCase)
                ? "[Axis for this run - the user chose GROUP BY WHAT THE MAIL IS]\n" +
                  "Prefer the PURPOSE axis across companies. Name the groups by the kind of mail:\n" +
                  "\"프로모션\", \"계정·보안\", \"정책·약관\", \"활동·알림\", \"결제·구독\".\n" +
                  "One company's addresses MAY land in different groups - that is expected and wanted here,\n" +
                  "and it overrides the usual preference for keeping a company together.\n" +
                  "Use the company axis only when one company's mail is all of one kind AND large enough\n" +
                  "to stand alone. The size rule (three addresses) still applies to every group."
                : "[Axis for this run - the user chose GROUP BY WHO SENDS]\n" +
                  "Prefer the COMPANY axis. Keep a company's addresses together unless the split test\n" +
                  "in rule 2 passes. Use a kind-group (\"게임\", \"이미지 소재\") only for companies that\n" +
                  "cannot reach three addresses on their own.\n" +
                  "Do NOT build purpose groups that mix unrelated companies (\"all promotions\", \"all\n" +
                  "security mail\") - the user did not ask for that this time.";

        /// <summary>
        /// Only "work", in any letter case, narrows the scope. Null or any other value sends the
        /// include-everything directive.
        /// </summary>
        private static string ScopeDirective(string scope) =>
            string.Equals(scope, ScopeWork, StringComparison.OrdinalIgnoreCase)
                ? "[Scope - the user chose WORK ONLY]\n" +
                  "Leave out senders whose mail is only marketing: promotions, sales, newsletters, drops.\n" +
                  "Keep account/security, policy/terms, billing and service notices.\n" +
                  "A sender that does both stays in, grouped by its main purpose."
                : "[Scope - the user chose EVERYTHING]\n" +
                  "Include every sender in the sheet, marketing and newsletters included.";

        // ---- Assembling the message ----------------------------------------------------

        /// <summary>User feedback followed by the fenced SenderGrid digest.</summary>
        public static string BuildMessage(
            string gridJson,
            IReadOnlyList<(string Name, IReadOnlyList<string> Refs)>? confirmed = null,
            IReadOnlyList<IReadOnlyList<string>>? rejected = null)
        {
            // The sections go in a fixed order: data-only preamble, [Confirmed], [Rejected], then
            // the fenced sheet last. That order matches the section names the system prompt tells
            // the model to look for.
            var sb = new StringBuilder();
            sb.AppendLine(PromptSanitizer.DataOnlyPreambleFor(GridTag));
            sb.AppendLine();

            // The header is always written, even when nothing is confirmed, so the model always
            // sees the section the prompt describes.
            sb.AppendLine("[Confirmed]");
            // Entries with a blank name or no refs are dropped. A null list leaves kept as null,
            // and that falls through to the placeholder line below, just as an empty list does.
            var kept = confirmed?
                .Where(c => !string.IsNullOrWhiteSpace(c.Name) && c.Refs.Count > 0).ToList();
            if (kept is { Count: > 0 })
            {
                // Names pass through PromptSanitizer.Sanitize with the same 40-character cap that
                // Parse applies. Refs are joined as given, so they should be handles from the
                // current sheet.
                foreach ((string name, IReadOnlyList<string> refs) in kept)
                    sb.AppendLine($"- {PromptSanitizer.Sanitize(name, MaxNameLength)} : {string.Join(", ", refs)}");
            }
            else
                sb.AppendLine("(none - decide every lane yourself)");

            sb.AppendLine();
            sb.AppendLine("[Rejected]");
            // Empty ref lists are removed. With nothing left, or a null list, "(none)" is written
            // instead.
            var rej = rejected?.Where(r => r.Count > 0).ToList();
            if (rej is { Count: > 0 })
            {
                foreach (IReadOnlyList<string> refs in rej)
                    sb.AppendLine("- " + string.Join(", ", refs));
            }
            else
                sb.AppendLine("(none)");

            sb.AppendLine();
            // The grid JSON goes in last, fenced under the sender_sheet tag with the 120000
            // budget.
            sb.AppendLine(PromptSanitizer.Fence(gridJson, GridTag, GridBudget));
            return sb.ToString();
        }

        // ---- Parsing -------------------------------------------------------------------

        /// <summary>
        /// Resolve a propose reply to lanes BY REFERENCE.
        /// </summary>
        public static IReadOnlyList<ProposedOrg> Parse(
            string? reply, IReadOnlyList<SenderLane> laneOrder) =>
            Parse(reply, laneOrder, out _);

        /// <summary>
        /// Handles are resolved against laneOrder by position. If the list is reordered, filtered
        /// or rebuilt between BuildMessage and Parse, refs will map to the wrong lanes, or count as
        /// unknown.
        /// </summary>
        public static IReadOnlyList<ProposedOrg> Parse(
            string? reply, IReadOnlyList<SenderLane> laneOrder, out ParseStats stats)
        {
            // Starting as "no_json" with zero counts means the early return below reports a reply
            // that had no braces at all.
            stats = new ParseStats("no_json", 0, 0, 0, 0, 0);
            // The reply may have prose or a markdown fence around the object; only the
            // brace-bounded slice is parsed.
            string? obj = ExtractObject(reply);
            if (obj is null) return Array.Empty<ProposedOrg>();

            // Map each handle back to its lane, in prompt order.
            var byRef = new Dictionary<string, SenderLane>(StringComparer.OrdinalIgnoreCase);
            // Lookup ignores letter case, so a reply that writes a handle in lower case still
            // resolves to the same lane.
            for (int i = 0; i < laneOrder.Count; i++)
                byRef[SenderGrid.RefAt(i)] = laneOrder[i];

            // These are declared outside the try block because they are used after it.
            JsonElement root;
            JsonElement orgs;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(obj);
                // Clone copies the root out of the document, so it stays usable after the using
                // statement disposes the document at the end of the try block.
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Only a JSON syntax error lands here; every count stays at zero.
                stats = stats with { Form = "broken" };
                return Array.Empty<ProposedOrg>();
            }
            // A valid object that has no "orgs" array, for example {"groups":[...]}, gives
            // "no_orgs" and an empty result.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("orgs", out orgs)
                || orgs.ValueKind != JsonValueKind.Array)
            {
                stats = stats with { Form = "no_orgs" };
                return Array.Empty<ProposedOrg>();
            }

            // One org per lane: the first claim wins.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Groups are kept in reply order, and that order also decides which group wins a
            // contested ref.
            var groups = new List<ProposedOrg>();
            // These counters feed ParseStats. Items that are skipped for a missing refs array or
            // for having no usable lanes add to none of them.
            int items = 0, unknownRefs = 0, dupRefs = 0, badNames = 0;

            foreach (JsonElement item in orgs.EnumerateArray())
            {
                // Every array element is counted, including those skipped below, so Items minus
                // Kept is the number of items dropped.
                items++;
                if (item.ValueKind != JsonValueKind.Object) continue;

                string name = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? (n.GetString() ?? string.Empty).Trim() : string.Empty;
                // A bad name skips the whole item before its refs are read. Its refs are therefore
                // not claimed and stay free for later items.
                if (name.Length == 0 || name.Length > MaxNameLength) { badNames++; continue; }

                // An item without a refs array is dropped silently.
                if (!item.TryGetProperty("refs", out var refs) || refs.ValueKind != JsonValueKind.Array)
                    continue;

                var lanes = new List<SenderLane>();
                foreach (JsonElement r in refs.EnumerateArray())
                {
                    // Refs that are not strings, and blank refs, are skipped without being
                    // counted.
                    if (r.ValueKind != JsonValueKind.String) continue;
                    string key = (r.GetString() ?? string.Empty).Trim();
                    if (key.Length == 0) continue;
                    // A ref that matches no lane counts as unknown, for example "L9999" when the
                    // sheet had 50 lanes.
                    if (!byRef.TryGetValue(key, out SenderLane? lane)) { unknownRefs++; continue; }
                    // The ref is claimed only after it resolves, so the first item to name it
                    // keeps it. Example: item A with [L1, L2] and item B with [L2, L3] gives A two
                    // lanes and B only L3, with dupRefs = 1. A ref repeated inside one item is
                    // counted the same way.
                    if (!used.Add(key)) { dupRefs++; continue; }
                    lanes.Add(lane);
                }
                // An item none of whose refs survived is dropped. No minimum size is applied, so a
                // group with one lane is kept.
                if (lanes.Count == 0) continue;

                // A missing, non-string or blank "why" becomes null rather than an empty string.
                string why = item.TryGetProperty("why", out var w) && w.ValueKind == JsonValueKind.String
                    ? (w.GetString() ?? string.Empty).Trim()
                    : string.Empty;
                groups.Add(new ProposedOrg(
                    name, lanes, why.Length > 0 ? why : null));
            }

            // The form is "ok" whenever the orgs array was read, even if no group survived. Kept
            // is the number of groups returned.
            stats = new ParseStats("ok", items, groups.Count, unknownRefs, dupRefs, badNames);
            return groups;
        }

        /// <summary>
        /// Cut from the first <c>{</c> to the last <c>}</c>; null when there is none.
        /// </summary>
        internal static string? ExtractObject(string? reply)
        {
            // Null, empty or whitespace-only replies give null, and Parse reports that as
            // "no_json".
            if (string.IsNullOrWhiteSpace(reply)) return null;
            // The first '{' and the last '}' bound the slice, which takes in nested objects. A
            // stray brace in text before or after the JSON would widen the slice and make it fail
            // to parse.
            int start = reply.IndexOf('{');
            int end = reply.LastIndexOf('}');
            // A reply with a '}' but no '{' after it, for example "} {", gives null.
            if (start < 0 || end <= start) return null;
            // The end of a range is exclusive, hence end + 1. Example: "Here: {\"orgs\":[]} ok"
            // gives "{\"orgs\":[]}".
            return reply[start..(end + 1)];
        }

        /// <summary>
        /// What the parser kept, what it skipped, and why.
        ///
        /// <c>Form</c> distinguishes a reply without JSON, a reply that does not parse,
        /// an object without <c>orgs</c>, and a reply that was read.
        /// </summary>
        public sealed record ParseStats(string Form, int Items, int Kept,
            int UnknownRefs, int DupRefs, int BadNames);
    }
}
