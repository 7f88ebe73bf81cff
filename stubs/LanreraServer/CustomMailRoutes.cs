// Stand-in for the Lanrera server's password (IMAP/SMTP) mailbox links: the custom account wizard records a
// mailbox (/email/custom/link), and Settings switches signing in with a mailbox on or off (/email/login_allowed).
// Not the real server: it keeps the link in memory (StubStore), not the servers or the password, and checks
// nothing against the mail server; the client has logged in to IMAP and SMTP itself before it links.
using System.Text.Json;

namespace LanreraServer;

public static class CustomMailRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/email/custom/link", Link);
        app.MapPost("/email/login_allowed", LoginAllowed);
    }

    /// <summary>
    /// POST {email, imap_host, imap_port, smtp_host, smtp_port, login_username, password} → {ok, email, provider}:
    /// the mailbox joins the user's links as "custom" (a new password re-links it); 409 already_linked when the
    /// address is linked through OAuth, 400 when a field is missing.
    /// </summary>
    private static IResult Link(HttpContext ctx, JsonElement body)
    {
        if (StubStore.UserOf(ctx) is not { } user) return AuthRoutes.NotAuthenticated(ctx);
        string Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        int Port(string name) => body.TryGetProperty(name, out var v) && v.TryGetInt32(out var p) ? p : 0;
        var email = Text("email");
        var at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1 || Text("imap_host") == "" || Text("smtp_host") == ""
            || Port("imap_port") is < 1 or > 65535 || Port("smtp_port") is < 1 or > 65535 || Text("password") == "")
            return AuthRoutes.Error(400, "invalid_settings");
        lock (user.Mailboxes)
        {
            var box = user.Mailboxes.FirstOrDefault(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
            if (box is not null && box.Provider != "custom") return AuthRoutes.Error(409, "already_linked");
            if (box is null) user.Mailboxes.Add(new StubMailbox { Email = email, Provider = "custom" });
        }
        return Results.Json(new { ok = true, email, provider = "custom" });
    }

    /// <summary>POST {email, allowed} → {ok, email, login_allowed}; 404 not_linked when the user has no such mailbox.</summary>
    private static IResult LoginAllowed(HttpContext ctx, JsonElement body)
    {
        if (StubStore.UserOf(ctx) is not { } user) return AuthRoutes.NotAuthenticated(ctx);
        var email = body.TryGetProperty("email", out var e) ? e.GetString()?.Trim() ?? "" : "";
        var allowed = !body.TryGetProperty("allowed", out var a) || a.ValueKind != JsonValueKind.False;
        StubMailbox? box;
        lock (user.Mailboxes) box = user.Mailboxes.FirstOrDefault(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
        if (box is null) return AuthRoutes.Error(404, "not_linked");
        box.LoginAllowed = allowed;
        return Results.Json(new { ok = true, email = box.Email, login_allowed = allowed });
    }
}
