// Stand-in for the Lanrera server's consent record (/v1/consents): GET answers the signed-in user's consents as
// {"consents":{"<item>":{"granted","version","at"}}}, POST {item, granted, version} records one decision. The AI jobs
// need ai_mail granted (and org_suggest, writing_style for theirs). In memory; not the real server.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace LanreraServer;

public static class ConsentRoutes
{
    /// <summary>Consent records by user id, then by item name.</summary>
    public static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> Records = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/consents", (HttpContext ctx) => StubStore.UserOf(ctx) is { } user
            ? Results.Json(new { consents = Records.GetOrAdd(user.Id, _ => new()) })
            : Results.Json(new { detail = "not signed in" }, statusCode: 401));
        app.MapPost("/v1/consents", (HttpContext ctx) => LlmRoutes.Signed(ctx, body =>
        {
            var item = LlmRoutes.Str(body, "item");
            if (item.Length == 0 || body["granted"] is not JsonValue g || !g.TryGetValue<bool>(out var granted))
                return Results.Json(new { detail = "item and granted are required" }, statusCode: 422);
            var record = new { granted, version = LlmRoutes.Str(body, "version"), at = DateTimeOffset.UtcNow.ToString("o") };
            Records.GetOrAdd(StubStore.UserOf(ctx)!.Id, _ => new())[item] = record;
            Console.WriteLine($"consent {item} granted={granted} version={record.version}");
            return Results.Json(record);
        }));
    }
}
