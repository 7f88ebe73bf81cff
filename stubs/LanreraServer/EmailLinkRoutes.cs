// Stand-in for the Lanrera server's mail-account links: linking a Google or Microsoft mailbox through the same
// OAuth round as sign-in (/email/{provider}-link, /email/link/finish), unlinking, and handing out short-lived
// access tokens for a linked mailbox (/email/access). Not the real server: it holds no provider grant, the
// access tokens it mints are its own and only the stand-ins know them (EmailLinkRoutes.AccessTokens).
using System.Collections.Concurrent;
using System.Text.Json;

namespace LanreraServer;

public static class EmailLinkRoutes
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);

    /// <summary>Access tokens handed out: token → (user id, mailbox address, kind "mail"|"graph", expiry).</summary>
    public static readonly ConcurrentDictionary<string, (string UserId, string Email, string Kind, DateTimeOffset ExpiresAt)> AccessTokens = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/email/google-link", (HttpContext ctx) =>
            StubStore.UserOf(ctx) is { } u ? AuthRoutes.Start(ctx, "google", "link", u) : AuthRoutes.NotAuthenticated(ctx));
        app.MapGet("/email/microsoft-link", (HttpContext ctx) =>
            StubStore.UserOf(ctx) is { } u ? AuthRoutes.Start(ctx, "microsoft", "link", u) : AuthRoutes.NotAuthenticated(ctx));
        app.MapPost("/email/link/finish", Finish);
        app.MapGet("/email/access", Access);
        app.MapPost("/email/unlink", Unlink);
    }

    /// <summary>POST {code, verifier} → {email, provider, shared_with_other}: the consented mailbox joins the user's links.</summary>
    private static IResult Finish(HttpContext ctx, JsonElement body)
    {
        if (StubStore.UserOf(ctx) is not { } user) return AuthRoutes.NotAuthenticated(ctx);
        var (flight, refusal) = AuthRoutes.Redeem(body, "link");
        if (flight is null) return refusal!;
        if (flight.UserId != user.Id) return AuthRoutes.Error(403, "FLIGHT_OF_OTHER_USER");
        var email = flight.Email!;
        lock (user.Mailboxes)
        {
            var box = user.Mailboxes.FirstOrDefault(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
            if (box is null) user.Mailboxes.Add(box = new StubMailbox { Email = email, Provider = flight.Provider });
            if (flight.Feature is { } f) box.Features.Add(f);
        }
        var shared = StubStore.Users.Values.Any(u => u.Id != user.Id && HasMailbox(u, email));
        return Results.Json(new { email, provider = flight.Provider, shared_with_other = shared });
    }

    /// <summary>
    /// GET ?email=…&amp;kind=mail|graph → {access_token, expires_at, provider, features, account_type, mailbox,
    /// login_allowed, account_ref} for a linked OAuth mailbox; 404 when not linked, 400 for a password mailbox.
    /// </summary>
    private static IResult Access(HttpContext ctx)
    {
        if (StubStore.UserOf(ctx) is not { } user) return AuthRoutes.NotAuthenticated(ctx);
        var email = ctx.Request.Query["email"].ToString().Trim();
        var kind = ctx.Request.Query["kind"].ToString() is "graph" ? "graph" : "mail";
        StubMailbox? box;
        lock (user.Mailboxes) box = user.Mailboxes.FirstOrDefault(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
        if (box is null) return AuthRoutes.Error(404, "not_linked");
        if (box.Provider == "custom") return AuthRoutes.Error(400, "password_account");
        if (kind == "graph" && box.Provider != "microsoft") return AuthRoutes.Error(400, "not_microsoft");
        var token = "stub-at-" + AuthRoutes.RandomToken(24);
        var expires = DateTimeOffset.UtcNow.Add(AccessLifetime);
        AccessTokens[token] = (user.Id, box.Email, kind, expires);
        var domain = box.Email[(box.Email.IndexOf('@') + 1)..].ToLowerInvariant();
        var personal = domain is "gmail.com" or "googlemail.com" or "outlook.com" or "hotmail.com" or "live.com" or "msn.com";
        return Results.Json(new
        {
            access_token = token,
            expires_at = expires.ToString("O"),
            provider = box.Provider,
            features = box.Features.ToList(),
            account_type = personal ? "personal" : "organization",
            mailbox = box.Email,
            login_allowed = box.LoginAllowed,
            account_ref = "acct_" + user.Id[..12],
        });
    }

    /// <summary>POST {email, confirmed} → the mailbox leaves the user's links; 404 when it was not linked.</summary>
    private static IResult Unlink(HttpContext ctx, JsonElement body)
    {
        if (StubStore.UserOf(ctx) is not { } user) return AuthRoutes.NotAuthenticated(ctx);
        var email = body.TryGetProperty("email", out var e) ? e.GetString()?.Trim() ?? "" : "";
        int removed;
        lock (user.Mailboxes) removed = user.Mailboxes.RemoveAll(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
        if (removed == 0) return AuthRoutes.Error(404, "not_linked");
        foreach (var (token, grant) in AccessTokens)
            if (grant.UserId == user.Id && string.Equals(grant.Email, email, StringComparison.OrdinalIgnoreCase))
                AccessTokens.TryRemove(token, out _);
        return Results.Json(new { ok = true, email });
    }

    private static bool HasMailbox(StubUser u, string email)
    {
        lock (u.Mailboxes) return u.Mailboxes.Any(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
    }
}
