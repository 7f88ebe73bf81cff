// Stand-in for the Lanrera server's network AI routes: /api/network/classify_mail_purpose (a purpose name a mail,
// by keywords in its sender, subject and lines), /api/network/summarize_organization (a description put together
// from the members' domains, counts and subjects) and /api/network/recommend_organizations (accepts the request and
// streams its result to the user's socket as agent_stream organization_recommendation_* events: contacts grouped by
// their company domain, dismissed member sets left out). No model; not the real server.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanreraServer;

public static class NetworkAiRoutes
{
    // The purpose names the client knows (MailPurpose.Names), each with the words that point to it here.
    private static readonly (string Purpose, Regex Words)[] Purposes =
    [
        ("계정·보안", new(@"password|verif|security|sign[- ]?in|log[- ]?in|code|인증|보안|로그인", RegexOptions.IgnoreCase)),
        ("결제·구독", new(@"invoice|receipt|payment|billing|subscription|charged|renew|결제|영수증|구독|청구", RegexOptions.IgnoreCase)),
        ("주문·배송", new(@"\border\b|shipp|deliver|tracking|parcel|package|주문|배송", RegexOptions.IgnoreCase)),
        ("정책·약관", new(@"terms|privacy|policy|약관|개인정보|정책", RegexOptions.IgnoreCase)),
        ("프로모션", new(@"sale|discount|% ?off|coupon|deal|offer|promo|free trial|할인|쿠폰|특가|광고", RegexOptions.IgnoreCase)),
        ("뉴스레터", new(@"newsletter|digest|unsubscribe|weekly|monthly|edition|issue #|뉴스레터", RegexOptions.IgnoreCase)),
        ("활동·알림", new(@"noreply|no-reply|notification|alert|mentioned|commented|invited|reminder|알림|댓글|초대", RegexOptions.IgnoreCase)),
    ];

