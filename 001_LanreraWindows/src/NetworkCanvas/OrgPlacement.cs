using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.NetworkCanvas
{
    /// <summary>
    /// Places lanes into organizations that already exist on the map.
    ///
    /// Two stages run after every synthesis and create nothing:
    ///  1. Deterministic - a sender company that is already inside exactly one organization
    ///     becomes a member of that organization. Same company, same place.
    ///  2. LLM - leftover lanes are shown the existing organizations with their identity
    ///     footers, display names and purposes, and asked whether each one belongs.
    ///     The model may answer null. No lane is forced into a group.
    ///
    /// For the mail_type granularity the deterministic stage is skipped and the lanes stay where structure put them.
    /// </summary>
    public static class OrgPlacement
    {
        public const string BasisCompany = "company";
        public const string BasisIdentity = "identity";
        public const string BasisAi = "ai";

        private const string Tag = "placement_sheet";
        private const int Budget = 60_000;
        private const int MaxNameLength = 40;

        public const string SystemPrompt =
            "This request is NOT email composition. Ignore every format rule and email-writing rule above.\n" +
            "You are placing NEW email sending addresses into the user's EXISTING organizations on a contact map.\n" +
            "\n" +
            "[The sheet]\n" +
            "\"orgs\" are the user's organizations. Each has:\n" +
            "  ref        the handle you MUST use for it (O1, O2, ...). Copy it verbatim.\n" +
            "  name       the user's name for it - often says what kind of thing it is (\"게임\", \"방송 도구\").\n" +
            "  companies  the companies already inside.\n" +
            "  identity   footer identities of its members.\n" +
            "  purposes   what kind of mail its members send, with counts.\n" +
            "  subj       sample subjects.\n" +
            "\"lanes\" are sending addresses that belong to no organization yet. Each has a ref (L..), the\n" +
            "address, its sender domain, identity, display name, purpose hints, sample subjects and body lines.\n" +
            "\"same_company_in\" lists organizations that already hold other addresses of the same company.\n" +
            "\n" +
            "[Rule - existing organizations come first]\n" +
            "1. For EVERY lane, decide whether it belongs to one of the organizations. Joining an existing\n" +
            "   organization is preferred over leaving the lane out. New organizations are NOT made here.\n" +
            "2. A lane belongs to an organization when it shares that organization's defining trait:\n" +
            "     - company : the same company or the same service (footer identity, display name or body says so)\n" +
            "     - kind    : the organization gathers companies of one kind and this company is that kind\n" +
            "                 (\"게임\" takes another game company, \"방송 도구\" another streaming tool)\n" +
            "     - purpose : the organization gathers one kind of mail and this lane mostly sends that kind\n" +
            "3. When \"same_company_in\" lists several organizations, pick the one whose purposes match this lane.\n" +
            "4. Pick the single best organization. One lane goes to at most one organization.\n" +
            "5. Answer null ONLY when the lane shares no defining trait with any organization.\n" +
            "   Do not force a fit on spelling alone - similar names are not evidence.\n" +
            "6. Use only refs that appear in the sheet. Never invent one.\n" +
            "\n" +
            "[Output]\n" +
            "Reply with ONE JSON object and nothing else. No markdown fence, no commentary.\n" +
            "  {\"placements\":[{\"ref\":\"L3\",\"org\":\"O2\",\"why\":\"...\"},{\"ref\":\"L7\",\"org\":null,\"why\":\"...\"}]}\n" +
            "Include every lane exactly once. The keys are always ASCII.\n" +
            "\"why\" is one short clause naming the shared trait (or why none fits), written in the response\n" +
            "language stated elsewhere in this prompt.";

        public static IReadOnlyList<PlacedLane> PlaceByCompany(IReadOnlyList<string> freeRefs,
            IReadOnlyList<(string OrgId, IReadOnlyList<string> Members)> frozen,
            IReadOnlyDictionary<string, SenderLane> laneByRef,
            IReadOnlyDictionary<string, SenderGroup> groupOf,
            string granularity,
            IDictionary<string, IReadOnlyList<string>> ambiguous)
        {
            var landed = new List<PlacedLane>();
            // For mail_type, nothing is placed and the ambiguous map is left untouched. Every free
            // lane then goes to the model.
            if (string.Equals(granularity, "mail_type", StringComparison.OrdinalIgnoreCase)) return landed;

            // company key -> organizations holding it / identity token -> organizations
            var orgsByCompany = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var orgsByIdentity = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // (organization, company) -> purposes of the lanes already inside it
            var purposesInOrg = new Dictionary<(string OrgId, string Company), List<string>>();
            foreach (var (orgId, members) in frozen)
                foreach (var laneRef in members)
                {
                    if (!laneByRef.TryGetValue(laneRef, out var lane)) continue;
                    if (!groupOf.TryGetValue(lane.Id, out var grp)) continue;
                    AddIndex(orgsByCompany, grp.SenderKey, orgId);
                    foreach (var id in grp.Identity) AddIndex(orgsByIdentity, id, orgId);
                    // Purposes are keyed by the lowercased sender key, and the lookup below
                    // lowercases the same way. The dictionary uses default tuple equality, so the
                    // casing has to match on both sides.
                    if (!purposesInOrg.TryGetValue((orgId, grp.SenderKey.ToLowerInvariant()), out var hts)) purposesInOrg[(orgId, grp.SenderKey.ToLowerInvariant())] = hts = [];
                    hts.AddRange(lane.PurposeHints);
                }

            // lane ref -> at most one organization. Lanes left out from here are asked in
            // BuildMessage below with their candidates.
            foreach (var laneRef in freeRefs)
            {
                if (!laneByRef.TryGetValue(laneRef, out var lane)) continue;
                if (!groupOf.TryGetValue(lane.Id, out var grp)) continue;

                // sender_company first: the sender is its own company, so it outranks the identity footer.
                if (orgsByCompany.TryGetValue(grp.SenderKey, out var companyOrgs))
                {
                    // A company that is already inside exactly one organization is that
                    // organization's member. There is nothing to decide and nothing to invent.
                    //
                    // But "A사" also owns A사-광고, A사-CS and A사-결제, so a newly found mail
                    // type may sit next to an organization it does not belong to.
                    //
                    // Compare what the lane SAYS it is with what the organization IS MADE OF.
                    var myPurpose = FirstPurpose(lane.PurposeHints);
                    // The organization's purpose is computed only when exactly one organization
                    // holds the company. With several candidates it stays null, and the lane goes
                    // to the ambiguous list regardless.
                    var orgPurpose = companyOrgs.Count == 1 && purposesInOrg.TryGetValue((companyOrgs[0], grp.SenderKey.ToLowerInvariant()), out var ps)
                        ? FirstPurpose(ps)
                        : null;

                    // A missing purpose on either side counts as agreement. A lane or organization
                    // with no hints still follows its company, and only two known, different
                    // purposes send it to the model.
                    if (companyOrgs.Count == 1 && (myPurpose is null || orgPurpose is null || myPurpose == orgPurpose))
                    {
                        landed.Add(new PlacedLane(laneRef, companyOrgs[0], BasisCompany));
                        continue;
                    }
                    // Several candidates (A사-광고 vs A사-CS) or a different business sharing one
                    // company -> the model decides with the full list.
                    ambiguous[laneRef] = companyOrgs;
                }
                else
                {
                    // The identity stage runs only when no organization holds the sender company.
                    // A lane whose company sits in two organizations is never settled by its
                    // footer.
                    var identityOrgs = grp.Identity
                        .SelectMany(id => orgsByIdentity.TryGetValue(id, out var o) ? o : [])
                        .Distinct(StringComparer.Ordinal)
                        .ToList();

                    // A lane with no identity match is neither placed nor marked ambiguous. It
                    // reaches the model without a same_company_in list.
                    if (identityOrgs.Count == 1)
                        landed.Add(new PlacedLane(laneRef, identityOrgs[0], BasisIdentity));
                    else if (identityOrgs.Count > 1)
                        ambiguous[laneRef] = identityOrgs;
                }
            }
            return landed;
        }

        /// <summary>One profile per organization. The ref is positional, so the same order must be used to build the message.</summary>
        public static IReadOnlyList<OrgProfile> Profiles(
            IReadOnlyList<(string OrgId, IReadOnlyList<string> Members)> frozen,
            IReadOnlyDictionary<string, SenderLane> laneByRef,
            IReadOnlyDictionary<string, SenderGroup> groupOf)
        {
            var result = new List<OrgProfile>();
            for (var i = 0; i < frozen.Count; i++)
            {
                var (orgId, members) = frozen[i];
                var lanes = members.Select(r => laneByRef.TryGetValue(r, out var l) ? l : null).Where(l => l is not null).Select(l => l!).ToList();
                var grps = lanes.Select(l => groupOf.TryGetValue(l.Id, out var g) ? g : null).Where(g => g is not null).Select(g => g!).Distinct().ToList();
                var hints = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var h in lanes.SelectMany(l => l.PurposeHints))
                {
                    // The count suffix is split at the last '×'. For example, "통신판매×3" gives key
                    // "통신판매" and count 3. A suffix that does not parse counts as 1, and a leading
                    // '×' (d == 0) keeps the whole string as the key.
                    var d = h.LastIndexOf('×');
                    var key = d > 0 ? h[..d] : h;
                    var n = d > 0 && int.TryParse(h[(d + 1)..], out var k) ? k : 1;
                    hints[key] = hints.GetValueOrDefault(key) + n;
                }
                // The ref is positional and one-based. For example, frozen[0] becomes "O1".
                // Reordering frozen between Profiles and Parse would map answers to the wrong
                // organization.
                result.Add(new OrgProfile(
                    "O" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    orgId,
                    members.Count,
                    grps.Select(g => g.Display).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList(),
                    grps.SelectMany(g => g.Identity).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList(),
                    hints.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(3).Select(kv => $"{kv.Key}×{kv.Value}").ToList(),
                    lanes.SelectMany(l => l.Digest.Subjects.Take(1)).Take(3).ToList()));
            }
            return result;
        }

        /// <summary>
        /// The base prompt followed by the axis and scope lines for the user's grouping.
        /// </summary>
        public static string SystemPromptFor(string granularity, string scope)
        {
            var axis = string.Equals(granularity, "mail_type", StringComparison.OrdinalIgnoreCase)
                ? "[Axis] The user groups by WHAT THE MAIL IS. Judge by the purpose trait first; company alone is not enough."
                : "[Axis] The user groups by WHO SENDS. Judge by the company trait first, then the kind trait.";
            var span = string.Equals(scope, "work", StringComparison.OrdinalIgnoreCase)
                ? "[Scope] Work only - a lane whose mail is only marketing (promotions, sales, newsletters) gets null."
                : "[Scope] Everything - marketing lanes are placed like any other.";
            return SystemPrompt + "\n\n" + axis + "\n" + span;
        }

        public static string BuildMessage(IReadOnlyList<OrgProfile> profiles, IReadOnlyList<string> laneRefs,
            IReadOnlyDictionary<string, SenderLane> laneByRef, IReadOnlyDictionary<string, SenderGroup> groupOf,
            IReadOnlyDictionary<string, IReadOnlyList<string>> ambiguous)
            => BuildMessage(profiles, laneRefs, laneByRef, groupOf, ambiguous, out _, out _);

        /// <summary>
        /// Name, identity and subjects are sender-controlled. They are sanitized and the
        /// shape constraint below is the real defence: the model may only pick a ref.
        /// </summary>
        public static string BuildMessage(IReadOnlyList<OrgProfile> profiles, IReadOnlyList<string> laneRefs,
            IReadOnlyDictionary<string, SenderLane> laneByRef, IReadOnlyDictionary<string, SenderGroup> groupOf,
            IReadOnlyDictionary<string, IReadOnlyList<string>> ambiguous, out int detailCap, out bool overBudget)
        {
            // The ambiguous candidates are organization ids. Profile names are used as the lookup,
            // so the profiles must carry the id in Name for same_company_in to resolve. Ids not
            // found drop out silently.
            var byName = profiles.GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Select(p => p.Ref).ToList(), StringComparer.Ordinal);
            var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
            // FitToBudget calls this serializer with shrinking caps until the sheet fits Budget.
            // Every per-lane detail list must therefore take its length from cap, or shrinking has
            // no effect.
            var sheet = SenderGrid.FitToBudget(cap => JsonSerializer.Serialize(new
            {
                orgs = profiles.Select(p => new
                {
                    @ref = p.Ref, name = PromptSanitizer.Sanitize(p.Name, MaxNameLength), members = p.Members,
                    companies = p.Companies.Count > 0 ? p.Companies : null,
                    identity = p.Identity.Count > 0 ? SenderGrid.MaskIdNumbers(p.Identity) : null,
                    purposes = p.Purposes.Count > 0 ? p.Purposes : null,
                    subj = p.Subjects.Count > 0 ? SenderGrid.MaskIdNumbers(p.Subjects) : null,
                }).ToList(),
                lanes = laneRefs.Where(laneByRef.ContainsKey).Select(r =>
                {
                    var l = laneByRef[r];
                    groupOf.TryGetValue(l.Id, out var g);
                    return new
                    {
                        @ref = r, domain = l.Id,
                        sender = g?.SenderKey,
                        identity = g?.Identity is { Count: > 0 } ? SenderGrid.MaskIdNumbers(g.Identity) : null,
                        display = g?.DisplayNames is { Count: > 0 } ? g.DisplayNames : null,
                        mails = l.MailCount,
                        purpose_hints = l.PurposeHints.Count > 0 ? l.PurposeHints : null,
                        subj = SenderGrid.ForLlm(l.Digest.Subjects, cap),
                        para = SenderGrid.ForLlm(l.Digest.Content, Math.Min(3, cap)),
                        // Several homes. Present = ask. Absent = the lane was not ambiguous.
                        same_company_in = ambiguous.TryGetValue(r, out var cand) ? cand.SelectMany(n => byName.TryGetValue(n, out var refs) ? refs : []).Distinct(StringComparer.Ordinal).ToList() : null,
                    };
                }).ToList(),
                cap = cap >= int.MaxValue ? (int?)null : cap,
            }, options), Budget, out detailCap);
            // If the floor ever does not fit the budget, shrinking is no longer possible.
            // That is visible through overBudget instead of silently sending 70 KB.
            overBudget = sheet.Length > Budget;
            var sb = new StringBuilder();
            sb.AppendLine(PromptSanitizer.DataOnlyPreambleFor(Tag));
            sb.AppendLine();
            sb.AppendLine(PromptSanitizer.Fence(sheet, Tag, Budget));
            return sb.ToString();
        }

        public sealed record PlaceParseStats(string Form, int Items, int Kept, int UnknownLanes, int DupLanes, int UnknownOrgs);

        /// <summary>
        /// Strict on shape, not on completeness: the ref must be ours and the org must name a known organization.
        /// A well-formed placements object that kept nothing is a genuine answer (every verdict was null).
        /// new_org is ignored on purpose - new organizations are not this stage's authority.
        /// </summary>
        public static IReadOnlyList<PlacedLane> Parse(string reply, IReadOnlyCollection<string> laneRefs, IReadOnlyList<OrgProfile> profiles)
            => Parse(reply, laneRefs, profiles, out _);

        public static IReadOnlyList<PlacedLane> Parse(string reply, IReadOnlyCollection<string> laneRefs, IReadOnlyList<OrgProfile> profiles, out PlaceParseStats stats)
        {
            stats = new("no_json", 0, 0, 0, 0, 0);
            var json = OrgProposal.ExtractObject(reply);
            if (json is null) return [];
            JsonElement root, arr;
            // Clone detaches the root from the pooled document memory, which is released when the
            // using scope ends right here.
            try { using var doc = JsonDocument.Parse(json); root = doc.RootElement.Clone(); }
            catch (JsonException) { stats = stats with { Form = "broken" }; return []; }
            // The stats Form values follow a fixed order: no_json when no object was extracted,
            // broken when parsing failed, no_placements for a wrong shape, otherwise ok.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("placements", out arr) || arr.ValueKind != JsonValueKind.Array)
            { stats = stats with { Form = "no_placements" }; return []; }

            var known = new HashSet<string>(laneRefs, StringComparer.OrdinalIgnoreCase);
            // Refs that differ only in case collapse to one entry, and the first profile wins. Org
            // refs in the reply are matched case-insensitively against O1, O2 and so on.
            var orgIds = profiles.GroupBy(p => p.Ref, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var placed = new List<PlacedLane>();
            int items = 0, unknownLane = 0, dupLane = 0, unknownOrg = 0;
            foreach (var el in arr.EnumerateArray())
            {
                items++;
                if (el.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string ref becomes an empty string. It is then counted as an
                // unknown lane unless an empty ref was really sent.
                var lane = el.TryGetProperty("ref", out var rp) && rp.ValueKind == JsonValueKind.String ? (rp.GetString() ?? "").Trim() : "";
                if (!known.Contains(lane)) { unknownLane++; continue; }
                // Only the first answer for a lane counts, even when that answer is null. A later
                // non-null answer for the same lane is then counted as a duplicate and ignored.
                if (!seen.Add(lane)) { dupLane++; continue; }
                // A null or non-string org is a deliberate "no home" answer. It is not counted as
                // an error and places nothing.
                if (!el.TryGetProperty("org", out var op) || op.ValueKind != JsonValueKind.String) continue;
                if (!orgIds.TryGetValue((op.GetString() ?? "").Trim(), out var orgId)) { unknownOrg++; continue; }
                var why = el.TryGetProperty("why", out var wp) && wp.ValueKind == JsonValueKind.String ? (wp.GetString() ?? "").Trim() : "";
                // The lane ref is returned in the caller's own casing. For example, a reply of
                // "l3" yields "L3" when laneRefs holds "L3".
                placed.Add(new PlacedLane(known.First(k => string.Equals(k, lane, StringComparison.OrdinalIgnoreCase)), orgId, BasisAi, why.Length > 0 ? why : null));
            }
            // Form becomes ok only when it is still at its initial value. The early returns above
            // leave Items and the other counts at zero.
            stats = new(stats.Form == "no_json" ? "ok" : stats.Form, items, placed.Count, unknownLane, dupLane, unknownOrg);
            return placed;
        }

        /// <summary>
        /// Most common purpose after comparing the key WITHOUT its count. "통신판매×3" and
        /// "통신판매×1" are one category. Ties resolve by ordinal order. Null when there are no hints.
        /// </summary>
        internal static string? FirstPurpose(IEnumerable<string> hints)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var h in hints)
            {
                var d = h.LastIndexOf('×');
                var key = d > 0 ? h[..d] : h;
                var n = d > 0 && int.TryParse(h[(d + 1)..], out var k) ? k : 1;
                counts[key] = counts.GetValueOrDefault(key) + n;
            }
            // Ties on count fall to the ordinal-smallest key, so the result does not depend on
            // hint order.
            return counts.Count == 0 ? null : counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
        }

        internal static void AddIndex(Dictionary<string, List<string>> map, string key, string org)
        {
            // Blank keys are never indexed, so lanes without a sender key or with blank identities
            // can't match each other.
            if (string.IsNullOrWhiteSpace(key)) return;
            if (!map.TryGetValue(key, out var l)) map[key] = l = [];
            // Each organization appears once per key. The Count == 1 checks therefore mean one
            // distinct organization, not one member.
            if (!l.Contains(org)) l.Add(org);
        }
    }
}
