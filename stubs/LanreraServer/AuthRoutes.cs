// Stand-in for the Lanrera server's sign-in service: OAuth start (login_url on the provider's host, state kept
// with the PKCE challenge), the provider's redirect back (/auth/callback/{provider}, reached by stubs/browser in
// place of the consent page), the one-time code exchange checked against the S256 challenge, sessions, devices,
// logout, account deletion and restore. Not the real server; state in memory (StubStore).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanreraServer;

/// <summary>One OAuth start: what it is for, the PKCE challenge, and once consented the chosen address.</summary>
public sealed class StubFlight
{
    public required string State { get; init; }
    public required string Kind { get; init; }            // "login" or "link"
    public required string Provider { get; init; }        // "google" or "microsoft"
    public required string Challenge { get; init; }
    public string? UserId { get; init; }                  // link: the signed-in user who started it
    public string? TargetEmail { get; init; }
    public string? Feature { get; init; }                 // link: the feature the grant is asked for ("files", "calendar")
    public string? Email { get; set; }
    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
}

public static class AuthRoutes
{
    public const int GraceDays = 30;
    private static readonly TimeSpan FlightTtl = TimeSpan.FromMinutes(15);

    /// <summary>Started flights by state, and consented flights by their one-time code.</summary>
    public static readonly ConcurrentDictionary<string, StubFlight> Flights = new();
    public static readonly ConcurrentDictionary<string, StubFlight> Codes = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/auth/request-google-login", (HttpContext ctx) => Start(ctx, "google", "login", null));
        app.MapGet("/auth/request-microsoft-login", (HttpContext ctx) => Start(ctx, "microsoft", "login", null));
        app.MapGet("/auth/callback/{provider}", Callback);
        app.MapPost("/auth/login/exchange", Exchange);
        app.MapGet("/auth/session", Session);
        app.MapGet("/auth/session/verify", (HttpContext ctx) =>
            Signed(ctx) is { } d ? Results.Json(new { ok = true, device_id = d.Id }) : NotAuthenticated(ctx));
        app.MapGet("/auth/account-status", (HttpContext ctx) =>
            Signed(ctx, allowPending: true) is { } d && StubStore.Users.TryGetValue(d.UserId, out var u)
                ? Results.Json(new { status = u.PurgeAfter is null ? "active" : "deleted" })
                : NotAuthenticated(ctx));
        app.MapGet("/auth/device", CheckDevice);
        app.MapGet("/auth/devices", ListDevices);
        app.MapPost("/auth/devices/revoke", RevokeDevice);
        app.MapDelete("/auth/logout", (HttpContext ctx) =>
            StubStore.TokenOf(ctx) is { } t && StubStore.EndSession(t) ? Results.Json(new { ok = true }) : NotAuthenticated(ctx));
        app.MapDelete("/auth/delete_account", DeleteAccount);
        app.MapPost("/auth/account-deletion/restore", Restore);
    }

    // ── start and the provider's redirect ─────────────────────────────────

    /// <summary>
    /// GET …?code_challenge=…&amp;code_challenge_method=S256 → {login_url}: the provider's authorize address
    /// carrying a fresh state and a redirect_uri back to this server's callback.
    /// </summary>
    public static IResult Start(HttpContext ctx, string provider, string kind, StubUser? user)
    {
        var q = ctx.Request.Query;
        var challenge = q["code_challenge"].ToString();
        if (challenge.Length < 43 || q["code_challenge_method"] != "S256")
            return Error(400, "PKCE_REQUIRED");
        var state = RandomToken(24);
        var target = q["target_email"].ToString();
        var feature = q["feature"].ToString();
        Flights[state] = new StubFlight
        {
            State = state, Kind = kind, Provider = provider, Challenge = challenge, UserId = user?.Id,
            TargetEmail = string.IsNullOrWhiteSpace(target) ? null : target.Trim(),
            Feature = string.IsNullOrWhiteSpace(feature) ? null : feature.Trim(),
        };
        var callback = $"{ctx.Request.Scheme}://{ctx.Request.Host}/auth/callback/{provider}";
        var authorize = provider == "google"
            ? "https://accounts.google.com/o/oauth2/v2/auth"
            : "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
        var scope = kind == "link" ? "openid email profile mail" : "openid email profile";
        var url = $"{authorize}?client_id=lanrera-stand-in&response_type=code&scope={Uri.EscapeDataString(scope)}" +
                  $"&state={state}&redirect_uri={Uri.EscapeDataString(callback)}" +
                  (string.IsNullOrEmpty(target) ? "" : $"&login_hint={Uri.EscapeDataString(target)}");
        return Results.Json(new { login_url = url });
    }

    /// <summary>
    /// The provider's redirect after consent: ?state=…&amp;email=… (the account chosen on the consent page) or
    /// ?state=…&amp;error=…; answers with a redirect to the app's owluapp:// result link carrying a one-time code.
    /// </summary>
    private static IResult Callback(HttpContext ctx, string provider)
    {
        var q = ctx.Request.Query;
        var state = q["state"].ToString();
        if (!Flights.TryRemove(state, out var flight) || flight.Provider != provider || DateTimeOffset.UtcNow - flight.Started > FlightTtl)
            return Results.Redirect("owluapp://login-error#reason=invalid_state");
        var errorLink = flight.Kind == "link" ? "account-link-error" : "login-error";
        if (q["error"].ToString() is { Length: > 0 } error)
            return Results.Redirect($"owluapp://{errorLink}#reason={Uri.EscapeDataString(error)}");
        var email = q["email"].ToString().Trim();
        if (email.IndexOf('@') is <= 0 || email.EndsWith('@'))
            return Results.Redirect($"owluapp://{errorLink}#reason=no_email");
        if (flight.Kind == "link" && flight.TargetEmail is { } t && !string.Equals(t, email, StringComparison.OrdinalIgnoreCase))
            return Results.Redirect($"owluapp://account-link-error#reason=email_mismatch&target_email={Uri.EscapeDataString(t)}&actual_email={Uri.EscapeDataString(email)}");
        flight.Email = email;
        var code = RandomToken(24);
        Codes[code] = flight;
        return Results.Redirect($"owluapp://{(flight.Kind == "link" ? "account-linked" : "login-complete")}#code={code}");
    }

    /// <summary>
    /// Takes a one-time code of the given kind and checks that the verifier's S256 is the challenge the flight
    /// started with; the code is spent either way.
    /// </summary>
    public static (StubFlight? flight, IResult? refusal) Redeem(JsonElement body, string kind)
    {
        var code = body.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
        var verifier = body.TryGetProperty("verifier", out var v) ? v.GetString() ?? "" : "";
        if (!Codes.TryRemove(code, out var flight) || flight.Kind != kind || DateTimeOffset.UtcNow - flight.Started > FlightTtl)
            return (null, Error(400, "INVALID_CODE"));
        var s256 = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(s256), Encoding.ASCII.GetBytes(flight.Challenge)))
            return (null, Error(400, "PKCE_MISMATCH"));
        return (flight, null);
    }

    /// <summary>POST {code, verifier} → {session_token} of a new device session for the consented address.</summary>
    private static IResult Exchange(JsonElement body)
    {
        var (flight, refusal) = Redeem(body, "login");
        if (flight is null) return refusal!;
        var user = StubStore.UserByEmail(flight.Email!, flight.Provider);
        return Results.Json(new { session_token = StubStore.NewSession(user) });
    }

    // ── session ───────────────────────────────────────────────────────────

    /// <summary>
    /// GET /auth/session → {user:{userId,email,sessionToken}, accountDeletionGraceDays} (the client reads web
    /// camelCase); a user whose deletion is pending gets accountDeletion {state:"pending", purgeAfter} instead.
    /// </summary>
    private static IResult Session(HttpContext ctx)
    {
        if (Signed(ctx, allowPending: true) is not { } device || !StubStore.Users.TryGetValue(device.UserId, out var user))
            return NotAuthenticated(ctx);
        if (ctx.Request.Headers["X-Lanrera-Device-OS"].ToString() is { Length: > 0 } os) device.Os = os;
        var me = new { userId = user.Id, email = user.Email, sessionToken = (string?)null };
        return user.PurgeAfter is { } purge
            ? Results.Json(new { user = me, accountDeletion = new { state = "pending", purgeAfter = purge.ToString("O") }, accountDeletionGraceDays = GraceDays })
            : Results.Json(new { user = me, accountDeletionGraceDays = GraceDays });
    }

    /// <summary>GET /auth/device → {isfirst, emails:[{email,provider,type}]}: first = nothing linked on the server yet.</summary>
    private static IResult CheckDevice(HttpContext ctx)
    {
        if (StubStore.UserOf(ctx) is not { } user) return NotAuthenticated(ctx);
        List<StubMailbox> boxes;
        lock (user.Mailboxes) boxes = user.Mailboxes.ToList();
        return Results.Json(new
        {
            isfirst = boxes.Count == 0,
            emails = boxes.Select(m => new { email = m.Email, provider = m.Provider, type = m.Provider == "custom" ? "custom" : "oauth" }),
        });
    }

    // ── devices ───────────────────────────────────────────────────────────

    private static IResult ListDevices(HttpContext ctx)
    {
        if (Signed(ctx) is not { } me) return NotAuthenticated(ctx);
        var rows = StubStore.Devices.Values.Where(d => d.UserId == me.UserId).OrderBy(d => d.SignedIn).Select(d => new
        {
            id = d.Id,
            current = d.Id == me.Id,
            os = d.Os,
            last_used = d.LastUsed.ToString("O"),
            signed_in = d.SignedIn.ToString("O"),
        });
        return Results.Json(new { devices = rows });
    }

    /// <summary>POST {device_id} ends that device's session; {others:true} ends every other one → {revoked}.</summary>
    private static IResult RevokeDevice(HttpContext ctx, JsonElement body)
    {
        if (Signed(ctx) is not { } me) return NotAuthenticated(ctx);
        var mine = StubStore.Devices.Values.Where(d => d.UserId == me.UserId).ToList();
        if (body.TryGetProperty("others", out var o) && o.ValueKind == JsonValueKind.True)
            return Results.Json(new { revoked = mine.Where(d => d.Id != me.Id).Count(d => StubStore.EndSession(d.Token)) });
        var id = body.TryGetProperty("device_id", out var i) ? i.GetString() : null;
        if (id == me.Id) return Error(409, "CURRENT_DEVICE");
        return mine.FirstOrDefault(d => d.Id == id) is { } target && StubStore.EndSession(target.Token)
            ? Results.Json(new { revoked = 1 })
            : Error(404, "DEVICE_NOT_FOUND");
    }

    // ── account deletion ──────────────────────────────────────────────────

    /// <summary>
    /// DELETE /auth/delete_account: the account waits out the grace period (signing in again offers restore),
    /// every session of it ends. The stand-in revokes no provider grants, so it names the linked providers.
    /// </summary>
    private static IResult DeleteAccount(HttpContext ctx)
    {
        if (StubStore.UserOf(ctx) is not { } user) return NotAuthenticated(ctx);
        user.PurgeAfter = DateTimeOffset.UtcNow.AddDays(GraceDays);
        foreach (var d in StubStore.Devices.Values.Where(d => d.UserId == user.Id).ToList())
            StubStore.EndSession(d.Token);
        List<string> providers;
        lock (user.Mailboxes) providers = user.Mailboxes.Select(m => m.Provider).Where(p => p != "custom").Distinct().ToList();
        return Results.Json(new { revoke_unsupported_providers = providers });
    }

    /// <summary>POST /auth/account-deletion/restore with the pending session → {session_token}.</summary>
    private static IResult Restore(HttpContext ctx)
    {
        if (Signed(ctx, allowPending: true) is not { } device || !StubStore.Users.TryGetValue(device.UserId, out var user))
            return Error(401, "ACCOUNT_GONE");
        if (user.PurgeAfter is null) return Error(409, "NOT_PENDING");
        user.PurgeAfter = null;
        return Results.Json(new { session_token = device.Token });
    }

    // ── helpers ───────────────────────────────────────────────────────────

    /// <summary>The device of the bearer token; a user whose deletion is pending only with allowPending.</summary>
    public static StubDevice? Signed(HttpContext ctx, bool allowPending = false)
    {
        if (StubStore.TokenOf(ctx) is not { } token || !StubStore.Devices.TryGetValue(token, out var device)) return null;
        if (!StubStore.Users.TryGetValue(device.UserId, out var user) || (user.PurgeAfter is not null && !allowPending)) return null;
        device.LastUsed = DateTimeOffset.UtcNow;
        return device;
    }

    /// <summary>401: "Not authenticated" when no token was sent, else the session is unknown or ended.</summary>
    public static IResult NotAuthenticated(HttpContext ctx)
        => StubStore.TokenOf(ctx) is null
            ? Results.Json(new { detail = "Not authenticated" }, statusCode: 401)
            : Error(401, "SESSION_INVALID");

    public static IResult Error(int status, string code) => Results.Json(new { detail = new { code } }, statusCode: status);

    public static string RandomToken(int bytes)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
