// Stand-in for the Lanrera server's contact-network routes (/api/network/...): each user's confirmed
// organisations mirrored from the canvas (sync, pull with tombstones, add a member), dismissed suggestions,
// and a plain mail-flow summary computed from the request (no language model). After a sync it scans the
// user's other confirmed organisations for addresses at the synced organisation's mail domains and pushes
// them over the WebSocket as organization_membership_suggestion frames. State in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanreraServer;

public sealed class StubConfirmedOrg
{
    public required string OrgId { get; init; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<string> MemberEmails { get; set; } = new();
    public string Origin { get; set; } = "manual";
    public DateTimeOffset UpdatedAt { get; set; }
    public JsonObject Display { get; set; } = new();
}

public static class NetworkRoutes
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Dictionary<string, StubConfirmedOrg>> Orgs = new();
    private static readonly Dictionary<string, Dictionary<string, DateTimeOffset>> Tombstones = new();
    /// <summary>Per user: every sync event, in order (the intent history; only ever appended to).</summary>
    private static readonly Dictionary<string, List<(string OrgId, string Type, DateTimeOffset At)>> Intents = new();
    /// <summary>Per user: dismissed member sets by their hash (a second dismissal overwrites the first).</summary>
    private static readonly Dictionary<string, Dictionary<string, List<string>>> Dismissed = new();
    private static readonly string[] DisplayKeys = ["domain", "position_x", "position_y", "width", "height", "color_hex", "categorization_reason", "summary_member_hash"];

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/network/sync_organization", async (HttpContext ctx) =>
        {
            var (me, body, error) = await ReadAsync(ctx);
            if (error != null) return error;
            var orgId = OrgRoutes.Str(body!, "org_id");
            if (orgId.Length == 0) return OrgRoutes.Fail(400, "org_id_required");
            var type = body!["event"]?["type"]?.GetValue<string>() ?? "";
            var now = DateTimeOffset.UtcNow;
            StubConfirmedOrg? synced = null;
            lock (Gate)
            {
                var mine = For(Orgs, me!.Id);
                For(Intents, me.Id).Add((orgId, type, now));
                if (type == "deleted")
                {
                    mine.Remove(orgId);
                    For(Tombstones, me.Id)[orgId] = now;
                }
                else
                {
                    For(Tombstones, me.Id).Remove(orgId);
                    if (!mine.TryGetValue(orgId, out synced)) mine[orgId] = synced = new StubConfirmedOrg { OrgId = orgId };
                    synced.Name = OrgRoutes.Str(body, "name");
                    synced.Description = body["description"]?.GetValue<string>();
                    synced.MemberEmails = Emails(body["member_emails"]);
                    synced.Origin = OrgRoutes.Str(body, "origin") is { Length: > 0 } origin ? origin : "manual";
                    synced.UpdatedAt = now;
                    synced.Display = new JsonObject(DisplayKeys.Select(k => KeyValuePair.Create(k, body[k]?.DeepClone())));
                }
            }
            if (synced != null) await SuggestMembersAsync(me.Id, synced);
            return OrgRoutes.Ok(new { ok = true });
        });

        app.MapGet("/api/network/confirmed_organizations", (HttpContext ctx) =>
        {
            var me = StubStore.UserOf(ctx);
            if (me == null) return OrgRoutes.Fail(401, "not_authenticated");
            lock (Gate)
            {
                var organizations = For(Orgs, me.Id).Values.Select(o => new
                {
                    org_id = o.OrgId, name = o.Name, description = o.Description, member_emails = o.MemberEmails, origin = o.Origin,
                    updated_at = Iso(o.UpdatedAt), display = o.Display.DeepClone(),
                }).ToList();
                var tombstones = For(Tombstones, me.Id).Select(t => new { org_id = t.Key, deleted_at = Iso(t.Value) }).ToList();
                return OrgRoutes.Ok(new { organizations, tombstones });
            }
        });

        app.MapPost("/api/network/add_member", async (HttpContext ctx) =>
        {
            var (me, body, error) = await ReadAsync(ctx);
            if (error != null) return error;
            var email = OrgRoutes.Str(body!, "email").Trim().ToLowerInvariant();
            if (!OrgRoutes.IsAddress(email)) return OrgRoutes.Fail(422, "invalid_email");
            lock (Gate)
            {
                if (!For(Orgs, me!.Id).TryGetValue(OrgRoutes.Str(body!, "org_id"), out var org)) return OrgRoutes.Fail(404, "org_not_found");
                // A set: adding the same address twice keeps one.
                if (!org.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase)) org.MemberEmails.Add(email);
                org.UpdatedAt = DateTimeOffset.UtcNow;
                For(Intents, me.Id).Add((org.OrgId, "member_added", org.UpdatedAt));
            }
            return OrgRoutes.Ok(new { ok = true });
        });

        app.MapPost("/api/network/dismiss_org", async (HttpContext ctx) =>
        {
            var (me, body, error) = await ReadAsync(ctx);
            if (error != null) return error;
            var emails = Emails(body!["member_emails"]).Order(StringComparer.Ordinal).ToList();
            if (emails.Count == 0) return OrgRoutes.Fail(400, "member_emails_required");
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", emails)))).ToLowerInvariant();
            lock (Gate) For(Dismissed, me!.Id)[hash] = emails;
            return OrgRoutes.Ok(new { ok = true });
        });

        app.MapPost("/api/network/organization_flow", async (HttpContext ctx) =>
        {
            var (_, body, error) = await ReadAsync(ctx);
            if (error != null) return error;
            var mails = (body!["emails"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(m => (
                Subject: OrgRoutes.Str(m, "subject"),
                Days: m["days_ago"] is JsonValue v && v.TryGetValue<int>(out var d) ? d : (int?)null,
                Out: OrgRoutes.Str(m, "direction") == "out")).ToList();
            return OrgRoutes.Ok(new { flow = Flow(OrgRoutes.Str(body, "org_name"), mails) });
        });
    }

    /// <summary>The member sets the user dismissed (for the organisation recommender).</summary>
    public static IReadOnlyList<IReadOnlyList<string>> DismissedSets(string userId)
    {
        lock (Gate) return For(Dismissed, userId).Values.Select(s => (IReadOnlyList<string>)s.ToList()).ToList();
    }

    /// <summary>
    /// Addresses in the user's other confirmed organisations at one of this organisation's mail domains, and not
    /// yet its members, are pushed to the user's open sockets as membership suggestions.
    /// </summary>
    private static async Task SuggestMembersAsync(string userId, StubConfirmedOrg org)
    {
        List<string> candidates;
        lock (Gate)
        {
            var domains = org.MemberEmails.Select(e => e[(e.IndexOf('@') + 1)..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (org.Display["domain"]?.GetValue<string>() is { Length: > 0 } d) domains.Add(d.Trim().ToLowerInvariant());
            candidates = For(Orgs, userId).Values.Where(o => o.OrgId != org.OrgId).SelectMany(o => o.MemberEmails)
                .Where(e => domains.Contains(e[(e.IndexOf('@') + 1)..]) && !org.MemberEmails.Contains(e, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        foreach (var email in candidates)
            await SocketRoutes.SendAsync(userId, new
            {
                type = "agent_stream",
                payload = new { @event = "organization_membership_suggestion", data = new { email, org_id = org.OrgId, org_name = org.Name, match_reason = "domain" } },
            });
    }

    /// <summary>A plain summary of the mail flow: how much went each way, how recent, and the most frequent subjects.</summary>
    private static string Flow(string orgName, List<(string Subject, int? Days, bool Out)> mails)
    {
        if (mails.Count == 0) return "";
        var sent = mails.Count(m => m.Out);
        var text = new StringBuilder($"{orgName}: {mails.Count} mails, {mails.Count - sent} received and {sent} sent");
        if (mails.Where(m => m.Days != null).Select(m => m.Days!.Value).DefaultIfEmpty(-1) is var days && days.Max() >= 0)
            text.Append($", from {days.Max()} to {days.Where(x => x >= 0).Min()} days ago");
        var recent = mails.Count(m => m.Days is <= 30);
        if (recent > 0) text.Append($"; {recent} in the last 30 days");
        var topics = mails.Select(m => m.Subject.Trim()).Where(s => s.Length > 0)
            .Select(s => System.Text.RegularExpressions.Regex.Replace(s, @"^((re|fw|fwd)\s*:\s*)+", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(3).Select(g => g.Count() > 1 ? $"\"{g.Key}\" ×{g.Count()}" : $"\"{g.Key}\"").ToList();
        if (topics.Count > 0) text.Append(". Main subjects: ").Append(string.Join(", ", topics));
        return text.Append('.').ToString();
    }

    private static async Task<(StubUser? Me, JsonObject? Body, IResult? Error)> ReadAsync(HttpContext ctx)
    {
        var me = StubStore.UserOf(ctx);
        if (me == null) return (null, null, OrgRoutes.Fail(401, "not_authenticated"));
        try { return (me, await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(), null); }
        catch (System.Text.Json.JsonException) { return (me, null, OrgRoutes.Fail(400, "invalid_json")); }
    }

    private static List<string> Emails(JsonNode? node) => (node as JsonArray ?? new JsonArray())
        .Select(e => e is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() : "")
        .Where(OrgRoutes.IsAddress).Distinct().ToList();

    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'+00:00'", CultureInfo.InvariantCulture);

    private static Dictionary<string, T> For<T>(Dictionary<string, Dictionary<string, T>> all, string userId)
        => all.TryGetValue(userId, out var mine) ? mine : all[userId] = new Dictionary<string, T>();

    private static List<T> For<T>(Dictionary<string, List<T>> all, string userId)
        => all.TryGetValue(userId, out var mine) ? mine : all[userId] = new List<T>();
}
