// Stand-in for the Lanrera server's telemetry intake: POST /api/telemetry/logs and /api/telemetry/spans take a
// batch ({"installId", "logs"|"spans": [...]}) and answer 202; POST /appstatus takes one row ({"error"|"event": {...}})
// and /appstatus/bulk a batch ({"events", "errors"}). The console shows one line per batch. Nothing is kept.
using System.Text.Json.Nodes;

namespace LanreraServer;

public static class TelemetryRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/telemetry/logs", async (HttpContext ctx) => await Take(ctx, "logs", r => $"{r["level"]} {r["message"]}"));
        app.MapPost("/api/telemetry/spans", async (HttpContext ctx) => await Take(ctx, "spans", r => $"{r["name"]} {r["status"]} {r["ms"]}ms"));
        app.MapPost("/appstatus", async (HttpContext ctx) => await TakeAppStatus(ctx));
        app.MapPost("/appstatus/bulk", async (HttpContext ctx) => await TakeAppStatus(ctx));
    }

    /// <summary>AppStatus rows: counted by bucket (error, event, errors, events) and shown with the first row's code.</summary>
    private static async Task<IResult> TakeAppStatus(HttpContext ctx)
    {
        var user = StubStore.UserOf(ctx);
        if (user is null && StubStore.TokenOf(ctx) is not null) return Results.Unauthorized();
        if (await WorkflowRoutes.ReadJsonAsync(ctx) is not JsonObject body || body.Count == 0)
            return Results.BadRequest(new { error_code = "batch_invalid" });
        var rows = body.SelectMany(kv => kv.Value is JsonArray a ? a.Select(r => (kv.Key, r)) : [(kv.Key, kv.Value)]).ToList();
        var first = rows.FirstOrDefault().r;
        Console.WriteLine($"[appstatus] {string.Join(", ", rows.GroupBy(r => r.Key).Select(g => $"{g.Count()} {g.Key}"))} " +
                          $"({user?.Email ?? "signed out"}) — first: {first?["level"]} {first?["code"] ?? first?["name"]}");
        return Results.Accepted();
    }

    /// <summary>A batch sent with a token this stand-in does not know is refused (401), as the client expects of an ended session.</summary>
    private static async Task<IResult> Take(HttpContext ctx, string kind, Func<JsonNode, string> line)
    {
        var user = StubStore.UserOf(ctx);
        if (user is null && StubStore.TokenOf(ctx) is not null) return Results.Unauthorized();
        var body = await WorkflowRoutes.ReadJsonAsync(ctx);
        if (body?[kind] is not JsonArray rows) return Results.BadRequest(new { error_code = "batch_invalid" });
        var first = rows.FirstOrDefault() is { } r ? " — first: " + line(r) : "";
        Console.WriteLine($"[telemetry] {rows.Count} {kind} from install {body["installId"]} ({user?.Email ?? "signed out"}){first}");
        return Results.Accepted();
    }
}
