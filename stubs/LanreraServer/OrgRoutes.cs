// Stand-in for the Lanrera server's organisation routes (/org/...): organisations, members, invites (by
// address, by link token and e-mailed code), ownership transfer and shared addresses, kept in memory.
// Mail the real server would send (invite links, invite codes) goes to this process's console ("[outbox]").
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanreraServer;

public sealed class StubOrgMember
{
    public required string UserId { get; init; }
    public required string Email { get; init; }
    public required string MemberRef { get; init; }
    public string Role { get; set; } = "member";
    public string? OrgEmail { get; set; }
}

public sealed class StubOrgInvite
{
    public required string Id { get; init; }
    public required string Token { get; init; }
    public required string Email { get; init; }
    public string Role { get; init; } = "member";
    public string? Localpart { get; init; }
    public string? Code { get; set; }
    public DateTimeOffset CodeExpires { get; set; }
    public DateTimeOffset CodeSentAt { get; set; }
    public int CodeTries { get; set; }
}

public sealed class StubSharedAddress
{
    public required string Localpart { get; init; }
    public required string Domain { get; init; }
    public required string Password { get; set; }
    public string Email => Localpart + "@" + Domain;
}

public sealed class StubOrg
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public List<StubOrgMember> Members { get; } = new();
    public List<StubOrgInvite> Invites { get; } = new();
    public Dictionary<string, StubSharedAddress> Shared { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>member_ref of the member offered the ownership, or null.</summary>
    public string? TransferTo { get; set; }
}

public static class OrgRoutes
{
    /// <summary>All state of this file and HostingRoutes is read and written under this lock.</summary>
    internal static readonly object Gate = new();
    internal static readonly Dictionary<string, StubOrg> Orgs = new();
    private const int CodeTriesAllowed = 5;

