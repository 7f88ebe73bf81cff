// Stand-in for the Lanrera server's re-confirmation step (/v1/confirm/begin): a route that wants a fresh
// confirmation answers 428 confirm_required; the client then asks here for a number for that action (five
// minutes, one use) and sends the same request again with it in X-Confirm-Token, which the route checks with
// Check. State in memory, under OrgRoutes.Gate.
using System.Security.Cryptography;

namespace LanreraServer;

public static class ConfirmRoutes
{
    private const string TokenHeader = "X-Confirm-Token";
    private static readonly Dictionary<string, (string UserId, string Action, DateTimeOffset Expires)> Tokens = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/confirm/begin", OrgRoutes.Keyed((ctx, me, body) =>
        {
            var action = OrgRoutes.Str(body, "action").Trim();
            if (action.Length == 0) return OrgRoutes.Fail(400, "action_required");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Tokens[token] = (me.Id, action, DateTimeOffset.UtcNow.AddMinutes(5));
            return OrgRoutes.Ok(new { ok = true, confirm_token = token, expires_in = 300 });
        }));
    }

    /// <summary>
    /// Null when the request carries a number this user got for <paramref name="action"/> and it is still good (it is
    /// used up); else the answer: 428 confirm_required without a number, 403 confirm_invalid with a wrong, spent or
    /// expired one. Callers hold OrgRoutes.Gate.
    /// </summary>
    internal static IResult? Check(HttpContext ctx, StubUser me, string action)
    {
        var token = ctx.Request.Headers[TokenHeader].ToString();
        if (token.Length == 0) return OrgRoutes.Fail(428, "confirm_required");
        return Tokens.Remove(token, out var issued) && issued.UserId == me.Id && issued.Action == action && DateTimeOffset.UtcNow <= issued.Expires
            ? null : OrgRoutes.Fail(403, "confirm_invalid");
    }
}
