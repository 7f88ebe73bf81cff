// Stand-in for the Lanrera server's alarm routes: POST /alarm/sync upserts an alarm by its id, GET /alarm/list
// lists the user's alarms and tombstones, DELETE /alarm/{id} removes one and leaves a tombstone. In memory.
using System.Text.Json.Nodes;

namespace LanreraServer;

public static class AlarmRoutes
{
    /// <summary>User id → (alarm id → row as the client sent it: alarm_id, definition, created_at, updated_at, read, group).</summary>
    internal static readonly Dictionary<string, Dictionary<string, JsonObject>> Alarms = new();
    /// <summary>User id → (alarm id → deleted_at).</summary>
    internal static readonly Dictionary<string, Dictionary<string, DateTimeOffset>> Tombstones = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/alarm/sync", async (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            var row = (await WorkflowRoutes.ReadJsonAsync(ctx))?["alarm"] as JsonObject;
            if (row?["alarm_id"] is not JsonValue idv || !idv.TryGetValue<string>(out var id) || id.Length == 0
                || row["definition"] is not JsonObject def)
                return Results.BadRequest(new { detail = new { error_code = "alarm_invalid" } });
            lock (WorkflowRoutes.Gate)
            {
                WorkflowRoutes.Of(Alarms, me.Id)[id] = (JsonObject)row.DeepClone();
                WorkflowRoutes.Of(Tombstones, me.Id).Remove(id);
            }
            Console.WriteLine($"[alarm] {me.Email} synced {id}: \"{def["title"]}\" — \"{def["body"]}\"");
            return Results.Ok(new { alarm_id = id, status = "synced" });
        });

        app.MapGet("/alarm/list", (HttpContext ctx) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            lock (WorkflowRoutes.Gate)
            {
                var alarms = new JsonArray(WorkflowRoutes.Of(Alarms, me.Id).Values.Select(r => (JsonNode)r.DeepClone()).ToArray());
                var tombs = new JsonArray(WorkflowRoutes.Of(Tombstones, me.Id)
                    .Select(t => (JsonNode)new JsonObject
                    {
                        ["alarm_id"] = t.Key,
                        ["deleted_at"] = t.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    }).ToArray());
                return Results.Text(new JsonObject { ["alarms"] = alarms, ["tombstones"] = tombs }.ToJsonString(), "application/json");
            }
        });

        app.MapDelete("/alarm/{id}", (HttpContext ctx, string id) =>
        {
            if (StubStore.UserOf(ctx) is not { } me) return Results.Unauthorized();
            lock (WorkflowRoutes.Gate)
            {
                WorkflowRoutes.Of(Alarms, me.Id).Remove(id);
                WorkflowRoutes.Of(Tombstones, me.Id)[id] = DateTimeOffset.UtcNow;
            }
            Console.WriteLine($"[alarm] {me.Email} deleted {id}");
            return Results.Ok(new { alarm_id = id, status = "deleted" });
        });
    }

    /// <summary>The user's alarm rows (for the data export).</summary>
    internal static JsonArray RowsOf(string userId)
    {
        lock (WorkflowRoutes.Gate)
            return new JsonArray(WorkflowRoutes.Of(Alarms, userId).Values.Select(r => (JsonNode)r.DeepClone()).ToArray());
    }
}
