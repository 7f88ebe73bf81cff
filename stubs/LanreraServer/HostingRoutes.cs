// Stand-in for the Lanrera server's mail hosting routes (/hosting/...): a user registers a domain (for
// themselves or their organisation), publishes the DNS records it is given, and verify looks those records
// up in DNS for real (DnsClient; the name server is the system's, or LANRERA_STUB_DNS=host[:port]); once
// verified, mailboxes are created on it. Domains under lanrera.example are Lanrera's own (managed, verified
// at once). Mailboxes point at LANRERA_STUB_MAIL_HOST (default mail.lanrera.example); no mail server is
// provisioned here. State in memory, under OrgRoutes.Gate.
using System.Net;
using System.Security.Cryptography;
using DnsClient;

namespace LanreraServer;

public sealed class StubDomain
{
    public required string Name { get; init; }
    public required string OwnerId { get; init; }
    public string? OrgId { get; set; }
    public required string Token { get; init; }
    public required string DkimKey { get; init; }
    public bool Managed { get; init; }
    public bool Verified { get; set; }
}

public sealed class StubHostedMailbox
{
    public required string Email { get; init; }
    public required string OwnerId { get; init; }
    public required string AccountId { get; init; }
    public required string Password { get; set; }
}

public static class HostingRoutes
{
    private const string ManagedZone = "lanrera.example";
    private const string DkimSelector = "lanrera._domainkey";
    private static readonly string[] Reserved = ["postmaster", "abuse", "admin", "hostmaster", "webmaster", "root", "noreply", "no-reply", "mailer-daemon"];
    private static readonly Dictionary<string, StubDomain> Domains = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, StubHostedMailbox> Mailboxes = new(StringComparer.OrdinalIgnoreCase);
    private static int _nextAccountId = 1000;