    private static readonly HashSet<string> PublicDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "yahoo.com", "icloud.com", "me.com",
        "naver.com", "daum.net", "hanmail.net", "kakao.com", "proton.me", "protonmail.com", "localhost",
    };

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/network/classify_mail_purpose", (HttpContext ctx) => LlmRoutes.Signed(ctx, body =>
            Results.Json(new
            {
                results = LlmRoutes.Array(body, "mails").Select(m => new { i = (int?)m["i"] ?? -1, p = Purpose(m) }).ToList(),
                model = LlmRoutes.Model,
                usage = new { prompt_tokens = Plain.Words(body.ToJsonString()).Count(), completion_tokens = 0 },
            })));

        app.MapPost("/api/network/summarize_organization", (HttpContext ctx) => LlmRoutes.Signed(ctx, body =>
            Results.Json(new { description = Describe(LlmRoutes.Str(body, "org_name"), LlmRoutes.Array(body, "members").ToList()) })));

        app.MapPost("/api/network/recommend_organizations", (HttpContext ctx) => LlmRoutes.Signed(ctx, body =>
        {
            var user = StubStore.UserOf(ctx)!;
            _ = Task.Run(() => StreamRecommendationsAsync(user.Id, body));
            return Results.Json(new { accepted = true, request_id = LlmRoutes.Str(body, "request_id") });
        }));
    }

    /// <summary>The purpose a mail's words point to; a mail the user answered, or one with none of the words, is a conversation.</summary>
    internal static string Purpose(JsonObject mail)
    {
        if ((bool?)mail["replied"] == true) return "업무·대화";
        var text = string.Join("\n", new[] { LlmRoutes.Str(mail, "sender"), LlmRoutes.Str(mail, "display"), LlmRoutes.Str(mail, "subject") }
            .Concat((mail["body"] as JsonArray ?? []).Select(l => l?.GetValue<string>() ?? "")));
        return Purposes.Where(p => p.Words.IsMatch(text)).OrderByDescending(p => p.Words.Matches(text).Count).Select(p => p.Purpose).FirstOrDefault() ?? "업무·대화";
    }

    /// <summary>Who the members are (domains, names), how much mail went each way, and what the subjects talk about.</summary>
    internal static string Describe(string name, IReadOnlyList<JsonObject> members)
    {
        if (members.Count == 0) return "";
        var domains = members.Select(m => LlmRoutes.Str(m, "domain")).Where(d => d.Length > 0).GroupBy(d => d.ToLowerInvariant())
            .OrderByDescending(g => g.Count()).Select(g => g.Key).Take(3).ToList();
        int In(string k) => members.Sum(m => (int?)m[k] ?? 0);
        var people = members.Select(m => LlmRoutes.Str(m, "display_name") is { Length: > 0 } d ? d : LlmRoutes.Str(m, "email")).Take(3);
        var topics = Plain.Keywords(string.Join("\n", members.SelectMany(m => (m["sample_subjects"] as JsonArray ?? []).Select(s => s?.GetValue<string>() ?? ""))), 4);
        return $"{(name.Length > 0 ? name : "This group")}: {members.Count} contact(s)"
               + (domains.Count > 0 ? $" at {string.Join(", ", domains)}" : "")
               + $", including {string.Join(", ", people)}. {In("inbound_count")} mail(s) received from them and {In("outbound_count")} sent to them."
               + (topics.Count > 0 ? $" Common subjects: {string.Join(", ", topics)}." : "");
    }

    /// <summary>Groups the contacts by company domain (two or more contacts each), leaving out sets the user dismissed.</summary>
    internal static List<object> Recommend(JsonObject body)
    {
        var dismissed = (body["dismissed_member_sets"] as JsonArray ?? [])
            .Select(s => string.Join("|", (s as JsonArray ?? []).Select(e => e?.GetValue<string>()?.ToLowerInvariant()).Order()))
            .ToHashSet();
        return LlmRoutes.Array(body, "contacts")
            .Select(c => (Email: LlmRoutes.Str(c, "email").ToLowerInvariant(), Domain: (LlmRoutes.Str(c, "domain") is { Length: > 0 } d ? d : LlmRoutes.Str(c, "email").Split('@').Last()).ToLowerInvariant(), Count: (int?)c["total_count"] ?? 0))
            .Where(c => c.Email.Contains('@') && !PublicDomains.Contains(c.Domain))
            .GroupBy(c => c.Domain)
            .Where(g => g.Count() >= 2)
            .Select(g => (Domain: g.Key, Members: g.OrderByDescending(c => c.Count).Select(c => c.Email).ToList()))
            .Where(g => !dismissed.Contains(string.Join("|", g.Members.Order())))
            .OrderByDescending(g => g.Members.Count)
            .Select(g => (object)new
            {
                id = Guid.NewGuid().ToString(),
                name = OrgName(g.Domain),
                description = $"{g.Members.Count} contacts who write from {g.Domain}.",
                categorization_reason = $"Same company domain: {g.Domain}",
                cluster_type = "domain",
                member_emails = g.Members,
                kind = "organization",
            })
            .ToList();
    }

    private static string OrgName(string domain)
    {
        var labels = domain.Split('.');
        var core = labels.Length >= 2 ? labels[^2] : labels[0];
        if (core.Length <= 3 && labels.Length >= 3) core = labels[^3];
        return core.Length == 0 ? domain : char.ToUpperInvariant(core[0]) + core[1..];
    }

    private static async Task StreamRecommendationsAsync(string userId, JsonObject body)
    {
        var requestId = LlmRoutes.Str(body, "request_id");
        object Frame(string ev, object data) => new { type = "agent_stream", payload = new { @event = ev, data } };
        try
        {
            await Task.Delay(300);
            await SocketRoutes.SendAsync(userId, Frame("organization_recommendation_progress", new { request_id = requestId, stage = "clustering" }));
            var suggestions = Recommend(body);
            await SocketRoutes.SendAsync(userId, Frame("organization_recommendation_result", new { request_id = requestId, suggestions }));
        }
        catch (Exception ex)
        {
            await SocketRoutes.SendAsync(userId, Frame("organization_recommendation_error", new { request_id = requestId, message = ex.Message }));
        }
    }
}
