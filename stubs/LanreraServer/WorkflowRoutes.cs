// Stand-in for the Lanrera server's workflow routes: workflow sync (POST /workflow/sync upserts by workflow id,
// GET /workflow/list, DELETE /workflow/{id} leaves a tombstone) kept in memory per user, and workflow
// feedback (POST /workflow/feedback), printed to this process's console.
using System.Text.Json.Nodes;

namespace LanreraServer;

public static class WorkflowRoutes
{
    /// <summary>All workflow state is read and written under this lock.</summary>
    internal static readonly object Gate = new();
    /// <summary>User id → (workflow id → row as the client sent it: workflow_id, name, is_enabled, created_at, updated_at, definition).</summary>
    internal static readonly Dictionary<string, Dictionary<string, JsonObject>> Workflows = new();
    /// <summary>User id → (workflow id → deleted_at).</summary>
    internal static readonly Dictionary<string, Dictionary<string, DateTimeOffset>> Tombstones = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/workflow/sync", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var row = (await ReadJsonAsync(ctx))?["workflow"] as JsonObject;
            if (row?["workflow_id"] is not JsonValue idv || !idv.TryGetValue<string>(out var id) || id.Length == 0
                || row["definition"] is not JsonObject)
                return Results.BadRequest(new { detail = new { error_code = "workflow_invalid" } });
            lock (Gate)
            {
                Of(Workflows, me.Id)[id] = (JsonObject)row.DeepClone();
                Of(Tombstones, me.Id).Remove(id);
            }
            Console.WriteLine($"[workflow] {me.Email} synced \"{row["name"]}\" ({id}), {(row["definition"]?["nodes"] as JsonArray)?.Count ?? 0} nodes");
            return Results.Ok(new { workflow_id = id, status = "synced" });
        });

        app.MapGet("/workflow/list", (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            lock (Gate)
            {
                var workflows = new JsonArray(Of(Workflows, me.Id).Values.Select(r => (JsonNode)r.DeepClone()).ToArray());
                var tombs = new JsonArray(Of(Tombstones, me.Id)
                    .Select(t => (JsonNode)new JsonObject { ["workflow_id"] = t.Key, ["deleted_at"] = t.Value.ToString("O") }).ToArray());
                return Results.Text(new JsonObject { ["workflows"] = workflows, ["tombstones"] = tombs }.ToJsonString(), "application/json");
            }
        });

        app.MapDelete("/workflow/{id}", (HttpContext ctx, string id) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            lock (Gate)
            {
                Of(Workflows, me.Id).Remove(id);
                Of(Tombstones, me.Id)[id] = DateTimeOffset.UtcNow;
            }
            Console.WriteLine($"[workflow] {me.Email} deleted {id}");
            return Results.Ok(new { workflow_id = id, status = "deleted" });
        });

        app.MapPost("/workflow/feedback", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var body = await ReadJsonAsync(ctx);
            if (body is null) return Results.BadRequest(new { detail = new { error_code = "feedback_invalid" } });
            Console.WriteLine($"[workflow feedback] from {me.Email}: {body.ToJsonString()}");
            return Results.Ok(new { status = "stored" });
        });
    }

    /// <summary>The user's workflow rows (for the data export).</summary>
    internal static JsonArray RowsOf(string userId)
    {
        lock (Gate) return new JsonArray(Of(Workflows, userId).Values.Select(r => (JsonNode)r.DeepClone()).ToArray());
    }

    internal static Dictionary<string, T> Of<T>(Dictionary<string, Dictionary<string, T>> map, string userId)
    {
        if (!map.TryGetValue(userId, out var rows)) map[userId] = rows = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        return rows;
    }

    internal static async Task<JsonObject?> ReadJsonAsync(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