    public static void Map(WebApplication app)
    {
        app.MapGet("/org/mine", (HttpContext ctx) => Signed(ctx, me =>
        {
            var orgs = Orgs.Values.Where(o => MemberOf(o, me) != null).Select(o => Summary(o, me)).ToList();
            return Ok(new { ok = true, organizations = orgs });
        }));

        app.MapPost("/org/create", Keyed((ctx, me, body) =>
        {
            var name = Str(body, "name").Trim();
            if (name.Length == 0) return Fail(400, "name_required");
            if (Orgs.Values.Any(o => MemberOf(o, me) != null)) return Fail(409, "already_in_org");
            var org = new StubOrg { Id = NewId(), Name = name };
            org.Members.Add(new StubOrgMember { UserId = me.Id, Email = me.Email, MemberRef = NewId(), Role = "owner" });
            Orgs[org.Id] = org;
            return Ok(new { ok = true, org = Summary(org, me) });
        }));

        app.MapPost("/org/{org_id}/invite", Keyed((ctx, me, body) => Managed(OrgIdOf(ctx), me, org =>
        {
            var email = Str(body, "email").Trim().ToLowerInvariant();
            if (!IsAddress(email)) return Fail(422, "invalid_email");
            if (org.Members.Any(m => Same(m.Email, email))) return Fail(409, "already_member");
            // A second invite to the same address replaces the first: its link stops working.
            org.Invites.RemoveAll(i => Same(i.Email, email));
            var role = Str(body, "role") is "admin" ? "admin" : "member";
            var lp = Str(body, "localpart").Trim().ToLowerInvariant();
            var invite = new StubOrgInvite { Id = NewId(), Token = NewSecret(), Email = email, Role = role, Localpart = lp.Length > 0 ? lp : null };
            org.Invites.Add(invite);
            var url = "owluapp://org-invite?token=" + invite.Token;
            Outbox(email, $"{me.Email} invites you to join {org.Name} as {role}: {url}");
            return Ok(new { ok = true, invite_id = invite.Id, token = invite.Token, invite_url = url, email_sent = true });
        })));

        app.MapGet("/org/{org_id}/invites", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
            Ok(new { ok = true, org_id = org.Id, invites = org.Invites.Select(i => new { invite_id = i.Id, email = i.Email, role = i.Role }) }))));

        app.MapPost("/org/{org_id}/invite/{invite_id}/cancel", (HttpContext ctx, string org_id, string invite_id) => Signed(ctx, me => Managed(org_id, me, org =>
        {
            var invite = org.Invites.FirstOrDefault(i => i.Id == invite_id);
            if (invite == null) return Fail(404, "invite_not_found");
            org.Invites.Remove(invite);
            Outbox(invite.Email, $"Your invite to {org.Name} was cancelled.");
            return Ok(new { ok = true });
        })));

        app.MapGet("/org/pending-for-me", (HttpContext ctx) => Signed(ctx, me =>
        {
            var invites = Orgs.Values.SelectMany(o => o.Invites.Where(i => Same(i.Email, me.Email))
                .Select(i => new { invite_id = i.Id, org_id = o.Id, org_name = o.Name, role = i.Role })).ToList();
            return Ok(new { ok = true, invites });
        }));

        app.MapPost("/org/invite/preview", Keyed((ctx, me, body) =>
        {
            var (org, invite) = ByToken(Str(body, "token"));
            if (org == null || invite == null) return Fail(404, "invite_not_found");
            return Ok(new { org_name = org.Name, role = invite.Role, address_matched = Same(invite.Email, me.Email), invited_address = invite.Email });
        }));

        app.MapPost("/org/invite/code", Keyed((ctx, me, body) =>
        {
            var (org, invite) = ByToken(Str(body, "token"));
            if (org == null || invite == null) return Fail(404, "invite_not_found");
            var now = DateTimeOffset.UtcNow;
            // One code a minute: a second request inside it keeps the code already sent.
            if (invite.Code != null && now - invite.CodeSentAt < TimeSpan.FromMinutes(1)) return Fail(429, "invite_code_cooldown");
            invite.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            invite.CodeSentAt = now;
            invite.CodeExpires = now.AddMinutes(10);
            invite.CodeTries = 0;
            Outbox(invite.Email, $"Your code to answer the invite to {org.Name}: {invite.Code} (10 minutes)");
            return Ok(new { ok = true, sent_to = invite.Email, expires_in = 600, resend_after = 60 });
        }));

        app.MapPost("/org/invite/accept", Keyed((ctx, me, body) =>
        {
            var (org, invite, error) = Answerable(me, body);
            if (error != null) return error;
            if (Orgs.Values.Any(o => MemberOf(o, me) != null)) return Fail(409, "already_in_org");
            org!.Invites.Remove(invite!);
            var member = new StubOrgMember { UserId = me.Id, Email = me.Email, MemberRef = NewId(), Role = invite!.Role };
            // An invite that names the new member's id gives them that address on the org's hosted domain.
            if (invite.Localpart != null && HostingRoutes.HostedDomainsOf(org.Id).FirstOrDefault() is { } domain)
                member.OrgEmail = HostingRoutes.CreateMailbox(me, domain, invite.Localpart).Email;
            org.Members.Add(member);
            return Ok(new { ok = true, org_id = org.Id });
        }));

        app.MapPost("/org/invite/decline", Keyed((ctx, me, body) =>
        {
            var (org, invite, error) = Answerable(me, body);
            if (error != null) return error;
            org!.Invites.Remove(invite!);
            return Ok(new { ok = true });
        }));

        app.MapGet("/org/{org_id}/members", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org => Ok(new
        {
            ok = true, org_id = org.Id, name = org.Name, domains = HostingRoutes.HostedDomainsOf(org.Id),
            members = org.Members.Select(m => new { member_ref = m.MemberRef, email = m.Email, role = m.Role, org_email = m.OrgEmail, is_me = m.UserId == me.Id }),
        }))));

        app.MapGet("/org/{org_id}/domains", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org => Ok(new
        {
            ok = true, org_id = org.Id,
            domains = HostingRoutes.DomainsOf(org.Id).Select(d => new { domain = d.Name, status = d.Verified ? "verified" : "pending", managed = d.Managed, hosted = d.Verified }),
        }))));

        app.MapDelete("/org/{org_id}/member/{member_ref}", (HttpContext ctx, string org_id, string member_ref) => Signed(ctx, me => Managed(org_id, me, org =>
        {
            var target = org.Members.FirstOrDefault(m => m.MemberRef == member_ref);
            if (target == null) return Fail(404, "member_not_found");
            if (target.Role == "owner" || target.UserId == me.Id) return Fail(403, "cannot_remove_member");
            org.Members.Remove(target);
            if (org.TransferTo == target.MemberRef) org.TransferTo = null;
            return Ok(new { ok = true });
        })));

        app.MapPost("/org/{org_id}/leave", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
        {
            var mine = MemberOf(org, me)!;
            if (mine.Role == "owner") return Fail(409, "owner_must_transfer");
            org.Members.Remove(mine);
            if (org.TransferTo == mine.MemberRef) org.TransferTo = null;
            return Ok(new { ok = true });
        })));

        app.MapDelete("/org/{org_id}", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
        {
            if (MemberOf(org, me)!.Role != "owner") return Fail(403, "org_delete_not_owner");
            if (org.Members.Count > 1) return Fail(409, "org_delete_not_solo");
            Orgs.Remove(org.Id);
            HostingRoutes.ReleaseOrg(org.Id);
            return Ok(new { ok = true });
        })));

        app.MapPost("/org/{org_id}/transfer", Keyed((ctx, me, body) => Member(OrgIdOf(ctx), me, org =>
        {
            if (MemberOf(org, me)!.Role != "owner") return Fail(403, "not_owner");
            var target = org.Members.FirstOrDefault(m => m.MemberRef == Str(body, "member_ref"));
            if (target == null) return Fail(404, "member_not_found");
            if (target.UserId == me.Id) return Fail(409, "transfer_to_self");
            org.TransferTo = target.MemberRef;
            Outbox(target.Email, $"{me.Email} offers you the ownership of {org.Name}.");
            return Ok(new { ok = true });
        })));

        app.MapPost("/org/{org_id}/transfer/accept", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
        {
            var mine = MemberOf(org, me)!;
            if (org.TransferTo != mine.MemberRef) return Fail(409, "transfer_not_pending");
            // The former owner stays on as an admin.
            foreach (var m in org.Members.Where(m => m.Role == "owner")) m.Role = "admin";
            mine.Role = "owner";
            org.TransferTo = null;
            return Ok(new { ok = true });
        })));

        app.MapPost("/org/{org_id}/transfer/decline", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
        {
            if (org.TransferTo != MemberOf(org, me)!.MemberRef) return Fail(409, "transfer_not_pending");
            org.TransferTo = null;
            return Ok(new { ok = true });
        })));

        app.MapPost("/org/{org_id}/transfer/cancel", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org =>
        {
            if (MemberOf(org, me)!.Role != "owner") return Fail(403, "not_owner");
            org.TransferTo = null;
            return Ok(new { ok = true });
        })));

        app.MapGet("/org/{org_id}/shared-addresses", (HttpContext ctx, string org_id) => Signed(ctx, me => Member(org_id, me, org => Ok(new
        {
            ok = true, org_id = org.Id,
            shared_addresses = org.Shared.Values.Select(s => new { email = s.Email, localpart = s.Localpart, domain = s.Domain, credential_change_pending = false }),
        }))));

        app.MapPost("/org/{org_id}/shared-address", Keyed((ctx, me, body) => Managed(OrgIdOf(ctx), me, org =>
        {
            var lp = Str(body, "localpart").Trim().ToLowerInvariant();
            var domain = Str(body, "domain").Trim().ToLowerInvariant();
            if (!HostingRoutes.HostedDomainsOf(org.Id).Contains(domain)) return Fail(409, "domain_not_verified");
            if (HostingRoutes.LocalpartError(lp) is { } bad) return Fail(409, bad);
            if (org.Shared.ContainsKey(lp) || HostingRoutes.AddressTaken(lp + "@" + domain)) return Fail(409, "localpart_taken");
            var shared = new StubSharedAddress { Localpart = lp, Domain = domain, Password = HostingRoutes.NewPassword() };
            org.Shared[lp] = shared;
            return Ok(Creds(shared));
        })));

        app.MapGet("/org/{org_id}/shared-address/{localpart}/credentials", (HttpContext ctx, string org_id, string localpart) => Signed(ctx, me => Member(org_id, me, org =>
            org.Shared.TryGetValue(localpart, out var s) ? Ok(Creds(s)) : Fail(404, "shared_address_not_found"))));

        app.MapPost("/org/{org_id}/shared-address/{localpart}/rotate-password", (HttpContext ctx, string org_id, string localpart) => Signed(ctx, me => Managed(org_id, me, org =>
        {
            if (!org.Shared.TryGetValue(localpart, out var s)) return Fail(404, "shared_address_not_found");
            s.Password = HostingRoutes.NewPassword();
            return Ok(new { ok = true });
        })));

        app.MapDelete("/org/{org_id}/shared-address/{localpart}", (HttpContext ctx, string org_id, string localpart) => Signed(ctx, me => Managed(org_id, me, org =>
            org.Shared.Remove(localpart) ? Ok(new { ok = true }) : Fail(404, "shared_address_not_found"))));
    }

    // ── answers ──────────────────────────────────────────────
    internal static IResult Ok(object value) => Results.Json(value);
    internal static IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    /// <summary>Runs <paramref name="act"/> for the signed-in user under the state lock; 401 without a session.</summary>
    internal static IResult Signed(HttpContext ctx, Func<StubUser, IResult> act)
    {
        var me = StubStore.UserOf(ctx);
        if (me == null) return Fail(401, "not_authenticated");
        lock (Gate) return act(me);
    }

    private static readonly Dictionary<string, (int Status, string Json)> Replies = new();

    /// <summary>
    /// A POST handler that reads the JSON body and runs <paramref name="act"/> signed in. A request that repeats an
    /// Idempotency-Key (same user and path) gets the first answer again instead of acting twice; a 428 did not act (it
    /// asks for a confirmation), so the confirmed request under the same key is answered afresh.
    /// </summary>
    internal static Func<HttpContext, Task<IResult>> Keyed(Func<HttpContext, StubUser, JsonObject, IResult> act) => async ctx =>
    {
        JsonObject body;
        try { body = ctx.Request.ContentLength is 0 ? new JsonObject() : await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return Fail(400, "invalid_json"); }
        var key = ctx.Request.Headers["Idempotency-Key"].ToString();
        return Signed(ctx, me =>
        {
            var replyKey = $"{me.Id} {ctx.Request.Path} {key}";
            if (key.Length > 0 && Replies.TryGetValue(replyKey, out var first))
                return Results.Content(first.Json, "application/json", statusCode: first.Status);
            var result = act(ctx, me, body);
            if (key.Length > 0 && result is IStatusCodeHttpResult { StatusCode: not 428 } coded && result is IValueHttpResult { Value: { } value })
                Replies[replyKey] = (coded.StatusCode ?? 200, JsonSerializer.Serialize(value, JsonSerializerOptions.Web));
            return result;
        });
    };

    private static string OrgIdOf(HttpContext ctx) => ctx.GetRouteValue("org_id") as string ?? "";

    internal static string Str(JsonObject body, string name)
        => body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    // ── org rules ────────────────────────────────────────────
    private static StubOrgMember? MemberOf(StubOrg org, StubUser me) => org.Members.FirstOrDefault(m => m.UserId == me.Id);

    private static IResult Member(string orgId, StubUser me, Func<StubOrg, IResult> act)
    {
        if (!Orgs.TryGetValue(orgId, out var org)) return Fail(404, "org_not_found");
        return MemberOf(org, me) == null ? Fail(403, "not_member") : act(org);
    }

    /// <summary>Owner and admins manage people and shared addresses.</summary>
    private static IResult Managed(string orgId, StubUser me, Func<StubOrg, IResult> act) => Member(orgId, me, org =>
        IsManager(org, me) ? act(org) : Fail(403, "not_manager"));

    internal static bool IsManager(StubOrg org, StubUser me) => MemberOf(org, me)?.Role is "owner" or "admin";

    private static object Summary(StubOrg org, StubUser me)
    {
        var mine = MemberOf(org, me);
        return new
        {
            org_id = org.Id, name = org.Name, my_role = mine?.Role ?? "member",
            domains = HostingRoutes.HostedDomainsOf(org.Id), member_count = org.Members.Count,
            owner_deletion_pending_until = (string?)null,
            ownership_transfer = org.TransferTo == null ? null : new { to_me = org.TransferTo == mine?.MemberRef, to_member_ref = org.TransferTo },
        };
    }

    private static (StubOrg? Org, StubOrgInvite? Invite) ByToken(string token)
    {
        foreach (var org in Orgs.Values)
            if (token.Length > 0 && org.Invites.FirstOrDefault(i => i.Token == token) is { } invite) return (org, invite);
        return (null, null);
    }

    /// <summary>
    /// The invite that an accept or decline answers: by id, only the invited address may answer it; by link
    /// token, the invited address answers directly and anyone else with the code e-mailed to that address.
    /// </summary>
    private static (StubOrg? Org, StubOrgInvite? Invite, IResult? Error) Answerable(StubUser me, JsonObject body)
    {
        var inviteId = Str(body, "invite_id");
        if (inviteId.Length > 0)
        {
            foreach (var o in Orgs.Values)
                if (o.Invites.FirstOrDefault(i => i.Id == inviteId && Same(i.Email, me.Email)) is { } mine) return (o, mine, null);
            return (null, null, Fail(404, "invite_not_found"));
        }
        var (org, invite) = ByToken(Str(body, "token"));
        if (org == null || invite == null) return (null, null, Fail(404, "invite_not_found"));
        if (Same(invite.Email, me.Email)) return (org, invite, null);
        var code = Str(body, "code").Trim();
        if (invite.Code == null || code.Length == 0) return (null, null, Fail(403, "invite_code_required"));
        if (DateTimeOffset.UtcNow > invite.CodeExpires) return (null, null, Fail(400, "invite_code_expired"));
        if (invite.CodeTries >= CodeTriesAllowed) return (null, null, Fail(400, "invite_code_locked"));
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(code), System.Text.Encoding.ASCII.GetBytes(invite.Code)))
        {
            invite.CodeTries++;
            return (null, null, Fail(400, invite.CodeTries >= CodeTriesAllowed ? "invite_code_locked" : "invite_code_wrong"));
        }
        return (org, invite, null);
    }

    private static object Creds(StubSharedAddress s) => new
    {
        ok = true, email = s.Email, password = s.Password,
        imap_host = HostingRoutes.MailHost(s.Domain), imap_port = 993, smtp_host = HostingRoutes.MailHost(s.Domain), smtp_port = 587,
    };

    // ── small helpers ────────────────────────────────────────
    internal static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>local@domain.tld: one @, a non-empty local part, a dotted domain, no spaces.</summary>
    internal static bool IsAddress(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || email.Any(char.IsWhiteSpace)) return false;
        var domain = email[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.') && !domain.Contains("..");
    }

    internal static string NewId() => Guid.NewGuid().ToString("N")[..12];
    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The mail the real server would send, written to the console.</summary>
    internal static void Outbox(string to, string text) => Console.WriteLine($"[outbox] to={to}: {text}");
}