    public static void Map(WebApplication app)
    {
        app.MapPost("/hosting/domain/register", OrgRoutes.Keyed((ctx, me, body) =>
        {
            var name = OrgRoutes.Str(body, "domain").Trim().TrimEnd('.').ToLowerInvariant();
            if (!IsDomain(name)) return OrgRoutes.Fail(400, "invalid_domain");
            var orgId = OrgRoutes.Str(body, "org_id");
            if (orgId.Length > 0 && !(OrgRoutes.Orgs.TryGetValue(orgId, out var org) && OrgRoutes.IsManager(org, me)))
                return OrgRoutes.Fail(403, "not_manager");
            if (Domains.TryGetValue(name, out var domain))
            {
                // The same owner registering again gets the same record (with the org now named, if any).
                if (domain.OwnerId != me.Id) return OrgRoutes.Fail(409, "domain_taken");
                if (orgId.Length > 0) domain.OrgId = orgId;
            }
            else
            {
                var managed = name.EndsWith("." + ManagedZone);
                domain = new StubDomain
                {
                    Name = name, OwnerId = me.Id, OrgId = orgId.Length > 0 ? orgId : null, Managed = managed, Verified = managed,
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
                    DkimKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)),
                };
                Domains[name] = domain;
            }
            return OrgRoutes.Ok(new { ok = true, domain = domain.Name, domain_id = domain.Token[..8], managed = domain.Managed, verified = domain.Verified, dns_records = Records(domain) });
        }));

        app.MapPost("/hosting/domain/verify", async (HttpContext ctx) =>
        {
            var me = StubStore.UserOf(ctx);
            if (me == null) return OrgRoutes.Fail(401, "not_authenticated");
            System.Text.Json.Nodes.JsonObject body;
            try { body = await System.Text.Json.Nodes.JsonNode.ParseAsync(ctx.Request.Body) as System.Text.Json.Nodes.JsonObject ?? new(); }
            catch (System.Text.Json.JsonException) { return OrgRoutes.Fail(400, "invalid_json"); }
            var name = OrgRoutes.Str(body, "domain").Trim().TrimEnd('.').ToLowerInvariant();
            StubDomain? domain;
            lock (OrgRoutes.Gate) Domains.TryGetValue(name, out domain);
            if (domain == null) return OrgRoutes.Fail(409, "domain_not_registered");
            if (domain.OwnerId != me.Id) return OrgRoutes.Fail(409, "domain_not_owned");
            var checks = domain.Managed
                ? new Dictionary<string, bool> { ["ownership"] = true, ["mx"] = true, ["dkim"] = true }
                : await LookUpAsync(domain);
            var verified = checks.Values.All(v => v);
            lock (OrgRoutes.Gate) domain.Verified |= verified;
            var missing = checks.Where(c => !c.Value).Select(c => c.Key).ToList();
            var message = missing.Count == 0 ? $"{name}: all records found" : $"{name}: not found yet: {string.Join(", ", missing)}";
            Console.WriteLine($"[dns] {message}");
            return OrgRoutes.Ok(new { ok = true, domain = name, verified = domain.Verified, checks, message, dns_records = Records(domain) });
        });

        app.MapPost("/hosting/mailbox/create", OrgRoutes.Keyed((ctx, me, body) =>
        {
            var name = OrgRoutes.Str(body, "domain").Trim().ToLowerInvariant();
            var lp = OrgRoutes.Str(body, "localpart").Trim().ToLowerInvariant();
            if (!Domains.TryGetValue(name, out var domain)) return OrgRoutes.Fail(409, "domain_not_registered");
            // The domain's owner, or any member of the organisation it belongs to, may take an address on it.
            var mayUse = domain.OwnerId == me.Id || (domain.OrgId != null && OrgRoutes.Orgs.TryGetValue(domain.OrgId, out var org)
                && org.Members.Any(m => m.UserId == me.Id));
            if (!mayUse) return OrgRoutes.Fail(409, "domain_not_owned");
            if (!domain.Verified) return OrgRoutes.Fail(409, "domain_not_verified");
            if (LocalpartError(lp) is { } bad) return OrgRoutes.Fail(409, bad);
            var email = lp + "@" + name;
            if (Mailboxes.TryGetValue(email, out var existing))
            {
                if (existing.OwnerId != me.Id) return OrgRoutes.Fail(409, "localpart_taken");
                // Making my own mailbox again issues a new password, once the user has confirmed it.
                if (ConfirmRoutes.Check(ctx, me, "hosting_mailbox.reset") is { } unconfirmed) return unconfirmed;
                existing.Password = NewPassword();
                return OrgRoutes.Ok(Reply(existing, name));
            }
            if (AddressTaken(email)) return OrgRoutes.Fail(409, "localpart_taken");
            return OrgRoutes.Ok(Reply(CreateMailbox(me, name, lp), name));
        }));
    }

    // ── used by OrgRoutes (callers hold OrgRoutes.Gate) ─────────
    internal static IEnumerable<StubDomain> DomainsOf(string orgId) => Domains.Values.Where(d => d.OrgId == orgId);

    /// <summary>The organisation's verified domains: where its shared and member addresses live.</summary>
    internal static List<string> HostedDomainsOf(string orgId) => DomainsOf(orgId).Where(d => d.Verified).Select(d => d.Name).ToList();

    internal static void ReleaseOrg(string orgId)
    {
        foreach (var d in DomainsOf(orgId)) d.OrgId = null;
    }

    internal static bool AddressTaken(string email)
        => Mailboxes.ContainsKey(email) || OrgRoutes.Orgs.Values.Any(o => o.Shared.Values.Any(s => OrgRoutes.Same(s.Email, email)));

    internal static StubHostedMailbox CreateMailbox(StubUser owner, string domain, string localpart)
    {
        var box = new StubHostedMailbox { Email = localpart + "@" + domain, OwnerId = owner.Id, AccountId = (_nextAccountId++).ToString(), Password = NewPassword() };
        Mailboxes[box.Email] = box;
        return box;
    }

    internal static string? LocalpartError(string lp)
    {
        if (lp.Length is 0 or > 64 || !lp.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_') || lp.StartsWith('.') || lp.EndsWith('.'))
            return "localpart_invalid";
        return Reserved.Contains(lp) ? "localpart_reserved" : null;
    }

    internal static string NewPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)).Replace('+', 'x').Replace('/', 'y');

    internal static string MailHost(string domain) => Environment.GetEnvironmentVariable("LANRERA_STUB_MAIL_HOST") is { Length: > 0 } host ? host : "mail." + ManagedZone;

    private static object Reply(StubHostedMailbox box, string domain) => new
    {
        ok = true, email = box.Email, account_id = box.AccountId, password = box.Password, dkim_removed = (int?)null,
        imap_host = MailHost(domain), imap_port = 993, smtp_host = MailHost(domain), smtp_port = 587,
    };

    private static bool IsDomain(string name)
    {
        var labels = name.Split('.');
        return labels.Length >= 2 && name.Length <= 253
            && labels.All(l => l.Length is > 0 and <= 63 && l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') && l[0] != '-' && l[^1] != '-');
    }

    /// <summary>What the domain's owner publishes: ownership TXT, MX to the mail host, DKIM key, SPF and DMARC.</summary>
    private static List<object> Records(StubDomain d) =>
    [
        new { type = "TXT", host = "@", value = "lanrera-verification=" + d.Token, priority = (int?)null, purpose = "ownership" },
        new { type = "MX", host = "@", value = MailHost(d.Name), priority = (int?)10, purpose = "inbound" },
        new { type = "TXT", host = DkimSelector, value = "v=DKIM1; k=rsa; p=" + d.DkimKey, priority = (int?)null, purpose = "dkim" },
        new { type = "TXT", host = "@", value = "v=spf1 mx ~all", priority = (int?)null, purpose = "spf" },
        new { type = "TXT", host = "_dmarc", value = "v=DMARC1; p=none", priority = (int?)null, purpose = "dmarc" },
    ];

    /// <summary>Looks the published records up in DNS: each check passes when its record is there.</summary>
    private static async Task<Dictionary<string, bool>> LookUpAsync(StubDomain d)
    {
        var options = Environment.GetEnvironmentVariable("LANRERA_STUB_DNS") is { Length: > 0 } server
            ? new LookupClientOptions(IPEndPoint.Parse(server.Contains(':') ? server : server + ":53"))
            : new LookupClientOptions();
        options.Timeout = TimeSpan.FromSeconds(3);
        options.Retries = 1;
        options.UseCache = false;
        var dns = new LookupClient(options);
        async Task<IEnumerable<DnsClient.Protocol.DnsResourceRecord>> Query(string name, QueryType type)
        {
            try { return (await dns.QueryAsync(name, type)).Answers; }
            catch (DnsResponseException) { return []; }
        }
        var txt = (await Query(d.Name, QueryType.TXT)).TxtRecords().SelectMany(r => r.Text).ToList();
        var mx = (await Query(d.Name, QueryType.MX)).MxRecords().Select(r => r.Exchange.Value.TrimEnd('.')).ToList();
        var dkim = (await Query(DkimSelector + "." + d.Name, QueryType.TXT)).TxtRecords().Select(r => string.Concat(r.Text)).ToList();
        return new Dictionary<string, bool>
        {
            ["ownership"] = txt.Contains("lanrera-verification=" + d.Token),
            ["mx"] = mx.Any(h => OrgRoutes.Same(h, MailHost(d.Name))),
            ["dkim"] = dkim.Any(v => v.Replace(" ", "").Contains("p=" + d.DkimKey)),
        };
    }
}
